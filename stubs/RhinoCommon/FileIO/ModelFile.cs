// Part of the Rhino host stand-in: reads and writes a document's file. A .3dm file is the real 3dm framing
// (start section, comment chunk, tables of records, one user table per plug-in written by its
// WriteDocument, end mark) holding each record's plain text form (ModelText); any other file is a text
// model, one record a line, with plug-in data as "plugin <id> <base64>" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.FileIO
{
    internal static class ModelFile
    {
        const string Header = "3D Geometry File Format ";
        static readonly uint[] RecordTables = { TypeCode.SettingsTable, TypeCode.MaterialTable, TypeCode.LayerTable, TypeCode.GroupTable, TypeCode.InstanceDefinitionTable };
        static readonly Dictionary<uint, uint> RecordTypeOfTable = new Dictionary<uint, uint>
        {
            [TypeCode.SettingsTable] = TypeCode.SettingsRecord, [TypeCode.MaterialTable] = TypeCode.MaterialRecord,
            [TypeCode.LayerTable] = TypeCode.LayerRecord, [TypeCode.GroupTable] = TypeCode.GroupRecord,
            [TypeCode.InstanceDefinitionTable] = TypeCode.InstanceDefinitionRecord,
        };

        internal static bool Is3dm(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                var buffer = new byte[Header.Length];
                return fs.Read(buffer, 0, buffer.Length) == buffer.Length && Encoding.ASCII.GetString(buffer) == Header;
            }
        }

        /// <summary>Reads a file into the document; given a list, plug-in data is not read but its plug-in ids listed.</summary>
        internal static bool Read(RhinoDoc doc, string path, List<Guid> plugInData = null)
        {
            try
            {
                if (Is3dm(path)) Read3dm(doc, path, plugInData); else ReadText(doc, path);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                RhinoApp.WriteLine("Error reading " + path + ": " + e.Message);
                return false;
            }
        }

        internal static void Write(RhinoDoc doc, string path, FileWriteOptions options)
        {
            options = options ?? new FileWriteOptions();
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            if (string.Equals(Path.GetExtension(path), ".3dm", StringComparison.OrdinalIgnoreCase)) Write3dm(doc, path, options);
            else WriteText(doc, path, options);
        }

        /// <summary>The document's objects, then the block definitions' objects (in the object table, as Rhino writes them).</summary>
        internal static IEnumerable<RhinoObject> ObjectsToWrite(RhinoDoc doc, FileWriteOptions options) =>
            doc.Objects.All.Where(o => !o.IsReference && (!options.WriteSelectedObjectsOnly || o.IsSelected(false) != 0))
                .Concat(doc.InstanceDefinitions.SelectMany(d => d.GetObjects()));

        static IEnumerable<PlugIn> PlugInsWriting(FileWriteOptions options) => PlugIn.Loaded.Where(p => p.CallShouldWriteDocument(options));

        // ---- text model
        static void ReadText(RhinoDoc doc, string path)
        {
            var pluginData = new List<string[]>();
            foreach (var line in File.ReadAllLines(path))
            {
                var tokens = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 1 && tokens[0] == "plugin") pluginData.Add(tokens);
                else ModelText.ReadRecord(doc, line);
            }
            foreach (var p in pluginData)
            {
                var plugin = PlugIn.Loaded.FirstOrDefault(x => x.Id == Guid.Parse(p[1]));
                if (plugin == null) continue;
                using (var ms = new MemoryStream(Convert.FromBase64String(p.Length > 2 ? p[2] : "")))
                    plugin.CallReadDocument(doc, new BinaryArchiveReader(ms), new FileReadOptions());
            }
        }

        static void WriteText(RhinoDoc doc, string path, FileWriteOptions options)
        {
            var lines = new List<string>();
            foreach (var writer in ModelText.RecordWriters) lines.AddRange(writer.Value(doc));
            lines.AddRange(ObjectsToWrite(doc, options).Select(ModelText.ObjectText));
            foreach (var plugin in PlugInsWriting(options))
            {
                using (var ms = new MemoryStream())
                {
                    plugin.CallWriteDocument(doc, new BinaryArchiveWriter(ms), options);
                    lines.Add("plugin " + plugin.Id + " " + Convert.ToBase64String(ms.ToArray()));
                }
            }
            File.WriteAllLines(path, lines);
        }

        // ---- .3dm container
        static void Write3dm(RhinoDoc doc, string path, FileWriteOptions options)
        {
            using (var fs = File.Create(path))
            {
                var w = new BinaryArchiveWriter(fs);
                w.WriteBytes(Encoding.ASCII.GetBytes(Header + (options.FileVersion * 10).ToString().PadLeft(8)));
                w.BeginChunk(TypeCode.Comment); w.WriteString("Written by the Rhino host stand-in."); w.EndChunk();
                w.BeginChunk(TypeCode.PropertiesTable);
                w.BeginChunk(TypeCode.PropertiesApplication); w.WriteString("RhinoHost"); w.EndChunk();
                w.WriteShortChunk(TypeCode.EndOfTable, 0);
                w.EndChunk();
                foreach (var table in RecordTables)
                {
                    var records = ModelText.RecordWriters.Where(r => r.Key == table).SelectMany(r => r.Value(doc)).ToList();
                    if (records.Count == 0 && table != TypeCode.SettingsTable && table != TypeCode.LayerTable) continue;
                    w.BeginChunk(table);
                    foreach (var record in records) { w.BeginChunk(RecordTypeOfTable[table]); w.WriteString(record); w.EndChunk(); }
                    w.WriteShortChunk(TypeCode.EndOfTable, 0);
                    w.EndChunk();
                }
                w.BeginChunk(TypeCode.ObjectTable);
                foreach (var o in ObjectsToWrite(doc, options))
                {
                    w.BeginChunk(TypeCode.ObjectRecord);
                    w.WriteShortChunk(TypeCode.ObjectRecordType, (long)o.ObjectType);
                    w.BeginChunk(TypeCode.OpenNurbsClass);
                    // The class id is always the empty id here, while Rhino writes the id of the
                    // geometry's openNURBS class; ReadObjectRecord skips this chunk and reads only
                    // the class data.
                    w.BeginChunk(TypeCode.OpenNurbsClassUuid); w.WriteGuid(Guid.Empty); w.EndChunk();
                    w.BeginChunk(TypeCode.OpenNurbsClassData); w.WriteString(ModelText.GeometryText(o.Geometry)); w.EndChunk();
                    w.WriteShortChunk(TypeCode.OpenNurbsClassEnd, 0);
                    w.EndChunk();
                    w.BeginChunk(TypeCode.ObjectRecordAttributes);
                    w.WriteInt(1); w.WriteGuid(o.Id); w.WriteString(ModelText.AttributesText(doc, o.CommittedAttributes));
                    w.EndChunk();
                    w.WriteShortChunk(TypeCode.ObjectRecordEnd, 0);
                    w.EndChunk();
                }
                w.WriteShortChunk(TypeCode.EndOfTable, 0);
                w.EndChunk();
                foreach (var plugin in PlugInsWriting(options))
                {
                    w.BeginChunk(TypeCode.UserTable);
                    w.BeginChunk(TypeCode.UserTableUuid); w.WriteGuid(plugin.Id); w.EndChunk();
                    w.BeginChunk(TypeCode.UserRecord); plugin.CallWriteDocument(doc, w, options); w.EndChunk();
                    w.WriteShortChunk(TypeCode.EndOfTable, 0);
                    w.EndChunk();
                }
                w.BeginChunk(TypeCode.EndOfFile); w.WriteInt64(fs.Position + 8); w.EndChunk();
            }
        }

        static void Read3dm(RhinoDoc doc, string path, List<Guid> plugInData)
        {
            using (var fs = File.OpenRead(path))
            {
                var r = new BinaryArchiveReader(fs);
                if (!r.Read3dmStartSection(out _, out _)) throw new InvalidDataException("Not a readable .3dm file");
                while (!r.AtEnd() && r.BeginRead3dmChunk(out var table, out _))
                {
                    if (table == TypeCode.EndOfFile) { r.EndRead3dmChunk(true); break; }
                    if (table == TypeCode.UserTable) ReadUserTable(doc, r, plugInData);
                    else if (table == TypeCode.ObjectTable || RecordTypeOfTable.ContainsKey(table))
                    {
                        while (!r.AtEnd() && r.BeginRead3dmChunk(out var record, out _))
                        {
                            if (record == TypeCode.ObjectRecord) ModelText.ReadRecord(doc, ReadObjectRecord(r));
                            else if (record != TypeCode.EndOfTable) ModelText.ReadRecord(doc, r.ReadString());
                            r.EndRead3dmChunk(true);
                            if (record == TypeCode.EndOfTable) break;
                        }
                    }
                    r.EndRead3dmChunk(true);
                }
            }
        }

        static string ReadObjectRecord(BinaryArchiveReader r)
        {
            string geometry = null, attributes = null;
            while (!r.AtEnd() && r.BeginRead3dmChunk(out var part, out _))
            {
                if (part == TypeCode.OpenNurbsClass)
                {
                    while (!r.AtEnd() && r.BeginRead3dmChunk(out var inner, out _))
                    {
                        if (inner == TypeCode.OpenNurbsClassData) geometry = r.ReadString();
                        r.EndRead3dmChunk(true);
                    }
                }
                else if (part == TypeCode.ObjectRecordAttributes)
                {
                    r.ReadInt(); r.ReadGuid();
                    attributes = r.ReadString();
                }
                r.EndRead3dmChunk(true);
            }
            if (geometry == null) throw new InvalidDataException("An object record has no geometry");
            return geometry + " " + attributes;
        }

        static void ReadUserTable(RhinoDoc doc, BinaryArchiveReader r, List<Guid> plugInData)
        {
            PlugIn plugin = null;
            while (!r.AtEnd() && r.BeginRead3dmChunk(out var part, out _))
            {
                if (part == TypeCode.UserTableUuid && plugInData != null) plugInData.Add(r.ReadGuid());
                else if (part == TypeCode.UserTableUuid) { var id = r.ReadGuid(); plugin = PlugIn.Loaded.FirstOrDefault(p => p.Id == id); }
                else if (part == TypeCode.UserRecord && plugin != null) plugin.CallReadDocument(doc, r, new FileReadOptions());
                r.EndRead3dmChunk(true);
            }
        }
    }
}
