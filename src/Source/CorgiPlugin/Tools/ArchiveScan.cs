using System;
using System.Collections.Generic;
using System.IO;
using Rhino.FileIO;

namespace Corgi;

/// <summary>Exact byte spans for the top-level chunks in a Rhino .3dm archive.</summary>
sealed class ArchiveScan
{
  public Dictionary<uint, long> TopLevelBytes { get; } = new();
  public Dictionary<uint, List<long>> NestedRecordBytes { get; } = new();
  public List<long> PlugInRecordSizes { get; } = new();

  public long StartSectionBytes { get; private set; }

  public static ArchiveScan Read(string path)
  {
    var scan = new ArchiveScan();
    using var archive = new BinaryArchiveFile(path, BinaryArchiveMode.Read3dm);
    if (!archive.Open())
      throw new IOException("Could not open the .3dm archive for analysis.");

    var reader = archive.Reader;
    if (!reader.Read3dmStartSection(out _, out _))
      throw new InvalidDataException("The file does not contain a readable 3dm start section.");
    scan.StartSectionBytes = checked((long)reader.CurrentPosition);

    while (!reader.AtEnd())
    {
      var chunkStart = checked((long)reader.CurrentPosition);
      if (!reader.BeginRead3dmChunk(out var typeCode, out _))
        break;

      if (RecordTables.Contains(typeCode))
        scan.ScanNestedRecords(reader, typeCode);

      if (!reader.EndRead3dmChunk(true))
        throw new InvalidDataException("A 3dm archive chunk could not be completed at byte " + chunkStart + ".");

      var chunkEnd = checked((long)reader.CurrentPosition);
      scan.AddTopLevel(typeCode, chunkEnd - chunkStart);
      if (typeCode == 0x00007FFF)
        break;
      if (chunkEnd <= chunkStart)
        throw new InvalidDataException("The archive reader did not advance at byte " + chunkStart + ".");
    }

    return scan;
  }

  void ScanNestedRecords(BinaryArchiveReader reader, uint tableType)
  {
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

      if (tableType == 0x10000017)
      {
        if (typeCode == 0x20008080)
          pendingLibraryStart = start;
        else if (typeCode == 0x20000081)
        {
          PlugInRecordSizes.Add(end - (pendingLibraryStart >= 0 ? pendingLibraryStart : start));
          pendingLibraryStart = -1;
        }
      }

      if (typeCode == 0xFFFFFFFF)
        break;
      if (end <= start)
        throw new InvalidDataException("The nested archive reader did not advance at byte " + start + ".");
    }
  }

  public List<long> RecordSizes(uint recordType)
  {
    return NestedRecordBytes.TryGetValue(recordType, out var values) ? values : new List<long>();
  }

  public long TopLevelSize(uint typeCode)
  {
    return TopLevelBytes.TryGetValue(typeCode, out var bytes) ? bytes : 0;
  }

  void AddTopLevel(uint typeCode, long bytes)
  {
    TopLevelBytes.TryGetValue(typeCode, out var existing);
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

  static readonly HashSet<uint> RecordTables = new()
  {
    0x10000016, // image table
    0x10000010, // rendering material/table
    0x10000011, // layer table
    0x10000012, // light table
    0x10000013, // object table
    0x10000018, // group table
    0x10000019, // font table
    0x10000020, // dimension style table
    0x10000021, // block definition table
    0x10000022, // hatch pattern table
    0x10000023, // linetype table
    0x10000025, // texture mapping table
    0x10000026, // history record table
    0x10000017  // render content / plug-in data
  };

  public static string TableName(uint typeCode)
  {
    switch (typeCode)
    {
      case 0x10000014: return "Properties / preview";
      case 0x10000015: return "Document settings / views";
      case 0x10000016: return "Embedded images / bitmap table";
      case 0x10000025: return "Texture mappings";
      case 0x10000010: return "Materials";
      case 0x10000023: return "Linetypes";
      case 0x10000011: return "Layers";
      case 0x10000018: return "Groups";
      case 0x10000019: return "Fonts";
      case 0x10000020: return "Dimension styles";
      case 0x10000012: return "Lights";
      case 0x10000022: return "Hatch patterns";
      case 0x10000021: return "Block definitions";
      case 0x10000013: return "Objects";
      case 0x10000026: return "History records";
      case 0x10000017: return "Plug-in data / render content";
      case 0x00000001: return "Comments";
      case 0x00007FFF: return "End mark";
      default: return "Other archive section 0x" + typeCode.ToString("X8");
    }
  }
}
