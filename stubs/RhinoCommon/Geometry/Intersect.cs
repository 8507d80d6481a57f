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
    }
}
