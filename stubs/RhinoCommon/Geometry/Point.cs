// Stand-in for RhinoCommon's Point geometry (Rhino.Geometry): a point object's geometry.
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => new Point(Location);
        internal override string TextKind => "point";
        internal override IEnumerable<string> TextArgs() => new[] { Location.ToString() };
    }
}
