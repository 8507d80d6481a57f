// Stand-in for RhinoCommon's AreaMassProperties (Rhino.Geometry): real area and centroid of planar closed
// curves (Green's theorem), hatches and planar faces (outer loop less holes), Breps (sum of faces) and meshes
// (sum of triangles). A non-planar face answers null, as Rhino does when it cannot compute.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only Area and Centroid are given here, while RhinoCommon's class also reports error
    /// estimates and moments of the area and is IDisposable.
    /// </summary>
    public class AreaMassProperties
    {
        AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
        public double Area { get; }
        public Point3d Centroid { get; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var pts = Brep.SamplePoints(closedPlanarCurve);
            if (!Plane.FitPlaneToPoints(pts, out var plane)) return null;
            if (!PlanarLoop(closedPlanarCurve, plane, out var a, out var c)) return null;
            return new AreaMassProperties(Math.Abs(a), c);
        }

        public static AreaMassProperties Compute(Hatch hatch) =>
            hatch == null ? null : Loops(new[] { hatch.Outer }.Concat(hatch.Inner).ToArray());

        public static AreaMassProperties Compute(Surface surface)
        {
            // Every face goes through the planar loop test. A curved face, and with it any Brep or
            // surface that has one, therefore gives null here, whereas RhinoCommon integrates
            // curved surfaces and returns their area.
            if (surface is BrepFace face) return Loops(face.LoopCurves.ToArray());
            var brep = surface?.ToBrep();
            return brep == null ? null : Compute(brep);
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            var parts = brep.Faces.Select(Compute).ToArray();
            return parts.Any(p => p == null) ? null : Sum(parts);
        }

        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0) return null;
            return Sum(mesh.Triangles().Select(t =>
            {
                var area = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length / 2;
                return new AreaMassProperties(area, new Point3d((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3, (t[0].Z + t[1].Z + t[2].Z) / 3));
            }).ToArray());
        }

        /// <summary>The sum over curves, hatches, surfaces, Breps and meshes; null when any of them fails.</summary>
        public static AreaMassProperties Compute(IEnumerable<GeometryBase> geometry)
        {
            var parts = geometry.Select(g =>
                g is Curve c ? Compute(c) : g is Hatch h ? Compute(h) : g is Surface s ? Compute(s) : g is Brep b ? Compute(b) : g is Mesh m ? Compute(m) : null).ToArray();
            return parts.Length == 0 || parts.Any(p => p == null) ? null : Sum(parts);
        }

        static AreaMassProperties Sum(AreaMassProperties[] parts)
        {
            var area = parts.Sum(p => p.Area);
            if (area == 0) return new AreaMassProperties(0, parts.Length > 0 ? parts[0].Centroid : Point3d.Origin);
            var c = new Vector3d();
            foreach (var p in parts) c += new Vector3d(p.Centroid) * p.Area;
            return new AreaMassProperties(area, new Point3d(c / area));
        }

        /// <summary>Planar region bounded by an outer loop and holes.</summary>
        static AreaMassProperties Loops(Curve[] loops)
        {
            if (loops.Length == 0 || loops.Any(l => l == null || !l.IsClosed)) return null;
            if (!Plane.FitPlaneToPoints(Brep.SamplePoints(loops[0]), out var plane)) return null;
            double total = 0; var moment = new Vector3d();
            for (int i = 0; i < loops.Length; i++)
            {
                if (!PlanarLoop(loops[i], plane, out var a, out var c)) return null;
                var sign = i == 0 ? 1 : -1;
                total += sign * Math.Abs(a);
                moment += new Vector3d(c) * (sign * Math.Abs(a));
            }
            return new AreaMassProperties(total, total == 0 ? plane.Origin : new Point3d(moment / total));
        }

        /// <summary>Signed area and centroid of a closed curve in a plane, by Green's theorem over its spans.</summary>
        static bool PlanarLoop(Curve curve, Plane plane, out double area, out Point3d centroid)
        {
            var x = Curve.GaussNodes; var w = Curve.GaussWeights;
            double a = 0, mx = 0, my = 0, scale = Math.Max(1e-9, curve.GetBoundingBox(true).Diagonal.Length);
            var breaks = curve.SpanBreaks();
            for (int s = 0; s + 1 < breaks.Length; s++)
            {
                int pieces = curve is PolylineCurve || curve is LineCurve ? 1 : 8;
                double step = (breaks[s + 1] - breaks[s]) / pieces;
                for (int p = 0; p < pieces; p++)
                {
                    double mid = breaks[s] + (p + 0.5) * step;
                    for (int k = 0; k < 8; k++)
                    {
                        double t = mid + x[k] * step / 2, wt = w[k] * step / 2;
                        var pt = curve.PointAt(t); var d = curve.DerivativeAt(t);
                        if (Math.Abs(plane.DistanceTo(pt)) > 1e-6 * scale) { area = 0; centroid = Point3d.Unset; return false; }
                        plane.ClosestParameter(pt, out var u, out var v);
                        double du = d * plane.XAxis, dv = d * plane.YAxis;
                        a += wt * (u * dv - v * du) / 2;
                        mx += wt * u * u * dv / 2;
                        my -= wt * v * v * du / 2;
                    }
                }
            }
            area = a;
            centroid = a == 0 ? plane.Origin : plane.PointAt(mx / a, my / a);
            return true;
        }
    }
}
