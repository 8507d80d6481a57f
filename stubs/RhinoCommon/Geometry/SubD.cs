// Stand-in for RhinoCommon's SubDs and extrusions (Rhino.Geometry): so far only the counts Corgi reads from
// them, and the casts its area code makes. The host's models hold neither yet, so both are abstract here; a
// SubD's conversion to a Brep is free-form kernel work and fails, as in Rhino, with null.
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class SubD : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.SubD;
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();
        public Brep ToBrep() => null;
    }

    public abstract class Extrusion : Surface
    {
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public abstract int ProfileCount { get; }
    }
}
