// Stand-in for RhinoCommon's RhinoDoc (namespace Rhino): the document with its tables, its file and the
// document events Rhino raises. Files are read and written by Rhino.FileIO.ModelFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc : IDisposable
    {
        static readonly List<RhinoDoc> Documents = new List<RhinoDoc>();
        static uint _nextSerial = 1;

        public static RhinoDoc ActiveDoc { get; internal set; }
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;

        /// <summary>A model (a File3dm's records) is no open document and raises no document events.</summary>
        internal RhinoDoc(bool headless, bool model = false)
        {
            RuntimeSerialNumber = _nextSerial++;
            IsHeadless = headless;
            IsModel = model;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Layers.Add(new Layer { Name = "Default" });
            if (!model) Documents.Add(this);
            Modified = false;
        }

        public uint RuntimeSerialNumber { get; }
        public bool IsHeadless { get; }
        internal bool IsModel { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public StringTable Strings { get; } = new StringTable();
        public ViewTable Views { get; }
        public NamedConstructionPlaneTable NamedConstructionPlanes { get; } = new NamedConstructionPlaneTable();
        NamedLayerStateTable _namedLayerStates;
        public NamedLayerStateTable NamedLayerStates => _namedLayerStates ?? (_namedLayerStates = new NamedLayerStateTable(this));
        public NamedViewTable NamedViews { get; } = new NamedViewTable();
        public Render.RenderSettings RenderSettings { get; } = new Render.RenderSettings();
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public HatchPatternTable HatchPatterns { get; } = new HatchPatternTable();
        MaterialTable _materials;
        public MaterialTable Materials => _materials ?? (_materials = new MaterialTable(this));
        Render.RenderMaterialTable _renderMaterials;
        public Render.RenderMaterialTable RenderMaterials => _renderMaterials ?? (_renderMaterials = new Render.RenderMaterialTable(this));
        public Worksession Worksession { get; } = new Worksession();
        public string Path { get; internal set; }
        public string Name => Path == null ? null : System.IO.Path.GetFileName(Path);
        public bool Modified { get; set; }
        uint _undoRecords;
        /// <summary>Undo is not kept: a record is only numbered.</summary>
        public bool UndoRecordingEnabled { get; set; } = true;
        public uint BeginUndoRecord(string description) => ++_undoRecords;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= _undoRecords;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1);
        EarthAnchorPoint _earthAnchorPoint = new EarthAnchorPoint();
        /// <summary>A copy of the document's earth anchor point; assigning one keeps a copy of it.</summary>
        public EarthAnchorPoint EarthAnchorPoint { get { return _earthAnchorPoint.Copy(); } set { _earthAnchorPoint = value.Copy(); } }

        public static RhinoDoc[] OpenDocuments() => Documents.ToArray();
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => Documents.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        /// <summary>Opens a model without making it the active document.</summary>
        public static RhinoDoc OpenHeadless(string file3dmPath)
        {
            if (!File.Exists(file3dmPath)) return null;
            var doc = new RhinoDoc(true);
            if (!ModelFile.Read(doc, file3dmPath)) { doc.Dispose(); return null; }
            doc.Path = file3dmPath;
            doc.Modified = false;
            return doc;
        }

        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            try { ModelFile.Write(this, path, options); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void Dispose()
        {
            if (!Documents.Remove(this)) return;
            if (!IsHeadless) CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = null;
        }

        /// <summary>
        /// This stub ignores modelUnits and always names ModelUnitSystem, unlike RhinoCommon, which
        /// names PageUnitSystem when modelUnits is false.
        /// </summary>
        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
        {
            string name;
            if (abbreviate)
            {
                switch (ModelUnitSystem)
                {
                    case UnitSystem.Millimeters: name = "mm"; break;
                    case UnitSystem.Centimeters: name = "cm"; break;
                    case UnitSystem.Meters: name = "m"; break;
                    case UnitSystem.Kilometers: name = "km"; break;
                    case UnitSystem.Inches: name = "in"; break;
                    case UnitSystem.Feet: name = "ft"; break;
                    default: name = ModelUnitSystem.ToString().ToLowerInvariant(); break;
                }
                return name;
            }
            name = ModelUnitSystem.ToString();
            if (singular && name.EndsWith("s")) name = name.Substring(0, name.Length - (name == "Inches" ? 2 : 1));
            if (name == "Feet" && singular) name = "Foot";
            return capitalize ? name : name.ToLowerInvariant();
        }

        // ---- the host's side: creating, opening and closing the active document
        internal static RhinoDoc NewActive()
        {
            ActiveDoc?.Dispose();
            ActiveDoc = new RhinoDoc(false);
            return ActiveDoc;
        }

        internal static bool OpenActive(string path)
        {
            if (!File.Exists(path)) { RhinoApp.WriteLine("File not found: " + path); return false; }
            var doc = NewActive();
            if (!ModelFile.Read(doc, path)) { RhinoApp.WriteLine("Unable to open " + path); return false; }
            doc.Path = System.IO.Path.GetFullPath(path);
            doc.Modified = false;
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, doc.Path, false, false));
            return true;
        }

        internal static void RaiseAddRhinoObject(RhinoObject o) { if (o.Document?.IsModel != true) AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs(o)); }
        internal static void RaiseDeleteRhinoObject(RhinoObject o) => DeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs(o));
        internal static void RaiseReplaceRhinoObject(RhinoObject oldObject, RhinoObject newObject) =>
            ReplaceRhinoObject?.Invoke(null, new RhinoReplaceObjectEventArgs(oldObject, newObject));
        internal static void RaiseModifyObjectAttributes(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(null, new RhinoModifyObjectAttributesEventArgs(o, oldAttributes, newAttributes));
        internal static void RaiseBeforeTransformObjects(RhinoObject[] objects, Transform xform, bool copy) =>
            BeforeTransformObjects?.Invoke(null, new RhinoTransformObjectsEventArgs(objects, xform, copy));
    }
}
