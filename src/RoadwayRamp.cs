/*
 * Regrades one picked curve into a ramp whose height changes linearly with arc length, from the Z
 * of a first clicked point to the Z of a second. The curve is converted to a NURBS curve of degree
 * at least three and oriented to start nearest the first click. Each Greville point is then lifted
 * in proportion to its distance along the curve. A rebuilt copy with tangency end conditions
 * replaces the picked object, and the resulting slope is printed.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Corgi
{
    public class RoadwayRamp : Rhino.Commands.Command
    {
        public RoadwayRamp()
        {
            Instance = this;
        }

        ///<summary>The only instance of the RoadwayRamp command.</summary>
        public static RoadwayRamp Instance { get; private set; }

        public override string EnglishName => "RoadwayRamp";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command will change Z elevations in curves.", EnglishName);
            Rhino.Input.Custom.GetObject getCurve = new Rhino.Input.Custom.GetObject();
            getCurve.SetCommandPrompt("select a curve");
            getCurve.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            getCurve.GroupSelect = false;
            getCurve.SubObjectSelect = false;
            getCurve.EnableClearObjectsOnEntry(false);
            getCurve.DeselectAllBeforePostSelect = false;
            GetResult select = getCurve.Get();

            if (select != Rhino.Input.GetResult.Object)
            {
                return Result.Cancel;
            }

            // The document object is kept so it can be deleted once the regraded curve has been
            // added.
            var rhCurve = getCurve.Object(0).Object();

            GetPoint a = new GetPoint();
            a.SetCommandPrompt("click the start of the curve");
            a.AcceptNothing(true);
            // AcceptNothing lets Enter end the pick; any outcome other than a point returns the
            // getter's own command result instead of continuing.
            if (a.Get() != GetResult.Point)
            {
                return a.CommandResult();
            }

            GetPoint b = new GetPoint();
            b.SetCommandPrompt("click anywhere to set the end elevation");
            b.AcceptNothing(true);
            if (b.Get() != GetResult.Point)
            {
                return b.CommandResult();
            }


            Rhino.Geometry.Arc arc = new Arc(Plane.WorldXY, 1.0, Math.PI);


            // Converting to NURBS makes Greville points and end conditions editable for any curve
            // type; a failed conversion stops before the document is touched.
            var nc = (rhCurve.Geometry as Curve)?.ToNurbsCurve();
            if (nc == null)
            {
                RhinoApp.WriteLine("failed to convert to nurbscurve");
                return Result.Failure;
            }
            //ensure curve is minimum degree of 3

            if (!(nc.Degree > 2))
            {
                // Degree 1 or 2 curves are raised to degree 3; higher degrees are left unchanged.
                nc.IncreaseDegree(3);
            }


            //get points
            Point3d start_pt = a.Point();
            Point3d end_pt = b.Point();
            double start_Dist = start_pt.DistanceTo(nc.PointAtStart);
            double end_Dist = start_pt.DistanceTo(nc.PointAtEnd);

            // Only distances from the first click are compared: if that click is nearer the
            // curve's end, the curve is reversed so the parameter runs from the chosen start
            // toward the end elevation.
            if (end_Dist < start_Dist)
            {
                nc.Reverse();
            }

            // The end points keep their plan position but take the Z of the two clicks; together
            // with the tangents below they feed the tangency end conditions.
            Point3d modStart = new Point3d(nc.PointAtStart);
            modStart.Z = start_pt.Z;

            Point3d modEnd = new Point3d(nc.PointAtEnd);
            modEnd.Z = end_pt.Z;

            //get tangents at start and end
            Vector3d tanStart = nc.TangentAtStart;
            Vector3d tanEnd = nc.TangentAtEnd;

            //calculate curve length
            double crvLength = nc.GetLength();

            // check 0 length
            if (crvLength == 0)
            {
                return Result.Failure; ;
            }

            //calculate change in elevation
            double elevChange = end_pt.Z - start_pt.Z;

            //convert to point list
            Point3d[] PointList = nc.GrevillePoints().ToArray();
            // Each height is the arc length from the first Greville parameter, divided by the
            // total length and scaled by the rise. On a 100-unit curve rising 5 from Z 0, a point
            // 40 units along gets Z = 0 + 5 × 0.4 = 2.
            for (int i = 0; i < PointList.Length; i++)
            {
                //point t value
                Interval testInterval = new Interval(nc.GrevilleParameter(0), nc.GrevilleParameter(i));

                //distance to map point from origin
                double distMap = nc.GetLength(testInterval);

                double normalizedDistance = distMap / crvLength;

                double zReMap = elevChange * normalizedDistance;

                //assign new z value to point
                PointList[i].Z = start_pt.Z + zReMap;

            }



            //convert to NurbsCurve
            NurbsCurve nc1 = nc.DuplicateCurve().ToNurbsCurve();

            //assignGrev points
            if (PointList.Length == nc1.Points.Count)
            {
                // Greville points are replaced only when their count matches the control point
                // count; otherwise the command fails with the document unchanged.
                nc1.SetGrevillePoints(PointList);
            }
            else
            {
                return Result.Failure;
            }
            //apply end conditions
            nc1.SetEndCondition(false, NurbsCurve.NurbsCurveEndConditionType.Tangency, modStart, tanStart);
            // Both ends use the adjusted points with the tangents read before regrading, so the
            // rebuilt curve leaves and arrives along the original directions.
            nc1.SetEndCondition(true, NurbsCurve.NurbsCurveEndConditionType.Tangency, modEnd, tanEnd);




            // The new curve is added before the picked object is deleted. The slope below is
            // measured on the working curve nc, not on the added nc1.
            RhinoDoc.ActiveDoc.Objects.AddCurve(nc1);
            RhinoDoc.ActiveDoc.Objects.Delete(rhCurve);

            double rise = elevChange;
            // Run is recovered by treating curve length as the hypotenuse: a length of 5 with a
            // rise of 3 gives a run of 4 and a slope of 0.75.
            double base_ = Math.Sqrt(Math.Pow(nc.GetLength(), 2) - Math.Pow(rise, 2));

            // A run of exactly zero ends with Nothing, avoiding the division, though the new curve
            // is already in the document.
            if (base_ == 0)
            {
                RhinoApp.WriteLine("zero length = error");
                return Result.Nothing;
            }

            double slope = rise / base_;

            RhinoApp.WriteLine("Ramp updated, slope = " + slope.ToString());
            return Result.Success;
        }

    }


}
