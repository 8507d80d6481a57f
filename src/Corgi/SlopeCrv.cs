/*
 * Regrades one chosen curve so its height changes evenly with distance along it. The three options
 * are read first and the curve second. Each Greville point's Z is reset from the fraction of arc
 * length it lies from the start, and the points are written back into a NURBS copy. The original
 * end tangents can then be restored. The result replaces the input or is added beside it, and the
 * new curve's rise over plan length is printed.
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
  public class SlopeCrv : Command
  {
    public SlopeCrv()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static SlopeCrv Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "SlopeCrv";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      RhinoApp.WriteLine("The {0} command will change Z elevations in curves.", EnglishName);

      var go = new GetObject();
      go.SetCommandPrompt("select a curve");
      go.GeometryFilter = ObjectType.Curve;
      go.GroupSelect = false;
      go.SubObjectSelect = false;
      go.EnableClearObjectsOnEntry(false);
      go.DeselectAllBeforePostSelect = false;

      // All three options are asked before the curve is picked and each defaults to false; the
      // first two decide whether the original start and end tangents are put back after reshaping.
      bool startcornerbool = false;
      bool endcornerbool = false;
      bool deleteinput = false;
      RhinoGet.GetBool("Keep Tangent Start", true, "Off", "On", ref startcornerbool);
      RhinoGet.GetBool("Keep Tangent End", true, "ConstantSlope", "KeepEndTangent", ref endcornerbool);
      RhinoGet.GetBool("delete input", true, "keep", "delete", ref deleteinput);



      var rc = go.Get();
      if (rc != GetResult.Object)
        return Result.Cancel;
      RhinoObject cv = go.Object(0).Object();

      NurbsCurve nurb = (cv.Geometry as Curve)?.ToNurbsCurve();
      if (nurb == null)
      {
        RhinoApp.WriteLine("failed to convert to nurbscurve");
        return Result.Failure;
      }

      // Tangents are read from the unaltered curve so the end conditions below can restore them
      // after the points move.
      Vector3d start = nurb.TangentAtStart;
      Vector3d end = nurb.TangentAtEnd;
      
      double crvlength = nurb.GetLength();
      if( crvlength == 0)
      {
        RhinoApp.WriteLine("zero length curve");
        return Result.Failure;
      }
      double height = 0.0;
      height = nurb.PointAtEnd.Z - nurb.PointAtStart.Z;
      
      var gps = nurb.GrevillePoints().ToArray();

      for (int gpi = 0; gpi < gps.Length; gpi++)
      {
        // The length from the first Greville parameter up to this one sets the point's share of
        // the total rise; at gpi 0 the interval is empty, so Z stays at the start height. With
        // length 10 and rise 2, a point 4 units along gets start Z plus 0.8.
        var tinterval = new Interval(nurb.GrevilleParameter(0), nurb.GrevilleParameter(gpi));
        double tplength = nurb.GetLength(tinterval);
        double ratio = tplength / crvlength;
        double alteredz = nurb.PointAtStart.Z + height * ratio;
        gps[gpi].Z = alteredz;
      }

      var newnurb = nurb.DuplicateCurve().ToNurbsCurve();
      // Greville points can only be set back when their count matches the control points;
      // otherwise the command ends with Failure before anything is added to the document.
      if(gps.Length == newnurb.Points.Count)
      {
        newnurb.SetGrevillePoints(gps);
      }
      else
      {
        return Result.Failure;
      }
      if(startcornerbool)
        newnurb.SetEndCondition(false,NurbsCurve.NurbsCurveEndConditionType.Tangency, newnurb.PointAtStart, start);
      if(endcornerbool)
        newnurb.SetEndCondition(true, NurbsCurve.NurbsCurveEndConditionType.Tangency, newnurb.PointAtEnd, end);

      if (deleteinput) //check option
        doc.Objects.Replace(cv.Id, newnurb); // replace current curve with new one
      else
        RhinoDoc.ActiveDoc.Objects.AddCurve(newnurb); // or just write the new curve
      double verticalrise = height;
      // Run is the length of a copy flattened onto world XY, so a curve rising 2 over 10 units of
      // plan length reports 0.2; a curve that flattens to zero length prints an error instead.
      var plan = Transform.PlanarProjection(Plane.WorldXY);
      NurbsCurve terrain = (NurbsCurve)newnurb.Duplicate();
      terrain.Transform(plan);
      double run = terrain.GetLength();
      if(run == 0)
      {
        RhinoApp.WriteLine("infinate slope error");
      }
      else
      {
        double slope = verticalrise/run;
        RhinoApp.WriteLine("Crv updated, slope = " + slope.ToString());
      }
      
      return Result.Success;
    }
  }
}
