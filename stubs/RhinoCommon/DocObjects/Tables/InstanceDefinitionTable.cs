// Stand-in for RhinoCommon's block definitions and the document's InstanceDefinitionTable
// (Rhino.DocObjects(.Tables)). A definition lists the ids of its member objects, which the document holds
// with the mode InstanceDefinitionObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class InstanceDefinition : InstanceDefinitionGeometry
    {
        internal InstanceDefinition(string name, Guid id, IEnumerable<Guid> objectIds, int index) : base(name, id, objectIds) { Index = index; }
        public int Index { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();
        public int Count => _definitions.Count;
        public InstanceDefinition FindId(Guid id) => _definitions.FirstOrDefault(d => d.Id == id);
        internal int Add(string name, Guid id, IEnumerable<Guid> objectIds)
        {
            _definitions.Add(new InstanceDefinition(name, id == Guid.Empty ? Guid.NewGuid() : id, objectIds, _definitions.Count));
            return _definitions.Count - 1;
        }
        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
