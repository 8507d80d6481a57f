/*
 * Refreshes text tags made by TagName so they show the current area of the hatch each one points
 * to. Selected annotations without a "hatchID" user string are skipped, as are non-text
 * annotations and tags whose id can't be parsed, is missing from the document or isn't a hatch.
 * The first text line becomes the hatch's layer name unless it already matches the hatch's object
 * name. The second line is the hatch area, recomputed and converted to square feet as in TagName.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

using System.Globalization;

namespace RhinoCommands
{
  public class TagUpdate : Command
  {
    static TagUpdate _instance;
    public TagUpdate()
    {
      _instance = this;
    }

    public static TagUpdate Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "TagUpdate"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
      go.SetCommandPrompt("Select tags");
      go.ReferenceObjectSelect = false;
      go.SubObjectSelect = true;
      go.GroupSelect = true;
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Annotation;
      go.GetMultiple(1, 0);
      if (go.CommandResult() != Result.Success)
        return go.CommandResult();

      // Linear factor to feet, squared per tag so areas match TagName's numbers.
      double conversion_factor = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Feet);

        for (int i = 0; i < go.ObjectCount; i++)
        {
            // do not update tags for non tag objects
            var hatchIDString = go.Object(i).Object().Attributes.GetUserString("hatchID");
            
            if ((hatchIDString is null) || (hatchIDString == ""))
                continue;

            var annot = go.Object(i);

            // Only TextObjects whose geometry is a TextEntity can be rewritten; other annotation
            // types with the user string are passed over silently.
            if (annot.Object() is not TextObject) continue;
            if (annot.Object().Geometry is not TextEntity tag) continue;

            if (!Guid.TryParse(hatchIDString, out Guid hatchID))
            {
                RhinoApp.WriteLine($"skipped tag with unreadable hatchID \"{hatchIDString}\"");
                continue;
            }

            var hatchObject = doc.Objects.FindId(hatchID);
            if (hatchObject == null)
            {
                RhinoApp.WriteLine("skipped tag: tagged object no longer exists");
                continue;
            }

            if (hatchObject.Geometry is not Hatch hatch)
            {
                RhinoApp.WriteLine("skipped tag: tagged object is not a hatch");
                continue;
            }

            // The layer name is the default first line.
            string layerName = doc.Layers[hatchObject.Attributes.LayerIndex].Name;
            // a tag TagName made keeps the object's name
            if (tag.PlainText.Split('\r', '\n')[0] == (hatchObject.Attributes.Name ?? ""))
                layerName = hatchObject.Attributes.Name;

            AreaMassProperties mp = AreaMassProperties.Compute(hatch);
            double area = mp.Area * conversion_factor * conversion_factor;

            tag.SetUnderline(true);
            // The whole text is replaced, so any manual edits to the tag are lost.
            tag.RichText = layerName + "\r\n" + area.ToString("N0", CultureInfo.InvariantCulture) + " SF";

            // The text is changed on the object's geometry, and CommitChanges writes it back to
            // the document.
            annot.Object().CommitChanges();
        }
      
      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
