// Stand-in for RhinoCommon's SubDs (Rhino.Geometry): so far only the counts Corgi reads from them, and the
// casts its area code makes. The host's models hold none yet, so it is abstract here; a SubD's conversion to a
// Brep is free-form kernel work and fails, as in Rhino, with null. (Extrusions are in Solids.cs.)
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

}
