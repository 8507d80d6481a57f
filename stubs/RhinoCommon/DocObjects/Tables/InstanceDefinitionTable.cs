// Stand-in for RhinoCommon's block definitions and instances (Rhino.DocObjects, Rhino.Geometry): a
// definition holds its own objects, apart from the document's object table; an instance is a reference
// to a definition with a transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.InstanceReference;
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            var def = RhinoDoc.OpenDocuments().Select(d => d.InstanceDefinitions.FindId(ParentIdefId)).FirstOrDefault(d => d != null);
            if (def != null) foreach (var o in def.GetObjects()) box.Union(o.Geometry.GetBoundingBox(Xform));
            return box;
        }
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
        /// <summary>Text form: the definition's id, then its transform's sixteen numbers, row by row.</summary>
        internal override string TextKind => "insert";
        internal override IEnumerable<string> TextArgs()
        {
            var x = Xform;
            yield return ParentIdefId.ToString();
            yield return string.Join(",", Enumerable.Range(0, 16).Select(i => ModelText.Num(x[i / 4, i % 4])));
        }
        /// <summary>Reads "insert &lt;definition id or name&gt; &lt;x,y,z translation or sixteen numbers&gt;".</summary>
        internal static InstanceReferenceGeometry Parse(RecordArgs a)
        {
            var name = a.Next();
            var id = Guid.TryParse(name, out var g) ? g : ModelText.ReadingDoc.InstanceDefinitions.Find(name)?.Id ?? throw new FormatException("No block definition " + name);
            var v = a.Next().Split(',').Select(ModelText.ParseDouble).ToArray();
            var xform = Geometry.Transform.Identity;
            if (v.Length == 16) for (int i = 0; i < 16; i++) xform[i / 4, i % 4] = v[i];
            else xform = Geometry.Transform.Translation(v[0], v[1], v.Length > 2 ? v[2] : 0);
            return new InstanceReferenceGeometry(id, xform);
        }
    }
}

namespace Rhino.DocObjects
{
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
        public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(((InstanceReferenceGeometry)Geometry).ParentIdefId);
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public enum ArchiveFileStatus { NotAnArchive, NotFound, NotReadable, Newer, Older, Identical }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new List<RhinoObject>();
        internal InstanceDefinition(int index, string name, Guid id) { Index = index; Name = name; Id = id; }
        public int Index { get; }
        public Guid Id { get; }
        public string Name { get; set; }
        public bool IsDeleted { get; internal set; }
        public RhinoObject[] GetObjects() => Objects.ToArray();
        internal RhinoDoc Document;

        /// <summary>The file a linked definition reads its objects from, and that file's time when it last did.</summary>
        internal string SourceArchive;
        internal DateTime SourceTime;
        internal void ReadLink(string source, string time)
        {
            SourceArchive = source;
            if (time != null) SourceTime = DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        internal string LinkText() => (SourceArchive == null ? "" : " " + ModelText.Pair("source", SourceArchive))
            + (SourceTime == default(DateTime) ? "" : " time=" + SourceTime.ToString("o", CultureInfo.InvariantCulture));

        /// <summary>How the linked file stands against the document's copy: missing, unreadable as a model, newer, older or the same.</summary>
        public ArchiveFileStatus ArchiveFileStatus
        {
            get
            {
                if (string.IsNullOrEmpty(SourceArchive)) return ArchiveFileStatus.NotAnArchive;
                if (!File.Exists(SourceArchive)) return ArchiveFileStatus.NotFound;
                using (var model = RhinoDoc.OpenHeadless(SourceArchive)) if (model == null) return ArchiveFileStatus.NotReadable;
                var time = File.GetLastWriteTimeUtc(SourceArchive);
                return time > SourceTime ? ArchiveFileStatus.Newer : time < SourceTime ? ArchiveFileStatus.Older : ArchiveFileStatus.Identical;
            }
        }
        /// <summary>The instances of this definition: 0 the document's own, 1 (or 2) also those nested in definitions.</summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            if (Document == null) return new InstanceObject[0];
            var objects = Document.Objects.All;
            if (wheretoLook > 0) objects = objects.Concat(Document.InstanceDefinitions.SelectMany(d => d.Objects));
            return objects.OfType<InstanceObject>().Where(o => ((InstanceReferenceGeometry)o.Geometry).ParentIdefId == Id).ToArray();
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _definitions.Count;
        public InstanceDefinition this[int index] => _definitions[index];
        public InstanceDefinition FindId(Guid id) => _definitions.FirstOrDefault(d => !d.IsDeleted && d.Id == id);
        public InstanceDefinition Find(string instanceDefinitionName) =>
            _definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds an empty definition (the host reading a model); its objects come with AddMember.</summary>
        internal InstanceDefinition Add(string name, Guid id)
        {
            var def = new InstanceDefinition(_definitions.Count, name, id == Guid.Empty ? Guid.NewGuid() : id);
            def.Document = _doc;
            _definitions.Add(def);
            return def;
        }
        internal void AddMember(InstanceDefinition definition, RhinoObject obj)
        {
            obj.Document = _doc;
            definition.Objects.Add(obj);
        }

        /// <summary>Replaces a definition's objects with the geometry and attributes given.</summary>
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            if (idefIndex < 0 || idefIndex >= _definitions.Count) return false;
            var def = _definitions[idefIndex];
            var geometry = newGeometry.ToList();
            var attributes = newAttributes?.ToList() ?? new List<ObjectAttributes>();
            def.Objects.Clear();
            for (int i = 0; i < geometry.Count; i++)
            {
                var a = (i < attributes.Count && attributes[i] != null ? attributes[i] : new ObjectAttributes()).Duplicate();
                a.ObjectId = Guid.NewGuid();
                var g = geometry[i].Duplicate();
                g.CopyUserStrings(geometry[i]);
                AddMember(def, RhinoObject.Create(g, a));
            }
            _doc.Modified = true;
            return true;
        }

        /// <summary>Reads a linked definition's file as the host opens a model and makes its objects the definition's.</summary>
        public bool RefreshLinkedBlock(InstanceDefinition definition)
        {
            if (definition?.SourceArchive == null) return false;
            using (var model = RhinoDoc.OpenHeadless(definition.SourceArchive))
            {
                if (model == null) return false;
                var objects = model.Objects.All.ToList();
                ModifyGeometry(definition.Index, objects.Select(o => o.Geometry), objects.Select(o =>
                {
                    var a = o.CommittedAttributes.Duplicate();
                    a.LayerIndex = _doc.Layers.EnsureFullPath(model.Layers[a.LayerIndex].FullPath);
                    return a;
                }));
            }
            definition.SourceTime = File.GetLastWriteTimeUtc(definition.SourceArchive);
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.Where(d => !d.IsDeleted).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HatchPatternTable
    {
        readonly List<HatchPattern> _patterns = new List<HatchPattern>();
        internal HatchPatternTable() { Add("Solid"); }
        public int Count => _patterns.Count;
        public HatchPattern this[int index] => _patterns[index];
        /// <summary>
        /// The ignoreDeleted argument has no effect in this stub, and nothing here can delete a
        /// pattern. In RhinoCommon, passing true skips deleted patterns.
        /// </summary>
        public int Find(string name, bool ignoreDeleted) => FindName(name)?.Index ?? -1;
        public HatchPattern FindName(string name) => _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        internal int Add(string name)
        {
            var found = FindName(name);
            if (found != null) return found.Index;
            _patterns.Add(new HatchPattern(_patterns.Count, name));
            return _patterns.Count - 1;
        }
    }
}

namespace Rhino.DocObjects
{
    public class HatchPattern
    {
        internal HatchPattern(int index, string name) { Index = index; Name = name; }
        public int Index { get; }
        public string Name { get; }
    }
}
