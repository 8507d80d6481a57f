/*
 * Compares the objects of an older .3dm file with those of the open Rhino document and reports on
 * the command line which object ids were added, changed or deleted. RunCommand writes the current
 * document to a temporary .3dm. Get3dmChunkHashes then walks each archive's top-level chunks,
 * steps into the object table, and keys each object record's raw bytes (typecode plus body, built
 * by ReadChunkData) by the id that ObjectRecordId finds in its attributes chunk.
 * CompareDictionaries matches the two maps by id and compares the bytes. A separate path,
 * DumpHeader with ReadChunksRecursive and PrintChunkInfo, writes one text line per visited chunk
 * to a TextLog, using TypecodeName for readable names, and both paths rely on the chunk-length
 * width that SizeofChunkLength derives from the archive version.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corgi
{
  /// <summary>
  /// Rhino command whose constants and static helpers are public, so DumpHeader,
  /// ReadChunksRecursive, TypecodeName and SizeofChunkLength can be called without running the
  /// command.
  /// </summary>
  public class SyncHash : Command
  {
    /// <summary>
    /// Each construction overwrites Instance, so it refers to the most recently created SyncHash.
    /// </summary>
    public SyncHash()
    { Instance = this; 

    }

    ///<summary>The only instance of this command.</summary>
    public static SyncHash Instance
    {
      // Only the constructor assigns this, through the private setter.
      get; private set;
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "SyncHash";

    /// <summary>
    /// Asks for the older file, snapshots the document to a temporary file, then compares the two.
    /// It returns Cancel if the dialog is dismissed and Failure if the snapshot cannot be written.
    /// Otherwise it returns Success after the report is printed. The mode argument is not
    /// consulted.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The filter limits the dialog to .3dm files, the only format Get3dmChunkHashes can read.
      var older = new Rhino.UI.OpenFileDialog { Title = "Older .3dm to compare", Filter = "Rhino 3D Models (*.3dm)|*.3dm" };
      // Dismissing the dialog returns before anything is written to disk.
      if (!older.ShowOpenDialog())
        return Result.Cancel;
      // the document as it is now, saved or not
      var current = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".3dm");
      // The temporary name is a new Guid in the system temp folder, so repeated runs do not
      // collide. Writing uses default FileWriteOptions, and on failure the method returns before
      // any comparison.
      if (!doc.Write3dmFile(current, new FileWriteOptions()))
        return Result.Failure;
      // Argument order matters. The older file's map becomes oldData and the snapshot's becomes
      // newData, so an object present only in the document is reported as added, and one present
      // only in the older file as deleted.
      CompareDictionaries(Get3dmChunkHashes(older.FileName), Get3dmChunkHashes(current));
      // Deleted only after both maps are built, because Get3dmChunkHashes reads the snapshot back
      // from disk.
      System.IO.File.Delete(current);
      return Result.Success;
    }

    /// <summary>
    /// Chunk typecodes of the 3dm format. The reading code tests only TCODE_SHORT,
    /// TCODE_OBJECT_TABLE, TCODE_OBJECT_RECORD, TCODE_OBJECT_RECORD_ATTRIBUTES,
    /// TCODE_OBJECT_RECORD_END, TCODE_USER_TABLE, TCODE_USER_TABLE_UUID, TCODE_ENDOFTABLE and
    /// TCODE_ENDOFFILE. The rest serve as names in TypecodeName.
    /// </summary>
    public const uint TCODE_COMMENTBLOCK = 1;
    public const uint TCODE_ENDOFFILE = 0x00007FFF;
    public const uint TCODE_ENDOFFILE_GOO = 0x00007FFE;
    public const uint TCODE_LEGACY_GEOMETRY = 0x00010000;
    public const uint TCODE_OPENNURBS_OBJECT = 0x00020000;
    public const uint TCODE_GEOMETRY = 0x00100000;
    public const uint TCODE_ANNOTATION = 0x00200000;
    public const uint TCODE_DISPLAY = 0x00400000;
    public const uint TCODE_RENDER = 0x00800000;
    public const uint TCODE_INTERFACE = 0x02000000;
    public const uint TCODE_TOLERANCE = 0x08000000;
    public const uint TCODE_TABLE = 0x10000000;
    public const uint TCODE_TABLEREC = 0x20000000;
    public const uint TCODE_USER = 0x40000000;
    /// <summary>
    /// High-bit flag tested by IsShortChunk. A typecode with this bit set marks a short chunk,
    /// whose value sits in the header and which has no body. For example, TCODE_OBJECT_RECORD_TYPE
    /// 0x82000071 is short, while TCODE_OBJECT_RECORD 0x20008070 is not.
    /// </summary>
    public const uint TCODE_SHORT = 0x80000000;
    public const uint TCODE_CRC = 0x00008000;
    public const uint TCODE_ANONYMOUS_CHUNK = 0x40008000;
    public const uint TCODE_UTF8_STRING_CHUNK = 0x40008001;
    public const uint TCODE_MODEL_ATTRIBUTES_CHUNK = 0x40008002;
    public const uint TCODE_DICTIONARY = 0x40008010;
    public const uint TCODE_DICTIONARY_ID = 0x40008011;
    public const uint TCODE_DICTIONARY_ENTRY = 0x40008012;
    public const uint TCODE_DICTIONARY_END = 0xC0000013;
    public const uint TCODE_XDATA = 0x40000001;

    /// <summary>
    /// Top-level table typecodes. Get3dmChunkHashes enters only TCODE_OBJECT_TABLE and reads every
    /// other table as one opaque block of bytes.
    /// </summary>
    public const uint TCODE_MATERIAL_TABLE = 0x10000010;         // anonymous table of materials
    public const uint TCODE_LAYER_TABLE = 0x10000011;            // anonymous table of layers
    public const uint TCODE_LIGHT_TABLE = 0x10000012;            // anonymous table of lights
    public const uint TCODE_OBJECT_TABLE = 0x10000013;           // anonymous table of objects
    public const uint TCODE_PROPERTIES_TABLE = 0x10000014;       // anonymous table of group properties
    public const uint TCODE_SETTINGS_TABLE = 0x10000015;         // anonymous table of group settings
    public const uint TCODE_BITMAP_TABLE = 0x10000016;           // anonymous table of bitmaps
    public const uint TCODE_USER_TABLE = 0x10000017;             // anonymous table of user data
    public const uint TCODE_GROUP_TABLE = 0x10000018;            // anonymous table of groups
    public const uint TCODE_FONT_TABLE = 0x10000019;		    // anonymous table of fonts
    public const uint TCODE_DIMSTYLE_TABLE = 0x10000020;        // anonymous table of dimension styles
    public const uint TCODE_INSTANCE_DEFINITION_TABLE = 0x10000021; // anonymous table of instance definitions
    public const uint TCODE_HATCHPATTERN_TABLE = 0x10000022;       // anonymous table of hatch patterns
    public const uint TCODE_LINETYPE_TABLE = 0x10000023;       // anonymous table of line types
    public const uint TCODE_OBSOLETE_LAYERSET_TABLE = 0x10000024;       // anonymous table of layer sets
    public const uint TCODE_TEXTURE_MAPPING_TABLE = 0x10000025; // anonymous table of custom texture mappings
    public const uint TCODE_HISTORYRECORD_TABLE = 0x10000026; // anonymous table of construction history

    /// <summary>
    /// All 32 bits are set, including TCODE_SHORT, so both readers treat the end-of-table marker as
    /// a short chunk with no body to read.
    /// </summary>
    public const uint TCODE_ENDOFTABLE = 0xFFFFFFFF;

    public const uint TCODE_PROPERTIES_REVISIONHISTORY = 0x20008021;
    public const uint TCODE_PROPERTIES_NOTES = 0x20008022;        // notes string
    public const uint TCODE_PROPERTIES_PREVIEWIMAGE = 0x20008023;        // preview image (bitmap)
    public const uint TCODE_PROPERTIES_APPLICATION = 0x20008024;        // who created this file
    public const uint TCODE_PROPERTIES_COMPRESSED_PREVIEWIMAGE = 0x20008025;  // preview image (compressed bitmap)

    /// <summary>
    /// Any typecode whose top hex digit is 8 or more has bit 31 set, so IsShortChunk treats it as
    /// short. This code and TCODE_SETTINGS_CURRENT_LAYER_INDEX are examples.
    /// </summary>
    public const uint TCODE_PROPERTIES_OPENNURBS_VERSION = 0xA0000026;

    public const uint TCODE_PROPERTIES_AS_FILE_NAME = 0x20008027; // file name

    public const uint TCODE_SETTINGS_PLUGINLIST = 0x20008135;
    public const uint TCODE_SETTINGS_UNITSANDTOLS = 0x20008031;
    public const uint TCODE_SETTINGS_RENDERMESH = 0x20008032;
    public const uint TCODE_SETTINGS_ANALYSISMESH = 0x20008033;
    public const uint TCODE_SETTINGS_ANNOTATION = 0x20008034;
    public const uint TCODE_SETTINGS_NAMED_CPLANE_LIST = 0x20008035;
    public const uint TCODE_SETTINGS_NAMED_VIEW_LIST = 0x20008036;
    public const uint TCODE_SETTINGS_VIEW_LIST = 0x20008037;		   // restore current view
    public const uint TCODE_SETTINGS_CURRENT_LAYER_INDEX = 0xA0000038;  // restore current layer
    public const uint TCODE_SETTINGS_CURRENT_MATERIAL_INDEX = 0x20008039; // restore current material
    public const uint TCODE_SETTINGS_CURRENT_COLOR = 0x2000803A;  // restore current color
    public const uint TCODE_SETTINGS__NEVER__USE__THIS = 0x2000803E;   // do not use
    public const uint TCODE_SETTINGS_CURRENT_WIRE_DENSITY = 0xA000003C;  // restore current wire density
    public const uint TCODE_SETTINGS_RENDER = 0x2000803D;  // restore current render settings
    public const uint TCODE_SETTINGS_GRID_DEFAULTS = 0x2000803F;   // restore default grid size
    public const uint TCODE_SETTINGS_MODEL_URL = 0x20008131;
    public const uint TCODE_SETTINGS_CURRENT_FONT_INDEX = 0xA0000132;  // restore current font
    public const uint TCODE_SETTINGS_CURRENT_DIMSTYLE_INDEX = 0xA0000133;  // restore current dimstyle

    public const uint TCODE_SETTINGS_ATTRIBUTES = 0x20008134;

    public const uint TCODE_SETTINGS_RENDER_USERDATA = 0x20008136;

    public const uint TCODE_VIEW_RECORD = 0x2000803B;
    public const uint TCODE_VIEW_CPLANE = 0x2000813B;
    public const uint TCODE_VIEW_VIEWPORT = 0x2000823B;
    public const uint TCODE_VIEW_SHOWCONGRID = 0xA000033B;
    public const uint TCODE_VIEW_SHOWCONAXES = 0xA000043B;
    public const uint TCODE_VIEW_SHOWWORLDAXES = 0xA000053B;
    public const uint TCODE_VIEW_TRACEIMAGE = 0x2000863B;
    public const uint TCODE_VIEW_WALLPAPER = 0x2000873B;
    public const uint TCODE_VIEW_WALLPAPER_V3 = 0x2000874B;
    public const uint TCODE_VIEW_TARGET = 0x2000883B;
    public const uint TCODE_VIEW_V3_DISPLAYMODE = 0xA000093B;
    public const uint TCODE_VIEW_NAME = 0x20008A3B;
    public const uint TCODE_VIEW_POSITION = 0x20008B3B;
    public const uint TCODE_VIEW_ATTRIBUTES = 0x20008C3B;
    public const uint TCODE_VIEW_VIEWPORT_USERDATA = 0x20008D3B;
    public const uint TCODE_BITMAP_RECORD = 0x20008090;
    public const uint TCODE_MATERIAL_RECORD = 0x20008040;
    public const uint TCODE_LAYER_RECORD = 0x20008050;		   // layer table item

    public const uint TCODE_LIGHT_RECORD = 0x20008060;
    public const uint TCODE_LIGHT_RECORD_ATTRIBUTES = 0x02008061; // light_index,uuid,light_id,light_attributes
    public const uint TCODE_LIGHT_RECORD_ATTRIBUTES_USERDATA = 0x02000062;
    public const uint TCODE_LIGHT_RECORD_END = 0x8200006F;

    // These next two chunk typecodes are used to store user table in user tables
    public const uint TCODE_USER_TABLE_UUID = 0x20008080;  // table uuid
    public const uint TCODE_USER_TABLE_RECORD_HEADER = 0x20008082;

    public const uint TCODE_USER_RECORD = 0x20000081;

    public const uint TCODE_OBSOLETE_LAYERSET_RECORD = 0x20008079;

    public const uint TCODE_GROUP_RECORD = 0x20008073; // group table item

    public const uint TCODE_FONT_RECORD = 0x20008074;  // font table item

    public const uint TCODE_DIMSTYLE_RECORD = 0x20008075;	 // dimstyle table item

    public const uint TCODE_INSTANCE_DEFINITION_RECORD = 0x20008076;	// instance definition table item

    public const uint TCODE_HATCHPATTERN_RECORD = 0x20008077;	    // hatch pattern table item

    public const uint TCODE_LINETYPE_RECORD = 0x20008078;      // line pattern table item

    public const uint TCODE_TEXTURE_MAPPING_RECORD = 0x2000807A;      // custom texture mapping table item

    public const uint TCODE_HISTORYRECORD_RECORD = 0x2000807B;      // a construction history record

    /// <summary>
    /// Typecodes found inside an object record. ObjectRecordId and ReadChunksRecursive both look
    /// for TCODE_OBJECT_RECORD_ATTRIBUTES, whose body begins with an int followed by the object's
    /// Guid.
    /// </summary>
    public const uint TCODE_OBJECT_RECORD = 0x20008070;  // object
    public const uint TCODE_OBJECT_RECORD_TYPE = 0x82000071;      // object type code
    public const uint TCODE_OBJECT_RECORD_ATTRIBUTES = 0x02008072; // attributes, modification sn, layer index, etc.
    public const uint TCODE_OBJECT_RECORD_ATTRIBUTES_USERDATA = 0x02000073; // ON_UserData list
    public const uint TCODE_OBJECT_RECORD_HISTORY = 0x02008074; // ON_ObjectHistory for construction history
    public const uint TCODE_OBJECT_RECORD_HISTORY_HEADER = 0x02008075; // ON_ObjectHistory::m_record.m_header_stream
    public const uint TCODE_OBJECT_RECORD_HISTORY_DATA = 0x02008076; // ON_ObjectHistory::m_record.m_body_stream
    public const uint TCODE_OBJECT_RECORD_END = 0x8200007F;       // no more data

    public const uint TCODE_OPENNURBS_CLASS = 0x00027FFA;  // ON_Object subclass
    public const uint TCODE_OPENNURBS_CLASS_UUID = 0x0002FFFB;  // UUID of the C++ class
    public const uint TCODE_OPENNURBS_CLASS_DATA = 0x0002FFFC;  // (optional) object data
    public const uint TCODE_OPENNURBS_CLASS_USERDATA = 0x00027FFD;  // ON_UserData list
    public const uint TCODE_OPENNURBS_CLASS_USERDATA_HEADER = 0x0002FFF9; // save control data used by ON_UserData class
    public const uint TCODE_OPENNURBS_CLASS_END = 0x80027FFF;  // no data


    public const uint TCODE_ANNOTATION_SETTINGS = 0x00200001;
    public const uint TCODE_TEXT_BLOCK = 0x00200004;
    public const uint TCODE_ANNOTATION_LEADER = 0x00200005;
    public const uint TCODE_LINEAR_DIMENSION = 0x00200006;
    public const uint TCODE_ANGULAR_DIMENSION = 0x00200007;
    public const uint TCODE_RADIAL_DIMENSION = 0x00200008;

    public const uint TCODE_RHINOIO_OBJECT_NURBS_CURVE = 0x00020008;
    public const uint TCODE_RHINOIO_OBJECT_NURBS_SURFACE = 0x00020009;
    public const uint TCODE_RHINOIO_OBJECT_BREP = 0x0002000B;
    public const uint TCODE_RHINOIO_OBJECT_DATA = 0x0002FFFE;
    public const uint TCODE_RHINOIO_OBJECT_END = 0x0002FFFF;

    public const uint TCODE_OPENNURBS_BUFFER = 0x00028100;

    // Legacy Object I/O typecodes
    public const uint TCODE_LEGACY_ASM = 0x00010001;
    public const uint TCODE_LEGACY_PRT = 0x00010002;
    public const uint TCODE_LEGACY_SHL = 0x00010003;
    public const uint TCODE_LEGACY_FAC = 0x00010004;
    public const uint TCODE_LEGACY_BND = 0x00010005;
    public const uint TCODE_LEGACY_TRM = 0x00010006;
    public const uint TCODE_LEGACY_SRF = 0x00010007;
    public const uint TCODE_LEGACY_CRV = 0x00010008;
    public const uint TCODE_LEGACY_SPL = 0x00010009;
    public const uint TCODE_LEGACY_PNT = 0x0001000A;

    public const uint TCODE_STUFF = 0x00000100;
    public const uint TCODE_LEGACY_ASMSTUFF = 0x00010101;
    public const uint TCODE_LEGACY_PRTSTUFF = 0x00010102;
    public const uint TCODE_LEGACY_SHLSTUFF = 0x00010103;
    public const uint TCODE_LEGACY_FACSTUFF = 0x00010104;
    public const uint TCODE_LEGACY_BNDSTUFF = 0x00010105;
    public const uint TCODE_LEGACY_TRMSTUFF = 0x00010106;
    public const uint TCODE_LEGACY_SRFSTUFF = 0x00010107;
    public const uint TCODE_LEGACY_CRVSTUFF = 0x00010108;
    public const uint TCODE_LEGACY_SPLSTUFF = 0x00010109;
    public const uint TCODE_LEGACY_PNTSTUFF = 0x0001010A;

    public const uint TCODE_RH_POINT = 0x00100001;
    public const uint TCODE_RH_SPOTLIGHT = 0x00800001;
    public const uint TCODE_OLD_RH_TRIMESH = 0x00100011;
    public const uint TCODE_OLD_MESH_VERTEX_NORMALS = 0x00100012;
    public const uint TCODE_OLD_MESH_UV = 0x00100013;
    public const uint TCODE_OLD_FULLMESH = 0x00100014;
    public const uint TCODE_MESH_OBJECT = 0x00100015;
    public const uint TCODE_COMPRESSED_MESH_GEOMETRY = 0x00100017;
    public const uint TCODE_ANALYSIS_MESH = 0x00100018;

    public const uint TCODE_NAME = 0x02000001;
    public const uint TCODE_VIEW = 0x02000002;
    public const uint TCODE_CPLANE = 0x02000003;
    public const uint TCODE_NAMED_CPLANE = 0x02000004;
    public const uint TCODE_NAMED_VIEW = 0x02000005;
    public const uint TCODE_VIEWPORT = 0x02000006;
    public const uint TCODE_SHOWGRID = 0x82000007;
    public const uint TCODE_SHOWGRIDAXES = 0x82000008;
    public const uint TCODE_SHOWWORLDAXES = 0x82000009;
    public const uint TCODE_VIEWPORT_POSITION = 0x0200000A;
    public const uint TCODE_VIEWPORT_TRACEINFO = 0x0200000B;
    public const uint TCODE_SNAPSIZE = 0x0200000C;
    public const uint TCODE_NEAR_CLIP_PLANE = 0x0200000D;
    public const uint TCODE_HIDE_TRACE = 0x0200000E;
    public const uint TCODE_NOTES = 0x0200000F;
    public const uint TCODE_UNIT_AND_TOLERANCES = 0x02000010;
    public const uint TCODE_MAXIMIZED_VIEWPORT = 0x82000011;
    public const uint TCODE_VIEWPORT_WALLPAPER = 0x02000012;
    public const uint TCODE_SUMMARY = 0x02000013;
    public const uint TCODE_BITMAPPREVIEW = 0x02000014;
    public const uint TCODE_VIEWPORT_V1_DISPLAYMODE = 0x82000015;
    public const uint TCODE_LAYERTABLE = 0x90000001;
    public const uint TCODE_LAYERREF = 0xA0000001;
    public const uint TCODE_RGB = 0x80400001;
    public const uint TCODE_TEXTUREMAP = 0x00400002;
    public const uint TCODE_BUMPMAP = 0x00400003;
    public const uint TCODE_TRANSPARENCY = 0x80400004;
    public const uint TCODE_DISP_AM_RESOLUTION = 0x80400005;
    public const uint TCODE_RGBDISPLAY = 0x80400006;
    public const uint TCODE_RENDER_MATERIAL_ID = 0x00400007;
    public const uint TCODE_LAYER = 0x00400010;
    public const uint TCODE_LAYER_OBSELETE_1 = 0x80400013;
    public const uint TCODE_LAYER_OBSELETE_2 = 0x80400014;
    public const uint TCODE_LAYER_OBSELETE_3 = 0x80400015;
    public const uint TCODE_LAYERON = 0x80400016;
    public const uint TCODE_LAYERTHAWED = 0x80400017;
    public const uint TCODE_LAYERLOCKED = 0x80400018;
    public const uint TCODE_LAYERVISIBLE = 0x80400012;
    public const uint TCODE_LAYERPICKABLE = 0x80400030;
    public const uint TCODE_LAYERSNAPABLE = 0x80400031;
    public const uint TCODE_LAYERRENDERABLE = 0x80400032;
    public const uint TCODE_LAYERSTATE = 0x80400033;
    public const uint TCODE_LAYERINDEX = 0x80400034;
    public const uint TCODE_LAYERMATERIALINDEX = 0x80400035;
    public const uint TCODE_RENDERMESHPARAMS = 0x00400020;
    public const uint TCODE_DISP_CPLINES = 0x80400022;
    public const uint TCODE_DISP_MAXLENGTH = 0x00400023;
    public const uint TCODE_CURRENTLAYER = 0x80400025;
    public const uint TCODE_LAYERNAME = 0x00400011;

    public const uint TCODE_LEGACY_TOL_FIT = 0x08000001;
    public const uint TCODE_LEGACY_TOL_ANGLE = 0x08000002;

    /// <summary>
    /// Fifteen table typecodes: every TCODE_..._TABLE above except TCODE_USER_TABLE and
    /// TCODE_OBSOLETE_LAYERSET_TABLE. The readers in this class decide what to enter with IsTable
    /// and the TCODE_OBJECT_TABLE test, and do not consult this set.
    /// </summary>
    public static readonly HashSet<uint> TCODEsWithSubChunks = new HashSet<uint>
    {
        TCODE_PROPERTIES_TABLE,
        TCODE_SETTINGS_TABLE,
        TCODE_BITMAP_TABLE,
        TCODE_TEXTURE_MAPPING_TABLE,
        TCODE_MATERIAL_TABLE,
        TCODE_LINETYPE_TABLE,
        TCODE_LAYER_TABLE,
        TCODE_GROUP_TABLE,
        TCODE_FONT_TABLE,
        TCODE_DIMSTYLE_TABLE,
        TCODE_LIGHT_TABLE,
        TCODE_HATCHPATTERN_TABLE,
        TCODE_INSTANCE_DEFINITION_TABLE,
        TCODE_OBJECT_TABLE,
        TCODE_HISTORYRECORD_TABLE
    };

    /// <summary>
    /// Returns a map from object id to that object record's bytes (typecode first, then body) for
    /// one .3dm file. Despite the name, no hash is computed; the full bytes are stored, so records
    /// are compared byte for byte. Only object records reach the map, and all other chunks are read
    /// and dropped. Throws InvalidOperationException if the file cannot be opened or its start
    /// section cannot be read.
    /// </summary>
    private static Dictionary<Guid, byte[]> Get3dmChunkHashes(string filePath)
    {
        var chunkHashes = new Dictionary<Guid, byte[]>();
        int version;
        string commentBlock;

        // Disposing the archive at the end of the using block closes the file, also when an
        // exception leaves the loop.
        using (var archive = new BinaryArchiveFile(filePath, BinaryArchiveMode.Read3dm))
        {
          if (!archive.Open())
            throw new InvalidOperationException("Unable to open file.");

          // Reading the start section moves the reader to the first chunk after it and yields the
          // version that fixes the chunk-length width.
          if (!archive.Reader.Read3dmStartSection(out version, out commentBlock))
            throw new InvalidOperationException("Failed to read start section.");

          var dump = new TextLog();
          int NUM_BYTES_IN_TCODE = 4;
          // Width of the length field in every chunk header, 4 or 8 bytes. ObjectRecordId needs it
          // to step through the nested chunk headers kept inside each record's bytes.
          int NUM_BYTES_IN_LENGTH = SizeofChunkLength(version);
          int itemCount = 0;

          // Walks the chunks of the current nesting level: first the top level, then, once the
          // object table has been entered, its records.
          while (!archive.Reader.AtEnd())
          {
            itemCount++;
            uint tcode;
            long chunkValue;
            var chunkPosition = archive.Reader.CurrentPosition;
            archive.Reader.BeginRead3dmChunk(out tcode, out chunkValue);
            // The object table chunk is begun but not ended, so the reader stays inside it. The
            // following iterations then see each object record as its own chunk. The matching end
            // comes at TCODE_ENDOFTABLE below.
            if (tcode == TCODE_OBJECT_TABLE)
              continue; // read its object records one by one

            // For a short chunk, chunkValue is the value itself, not a byte count. So 0 bytes are
            // read and the array holds only the 4 typecode bytes. A long chunk with chunkValue 200
            // gives a 204-byte array.
            byte[] chunkData = ReadChunkData(archive.Reader, tcode, IsShortChunk(tcode) ? 0 : chunkValue);
            // Ends the chunk just read, so the next iteration starts at the following sibling
            // chunk.
            archive.Reader.EndRead3dmChunk(false);
            // Uses indexer assignment, not Add. Two records with the same id, or several without
            // an attributes chunk (all keyed Guid.Empty), do not throw; the last one read wins.
            if (tcode == TCODE_OBJECT_RECORD)
              chunkHashes[ObjectRecordId(chunkData, NUM_BYTES_IN_LENGTH)] = chunkData;
            // Only the object table's end marker is met here, because every other table's marker
            // lies inside the bytes read whole above. The second EndRead3dmChunk closes the object
            // table chunk left open at the continue, returning the reader to the top level.
            if (tcode == TCODE_ENDOFTABLE)
              archive.Reader.EndRead3dmChunk(false); // end of the object table
            chunkPosition = archive.Reader.CurrentPosition;
          }
        }

        return chunkHashes;
    }

    /// <summary>
    /// Writes one line per visited chunk of the file into dump and returns the accumulated text. On
    /// a missing file, an open failure or a failed start section, it prints an error line to dump
    /// and returns that same line instead of throwing.
    /// </summary>
    public static string DumpHeader(string filePath, TextLog dump)
    {
      // Open file and make sure it is a 3dm archive file
      bool rc;
      // Checked before the archive is constructed, so a missing path yields the error text rather
      // than an open failure.
      if (!System.IO.File.Exists(filePath))
      {
        dump.Print("**ERROR** Unable to open file.\n");
        return "**ERROR** Unable to open file.\n";
      }

      using (BinaryArchiveFile archive = new BinaryArchiveFile(filePath, BinaryArchiveMode.Read3dm))
      {
        rc = archive.Open();
        if (!rc)
        {
          dump.Print("**ERROR** Unable to open file.\n");
          return "**ERROR** Unable to open file.\n";
        }

        int archive_3dm_version;
        string comment;

        rc = archive.Reader.Read3dmStartSection(out archive_3dm_version, out comment);
        if (!rc)
        {
          dump.Print("**ERROR** Read3dmStartSection() failed\n");
          return "**ERROR** Read3dmStartSection() failed\n";
        }

        // Starts at depth 0. The start section has already been consumed, so the walk begins with
        // the first chunk after it.
        ReadChunksRecursive(archive.Reader, dump, 0);
      }

      // Returns all the text held in dump, including anything the caller printed to it before this
      // call.
      return dump.ToString();
    }

    /// <summary>
    /// Prints the chunks of one nesting level and recurses into tables that IsTable accepts. Each
    /// chunk is begun at the top of the loop and ended at its bottom, so the reader moves to the
    /// next sibling. There are two exceptions. TCODE_OBJECT_RECORD_END is ended and skipped.
    /// TCODE_ENDOFTABLE or TCODE_ENDOFFILE ends this level and returns, after which the caller's
    /// own EndRead3dmChunk closes the enclosing table.
    /// </summary>
    public static void ReadChunksRecursive(BinaryArchiveReader reader, TextLog dump, int depth)
    {
      while (!reader.AtEnd())
      {
        var guid = Guid.Empty;
        uint typecode;
        long chunkValue;
        // A chunk header that cannot be read ends this level without any output.
        if (!reader.BeginRead3dmChunk(out typecode, out chunkValue))
          return;

        string typeName = TypecodeName(typecode);
        // Default guid column: the typecode's bytes fill the first four of sixteen bytes and the
        // rest stay zero. On a little-endian machine, typecode 0x10000013 gives
        // 10000013-0000-0000-0000-000000000000.
        byte[] typecodeBytes = new byte[16];
        BitConverter.GetBytes(typecode).CopyTo(typecodeBytes, 0);
        guid = new Guid(typecodeBytes);

        // Special handling for certain chunks
        if (typecode == TCODE_OBJECT_RECORD)
        {
          // Scans the record's inner chunks until the attributes chunk is found, then reads the
          // object Guid from it. If no attributes chunk is found, guid keeps the typecode-derived
          // value.
          while (!reader.AtEnd())
          {
            uint innerTypecode;
            long innerChunkValue;
            reader.BeginRead3dmChunk(out innerTypecode, out innerChunkValue);
            if (innerTypecode == TCODE_OBJECT_RECORD_ATTRIBUTES)
            {
              // In the attributes body the Guid follows a leading int, so the int must be read
              // first to reach it.
              int archive3dmVersion = reader.ReadInt();
              guid = reader.ReadGuid();
              // Ending the inner chunk before break keeps the reader in step. The outer
              // EndRead3dmChunk after the if-else can then skip the record's remaining chunks.
              reader.EndRead3dmChunk(false);
              break;
            }
            reader.EndRead3dmChunk(false);
          }
          PrintChunkInfo(dump, typecode, chunkValue, typeName, depth, guid);
        }
        else if (typecode == TCODE_USER_TABLE)
        {
          // Same scan for a user table, but the body of its UUID chunk starts directly with the
          // Guid.
          while (!reader.AtEnd())
          {
            uint innerTypecode;
            long innerChunkValue;
            reader.BeginRead3dmChunk(out innerTypecode, out innerChunkValue);
            if (innerTypecode == TCODE_USER_TABLE_UUID)
            {
              guid = reader.ReadGuid();
              reader.EndRead3dmChunk(false);
              break;
            }
            reader.EndRead3dmChunk(false);
          }
          PrintChunkInfo(dump, typecode, chunkValue, typeName, depth, guid);
        }
        else
        {
          // Returning here leaves the surrounding table to the caller, whose EndRead3dmChunk after
          // the recursive call closes the table chunk.
          if (typecode == TCODE_ENDOFTABLE || typecode == TCODE_ENDOFFILE)
          {
            reader.EndRead3dmChunk(false); // Ensure to end read of the current chunk
            return; // End of table or file, stop reading further chunks
          }

          // The object-record end marker is ended and skipped with continue. This keeps the common
          // EndRead3dmChunk below from running for it a second time, and no line is printed for
          // it.
          if (typecode == TCODE_OBJECT_RECORD_END)
          {
            reader.EndRead3dmChunk(false); // Ensure to end read of the current chunk
            continue;
          }
          // Default chunk handling
          PrintChunkInfo(dump, typecode, chunkValue, typeName, depth, guid);
          // Recursion is limited to TCODE_OBJECT_TABLE. Other tables are printed as one line and
          // skipped whole by the EndRead3dmChunk below.
          if (IsTable(typecode))
          {
            ReadChunksRecursive(reader, dump, depth + 1);
          }
        }

        // Ends the current chunk. For a record whose inner scan stopped at the attributes chunk,
        // this also moves past its remaining inner chunks.
        reader.EndRead3dmChunk(false);
      }
    }

    /// <summary>
    /// Formats one comma-separated line: typecode as 8 hex digits, chunkValue as 16 hex digits, the
    /// byte count, depth, name and guid. For a short chunk the byte column is the fixed text 12,
    /// since chunkValue then holds a value, not a length. Example: typecode 0x10000013 with
    /// chunkValue 500 prints
    /// 10000013,00000000000001F4,bytes,500,depth,0,TCODE:,TCODE_OBJECT_TABLE,Guid:, followed by the
    /// guid.
    /// </summary>
    private static void PrintChunkInfo(TextLog dump, uint typecode, long chunkValue, string typeCodeName, int depth, Guid guid)
    {
      string chunkLengthStr = IsShortChunk(typecode) ? "12" : chunkValue.ToString();
      dump.Print($"{typecode:X8},{chunkValue:X16},bytes,{chunkLengthStr},depth,{depth},TCODE:,{typeCodeName},Guid:,{guid}\n");
    }

    


    // Determine if a chunk is a table
    private static bool IsTable(uint typecode)
    {
      // Only the object table counts here; the set in TCODEsWithSubChunks plays no part.
      return typecode == TCODE_OBJECT_TABLE;
    }

    // Determine if a chunk is a short chunk
    private static bool IsShortChunk(uint typecode)
    {
      // True when bit 31 is set. TCODE_ENDOFTABLE 0xFFFFFFFF and TCODE_OBJECT_RECORD_END
      // 0x8200007F are short; TCODE_OBJECT_TABLE 0x10000013 is not.
      return (typecode & TCODE_SHORT) != 0;
    }

    /// <summary>
    /// Maps a typecode to the name of its constant, for display only. Constants without a case
    /// here, such as TCODE_UTF8_STRING_CHUNK or TCODE_PROPERTIES_AS_FILE_NAME, yield UNKNOWN_TCODE,
    /// as does any value not defined above. A C# switch requires distinct case values, so each
    /// typecode maps to at most one name.
    /// </summary>
    public static string TypecodeName(uint tcode)
    {
      switch (tcode)
      {
        case TCODE_COMMENTBLOCK:
          return "TCODE_COMMENTBLOCK";
        case TCODE_ENDOFFILE:
          return "TCODE_ENDOFFILE";
        case TCODE_ENDOFFILE_GOO:
          return "TCODE_ENDOFFILE_GOO";
        case TCODE_LEGACY_GEOMETRY:
          return "TCODE_LEGACY_GEOMETRY";
        case TCODE_OPENNURBS_OBJECT:
          return "TCODE_OPENNURBS_OBJECT";
        case TCODE_GEOMETRY:
          return "TCODE_GEOMETRY";
        case TCODE_ANNOTATION:
          return "TCODE_ANNOTATION";
        case TCODE_DISPLAY:
          return "TCODE_DISPLAY";
        case TCODE_RENDER:
          return "TCODE_RENDER";
        case TCODE_INTERFACE:
          return "TCODE_INTERFACE";
        case TCODE_TOLERANCE:
          return "TCODE_TOLERANCE";
        case TCODE_TABLE:
          return "TCODE_TABLE";
        case TCODE_TABLEREC:
          return "TCODE_TABLEREC";
        case TCODE_USER:
          return "TCODE_USER";
        case TCODE_SHORT:
          return "TCODE_SHORT";
        case TCODE_CRC:
          return "TCODE_CRC";
        case TCODE_ANONYMOUS_CHUNK:
          return "TCODE_ANONYMOUS_CHUNK";
        case TCODE_MATERIAL_TABLE:          
          return "TCODE_MATERIAL_TABLE";
        case TCODE_LAYER_TABLE:
          return "TCODE_LAYER_TABLE";
        case TCODE_LIGHT_TABLE:
          return "TCODE_LIGHT_TABLE";
        case TCODE_OBJECT_TABLE:
          return "TCODE_OBJECT_TABLE";
        case TCODE_PROPERTIES_TABLE:
          return "TCODE_PROPERTIES_TABLE";
        case TCODE_SETTINGS_TABLE:
          return "TCODE_SETTINGS_TABLE";
        case TCODE_BITMAP_TABLE:
          return "TCODE_BITMAP_TABLE";
        case TCODE_USER_TABLE:
          return "TCODE_USER_TABLE";
        case TCODE_INSTANCE_DEFINITION_TABLE:
          return "TCODE_INSTANCE_DEFINITION_TABLE";
        case TCODE_HATCHPATTERN_TABLE:
          return "TCODE_HATCHPATTERN_TABLE";
        case TCODE_HATCHPATTERN_RECORD:
          return "TCODE_HATCHPATTERN_RECORD";
        case TCODE_LINETYPE_TABLE:
          return "TCODE_LINETYPE_TABLE";
        case TCODE_LINETYPE_RECORD:
          return "TCODE_LINETYPE_RECORD";
        case TCODE_OBSOLETE_LAYERSET_TABLE:
          return "TCODE_OBSOLETE_LAYERSET_TABLE";
        case TCODE_OBSOLETE_LAYERSET_RECORD:
          return "TCODE_OBSOLETE_LAYERSET_RECORD";
        case TCODE_TEXTURE_MAPPING_TABLE:
          return "TCODE_TEXTURE_MAPPING_TABLE";
        case TCODE_TEXTURE_MAPPING_RECORD:
          return "TCODE_TEXTURE_MAPPING_RECORD";
        case TCODE_HISTORYRECORD_TABLE:
          return "TCODE_HISTORYRECORD_TABLE";
        case TCODE_HISTORYRECORD_RECORD:
          return "TCODE_HISTORYRECORD_RECORD";
        case TCODE_ENDOFTABLE:
          return "TCODE_ENDOFTABLE";
        case TCODE_PROPERTIES_REVISIONHISTORY:
          return "TCODE_PROPERTIES_REVISIONHISTORY";
        case TCODE_PROPERTIES_NOTES:
          return "TCODE_PROPERTIES_NOTES";
        case TCODE_PROPERTIES_PREVIEWIMAGE:
          return "TCODE_PROPERTIES_PREVIEWIMAGE";
        case TCODE_PROPERTIES_COMPRESSED_PREVIEWIMAGE:
          return "TCODE_PROPERTIES_COMPRESSED_PREVIEWIMAGE";
        case TCODE_PROPERTIES_APPLICATION:
          return "TCODE_PROPERTIES_APPLICATION";
        case TCODE_PROPERTIES_OPENNURBS_VERSION:
          return "TCODE_PROPERTIES_OPENNURBS_VERSION";
        case TCODE_SETTINGS_PLUGINLIST:
          return "TCODE_SETTINGS_PLUGINLIST";
        case TCODE_SETTINGS_UNITSANDTOLS:
          return "TCODE_SETTINGS_UNITSANDTOLS";
        case TCODE_SETTINGS_RENDERMESH:
          return "TCODE_SETTINGS_RENDERMESH";
        case TCODE_SETTINGS_ANALYSISMESH:
          return "TCODE_SETTINGS_ANALYSISMESH";
        case TCODE_SETTINGS_ANNOTATION:
          return "TCODE_SETTINGS_ANNOTATION";
        case TCODE_SETTINGS_NAMED_CPLANE_LIST:
          return "TCODE_SETTINGS_NAMED_CPLANE_LIST";
        case TCODE_SETTINGS_NAMED_VIEW_LIST:
          return "TCODE_SETTINGS_NAMED_VIEW_LIST";
        case TCODE_SETTINGS_VIEW_LIST:
          return "TCODE_SETTINGS_VIEW_LIST";
        case TCODE_SETTINGS_CURRENT_LAYER_INDEX:
          return "TCODE_SETTINGS_CURRENT_LAYER_INDEX";
        case TCODE_SETTINGS_CURRENT_MATERIAL_INDEX:
          return "TCODE_SETTINGS_CURRENT_MATERIAL_INDEX";
        case TCODE_SETTINGS_CURRENT_COLOR:
          return "TCODE_SETTINGS_CURRENT_COLOR";
        case TCODE_SETTINGS__NEVER__USE__THIS:
          return "TCODE_SETTINGS__NEVER__USE__THIS";
        case TCODE_SETTINGS_CURRENT_WIRE_DENSITY:
          return "TCODE_SETTINGS_CURRENT_WIRE_DENSITY";
        case TCODE_SETTINGS_RENDER:
          return "TCODE_SETTINGS_RENDER";
        case TCODE_SETTINGS_GRID_DEFAULTS:
          return "TCODE_SETTINGS_GRID_DEFAULTS";
        case TCODE_SETTINGS_MODEL_URL:
          return "TCODE_SETTINGS_MODEL_URL";
        case TCODE_SETTINGS_CURRENT_FONT_INDEX:
          return "TCODE_SETTINGS_CURRENT_FONT_INDEX";
        case TCODE_SETTINGS_CURRENT_DIMSTYLE_INDEX:
          return "TCODE_SETTINGS_CURRENT_DIMSTYLE_INDEX";
        case TCODE_SETTINGS_ATTRIBUTES:
          return "TCODE_SETTINGS_ATTRIBUTES";
        case TCODE_SETTINGS_RENDER_USERDATA:
          return "TCODE_SETTINGS_RENDER_USERDATA";
        case TCODE_VIEW_RECORD:
          return "TCODE_VIEW_RECORD";
        case TCODE_VIEW_CPLANE:
          return "TCODE_VIEW_CPLANE";
        case TCODE_VIEW_VIEWPORT:
          return "TCODE_VIEW_VIEWPORT";
        case TCODE_VIEW_VIEWPORT_USERDATA:
          return "TCODE_VIEW_VIEWPORT_USERDATA";
        case TCODE_VIEW_SHOWCONGRID:
          return "TCODE_VIEW_SHOWCONGRID";
        case TCODE_VIEW_SHOWCONAXES:
          return "TCODE_VIEW_SHOWCONAXES";
        case TCODE_VIEW_SHOWWORLDAXES:
          return "TCODE_VIEW_SHOWWORLDAXES";
        case TCODE_VIEW_TRACEIMAGE:
          return "TCODE_VIEW_TRACEIMAGE";
        case TCODE_VIEW_WALLPAPER:
          return "TCODE_VIEW_WALLPAPER";
        case TCODE_VIEW_WALLPAPER_V3:
          return "TCODE_VIEW_WALLPAPER_V3";
        case TCODE_VIEW_TARGET:
          return "TCODE_VIEW_TARGET";
        case TCODE_VIEW_V3_DISPLAYMODE:
          return "TCODE_VIEW_V3_DISPLAYMODE";
        case TCODE_VIEW_NAME:
          return "TCODE_VIEW_NAME";
        case TCODE_VIEW_POSITION:
          return "TCODE_VIEW_POSITION";
        case TCODE_VIEW_ATTRIBUTES:
          return "TCODE_VIEW_ATTRIBUTES";
        case TCODE_BITMAP_RECORD:
          return "TCODE_BITMAP_RECORD";
        case TCODE_MATERIAL_RECORD:
          return "TCODE_MATERIAL_RECORD";
        case TCODE_LAYER_RECORD:
          return "TCODE_LAYER_RECORD";
        case TCODE_LIGHT_RECORD:
          return "TCODE_LIGHT_RECORD";
        case TCODE_LIGHT_RECORD_ATTRIBUTES:
          return "TCODE_LIGHT_RECORD_ATTRIBUTES";
        case TCODE_OBJECT_RECORD_HISTORY:
          return "TCODE_OBJECT_RECORD_HISTORY";
        case TCODE_OBJECT_RECORD_HISTORY_HEADER:
          return "TCODE_OBJECT_RECORD_HISTORY_HEADER";
        case TCODE_OBJECT_RECORD_HISTORY_DATA:
          return "TCODE_OBJECT_RECORD_HISTORY_DATA";
        case TCODE_LIGHT_RECORD_END:
          return "TCODE_LIGHT_RECORD_END";
        case TCODE_USER_TABLE_UUID:
          return "TCODE_USER_TABLE_UUID";
        case TCODE_USER_TABLE_RECORD_HEADER:
          return "TCODE_USER_TABLE_RECORD_HEADER";
        case TCODE_USER_RECORD:
          return "TCODE_USER_RECORD";
        case TCODE_GROUP_TABLE:
          return "TCODE_GROUP_TABLE";
        case TCODE_GROUP_RECORD:
          return "TCODE_GROUP_RECORD";
        case TCODE_FONT_TABLE:
          return "TCODE_FONT_TABLE";
        case TCODE_FONT_RECORD:
          return "TCODE_FONT_RECORD";
        case TCODE_DIMSTYLE_TABLE:
          return "TCODE_DIMSTYLE_TABLE";
        case TCODE_DIMSTYLE_RECORD:
          return "TCODE_DIMSTYLE_RECORD";
        case TCODE_INSTANCE_DEFINITION_RECORD:
          return "TCODE_INSTANCE_DEFINITION_RECORD";
        case TCODE_OBJECT_RECORD:
          return "TCODE_OBJECT_RECORD";
        case TCODE_OBJECT_RECORD_TYPE:
          return "TCODE_OBJECT_RECORD_TYPE";
        case TCODE_OBJECT_RECORD_ATTRIBUTES:
          return "TCODE_OBJECT_RECORD_ATTRIBUTES";
        case TCODE_OBJECT_RECORD_ATTRIBUTES_USERDATA:
          return "TCODE_OBJECT_RECORD_ATTRIBUTES_USERDATA";
        case TCODE_OBJECT_RECORD_END:
          return "TCODE_OBJECT_RECORD_END";
        case TCODE_OPENNURBS_CLASS:
          return "TCODE_OPENNURBS_CLASS";
        case TCODE_OPENNURBS_CLASS_UUID:
          return "TCODE_OPENNURBS_CLASS_UUID";
        case TCODE_OPENNURBS_CLASS_DATA:
          return "TCODE_OPENNURBS_CLASS_DATA";
        case TCODE_OPENNURBS_CLASS_USERDATA:
          return "TCODE_OPENNURBS_CLASS_USERDATA";
        case TCODE_OPENNURBS_CLASS_USERDATA_HEADER:
          return "TCODE_OPENNURBS_CLASS_USERDATA_HEADER";
        case TCODE_OPENNURBS_CLASS_END:
          return "TCODE_OPENNURBS_CLASS_END";
        case TCODE_OPENNURBS_BUFFER:
          return "TCODE_OPENNURBS_BUFFER";
        case TCODE_ANNOTATION_SETTINGS:
          return "TCODE_ANNOTATION_SETTINGS";
        case TCODE_TEXT_BLOCK:
          return "TCODE_TEXT_BLOCK";
        case TCODE_ANNOTATION_LEADER:
          return "TCODE_ANNOTATION_LEADER";
        case TCODE_LINEAR_DIMENSION:
          return "TCODE_LINEAR_DIMENSION";
        case TCODE_ANGULAR_DIMENSION:
          return "TCODE_ANGULAR_DIMENSION";
        case TCODE_RADIAL_DIMENSION:
          return "TCODE_RADIAL_DIMENSION";
        case TCODE_RHINOIO_OBJECT_NURBS_CURVE:
          return "TCODE_RHINOIO_OBJECT_NURBS_CURVE";
        case TCODE_RHINOIO_OBJECT_NURBS_SURFACE:
          return "TCODE_RHINOIO_OBJECT_NURBS_SURFACE";
        case TCODE_RHINOIO_OBJECT_BREP:
          return "TCODE_RHINOIO_OBJECT_BREP";
        case TCODE_RHINOIO_OBJECT_DATA:
          return "TCODE_RHINOIO_OBJECT_DATA";
        case TCODE_RHINOIO_OBJECT_END:
          return "TCODE_RHINOIO_OBJECT_END";
        case TCODE_LEGACY_ASM:
          return "TCODE_LEGACY_ASM";
        case TCODE_LEGACY_PRT:
          return "TCODE_LEGACY_PRT";
        case TCODE_LEGACY_SHL:
          return "TCODE_LEGACY_SHL";
        case TCODE_LEGACY_FAC:
          return "TCODE_LEGACY_FAC";
        case TCODE_LEGACY_BND:
          return "TCODE_LEGACY_BND";
        case TCODE_LEGACY_TRM:
          return "TCODE_LEGACY_TRM";
        case TCODE_LEGACY_SRF:
          return "TCODE_LEGACY_SRF";
        case TCODE_LEGACY_CRV:
          return "TCODE_LEGACY_CRV";
        case TCODE_LEGACY_SPL:
          return "TCODE_LEGACY_SPL";
        case TCODE_LEGACY_PNT:
          return "TCODE_LEGACY_PNT";
        case TCODE_STUFF:
          return "TCODE_STUFF";
        case TCODE_LEGACY_ASMSTUFF:
          return "TCODE_LEGACY_ASMSTUFF";
        case TCODE_LEGACY_PRTSTUFF:
          return "TCODE_LEGACY_PRTSTUFF";
        case TCODE_LEGACY_SHLSTUFF:
          return "TCODE_LEGACY_SHLSTUFF";
        case TCODE_LEGACY_FACSTUFF:
          return "TCODE_LEGACY_FACSTUFF";
        case TCODE_LEGACY_BNDSTUFF:
          return "TCODE_LEGACY_BNDSTUFF";
        case TCODE_LEGACY_TRMSTUFF:
          return "TCODE_LEGACY_TRMSTUFF";
        case TCODE_LEGACY_SRFSTUFF:
          return "TCODE_LEGACY_SRFSTUFF";
        case TCODE_LEGACY_CRVSTUFF:
          return "TCODE_LEGACY_CRVSTUFF";
        case TCODE_LEGACY_SPLSTUFF:
          return "TCODE_LEGACY_SPLSTUFF";
        case TCODE_LEGACY_PNTSTUFF:
          return "TCODE_LEGACY_PNTSTUFF";
        case TCODE_RH_POINT:
          return "TCODE_RH_POINT";
        case TCODE_RH_SPOTLIGHT:
          return "TCODE_RH_SPOTLIGHT";
        case TCODE_OLD_RH_TRIMESH:
          return "TCODE_OLD_RH_TRIMESH";
        case TCODE_OLD_MESH_VERTEX_NORMALS:
          return "TCODE_OLD_MESH_VERTEX_NORMALS";
        case TCODE_OLD_MESH_UV:
          return "TCODE_OLD_MESH_UV";
        case TCODE_OLD_FULLMESH:
          return "TCODE_OLD_FULLMESH";
        case TCODE_MESH_OBJECT:
          return "TCODE_MESH_OBJECT";
        case TCODE_COMPRESSED_MESH_GEOMETRY:
          return "TCODE_COMPRESSED_MESH_GEOMETRY";
        case TCODE_ANALYSIS_MESH:
          return "TCODE_ANALYSIS_MESH";
        case TCODE_NAME:
          return "TCODE_NAME";
        case TCODE_VIEW:
          return "TCODE_VIEW";
        case TCODE_CPLANE:
          return "TCODE_CPLANE";
        case TCODE_NAMED_CPLANE:
          return "TCODE_NAMED_CPLANE";
        case TCODE_NAMED_VIEW:
          return "TCODE_NAMED_VIEW";
        case TCODE_VIEWPORT:
          return "TCODE_VIEWPORT";
        case TCODE_SHOWGRID:
          return "TCODE_SHOWGRID";
        case TCODE_SHOWGRIDAXES:
          return "TCODE_SHOWGRIDAXES";
        case TCODE_SHOWWORLDAXES:
          return "TCODE_SHOWWORLDAXES";
        case TCODE_VIEWPORT_POSITION:
          return "TCODE_VIEWPORT_POSITION";
        case TCODE_VIEWPORT_TRACEINFO:
          return "TCODE_VIEWPORT_TRACEINFO";
        case TCODE_SNAPSIZE:
          return "TCODE_SNAPSIZE";
        case TCODE_NEAR_CLIP_PLANE:
          return "TCODE_NEAR_CLIP_PLANE";
        case TCODE_HIDE_TRACE:
          return "TCODE_HIDE_TRACE";
        case TCODE_NOTES:
          return "TCODE_NOTES";
        case TCODE_UNIT_AND_TOLERANCES:
          return "TCODE_UNIT_AND_TOLERANCES";
        case TCODE_MAXIMIZED_VIEWPORT:
          return "TCODE_MAXIMIZED_VIEWPORT";
        case TCODE_VIEWPORT_WALLPAPER:
          return "TCODE_VIEWPORT_WALLPAPER";
        case TCODE_SUMMARY:
          return "TCODE_SUMMARY";
        case TCODE_BITMAPPREVIEW:
          return "TCODE_BITMAPPREVIEW";
        case TCODE_VIEWPORT_V1_DISPLAYMODE:
          return "TCODE_VIEWPORT_V1_DISPLAYMODE";
        case TCODE_LAYERTABLE:
          return "TCODE_LAYERTABLE";
        case TCODE_LAYERREF:
          return "TCODE_LAYERREF";
        case TCODE_XDATA:
          return "TCODE_XDATA";
        case TCODE_RGB:
          return "TCODE_RGB";
        case TCODE_TEXTUREMAP:
          return "TCODE_TEXTUREMAP";
        case TCODE_BUMPMAP:
          return "TCODE_BUMPMAP";
        case TCODE_TRANSPARENCY:
          return "TCODE_TRANSPARENCY";
        case TCODE_DISP_AM_RESOLUTION:
          return "TCODE_DISP_AM_RESOLUTION";
        case TCODE_RGBDISPLAY:
          return "TCODE_RGBDISPLAY";
        case TCODE_RENDER_MATERIAL_ID:
          return "TCODE_RENDER_MATERIAL_ID";
        case TCODE_LAYER:
          return "TCODE_LAYER";
        case TCODE_LAYER_OBSELETE_1:
          return "TCODE_LAYER_OBSELETE_1";
        case TCODE_LAYER_OBSELETE_2:
          return "TCODE_LAYER_OBSELETE_2";
        case TCODE_LAYER_OBSELETE_3:
          return "TCODE_LAYER_OBSELETE_3";
        case TCODE_LAYERON:
          return "TCODE_LAYERON";
        case TCODE_LAYERTHAWED:
          return "TCODE_LAYERTHAWED";
        case TCODE_LAYERLOCKED:
          return "TCODE_LAYERLOCKED";
        case TCODE_LAYERVISIBLE:
          return "TCODE_LAYERVISIBLE";
        case TCODE_LAYERPICKABLE:
          return "TCODE_LAYERPICKABLE";
        case TCODE_LAYERSNAPABLE:
          return "TCODE_LAYERSNAPABLE";
        case TCODE_LAYERRENDERABLE:
          return "TCODE_LAYERRENDERABLE";
        case TCODE_LAYERSTATE:
          return "TCODE_LAYERSTATE";
        case TCODE_LAYERINDEX:
          return "TCODE_LAYERINDEX";
        case TCODE_LAYERMATERIALINDEX:
          return "TCODE_LAYERMATERIALINDEX";
        case TCODE_RENDERMESHPARAMS:
          return "TCODE_RENDERMESHPARAMS";
        case TCODE_DISP_CPLINES:
          return "TCODE_DISP_CPLINES";
        case TCODE_DISP_MAXLENGTH:
          return "TCODE_DISP_MAXLENGTH";
        case TCODE_CURRENTLAYER:
          return "TCODE_CURRENTLAYER";
        case TCODE_LAYERNAME:
          return "TCODE_LAYERNAME";
        case TCODE_LEGACY_TOL_FIT:
          return "TCODE_LEGACY_TOL_FIT";
        case TCODE_LEGACY_TOL_ANGLE:
          return "TCODE_LEGACY_TOL_ANGLE";
        case TCODE_DICTIONARY:
          return "TCODE_DICTIONARY";
        case TCODE_DICTIONARY_ID:
          return "TCODE_DICTIONARY_ID";
        case TCODE_DICTIONARY_ENTRY:
          return "TCODE_DICTIONARY_ENTRY";
        case TCODE_DICTIONARY_END:
          return "TCODE_DICTIONARY_END";
        // Reached by any typecode without a case above, including unlisted values read from a
        // file.
        default:
          return "UNKNOWN_TCODE";
      }
    }

    /// <summary>
    /// Builds the byte image of a chunk: 4 typecode bytes in the machine's byte order from
    /// BitConverter, then chunkValue bytes read one at a time from the reader's current position.
    /// The caller must have just begun the chunk and must pass 0 for a short chunk. A chunkValue of
    /// 0 yields a 4-byte array.
    /// </summary>
    private static byte[] ReadChunkData(BinaryArchiveReader reader, uint typecode, long chunkValue)
    {
      byte[] result = new byte[4 + chunkValue]; // Allocate space for TCODE + chunk data

      // Store/copy TCODE into `result`
      byte[] tcodeBytes = BitConverter.GetBytes(typecode);
      Buffer.BlockCopy(tcodeBytes, 0, result, 0, 4);

      // The body read here includes any nested chunk headers. An object record's array therefore
      // keeps its inner chunks' typecodes and lengths, which ObjectRecordId parses.
      for (int i = 0; i < chunkValue; i++)
      {
        // Read data from chunk into `result`
        result[4 + i] = reader.ReadByte();
      }

      return result;
    }

    // The object id: the Guid after the int that starts the record's attributes chunk (chunk headers: TCODE + a 4- or 8-byte length, as the archive's version has it).
    private static Guid ObjectRecordId(byte[] record, int lengthBytes)
    {
      // The offset starts at 4 to skip the record's own typecode, and the loop condition requires
      // a whole header (4 plus lengthBytes) to remain. Each step adds the header size plus, for a
      // long chunk, the body length read from that header. Example with lengthBytes 8: a short
      // TCODE_OBJECT_RECORD_TYPE at offset 4 moves the offset to 16. If the attributes chunk sits
      // at 16, the Guid is read from bytes 32 to 47.
      for (int at = 4; at + 4 + lengthBytes <= record.Length; at += 4 + lengthBytes + (IsShortChunk(BitConverter.ToUInt32(record, at)) ? 0 : (int)(lengthBytes == 4 ? BitConverter.ToInt32(record, at + 4) : BitConverter.ToInt64(record, at + 4))))
      {
        // Guid's byte-array constructor needs exactly 16 bytes and throws otherwise. Take yields
        // fewer if the record ends before the Guid is complete.
        if (BitConverter.ToUInt32(record, at) == TCODE_OBJECT_RECORD_ATTRIBUTES)
          return new Guid(record.Skip(at + 4 + lengthBytes + 4).Take(16).ToArray());
      }
      // With no attributes chunk the result is Guid.Empty, which Get3dmChunkHashes then uses as a
      // key like any other.
      return Guid.Empty;
    }

    /// <summary>
    /// A version below 50 gives 4-byte chunk lengths; 50 and above gives 8. For example, version 4
    /// gives 4 and version 60 gives 8.
    /// </summary>
    public static int SizeofChunkLength(int version)
    {
      return (version < 50) ? 4 : 8;
    }

    /// <summary>
    /// Same classification as the byte[] overload, but values are compared with != as ulong
    /// numbers.
    /// </summary>
    private void CompareDictionaries(Dictionary<Guid, ulong> oldData, Dictionary<Guid, ulong> newData)
    {
      var added = new List<Guid>();
      var different = new List<Guid>();
      var deleted = new List<Guid>();

      foreach (var pair in oldData)
      {
        if (newData.TryGetValue(pair.Key, out var newHash))
        {
          if (pair.Value != newHash)
            different.Add(pair.Key);
        }
        else
        {
          deleted.Add(pair.Key);
        }
      }

      foreach (var pair in newData)
      {
        if (!oldData.ContainsKey(pair.Key))
          added.Add(pair.Key);
      }
    }

    /// <summary>
    /// Sorts ids into three lists: added (only in newData), changed (in both, with bytes that
    /// differ by SequenceEqual, where different lengths also count as different) and deleted (only
    /// in oldData). It then prints a count line and one line per id. Example: old {A, B} and new {B
    /// with other bytes, C} give 1 added (C), 1 changed (B), 1 deleted (A).
    /// </summary>
    private void CompareDictionaries(Dictionary<Guid, byte[]> oldData, Dictionary<Guid, byte[]> newData)
    {
      List<Guid> added = new List<Guid>();
      List<Guid> different = new List<Guid>();
      List<Guid> deleted = new List<Guid>();

      foreach (var pair in oldData)
      {
        if (newData.TryGetValue(pair.Key, out var newHash))
        {
          if (!pair.Value.SequenceEqual(newHash))
            different.Add(pair.Key);
        }
        else
        {
          deleted.Add(pair.Key);
        }
      }

      // A second pass is needed because the first only visits ids from oldData, so ids present
      // only in newData would never be seen.
      foreach (var pair in newData)
      {
        if (!oldData.ContainsKey(pair.Key))
          added.Add(pair.Key);
      }

      // Lines within each group follow dictionary enumeration order, which is not sorted by id.
      RhinoApp.WriteLine($"SyncHash: {added.Count} added, {different.Count} changed, {deleted.Count} deleted.");
      added.ForEach(id => RhinoApp.WriteLine("Added " + id));
      different.ForEach(id => RhinoApp.WriteLine("Changed " + id));
      deleted.ForEach(id => RhinoApp.WriteLine("Deleted " + id));
    }

  }


}
