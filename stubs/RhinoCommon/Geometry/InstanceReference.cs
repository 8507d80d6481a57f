// Stand-in for RhinoCommon's block geometry (Rhino.Geometry): a definition's name, id and member object
// ids, and a block instance: the definition it places and its transform. An instance's text form is
// "instance <definition id> <the 16 numbers of its transform, row by row, comma separated>".
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class InstanceDefinitionGeometry
    {
        readonly List<Guid> _objectIds;
        internal InstanceDefinitionGeometry(string name, Guid id, IEnumerable<Guid> objectIds) { Name = name; Id = id; _objectIds = objectIds.ToList(); }
        public string Name { get; set; }
        public Guid Id { get; }
        public Guid[] GetObjectIds() => _objectIds.ToArray();
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
        /// <summary>Empty: the geometry alone does not hold its definition's objects.</summary>
        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Geometry.Transform.Identity * Xform);
        internal override string TextKind => "instance";
        internal override IEnumerable<string> TextArgs()
        {
            var xform = Xform;
            return new[] { ParentIdefId.ToString(), string.Join(",", Enumerable.Range(0, 16).Select(i => FileIO.ModelText.Num(xform[i / 4, i % 4]))) };
        }
    }
}
