/*
 * Measures the exact byte length of chunks in a Rhino .3dm archive by noting the reader position
 * before a chunk is begun and after it is ended. Read consumes the start section, then walks
 * top-level chunks and adds each one's span to a per-type total. For table chunks listed in
 * RecordTables it first descends with ScanNestedRecords while the chunk is still open, recording
 * each nested record's size and, in the user table, the combined span of each UUID record with the
 * user record that follows it. Scanning stops at the end mark, at the end of the reader or when a
 * chunk cannot be begun; a chunk that cannot be ended or that does not advance the reader throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.FileIO;

namespace Corgi;

/// <summary>Exact byte spans for the top-level chunks in a Rhino .3dm archive.</summary>
sealed class ArchiveScan
{
  /// <summary>
  /// Summed byte length per top-level type code; a code seen more than once is added to, not
  /// replaced.
  /// </summary>
  public Dictionary<uint, long> TopLevelBytes { get; } = new();
  /// <summary>
  /// One entry per nested record in reading order, keyed by the record's own type code and pooled
  /// across all scanned tables.
  /// </summary>
  public Dictionary<uint, List<long>> NestedRecordBytes { get; } = new();
  /// <summary>
  /// Plug-in entry sizes from the user table in archive order; each spans from a UUID record
  /// through the next user record when both are present.
  /// </summary>
  public List<long> PlugInRecordSizes { get; } = new();

  /// <summary>
  /// Reader offset just after the start section, which is also that section's byte count measured
  /// from the beginning of the archive.
  /// </summary>
  public long StartSectionBytes { get; private set; }

  public static ArchiveScan Read(string path)
  {
    var scan = new ArchiveScan();
    using var archive = new BinaryArchiveFile(path, BinaryArchiveMode.Read3dm);
    if (!archive.Open())
      throw new IOException("Could not open the .3dm archive for analysis.");

    var reader = archive.Reader;
    // The start section has to be consumed before the chunk loop can begin; its contents are
    // discarded.
    if (!reader.Read3dmStartSection(out _, out _))
      throw new InvalidDataException("The file does not contain a readable 3dm start section.");
    // The checked cast throws an OverflowException instead of wrapping if the position does not
    // fit in a long.
    scan.StartSectionBytes = checked((long)reader.CurrentPosition);

    while (!reader.AtEnd())
    {
      var chunkStart = checked((long)reader.CurrentPosition);
      // A chunk that cannot be begun ends the scan without an error; any bytes after it are left
      // uncounted.
      if (!reader.BeginRead3dmChunk(out var typeCode, out _))
        break;

      // Nested records are read between Begin and End, while the reader is still inside the table
      // chunk.
      if (RecordTables.Contains(typeCode))
        scan.ScanNestedRecords(reader, typeCode);

      if (!reader.EndRead3dmChunk(true))
        throw new InvalidDataException("A 3dm archive chunk could not be completed at byte " + chunkStart + ".");

      var chunkEnd = checked((long)reader.CurrentPosition);
      // Example: a chunk that begins at offset 1000 and leaves the reader at 1500 adds 500 bytes
      // to its type code, header included.
      scan.AddTopLevel(typeCode, chunkEnd - chunkStart);
      // The end mark is added before the loop stops, so it still gets its own entry.
      if (typeCode == SyncHash.TCODE_ENDOFFILE)
        break;
      // Stops an endless loop if the reader reports a chunk but does not move past it.
      if (chunkEnd <= chunkStart)
        throw new InvalidDataException("The archive reader did not advance at byte " + chunkStart + ".");
    }

    return scan;
  }

  /// <summary>
  /// Each nested record is begun and then ended at once, so its body is skipped and its size is
  /// measured the same way as a top-level chunk.
  /// </summary>
  void ScanNestedRecords(BinaryArchiveReader reader, uint tableType)
  {
    // -1 means no UUID record is waiting to be paired with a user record.
    long pendingLibraryStart = -1;
    while (!reader.AtEnd())
    {
      var start = checked((long)reader.CurrentPosition);
      if (!reader.BeginRead3dmChunk(out var typeCode, out _))
        break;
      if (!reader.EndRead3dmChunk(true))
        throw new InvalidDataException("A nested 3dm record could not be completed at byte " + start + ".");

      var end = checked((long)reader.CurrentPosition);
      AddRecord(typeCode, end - start);

      if (tableType == SyncHash.TCODE_USER_TABLE)
      {
        if (typeCode == SyncHash.TCODE_USER_TABLE_UUID)
          pendingLibraryStart = start;
        else if (typeCode == SyncHash.TCODE_USER_RECORD)
        {
          // Example: a UUID record that starts at 200 and a user record that ends at 350 give 150
          // bytes; a user record with no UUID before it counts only its own span.
          PlugInRecordSizes.Add(end - (pendingLibraryStart >= 0 ? pendingLibraryStart : start));
          pendingLibraryStart = -1;
        }
      }

      // The end-of-table record has already been added by AddRecord before the loop stops.
      if (typeCode == SyncHash.TCODE_ENDOFTABLE)
        break;
      if (end <= start)
        throw new InvalidDataException("The nested archive reader did not advance at byte " + start + ".");
    }
  }

  public List<long> RecordSizes(uint recordType)
  {
    // Returns the stored list itself, or a new empty list for a type that was never seen.
    return NestedRecordBytes.TryGetValue(recordType, out var values) ? values : new List<long>();
  }

  public long TopLevelSize(uint typeCode)
  {
    return TopLevelBytes.TryGetValue(typeCode, out var bytes) ? bytes : 0;
  }

  void AddTopLevel(uint typeCode, long bytes)
  {
    TopLevelBytes.TryGetValue(typeCode, out var existing);
    // A missing key starts from the default of 0; negative lengths are clamped to 0.
    TopLevelBytes[typeCode] = existing + Math.Max(0, bytes);
  }

  void AddRecord(uint typeCode, long bytes)
  {
    if (!NestedRecordBytes.TryGetValue(typeCode, out var values))
    {
      values = new List<long>();
      NestedRecordBytes[typeCode] = values;
    }
    values.Add(Math.Max(0, bytes));
  }

  /// <summary>
  /// Table chunks whose contents are walked record by record; every other top-level chunk is
  /// measured only as a whole.
  /// </summary>
  static readonly HashSet<uint> RecordTables = new()
  {
    SyncHash.TCODE_BITMAP_TABLE, // image table
    SyncHash.TCODE_MATERIAL_TABLE, // rendering material/table
    SyncHash.TCODE_LAYER_TABLE, // layer table
    SyncHash.TCODE_LIGHT_TABLE, // light table
    SyncHash.TCODE_OBJECT_TABLE, // object table
    SyncHash.TCODE_GROUP_TABLE, // group table
    SyncHash.TCODE_FONT_TABLE, // font table
    SyncHash.TCODE_DIMSTYLE_TABLE, // dimension style table
    SyncHash.TCODE_INSTANCE_DEFINITION_TABLE, // block definition table
    SyncHash.TCODE_HATCHPATTERN_TABLE, // hatch pattern table
    SyncHash.TCODE_LINETYPE_TABLE, // linetype table
    SyncHash.TCODE_TEXTURE_MAPPING_TABLE, // texture mapping table
    SyncHash.TCODE_HISTORYRECORD_TABLE, // history record table
    SyncHash.TCODE_USER_TABLE  // render content / plug-in data
  };

  public static string TableName(uint typeCode)
  {
    switch (typeCode)
    {
      case SyncHash.TCODE_PROPERTIES_TABLE: return "Properties / preview";
      case SyncHash.TCODE_SETTINGS_TABLE: return "Document settings / views";
      case SyncHash.TCODE_BITMAP_TABLE: return "Embedded images / bitmap table";
      case SyncHash.TCODE_TEXTURE_MAPPING_TABLE: return "Texture mappings";
      case SyncHash.TCODE_MATERIAL_TABLE: return "Materials";
      case SyncHash.TCODE_LINETYPE_TABLE: return "Linetypes";
      case SyncHash.TCODE_LAYER_TABLE: return "Layers";
      case SyncHash.TCODE_GROUP_TABLE: return "Groups";
      case SyncHash.TCODE_FONT_TABLE: return "Fonts";
      case SyncHash.TCODE_DIMSTYLE_TABLE: return "Dimension styles";
      case SyncHash.TCODE_LIGHT_TABLE: return "Lights";
      case SyncHash.TCODE_HATCHPATTERN_TABLE: return "Hatch patterns";
      case SyncHash.TCODE_INSTANCE_DEFINITION_TABLE: return "Block definitions";
      case SyncHash.TCODE_OBJECT_TABLE: return "Objects";
      case SyncHash.TCODE_HISTORYRECORD_TABLE: return "History records";
      case SyncHash.TCODE_USER_TABLE: return "Plug-in data / render content";
      case SyncHash.TCODE_COMMENTBLOCK: return "Comments";
      case SyncHash.TCODE_ENDOFFILE: return "End mark";
      // Unknown codes are shown as eight hex digits, for example 255 becomes "Other archive
      // section 0x000000FF".
      default: return "Other archive section 0x" + typeCode.ToString("X8");
    }
  }
}
