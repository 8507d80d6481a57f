/*
 * Labels each selected curve, surface, polysurface, mesh, hatch or SubD with a text tag at its
 * area centroid showing its name and its area in square feet. A text height is asked once and
 * remembered between runs in the command's settings. Each tag gets a "hatchID" user string holding
 * the source object's id, which TagUpdate reads later to find that object and refresh the tag.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RhinoCommands
{
  public class TagName : Command
  {
    static TagName _instance;
    public TagName()
    {
      _instance = this;
    }

    public static TagName Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "TagName"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      GetObject go = new GetObject();
      go.SetCommandPrompt("Select Surfaces");
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Hatch | Rhino.DocObjects.ObjectType.SubD;
      go.SubObjectSelect = true;
      go.GroupSelect = true;
      go.GetMultiple(1, 0);
      
      if (go.CommandResult() != Result.Success)
        return go.CommandResult();

      // Defaults to 1.0 on first use; the value is saved back only after the prompt succeeds, so a
      // cancelled prompt keeps the old setting.
      double text_height = base.Settings.GetDouble("TagNameTextHeight", 1.0);
      // Enter keeps the current value; input below the model's absolute tolerance is refused.
      Result rc = RhinoGet.GetNumber("text height", true, ref text_height, doc.ModelAbsoluteTolerance, double.MaxValue);
      if (rc != Result.Success)
        return rc;
      base.Settings.SetDouble("TagNameTextHeight", text_height);

      // Linear factor from model units to feet, squared below for area; in inches it is 1/12, so
      // 144 square inches gives 144 × (1/12)² = 1 SF.
      double conversion_factor = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Feet);

      for (int i = 0; i < go.ObjectCount; i++)
      {
        List<GeometryBase> geometry = new List<GeometryBase>();
        geometry.Add(go.Object(i).Geometry());

        // area centroid for planer surfaces
        AreaMassProperties mp = AreaMassProperties.Compute(geometry);
        
        // Holds the selected object's id whatever its type; TagUpdate later only accepts it if it
        // resolves to a hatch.
        Guid hatchID = go.Object(i).Object().Id;

        // area centroid for subd
        if(go.Object(i).Geometry().ObjectType == ObjectType.SubD)
          mp = AreaMassProperties.Compute(go.Object(i).SubD().ToBrep());

        // area centroid for hatches
        if(go.Object(i).Geometry().ObjectType == ObjectType.Hatch)
          mp = AreaMassProperties.Compute(go.Object(i).Hatch());
        
        // no area for an open or non-planar curve
        if (mp == null)
          continue;

        // AreaMassProperties.Compute runs first for every object, then SubD and hatch results
        // replace it, so the last matching branch decides the centroid.
        Point3d centroid = mp.Centroid;
        double area = mp.Area * conversion_factor * conversion_factor;
        string objectName = go.Object(i).Object().Attributes.Name;
        string areaUnitName = doc.GetUnitSystemName(true, true, true, true);

        var textEntity = new Rhino.Geometry.TextEntity();
        textEntity.Plane = Plane.WorldXY;
        textEntity.RichText = objectName + "\r\n" + area.ToString("N0", CultureInfo.InvariantCulture) + " SF";
        textEntity.SetUnderline(true);
        textEntity.Justification = TextJustification.Center;
        textEntity.TextHeight = text_height;

        // The text starts at the world origin on the XY plane, so moving it by the centroid vector
        // centres it there.
        textEntity.Translate((Vector3d)centroid);

        Guid textID = doc.Objects.AddText(textEntity);

        // The user string is set on a copy of the attributes and written back with
        // ModifyAttributes, since the object in the table is only changed through that call.
        RhinoObject textObject = doc.Objects.FindId(textID);
        ObjectAttributes attributes = textObject.Attributes.Duplicate();
        attributes.SetUserString("hatchID", hatchID.ToString());
        doc.Objects.ModifyAttributes(textObject, attributes, true);
      }

      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
