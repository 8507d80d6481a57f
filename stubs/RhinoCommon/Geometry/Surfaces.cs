// Stand-in for RhinoCommon's meshes, point clouds, breps, SubDs and extrusions (Rhino.Geometry): so far only
// the counts Corgi reads from them. The host's models hold none of them yet, so they are abstract here.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract class Mesh : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();
    }

    public abstract class PointCloud : GeometryBase
    {
        public abstract int Count { get; }
    }

    public abstract class Brep : GeometryBase
    {
        public List<GeometryBase> Faces { get; } = new List<GeometryBase>();
        public List<Curve> Edges { get; } = new List<Curve>();
    }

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
