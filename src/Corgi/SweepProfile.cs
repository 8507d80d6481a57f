/*
 * Sweeps profile curves from another .3dm file along selected rails. The file path is remembered
 * between runs, defaults to the current document's path and is picked in a dialog. The file is
 * opened headless, copies of its curves are collected and it is closed. Each rail then gets a new
 * group holding the rail, a placed copy of every profile and the breps swept from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;
using System.Text;

namespace Corgi
{
  public class SweepProfile : Command
  {
    public SweepProfile()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static SweepProfile Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "SweepProfile";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ObjRef[] rhObjsCurves;
        // A cancelled or failed pick returns its own result unchanged.
        Result rc = Rhino.Input.RhinoGet.GetMultipleObjects("select edge curves", false, Rhino.DocObjects.ObjectType.Curve, out rhObjsCurves);
        if (rc != Result.Success)
          return rc;

      string path = base.Settings.GetString("SweepProfileDocString", doc.Path);

      var file_dialog = new OpenFileDialog();
      file_dialog.MultiSelect = false;
      file_dialog.Title = "Select Profile to Sweep";
      file_dialog.Filter = "Rhino Files|*.3dm";
      file_dialog.FileName = path;

      bool rci = file_dialog.ShowOpenDialog();
      if (rci)
      {
        path = file_dialog.FileName;
        base.Settings.SetString("SweepProfileDocString", path);
      }
      else
      {
        return Result.Cancel;
      }


      RhinoDoc file = Rhino.RhinoDoc.OpenHeadless(path);
      if (file == null)
      {
        RhinoApp.WriteLine("failed to open " + path);
        return Result.Failure;
      }
      RhinoObject[] objs = null;
      List<Rhino.Geometry.GeometryBase> geo_to_transfer = new List<Rhino.Geometry.GeometryBase>();
      try
      {

        // Hidden and locked curves are included, and reference curves are left out.
        var gets = new Rhino.DocObjects.ObjectEnumeratorSettings();
        gets.ObjectTypeFilter = ObjectType.Curve;
        gets.ReferenceObjects = false;
        gets.HiddenObjects = true;
        gets.VisibleFilter = false;
        gets.LockedObjects = true;
        objs = file.Objects.FindByFilter(gets);

        if (objs != null)
        {
          foreach (RhinoObject obj in objs)
            geo_to_transfer.Add(obj.DuplicateGeometry());
        }
      }
      finally
      {
        // Disposing in finally closes the headless document even if enumeration throws; the
        // geometry was duplicated first, so it stays usable afterwards.
        file.Dispose();
      }

      if (geo_to_transfer.Count == 0)
      {
        RhinoApp.WriteLine("File contained zero curves");
        return Result.Nothing;
      }
      for (int i = 0; i < rhObjsCurves.Length; i++)
      {
        int index = doc.Groups.Add();
        doc.Groups.AddToGroup(index, rhObjsCurves[i].ObjectId);

        Curve edge = rhObjsCurves[i].Curve();
        // FrameAt gives an X axis along the rail at its start. The rebuilt plane sends world X to
        // the frame's Y and world Y to its Z, so its normal runs along the rail and a profile
        // drawn in world XY stands across it. A profile point at (1, 0, 0) lands one unit along
        // the frame's Y from the rail start.
        edge.FrameAt(edge.Domain.Min, out Plane plane);
        plane = new Plane(plane.Origin, plane.YAxis, plane.ZAxis);
        var xform3 = Transform.PlaneToPlane(Plane.WorldXY, plane);

        for (int j = 0; j < geo_to_transfer.Count; j++)
        {
          // Each rail transforms its own copy, which leaves the collected curves in world XY for
          // the next rail.
          Curve profile = geo_to_transfer[j].Duplicate() as Curve;
          profile.Transform(xform3);
          Guid guid = doc.Objects.AddCurve(profile);
          doc.Groups.AddToGroup(index, guid);

          // The profile's closedness is passed as the closed argument, and each returned brep
          // joins the rail's group.
          Brep[] breps = Brep.CreateFromSweep(edge, profile, profile.IsClosed, doc.ModelAbsoluteTolerance);

          for (int k = 0; k < breps.Length; k++)
          {
            Guid bid = doc.Objects.AddBrep(breps[k]);
            doc.Groups.AddToGroup(index, bid);
          }
          
        }
      }

      doc.Views.RedrawEnabled = true;
      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
