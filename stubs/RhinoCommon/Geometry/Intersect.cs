// Stand-in for RhinoCommon's intersections (Rhino.Geometry.Intersect): real math for lines and planes, and for
// planes, lines and rays against Breps of planar faces and mesh triangles; a free-form face in the way answers
// as Rhino does on failure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The parameter on the (unbounded) line where it meets the plane; false when they are parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            var along = line.Direction * plane.ZAxis;
            if (Math.Abs(along) <= RhinoMath.ZeroTolerance) return false;
            lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / along;
            return true;
        }

        /// <summary>Section of a Brep by a plane: per planar face, its loops' crossings paired along the face's line in the plane
        /// (a point on the plane counts as above it, so faces lying in the plane add nothing); false when a free-form face crosses it.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            var segments = new List<Curve>();
            foreach (var face in brep.Faces)
            {
                var corners = face.GetBoundingBox(true).GetCorners().Select(plane.DistanceTo).ToArray();
                if (corners.All(d => d >= 0) || corners.All(d => d < 0)) continue;
                if (!face.TryGetPlane(out var fp)) return false;
                var dir = Vector3d.CrossProduct(fp.ZAxis, plane.ZAxis);
                if (!dir.Unitize()) continue;
                var hits = face.Loops.SelectMany(l => Crossings(l.To3dCurve(), plane)).OrderBy(p => (p - Point3d.Origin) * dir).ToList();
                for (int i = 0; i + 1 < hits.Count; i += 2)
                    if (hits[i].DistanceTo(hits[i + 1]) > tolerance) segments.Add(new LineCurve(hits[i], hits[i + 1]));
            }
            intersectionCurves = Curve.JoinCurves(segments, tolerance);
            return true;
        }

        /// <summary>Where a closed curve passes from below the plane to on-or-above it, and back.</summary>
        static IEnumerable<Point3d> Crossings(Curve c, Plane plane)
        {
            var corners = c.StraightPoints();
            if (corners != null)
            {
                for (int i = 0; i + 1 < corners.Length; i++)
                {
                    double a = plane.DistanceTo(corners[i]), b = plane.DistanceTo(corners[i + 1]);
                    if ((a >= 0) != (b >= 0)) yield return corners[i] + (corners[i + 1] - corners[i]) * (a / (a - b));
                }
                yield break;
            }
            var breaks = c.SpanBreaks();
            var ts = breaks.Zip(breaks.Skip(1), (s, e) => Enumerable.Range(0, 64).Select(k => s + (e - s) * k / 64)).SelectMany(x => x).Concat(new[] { c.Domain.T1 }).ToArray();
            for (int i = 0; i + 1 < ts.Length; i++)
            {
                double lo = ts[i], hi = ts[i + 1];
                bool above = plane.DistanceTo(c.PointAt(lo)) >= 0;
                if (above == (plane.DistanceTo(c.PointAt(hi)) >= 0)) continue;
                for (int k = 0; k < 60; k++) { var mid = 0.5 * (lo + hi); if ((plane.DistanceTo(c.PointAt(mid)) >= 0) == above) lo = mid; else hi = mid; }
                yield return c.PointAt(0.5 * (lo + hi));
            }
        }

        /// <summary>The parameters of the closest points of two lines (limited to the segments when asked); with a
        /// tolerance above zero, true only when those points are within it. False for parallel lines.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, d = uu * vv - uv * uv;
            if (uu == 0 || vv == 0 || d <= 1e-12 * uu * vv) return false;
            a = (uv * vw - vv * uw) / d;
            b = (uu * vw - uv * uw) / d;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, lineB.ClosestParameter(lineA.PointAt(a))));
                a = Math.Max(0, Math.Min(1, lineA.ClosestParameter(lineB.PointAt(b))));
            }
            return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }
    }
}
