/*
 * Builds rectangular pipes along selected curves. Sizes and rotation are reloaded from the
 * command's settings, asked for again and stored back. A closed rectangle centered on the world
 * origin is then rotated about world Z. For each curve, a new group holds the input and its
 * output; the rectangle is mapped onto a frame at the curve start, then extruded if the curve is
 * straight or swept along it otherwise. Redraw is held off during the loop and turned back on in
 * the finally block.
 */
using System;
using System.Linq;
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
  public class SquarePipe : Command
  {
    public SquarePipe()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static SquarePipe Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "SquarePipe";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Width comes from the "SquarePipeLength" key and height from "SquarePipeWidth", and the
      // same pairing is used when they are saved below.
      double width = base.Settings.GetDouble("SquarePipeLength", 1.0);
      double height = base.Settings.GetDouble("SquarePipeWidth", 1.0);
      double rotation = base.Settings.GetDouble("SquarePipeRotation", 0.0);


      Rhino.DocObjects.ObjRef[] rhObjsCurves;
      Result rc = Rhino.Input.RhinoGet.GetMultipleObjects("select curves", false, Rhino.DocObjects.ObjectType.Curve, out rhObjsCurves);
      if (rc != Result.Success)
        return Result.Failure;


      // Any result other than Success, including a cancel, ends the command with Failure before
      // the settings are saved.
      rc = RhinoGet.GetNumber("Length of Sides", true, ref width, double.MinValue, double.MaxValue);
      if (rc != Result.Success)
        return Result.Failure;

      rc = RhinoGet.GetNumber("Width of Sides", true, ref height, double.MinValue, double.MaxValue);
      if (rc != Result.Success)
        return Result.Failure;

      rc = RhinoGet.GetNumber("Rotation AngleProfile", true, ref rotation, double.MinValue, double.MaxValue);
      if (rc != Result.Success)
        return Result.Failure;

      // Store the angle, so it can used it as the default next time the command runs
      base.Settings.SetDouble("SquarePipeLength", width);
      base.Settings.SetDouble("SquarePipeWidth", height);
      base.Settings.SetDouble("SquarePipeRotation", rotation);

      doc.Views.RedrawEnabled = false;
      try
      {

        var half_width = width * 0.5;
        var half_height = height * 0.5;
        


        // Five points with the last equal to the first close the rectangle; width 2 and height 1
        // give corners at (±1, ±0.5).
        var pts = new Point3d[5];
        pts[0] = new Point3d(-half_width, -half_height, 0);
        pts[1] = new Point3d(half_width, -half_height, 0);
        pts[2] = new Point3d(half_width, half_height, 0);
        pts[3] = new Point3d(-half_width, half_height, 0);
        pts[4] = new Point3d(-half_width, -half_height, 0);


        // Do it
        var angleRadians = rotation * System.Math.PI / 180.0;
        var polyline = new Polyline(pts);
        var xform = Transform.Rotation(angleRadians, Vector3d.ZAxis, new Point3d(0.0, 0.0, 0.0));
        polyline.Transform(xform);
        
        NurbsCurve[] nrbCurves = new NurbsCurve[rhObjsCurves.Length];
        for (int i = 0; i < nrbCurves.Length; i++)
        {
          // A new group is made per curve and added to the input's attributes, and those
          // attributes are passed when the pipe is added, so the pipe lands in the same group as
          // its input.
          int index = doc.Groups.Add();
          RhinoObject rhObj = rhObjsCurves[i].Object();
          ObjectAttributes objAttr = rhObj.Attributes;
          objAttr.AddToGroup(index);
          doc.Objects.ModifyAttributes(rhObj, objAttr, true);

          Curve curve = rhObjsCurves[i].Curve();
          nrbCurves[i] = curve.ToNurbsCurve();


          nrbCurves[i].PerpendicularFrameAt(nrbCurves[i].Domain.Min, out Plane plane);

          PolylineCurve profile = new PolylineCurve(polyline.Duplicate());


          if (nrbCurves[i].IsLinear())
          {
            Vector3d curve_normalized_vector = nrbCurves[i].TangentAtStart;
            curve_normalized_vector.Unitize();

            double dot = curve_normalized_vector * doc.Views.ActiveView.ActiveViewport.ConstructionPlane().ZAxis;

            // When the line is parallel to the construction plane's Z axis, |dot| is within
            // ZeroTolerance of 1, the cross products below would vanish, and the perpendicular
            // frame is kept. Otherwise the new plane's X axis is perpendicular to both the line
            // and that Z axis, and its normal runs along the line, so the rectangle sits level
            // with the construction plane rather than rolled.
            bool condition = 1 - System.Math.Abs(dot) < RhinoMath.ZeroTolerance;
            if (!condition)
            {
              var x_axis = Vector3d.CrossProduct(nrbCurves[i].TangentAtStart, doc.Views.ActiveView.ActiveViewport.ConstructionPlane().ZAxis);
              var z_axis = Vector3d.CrossProduct(x_axis, nrbCurves[i].TangentAtStart);
              plane = new Plane(nrbCurves[i].PointAtStart, x_axis, -z_axis);
            }
            var xform3 = Transform.PlaneToPlane(Plane.WorldXY, plane);

            profile.Transform(xform3);
            // The profile is extruded the full curve length along its plane's normal, with caps.
            var extrusion = Extrusion.Create(profile, nrbCurves[i].GetLength(), true);
            doc.Objects.AddExtrusion(extrusion, objAttr);

          }
          else
          {
            var xform3 = Transform.PlaneToPlane(Plane.WorldXY, plane);
            profile.Transform(xform3);
            // The sweep uses the document's angle and absolute tolerances and is marked closed
            // when the rail is closed.
            var sweep = new SweepOneRail();
            sweep.AngleToleranceRadians = doc.ModelAngleToleranceRadians;
            sweep.ClosedSweep = nrbCurves[i].IsClosed;
            sweep.SweepTolerance = doc.ModelAbsoluteTolerance;
            sweep.MiterType = 1;
            Brep[] breps = sweep.PerformSweep(nrbCurves[i], profile);

            // Only open rails have ends to cap; CapPlanarHoles can give null, which the loop below
            // skips with a message.
            if (!sweep.ClosedSweep)
            {
              for (int j = 0; j < breps.Length; j++)
              {
                breps[j] = breps[j].CapPlanarHoles(doc.ModelAbsoluteTolerance);
              }
            }
            
            for (int j = 0; j < breps.Length; j++)
            {
              if (breps[j] == null)
              {
                RhinoApp.WriteLine("skipped pipe segment that could not be capped");
                continue;
              }
              doc.Objects.AddBrep(breps[j], objAttr);
            }

          }
        }
      }
      finally
      {
        // Re-enable redrawing
        doc.Views.RedrawEnabled = true;
      }

      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
