// Stand-in for RhinoCommon's File3dm and TextLog (Rhino.FileIO), and the file's form of a block definition
// (Rhino.Geometry.InstanceDefinitionGeometry). A File3dm is a .3dm file read into memory by the same record
// reading as a document (ModelFile, ModelText), into a headless model that is no open document and raises no
// document events; its objects are the object table's records in file order (the document's objects, then
// the block definitions' objects); each plug-in's user table is kept by its id, not handed to the plug-in.
// Its textures are its materials' bitmap textures; the host embeds no files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.FileIO
{
    public class File3dm : IDisposable
    {
        readonly RhinoDoc _model;

        File3dm(RhinoDoc model, int archiveVersion, IEnumerable<Guid> plugIns)
        {
            _model = model;
            ArchiveVersion = archiveVersion;
            Objects = ModelFile.ObjectsToWrite(model, new FileWriteOptions()).Select(o => new File3dmObject(o)).ToList();
            AllInstanceDefinitions = new File3dmInstanceDefinitionTable(model.InstanceDefinitions.Select(d =>
                new InstanceDefinitionGeometry(d.Name, d.Id, d.GetObjects().Select(o => o.Id))));
            PlugInData = plugIns.Select(id => new File3dmPlugInData(id)).ToList();
            RenderTextures = Enumerable.Range(0, model.Materials.Count).Select(i => model.Materials[i])
                .Where(m => !m.IsDeleted && m.BitmapTexturePath != null).Select(m => new RenderTexture(m.BitmapTexturePath)).ToList();
        }

        /// <summary>The file read, or null when it is no readable .3dm file.</summary>
        public static File3dm Read(string path)
        {
            int version;
            using (var archive = new BinaryArchiveFile(path, BinaryArchiveMode.Read3dm))
                if (!archive.Open() || !archive.Reader.Read3dmStartSection(out version, out _)) return null;
            var model = new RhinoDoc(true, true);
            var plugIns = new List<Guid>();
            return ModelFile.Read(model, path, plugIns) ? new File3dm(model, version, plugIns) : null;
        }

        public int ArchiveVersion { get; }
        /// <summary>Every object of the object table, in file order.</summary>
        public IReadOnlyList<File3dmObject> Objects { get; }
        public LayerTable AllLayers => _model.Layers;
        public GroupTable AllGroups => _model.Groups;
        public File3dmInstanceDefinitionTable AllInstanceDefinitions { get; }
        public IEnumerable<File3dmEmbeddedFile> EmbeddedFiles => Enumerable.Empty<File3dmEmbeddedFile>();
        public IEnumerable<RenderTexture> RenderTextures { get; }
        public IEnumerable<File3dmPlugInData> PlugInData { get; }
        public void Dispose() { }
    }

    public class File3dmInstanceDefinitionTable : IEnumerable<InstanceDefinitionGeometry>
    {
        readonly List<InstanceDefinitionGeometry> _definitions;
        internal File3dmInstanceDefinitionTable(IEnumerable<InstanceDefinitionGeometry> definitions) { _definitions = definitions.ToList(); }
        public InstanceDefinitionGeometry FindId(Guid id) => _definitions.FirstOrDefault(d => d.Id == id);
        public IEnumerator<InstanceDefinitionGeometry> GetEnumerator() => _definitions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmObject
    {
        readonly RhinoObject _object;
        internal File3dmObject(RhinoObject o) { _object = o; }
        public Guid Id => _object.Id;
        public string Name => _object.Name;
        public ObjectAttributes Attributes => _object.CommittedAttributes;
        public GeometryBase Geometry => _object.Geometry;
    }

    public class File3dmPlugInData
    {
        internal File3dmPlugInData(Guid plugInId) { PlugInId = plugInId; }
        public Guid PlugInId { get; }
    }

    public class File3dmEmbeddedFile
    {
        readonly byte[] _content;
        internal File3dmEmbeddedFile(string filename, byte[] content) { Filename = filename; _content = content; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Filename { get; }
        public string Name => Path.GetFileName(Filename);
        public bool SaveToFile(string path) { File.WriteAllBytes(path, _content); return true; }
    }

    /// <summary>A text log: Print appends, ToString gives the text.</summary>
    public class TextLog
    {
        readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();
        public void Print(string text) => _text.Append(text);
        public override string ToString() => _text.ToString();
    }
}

namespace Rhino.Geometry
{
    public class InstanceDefinitionGeometry
    {
        readonly List<Guid> _objectIds;
        internal InstanceDefinitionGeometry(string name, Guid id, IEnumerable<Guid> objectIds) { Name = name; Id = id; _objectIds = objectIds.ToList(); }
        public string Name { get; }
        public Guid Id { get; }
        public Guid[] GetObjectIds() => _objectIds.ToArray();
    }
}
