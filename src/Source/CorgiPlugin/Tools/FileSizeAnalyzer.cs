/*
 * Builds a FileSizeReport for a saved .3dm file by reading the same path twice: once with
 * ArchiveScan for exact byte counts, and once with File3dm to learn what those bytes hold. Analyze
 * fills the table, object, texture and plug-in rows in that order, then records the elapsed time
 * and finalizes the report. Object records are matched to File3dm.Objects by position, and only
 * when the two counts agree. Layer, block and group totals are built from those per-object sizes.
 * Texture and plug-in rows combine exact archive sizes with measured payloads or positional
 * matches, and their details mark the values that do not add up to the file total.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Corgi;

static class FileSizeAnalyzer
{
  /// <summary>
  /// Only the file at path is read; the serial number and modified flag are copied into the report
  /// unchanged.
  /// </summary>
  public static FileSizeReport Analyze(string path, uint documentSerialNumber, bool documentModified)
  {
    // The UTC start time is used only to compute the duration; AnalyzedAt below uses local time.
    var started = DateTime.UtcNow;
    // The archive scan runs first, so an unreadable archive throws before File3dm loads the model.
    var scan = ArchiveScan.Read(path);
    using var model = File3dm.Read(path);
    // A null result from File3dm.Read is turned into an exception so callers never get a partial
    // report.
    if (model is null)
      throw new InvalidDataException("Rhino could not read the .3dm file.");

    var report = new FileSizeReport
    {
      Path = path,
      FileBytes = new FileInfo(path).Length,
      ArchiveVersion = model.ArchiveVersion,
      AnalyzedAt = DateTime.Now,
      DocumentSerialNumber = documentSerialNumber,
      DocumentModified = documentModified
    };

    BuildTableRows(report, scan);
    BuildObjectRows(report, scan, model);
    BuildTextureRows(report, scan, model);
    BuildPlugInRows(report, scan, model);
    report.AnalysisDuration = DateTime.UtcNow - started;
    report.SortAndFinalize();
    return report;
  }

  /// <summary>
  /// Adds one row per top-level type code, a row for the start section, and a row for any bytes
  /// left over.
  /// </summary>
  static void BuildTableRows(FileSizeReport report, ArchiveScan scan)
  {
    foreach (var item in scan.TopLevelBytes)
    {
      report.Tables.Add(new FileSizeItem
      {
        Name = ArchiveScan.TableName(item.Key),
        Bytes = item.Value,
        Detail = "Exact archive bytes",
        TotalBytes = report.FileBytes
      });
    }

    if (scan.StartSectionBytes > 0)
    {
      report.Tables.Add(new FileSizeItem
      {
        Name = "Start section",
        Bytes = scan.StartSectionBytes,
        Detail = "Archive header and application comments",
        TotalBytes = report.FileBytes
      });
    }

    // Example: in a 10,000-byte file with 9,200 chunk bytes and a 300-byte start section, an
    // overhead row of 500 is added; if the counted bytes reach or exceed the file size, no
    // overhead row is added.
    var accounted = report.Tables.Sum(item => item.Bytes);
    var overhead = report.FileBytes - accounted;
    if (overhead > 0)
    {
      report.Tables.Add(new FileSizeItem
      {
        Name = "Archive overhead / unclassified",
        Bytes = overhead,
        Detail = "Bytes outside recognized top-level chunks",
        TotalBytes = report.FileBytes
      });
    }
  }

  static void BuildObjectRows(FileSizeReport report, ArchiveScan scan, File3dm model)
  {
    // The loop below pairs records[i] with objects[i] by index, so both lists must stay in their
    // original order.
    var records = scan.RecordSizes(SyncHash.TCODE_OBJECT_RECORD);
    var objects = new List<File3dmObject>(model.Objects.Count);
    foreach (var obj in model.Objects)
      objects.Add(obj);

    // When the counts differ, each record is listed without an owner, and the layer, block and
    // group lists stay empty.
    report.ObjectRecordMappingValid = records.Count == objects.Count;
    if (!report.ObjectRecordMappingValid)
    {
      for (int i = 0; i < records.Count; i++)
      {
        report.Objects.Add(new FileObjectSizeItem
        {
          Name = "Unmapped archive object " + (i + 1),
          Type = "Unknown",
          Layer = "Unknown",
          Bytes = records[i],
          TotalBytes = report.FileBytes,
          Detail = "Record count did not match File3dm.Objects; ownership was not guessed."
        });
      }
      return;
    }

    // Maps each member object id to its block definition; if an id appears in more than one
    // definition, the last one read wins.
    var blockMembers = new Dictionary<Guid, InstanceDefinitionGeometry>();
    foreach (var block in model.AllInstanceDefinitions)
    {
      if (block is null) continue;
      var ids = block.GetObjectIds() ?? Array.Empty<Guid>();
      foreach (var id in ids) blockMembers[id] = block;
    }

    var layers = new Dictionary<int, FileSizeItem>();
    var blocks = new Dictionary<Guid, FileSizeItem>();
    var groups = new Dictionary<int, FileSizeItem>();

    for (int i = 0; i < objects.Count; i++)
    {
      var obj = objects[i];
      var bytes = records[i];
      // A null entry still gets a row, so its record's bytes stay in the object list.
      if (obj is null)
      {
        report.Objects.Add(new FileObjectSizeItem
        {
          Name = "Unreadable or deleted archive object " + (i + 1),
          Type = "Unknown",
          Layer = "Unknown",
          Bytes = bytes,
          TotalBytes = report.FileBytes,
          Detail = "The archive contains a record that File3dm did not materialize."
        });
        continue;
      }

      // The layer is looked up by index; its full path is preferred, with the plain name used when
      // the path is blank.
      var layer = model.AllLayers.FindIndex(obj.Attributes.LayerIndex);
      var layerName = layer is null ? "(missing layer)" : layer.FullPath;
      if (string.IsNullOrWhiteSpace(layerName) && layer is not null)
        layerName = layer.Name;
      blockMembers.TryGetValue(obj.Id, out var block);
      var objectName = ObjectDisplayName(obj, i);
      var type = obj.Geometry is null ? "Unknown" : obj.Geometry.GetType().Name;
      var item = new FileObjectSizeItem
      {
        Id = obj.Id,
        Name = objectName,
        Type = type,
        Layer = layerName,
        Bytes = bytes,
        TotalBytes = report.FileBytes,
        Detail = GeometryDetail(obj.Geometry),
        BlockDefinition = block?.Name
      };
      report.Objects.Add(item);

      // Layer totals are keyed by layer index, so every object whose layer is missing lands in a
      // single "(missing layer)" bucket.
      if (!layers.TryGetValue(obj.Attributes.LayerIndex, out var layerTotal))
      {
        layerTotal = new FileSizeItem { Name = layerName, TotalBytes = report.FileBytes, ObjectIds = new List<Guid>() };
        layers[obj.Attributes.LayerIndex] = layerTotal;
      }
      layerTotal.Bytes += bytes;
      layerTotal.Count++;
      layerTotal.ObjectIds.Add(obj.Id);

      // Block byte totals count only the definition's member objects; instances are counted in the
      // second pass.
      if (block is not null)
      {
        if (!blocks.TryGetValue(block.Id, out var blockTotal))
        {
          blockTotal = new FileSizeItem { Id = block.Id, Name = block.Name, TotalBytes = report.FileBytes, ObjectIds = new List<Guid>(), Detail = "Definition storage" };
          blocks[block.Id] = blockTotal;
        }
        blockTotal.Bytes += bytes;
        blockTotal.Count++;
      }

      // Group totals are inclusive: a 1,000-byte object in groups 2 and 5 adds 1,000 to each, so
      // group rows can add up to more than the file.
      var gids = obj.Attributes.GetGroupList() ?? Array.Empty<int>();
      foreach (var gid in gids)
      {
        if (!groups.TryGetValue(gid, out var groupTotal))
        {
          var group = model.AllGroups.FindIndex(gid);
          groupTotal = new FileSizeItem
          {
            Name = group is not null && !string.IsNullOrWhiteSpace(group.Name) ? group.Name : "Group " + gid,
            TotalBytes = report.FileBytes,
            ObjectIds = new List<Guid>(),
            Detail = "Inclusive total; objects may belong to multiple groups"
          };
          groups[gid] = groupTotal;
        }
        groupTotal.Bytes += bytes;
        groupTotal.Count++;
        groupTotal.ObjectIds.Add(obj.Id);
      }
    }

    // The second pass counts instance references per definition without adding bytes; a definition
    // that has instances but no members gets a new row here with 0 bytes.
    foreach (var obj in objects)
    {
      if (obj?.Geometry is not InstanceReferenceGeometry instance) continue;
      if (!blocks.TryGetValue(instance.ParentIdefId, out var block))
      {
        var definition = model.AllInstanceDefinitions.FindId(instance.ParentIdefId);
        block = new FileSizeItem
        {
          Id = instance.ParentIdefId,
          Name = definition is null ? "Unknown block" : definition.Name,
          TotalBytes = report.FileBytes,
          ObjectIds = new List<Guid>(),
          Detail = "Instance references"
        };
        blocks[instance.ParentIdefId] = block;
      }
      block.InstanceCount++;
      block.ObjectIds.Add(obj.Id);
    }

    // Details are written only after all counts are final; a count of 1 uses the singular form.
    foreach (var total in layers.Values)
    {
      total.Detail = total.Count + " object" + (total.Count == 1 ? string.Empty : "s");
      report.Layers.Add(total);
    }
    foreach (var total in blocks.Values)
    {
      total.Detail = total.Count + " definition member" + (total.Count == 1 ? string.Empty : "s") + ", " + total.InstanceCount + " instance" + (total.InstanceCount == 1 ? string.Empty : "s");
      report.Blocks.Add(total);
    }
    foreach (var total in groups.Values)
    {
      total.Detail = total.Count + " member" + (total.Count == 1 ? string.Empty : "s") + "; inclusive total";
      report.Groups.Add(total);
    }
  }

  static void BuildTextureRows(FileSizeReport report, ArchiveScan scan, File3dm model)
  {
    // The bitmap table size is exact archive bytes and is the only texture row that is part of the
    // file total.
    var imageTable = scan.TopLevelSize(SyncHash.TCODE_BITMAP_TABLE);
    if (imageTable > 0)
    {
      report.Textures.Add(new FileSizeItem
      {
        Name = "Embedded image / bitmap table",
        Bytes = imageTable,
        TotalBytes = report.FileBytes,
        Detail = "Exact compressed archive table size"
      });
    }

    // Names are compared case-insensitively, so a render texture whose file name matches an
    // embedded file, or an earlier texture, is not listed twice.
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var embedded in model.EmbeddedFiles)
    {
      var name = embedded.Filename ?? embedded.Name ?? "Embedded file";
      var estimatedPayload = MeasureEmbeddedPayload(embedded, name);
      report.Textures.Add(new FileSizeItem
      {
        Id = embedded.Id,
        Name = Path.GetFileName(name),
        Bytes = estimatedPayload,
        TotalBytes = report.FileBytes,
        Detail = "Embedded payload size after extraction; not additive to archive table bytes"
      });
      names.Add(name);
    }

    foreach (var texture in model.RenderTextures)
    {
      var name = texture.Filename;
      if (string.IsNullOrWhiteSpace(name) || !names.Add(name)) continue;
      // An external texture's size is read from disk at analysis time; a missing file gives 0
      // bytes.
      var exists = File.Exists(name);
      report.Textures.Add(new FileSizeItem
      {
        Id = texture.Id,
        Name = Path.GetFileName(name),
        Bytes = exists ? new FileInfo(name).Length : 0,
        TotalBytes = report.FileBytes,
        Detail = exists ? "External referenced texture; not stored in this .3dm total" : "Missing external referenced texture; not stored in this .3dm total"
      });
    }
  }

  static void BuildPlugInRows(FileSizeReport report, ArchiveScan scan, File3dm model)
  {
    // Plug-in entries and scanned sizes are paired by position. Example: with 3 entries and 2
    // sizes, the third row gets 0 bytes; with 2 entries and 3 sizes, the third row gets Guid.Empty
    // and is labelled "Unknown plug-in data".
    var plugIns = model.PlugInData.ToList();
    var sizes = scan.PlugInRecordSizes;
    var count = Math.Max(plugIns.Count, sizes.Count);
    for (int i = 0; i < count; i++)
    {
      var id = i < plugIns.Count ? plugIns[i].PlugInId : Guid.Empty;
      report.PlugIns.Add(new FileSizeItem
      {
        Id = id,
        Name = KnownPlugInName(id),
        Bytes = i < sizes.Count ? sizes[i] : 0,
        TotalBytes = report.FileBytes,
        Detail = id == Guid.Empty ? "Unmapped plug-in record" : id.ToString()
      });
    }
  }

  /// <summary>
  /// Measures a payload by saving it to a uniquely named temp file and reading its length; any
  /// failure returns 0.
  /// </summary>
  static long MeasureEmbeddedPayload(File3dmEmbeddedFile embedded, string originalName)
  {
    var extension = string.Empty;
    // If the name has invalid path characters, the extension stays empty and the temp file is
    // still created.
    try { extension = Path.GetExtension(originalName); }
    catch { }
    var temp = Path.Combine(Path.GetTempPath(), "corgi-filesize-" + Guid.NewGuid().ToString("N") + extension);
    try
    {
      if (embedded.SaveToFile(temp) && File.Exists(temp))
        return new FileInfo(temp).Length;
    }
    catch { }
    finally
    {
      // The delete runs in finally, so the temp file is removed even after the early return.
      try { if (File.Exists(temp)) File.Delete(temp); }
      catch { }
    }
    return 0;
  }

  /// <summary>
  /// Two fixed plug-in ids map to display names; any other non-empty id is shown as its GUID text.
  /// </summary>
  static string KnownPlugInName(Guid id)
  {
    if (id == new Guid("16592D58-4A2F-401D-BF5E-3B87741C1B1B"))
      return "Renderer Development Kit";
    if (id == new Guid("5DC0192D-73DC-44F5-9141-8E72542E792D"))
      return "Rhino Render";
    return id == Guid.Empty ? "Unknown plug-in data" : id.ToString();
  }

  /// <summary>
  /// Falls back from the object name, to the attribute name, to the geometry type plus a 1-based
  /// index, for example "Brep 4" for index 3.
  /// </summary>
  static string ObjectDisplayName(File3dmObject obj, int index)
  {
    if (!string.IsNullOrWhiteSpace(obj.Name)) return obj.Name;
    if (obj.Attributes is not null && !string.IsNullOrWhiteSpace(obj.Attributes.Name))
      return obj.Attributes.Name;
    return (obj.Geometry is null ? "Object" : obj.Geometry.GetType().Name) + " " + (index + 1);
  }

  static string GeometryDetail(GeometryBase geometry)
  {
    if (geometry is null) return "No readable geometry";
    if (geometry is Mesh mesh)
      return mesh.Vertices.Count.ToString("N0") + " vertices, " + mesh.Faces.Count.ToString("N0") + " faces";
    if (geometry is PointCloud cloud)
      return cloud.Count.ToString("N0") + " points";
    if (geometry is Brep brep)
      return brep.Faces.Count.ToString("N0") + " faces, " + brep.Edges.Count.ToString("N0") + " edges";
    if (geometry is SubD subD)
      return subD.Vertices.Count.ToString("N0") + " vertices, " + subD.Faces.Count.ToString("N0") + " faces";
    if (geometry is Extrusion extrusion)
      return extrusion.ProfileCount.ToString("N0") + " profiles";
    if (geometry is Curve curve)
      return curve.SpanCount.ToString("N0") + " spans";
    return "Saved object record includes geometry, attributes, cached meshes, and user data";
  }
}
