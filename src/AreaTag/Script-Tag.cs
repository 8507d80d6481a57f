using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

using System.Globalization;

namespace RhinoCommands
{
  public class Tag : Command
  {
    static Tag _instance;
    public Tag()
    {
      _instance = this;
    }

    public static Tag Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "Tag"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The unit name gets a "2" suffix below to mark square units.
      string areaUnitName = doc.GetUnitSystemName(true, true, true, true);
      System.Drawing.Rectangle rect = doc.Views.ActiveView.ScreenRectangle;
      System.Drawing.Point ptCenter = new System.Drawing.Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);

      // calculate world size of pixel
      Line world_line;
      // The pick line through the center pixel of the active view meets the construction plane at
      // the point where screen scale is measured.
      doc.Views.ActiveView.MainViewport.GetFrustumLine(ptCenter.X, ptCenter.Y, out world_line);
      double t;
      Intersection.LinePlane(world_line, doc.Views.ActiveView.MainViewport.ConstructionPlane(), out t);
      double world_size_of_pixel;
      // The scale comes out in pixels per world unit.
      doc.Views.ActiveView.MainViewport.GetWorldToScreenScale(world_line.PointAt(t), out world_size_of_pixel);

      GetObject go = new GetObject();
      go.SetCommandPrompt("Select Hatches");
      go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Hatch | Rhino.DocObjects.ObjectType.SubD;
      go.SubObjectSelect = true;
      go.GroupSelect = true;
      go.GetMultiple(1, 0);
      
      if (go.CommandResult() != Result.Success)
        return go.CommandResult();

      // The default height spans about 30 pixels on screen. At 4 pixels per unit it is 30 / 4 =
      // 7.5, truncated to 7.
      double text_height = (int)(30.0 / world_size_of_pixel);
      Result rc = RhinoGet.GetNumber("text height", true, ref text_height, doc.ModelAbsoluteTolerance, double.MaxValue);
      if (rc != Result.Success)
        return rc;

      double conversion_factor = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Feet);

      // All tags added below form one undo step, closed by EndUndoRecord after the loop. Skipped
      // objects do not leave it open.
      doc.UndoRecordingEnabled = true;
      
      uint sn = doc.BeginUndoRecord("tag");

      for (int i = 0; i < go.ObjectCount; i++)
      {
        List<GeometryBase> geometry = new List<GeometryBase>();
        geometry.Add(go.Object(i).Geometry());
        
        // area centroid for planer surfaces
        AreaMassProperties mp = AreaMassProperties.Compute(geometry);
        
        // This id is stored on the tag under "hatchID" for every geometry type, and TagUpdate
        // later looks the object up by it.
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

        Point3d centroid = mp.Centroid;
        double area = mp.Area;
        string layerName = doc.Layers[go.Object(i).Object().Attributes.LayerIndex].Name;

        var textEntity = new Rhino.Geometry.TextEntity();
        textEntity.Plane = doc.Views.ActiveView.MainViewport.ConstructionPlane();
        // Area stays in square model units, shown without decimals and with invariant comma
        // grouping, so 12345.6 becomes "12,346". The layer name is the first line.
        textEntity.RichText = layerName + "\r\n" + area.ToString("N0", CultureInfo.InvariantCulture) + " " + areaUnitName + "2";
        textEntity.SetUnderline(true);
        textEntity.Justification = TextJustification.Center;
        textEntity.TextHeight = text_height;

        // Moves the construction-plane origin onto the centroid and keeps the plane's orientation.
        textEntity.Translate(centroid - textEntity.Plane.Origin);

        Guid textID = doc.Objects.AddText(textEntity);

        RhinoObject textObject = doc.Objects.FindId(textID);
        // Attributes are edited on a copy and written back through ModifyAttributes.
        ObjectAttributes attributes = textObject.Attributes.Duplicate();
        attributes.SetUserString("hatchID", hatchID.ToString());
        doc.Objects.ModifyAttributes(textObject, attributes, true);


      }

      doc.EndUndoRecord(sn);
      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
