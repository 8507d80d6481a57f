/*
 * Turns each selected polysurface into a grouped stack of stepped extrusions. The step height is
 * asked for in model units, defaults to 0.178 meters converted to the model's unit, and is
 * remembered between runs. The vertical span of each brep's bounding box is split into equal
 * steps. Each face is extruded down that span and sliced by a horizontal plane at the bottom of
 * each step. Each joined slice outline is then extruded up by one step height. The extrusions of
 * one brep are added and grouped together, and the input objects stay as they are.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corgi
{
    public class RampToStairs : Command
    {
        public RampToStairs()
        {
            Instance = this;
        }

        public static RampToStairs Instance { get; private set; }

        public override string EnglishName => "RampToStairs";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Factor from meters to model units, for example 1000 in a millimeter model, so the
            // 0.178 default becomes 178.
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            ObjRef[] refs;
            RhinoGet.GetMultipleObjects("select geometry", false, ObjectType.PolysrfFilter, out refs);

            if (refs == null)
                return Result.Nothing;

            double zDistance = Settings.GetDouble("RampToStairsZ", 0.178 * scale);
            // The lower bound of the model tolerance keeps the step height positive, which the
            // division below relies on.
            Result rc = RhinoGet.GetNumber("Height of Step", true, ref zDistance, doc.ModelAbsoluteTolerance, double.MaxValue);
            if (rc != Result.Success)
                return rc;
            Settings.SetDouble("RampToStairsZ", zDistance);

            doc.Views.RedrawEnabled = false;
            try
            {
                List<Surface> srfs = new List<Surface>();

                for (int i = 0; i < refs.Length; i++)
                {
                    List<Extrusion> extrusions = new List<Extrusion>();

                    Brep brep = refs[i].Brep();

                    BoundingBox allBrepBB = brep.GetBoundingBox(true);

                    Plane brepBBPlane = new Plane(allBrepBB.Min, new Vector3d(Vector3d.ZAxis));

                    List<Point3d> pts = new List<Point3d>();
                    pts.Add(allBrepBB.Min);
                    // The two points form a vertical line from the box's lowest corner up to its
                    // top height, used both for dividing and as the extrusion path.
                    Point3d pt = allBrepBB.Min;
                    pt.Z = allBrepBB.Max.Z;
                    pts.Add(pt);


                    PolylineCurve polyLine = new PolylineCurve(pts);

                    // The cast floors the count, so the real step height is never below the asked
                    // one: a span of 1.0 with 0.178 gives 5.6, so 5 divisions and a stepHeight of
                    // 0.2.
                    int divisions = (int)((allBrepBB.Max.Z - allBrepBB.Min.Z) / zDistance);
                    // A span shorter than one step yields zero divisions, and that brep is
                    // skipped.
                    if (divisions < 1)
                    {
                        RhinoApp.WriteLine("skip flat/short brep");
                        continue;
                    }

                    double stepHeight = (allBrepBB.Max.Z - allBrepBB.Min.Z) / divisions;

                    // With ends included this returns divisions + 1 parameters, 6 for 5 divisions;
                    // the top one gets no plane, so each plane marks the bottom of one step.
                    double[] divPts = polyLine.DivideByCount(divisions, true);
                    Plane[] cutPlanes = new Plane[divPts.Length - 1];
                    Vector3d planeNormal = new Vector3d(Vector3d.ZAxis); 
                    for (int el = 0; el < cutPlanes.Length; el++)
                    {
                        cutPlanes[el] = new Plane(polyLine.PointAt(divPts[el]), planeNormal);
                    }

                    for (int j = 0; j < brep.Faces.Count; j++)
                    {
                        // The reversed copy runs from the top of the box down to its bottom, and
                        // each face is extruded along it with caps.
                        PolylineCurve line2 = new PolylineCurve(polyLine);
                        line2.Reverse();

                        Brep extBrep = brep.Faces[j].CreateExtrusion(line2, true);

                        for (int k = 0; k < cutPlanes.Length; k++)
                        {
                            Intersection.BrepPlane(extBrep, cutPlanes[k], doc.ModelAbsoluteTolerance, out Curve[] cCurves, out Point3d[] points);
                            // Plane cuts return separate pieces; joining them gives whole outlines
                            // for each slice.
                            var allCurves = Curve.JoinCurves(cCurves);

                            for (int row = 0; row < allCurves.Length; row++)
                            {
                                Plane curvePlane;
                                allCurves[row].TryGetPlane(out curvePlane);
                                // If the fitted plane's normal points down, the curve is reversed
                                // so that a positive stepHeight builds the step upward from the
                                // cut plane.
                                if(curvePlane.PointAt(0,0,1).Z < curvePlane.OriginZ)
                                {
                                    allCurves[row].Reverse();                             
                                }
                                Extrusion extr = Extrusion.Create(allCurves[row], stepHeight, true);
                                extrusions.Add(extr);
                            }
                            
                        }
                    }
                    List<Guid> guids = new List<Guid>();
                    for (int j = 0; j < extrusions.Count; j++)
                    {
                        Guid guid = doc.Objects.AddExtrusion(extrusions[j]);
                        guids.Add(guid);
                    }

                    // One group per input brep holds all of that brep's steps.
                    doc.Groups.Add(guids);
                }
            }
            finally
            {
                // Redraw is switched back on even if an exception leaves the loop.
                doc.Views.RedrawEnabled = true;
            }

            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
