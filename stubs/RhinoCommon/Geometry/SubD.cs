// Stand-in for RhinoCommon's SubDs and extrusions (Rhino.Geometry): so far only the counts Corgi reads from
// them. The host's models hold neither yet, so both are abstract here.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract class SubD : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();
    }

    public abstract class Extrusion : GeometryBase
    {
        public abstract int ProfileCount { get; }
    }
}
