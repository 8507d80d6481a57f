// Stand-in for RhinoCommon's intersections (Rhino.Geometry.Intersect): real math for lines and planes.
using System;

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
