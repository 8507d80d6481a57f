// Stand-in for RhinoCommon's GroupTable (Rhino.DocObjects.Tables): groups are named indices; an object's
// membership lives in its attributes (ObjectAttributes.GetGroupList), as in Rhino.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects
{
    public class Group
    {
        internal Group(int index, string name) { Index = index; Name = name; }
        public int Index { get; }
        public string Name { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
    }
}

namespace Rhino.DocObjects.Tables
{
    public class GroupTable
    {
        readonly RhinoDoc _doc;
        readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _groups.Count;
        public Group this[int groupIndex] => FindIndex(groupIndex);
        public Group FindIndex(int groupIndex) => groupIndex >= 0 && groupIndex < _groups.Count ? _groups[groupIndex] : null;
        public Group FindName(string name) => _groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add() => Add((string)null);
        public int Add(string groupName)
        {
            _groups.Add(new Group(_groups.Count, groupName ?? "Group" + (_groups.Count + 1).ToString("00")));
            return _groups.Count - 1;
        }
        public int Add(IEnumerable<Guid> objectIds)
        {
            var index = Add();
            foreach (var id in objectIds) AddToGroup(index, id);
            return index;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var obj = _doc.Objects.FindId(objectId);
            if (obj == null || FindIndex(groupIndex) == null) return false;
            var attributes = obj.CommittedAttributes.Duplicate();
            attributes.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(obj, attributes, true);
        }

        public RhinoObject[] GroupMembers(int groupIndex) =>
            _doc.Objects.All.Where(o => o.CommittedAttributes.GetGroupList()?.Contains(groupIndex) == true).ToArray();
    }
}
