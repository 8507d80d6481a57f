// Stand-in for RhinoCommon's SubD and Extrusion (Rhino.Geometry): free-form kernel types that the host's
// models never hold, so nothing creates them; they exist for the casts Corgi's area code makes.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class SubD : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.SubD;
        /// <summary>Converting a free-form SubD is kernel work: it fails, as Rhino does, with null.</summary>
        public Brep ToBrep() => null;
    }

    public abstract class Extrusion : Surface
    {
        public override ObjectType ObjectType => ObjectType.Extrusion;
    }
}
