// Stand-in for RhinoCommon's Point3dList (Rhino.Collections): a plain list of points.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class Point3dList : List<Point3d>
    {
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
    }
}
