// Stand-in for RhinoCommon's groups and the document's GroupTable (Rhino.DocObjects(.Tables)). An object's
// groups are the indices its attributes list.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.DocObjects
{
    public class Group
    {
        internal Group(string name, Guid id, int index) { Name = name; Id = id; Index = index; }
        public string Name { get; set; }
        public Guid Id { get; }
        public int Index { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class GroupTable : IEnumerable<Group>
    {
        readonly List<Group> _groups = new List<Group>();
        public int Count => _groups.Count;
        public Group FindIndex(int groupIndex) => groupIndex >= 0 && groupIndex < _groups.Count ? _groups[groupIndex] : null;
        internal int Add(string name, Guid id)
        {
            _groups.Add(new Group(name, id == Guid.Empty ? Guid.NewGuid() : id, _groups.Count));
            return _groups.Count - 1;
        }
        public IEnumerator<Group> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
