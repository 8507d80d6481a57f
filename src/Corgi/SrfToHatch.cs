/*
 * Converts the faces of selected breps into hatches. A Keep/Delete toggle, remembered in the
 * command settings, is offered during selection. Each face's loops become boundary curves for
 * hatches in the "SolidProfile" pattern, which are added with the source object's attributes. The
 * source is deleted afterwards if the toggle says so.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;

namespace Corgi
{
  public class SrfToHatch : Command
  {
    public SrfToHatch()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static SrfToHatch Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "SrfToHatch";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

      bool bDeleteInput = base.Settings.GetBool("SrfToHatchDeleteInput", true);
      // False shows as Keep and true as Delete, and the stored default is true.
      OptionToggle opt = new OptionToggle(bDeleteInput, "Keep", "Delete");

      var go = new GetObject();
      go.SetCommandPrompt("select planar surfaces to hatch");
      go.GeometryFilter = ObjectType.Brep;
      go.GroupSelect = true;
      go.SubObjectSelect = false;
      go.EnableClearObjectsOnEntry(false);
      go.DeselectAllBeforePostSelect = false;
      go.AddOptionToggle("DeleteInputSurfaces", ref opt);
      go.SetCommandPrompt("Select Surfaces");
      // Picking the toggle returns Option, so selection is asked again until objects are chosen or
      // the prompt ends.
      while (go.GetMultiple(1, 0) == GetResult.Option) { }
      var rc = go.CommandResult();
      if (rc != Rhino.Commands.Result.Success)
        return rc;


      // The choice is saved only after a successful selection.
      base.Settings.SetBool("SrfToHatchDeleteInput", opt.CurrentValue);

      var hatchPattern = doc.HatchPatterns.FindName("SolidProfile");
      if (hatchPattern == null)
      {
        RhinoApp.WriteLine("hatch pattern \"SolidProfile\" not found");
        return Result.Failure;
      }

      var hatchPatternIndex = hatchPattern.Index;

      for (int i = 0; i < go.ObjectCount; i++)
      {
        RhinoObject rhObj = go.Object(i).Object();
        ObjectAttributes attr = new ObjectAttributes();
        attr = rhObj.Attributes;
        Brep srf = go.Object(i).Brep();

        for (int j = 0; j < srf.Faces.Count; j++)
        {
          BrepFace face = srf.Faces[j];
          List<Curve> boundaryCurves = new List<Curve>();
          for (int k = 0; k < face.Loops.Count; k++)
          {
            Curve loopcurve = face.Loops[k].To3dCurve();
            boundaryCurves.Add(loopcurve);
          }

          // Outer and inner loops go in together so that holes are cut out; rotation 0 and scale 1
          // are used, and one face can give several hatches.
          Hatch[] h = Hatch.Create(boundaryCurves, hatchPatternIndex, 0.0, 1.0, doc.ModelAbsoluteTolerance);
          for (int k = 0; k < h.Length; k++)
          {
            doc.Objects.AddHatch(h[k], attr);
          }

        }

        // The source is deleted only after all of its faces are hatched.
        if (opt.CurrentValue)
        {
          doc.Objects.Delete(rhObj, true);
        }

      }
      return Result.Success;
    }
  }
}
