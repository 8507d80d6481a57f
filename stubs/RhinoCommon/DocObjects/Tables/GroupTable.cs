// Stand-in for RhinoCommon's GroupTable (Rhino.DocObjects.Tables): groups are indices; an object's groups are
// kept in its attributes, as in Rhino.
using System;

namespace Rhino.DocObjects.Tables
{
    public class GroupTable
    {
        readonly RhinoDoc _doc;
        int _count;
        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        public int Add() => _count++;
        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var obj = _doc.Objects.FindId(objectId);
            if (obj == null || groupIndex < 0 || groupIndex >= _count) return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(obj, attributes, true);
        }
        /// <summary>Makes the group index exist (a model read from a file names its groups by index).</summary>
        internal void EnsureIndex(int groupIndex) => _count = Math.Max(_count, groupIndex + 1);
    }
}
