// Stand-in for RhinoCommon's named construction planes (Rhino.DocObjects.ConstructionPlane and
// Rhino.DocObjects.Tables.NamedConstructionPlaneTable): named planes of the document, found by name ignoring case.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ConstructionPlane
    {
        public string Name { get; set; }
        public Plane Plane { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class NamedConstructionPlaneTable : IEnumerable<ConstructionPlane>
    {
        readonly List<ConstructionPlane> _planes = new List<ConstructionPlane>();
        public int Count => _planes.Count;
        public ConstructionPlane this[int index] => index >= 0 && index < _planes.Count ? _planes[index] : null;
        public int Find(string name) => _planes.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>Adds the plane, or replaces the one of that name; returns its index.</summary>
        internal int Add(string name, Plane plane)
        {
            var index = Find(name);
            if (index < 0) { _planes.Add(new ConstructionPlane()); index = _planes.Count - 1; }
            _planes[index].Name = name;
            _planes[index].Plane = plane;
            return index;
        }
        public IEnumerator<ConstructionPlane> GetEnumerator() => _planes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
