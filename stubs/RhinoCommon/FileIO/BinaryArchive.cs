// Stand-in for RhinoCommon's binary archives (Rhino.FileIO): the real 3dm chunk framing (a 4-byte type code,
// then an 8-byte length and the data, or for a short chunk an 8-byte value and no data; 4 bytes in a 3dm
// archive of a version below 50), strings, ids and ArchivableDictionary values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rhino.Collections;

namespace Rhino.FileIO
{
    public enum BinaryArchiveMode { Unknown = 0, Read = 1, Write = 2, ReadWrite = 3, Read3dm = 5, Write3dm = 6 }

    public class FileReadOptions { }

    public class FileWriteOptions
    {
        public bool WriteGeometryOnly { get; set; }
        public bool WriteSelectedObjectsOnly { get; set; }
        public int FileVersion { get; set; } = 8;
    }

    internal static class TypeCode
    {
        internal const uint Short = 0x80000000;
        internal const uint Comment = 0x00000001, EndOfFile = 0x00007FFF, EndOfTable = 0xFFFFFFFF;
        internal const uint PropertiesTable = 0x10000014, SettingsTable = 0x10000015, MaterialTable = 0x10000010,
            LayerTable = 0x10000011, ObjectTable = 0x10000013, UserTable = 0x10000017, GroupTable = 0x10000018,
            InstanceDefinitionTable = 0x10000021;
        internal const uint PropertiesApplication = 0x20008024, SettingsRecord = 0x20008134, MaterialRecord = 0x20008040,
            LayerRecord = 0x20008050, GroupRecord = 0x20008073, InstanceDefinitionRecord = 0x20008076;
        internal const uint ObjectRecord = 0x20008070, ObjectRecordType = 0x82000071, ObjectRecordAttributes = 0x02008072,
            ObjectRecordEnd = 0x8200007F, OpenNurbsClass = 0x00027FFA, OpenNurbsClassUuid = 0x0002FFFB,
            OpenNurbsClassData = 0x0002FFFC, OpenNurbsClassEnd = 0x80027FFF;
        internal const uint UserTableUuid = 0x20008080, UserRecord = 0x20000081;
        internal const uint Dictionary = 0x40008010, DictionaryId = 0x40008011, DictionaryEntry = 0x40008012, DictionaryEnd = 0xC0000013;
    }

    public class BinaryArchiveWriter
    {
        readonly Stream _stream;
        readonly BinaryWriter _w;
        readonly Stack<long> _open = new Stack<long>();
        internal BinaryArchiveWriter(Stream stream) { _stream = stream; _w = new BinaryWriter(stream, Encoding.UTF8); }

        internal void BeginChunk(uint typecode) { _w.Write(typecode); _open.Push(_stream.Position); _w.Write(0L); }
        internal void EndChunk()
        {
            var lengthAt = _open.Pop();
            var end = _stream.Position;
            _stream.Position = lengthAt;
            _w.Write(end - lengthAt - 8);
            _stream.Position = end;
        }
        internal void WriteShortChunk(uint typecode, long value) { _w.Write(typecode); _w.Write(value); }
        internal void WriteBytes(byte[] bytes) => _w.Write(bytes);
        internal void WriteInt64(long value) => _w.Write(value);

        public void Write3dmChunkVersion(int major, int minor) => _w.Write((byte)((major << 4) | (minor & 0x0F)));
        public void WriteInt(int value) => _w.Write(value);
        public void WriteDouble(double value) => _w.Write(value);
        public void WriteBool(bool value) => _w.Write(value);
        public void WriteGuid(Guid value) => _w.Write(value.ToByteArray());
        public void WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            _w.Write(bytes.Length);
            _w.Write(bytes);
        }
        public void WriteByteArray(IEnumerable<byte> value)
        {
            var bytes = new List<byte>(value).ToArray();
            _w.Write(bytes.Length);
            _w.Write(bytes);
        }
        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            BeginChunk(TypeCode.Dictionary);
            BeginChunk(TypeCode.DictionaryId); WriteGuid(Guid.Empty); WriteInt(1); WriteString(""); EndChunk();
            foreach (var item in dictionary)
            {
                BeginChunk(TypeCode.DictionaryEntry);
                switch (item.Value)
                {
                    case bool b: WriteInt(1); WriteString(item.Key); WriteBool(b); break;
                    case int i: WriteInt(4); WriteString(item.Key); WriteInt(i); break;
                    case double d: WriteInt(6); WriteString(item.Key); WriteDouble(d); break;
                    case Guid g: WriteInt(9); WriteString(item.Key); WriteGuid(g); break;
                    case string s: WriteInt(13); WriteString(item.Key); WriteString(s); break;
                    case byte[] bytes: WriteInt(26); WriteString(item.Key); WriteByteArray(bytes); break;
                    // Only six value kinds are written here; RhinoCommon's ArchivableDictionary
                    // can also hold other kinds, such as points, arrays and nested dictionaries,
                    // which this stub throws on.
                    default: throw new NotSupportedException("ArchivableDictionary value of type " + item.Value?.GetType());
                }
                EndChunk();
            }
            WriteShortChunk(TypeCode.DictionaryEnd, 0);
            EndChunk();
        }
    }

    public class BinaryArchiveReader
    {
        readonly Stream _stream;
        readonly BinaryReader _r;
        readonly Stack<long> _ends = new Stack<long>();
        int _lengthBytes = 8;
        internal BinaryArchiveReader(Stream stream) { _stream = stream; _r = new BinaryReader(stream, Encoding.UTF8); }

        public ulong CurrentPosition => (ulong)_stream.Position;
        /// <summary>True at the end of the chunk being read, or of the file.</summary>
        public bool AtEnd() => _stream.Position >= (_ends.Count > 0 ? _ends.Peek() : _stream.Length);

        public bool Read3dmStartSection(out int version, out string comment)
        {
            version = 0; comment = null;
            _stream.Position = 0;
            if (_stream.Length < 32) return false;
            var header = Encoding.ASCII.GetString(_r.ReadBytes(32));
            if (!header.StartsWith("3D Geometry File Format ") || !int.TryParse(header.Substring(24).Trim(), out version)) return false;
            _lengthBytes = version < 50 ? 4 : 8;
            if (!BeginRead3dmChunk(out var typecode, out _) || typecode != TypeCode.Comment) return false;
            comment = ReadString();
            return EndRead3dmChunk(true);
        }

        public bool BeginRead3dmChunk(out uint typecode, out long value)
        {
            typecode = 0; value = 0;
            if (_stream.Length - _stream.Position < 4 + _lengthBytes) return false;
            typecode = _r.ReadUInt32();
            value = _lengthBytes == 4 ? _r.ReadInt32() : _r.ReadInt64();
            bool isShort = (typecode & TypeCode.Short) != 0;
            if (!isShort && (value < 0 || _stream.Position + value > _stream.Length)) return false;
            _ends.Push(isShort ? _stream.Position : _stream.Position + value);
            return true;
        }
        /// <summary>
        /// The argument is ignored: the stub gives no warning for a chunk left partly read and
        /// simply jumps to the chunk's end, while in RhinoCommon passing false lets a partly read
        /// chunk be reported.
        /// </summary>
        public bool EndRead3dmChunk(bool suppressPartiallyReadChunkWarning)
        {
            if (_ends.Count == 0) return false;
            _stream.Position = _ends.Pop();
            return true;
        }

        public void Read3dmChunkVersion(out int major, out int minor)
        {
            var b = _r.ReadByte();
            major = b >> 4; minor = b & 0x0F;
        }
        public byte ReadByte() => _r.ReadByte();
        public int ReadInt() => _r.ReadInt32();
        public double ReadDouble() => _r.ReadDouble();
        public bool ReadBool() => _r.ReadBoolean();
        public Guid ReadGuid() => new Guid(_r.ReadBytes(16));
        public string ReadString() => Encoding.UTF8.GetString(_r.ReadBytes(_r.ReadInt32()));
        public byte[] ReadByteArray() => _r.ReadBytes(_r.ReadInt32());
        internal byte[] ReadBytes(int count) => _r.ReadBytes(count);
        internal long ReadInt64() => _r.ReadInt64();

        public ArchivableDictionary ReadDictionary()
        {
            var dict = new ArchivableDictionary();
            if (!BeginRead3dmChunk(out var tc, out _) || tc != TypeCode.Dictionary) return null;
            while (!AtEnd() && BeginRead3dmChunk(out var entry, out _))
            {
                if (entry == TypeCode.DictionaryEntry)
                {
                    var type = ReadInt();
                    var key = ReadString();
                    // An entry with any other type number is passed over and not added to the
                    // dictionary, while RhinoCommon reads back the further value kinds it can
                    // store.
                    switch (type)
                    {
                        case 1: dict.Set(key, ReadBool()); break;
                        case 4: dict.Set(key, ReadInt()); break;
                        case 6: dict.Set(key, ReadDouble()); break;
                        case 9: dict.Set(key, ReadGuid()); break;
                        case 13: dict.Set(key, ReadString()); break;
                        case 26: dict.Set(key, ReadByteArray()); break;
                    }
                }
                EndRead3dmChunk(true);
                if (entry == TypeCode.DictionaryEnd) break;
            }
            EndRead3dmChunk(true);
            return dict;
        }
    }

    /// <summary>A file opened as a binary archive.</summary>
    public class BinaryArchiveFile : IDisposable
    {
        readonly string _path;
        readonly BinaryArchiveMode _mode;
        FileStream _stream;
        public BinaryArchiveFile(string filename, BinaryArchiveMode mode) { _path = filename; _mode = mode; }
        public bool Open()
        {
            try
            {
                bool write = _mode == BinaryArchiveMode.Write || _mode == BinaryArchiveMode.Write3dm;
                _stream = write ? File.Create(_path) : File.OpenRead(_path);
                if (write) Writer = new BinaryArchiveWriter(_stream); else Reader = new BinaryArchiveReader(_stream);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public BinaryArchiveReader Reader { get; private set; }
        public BinaryArchiveWriter Writer { get; private set; }
        public void Close() { _stream?.Dispose(); _stream = null; }
        public void Dispose() => Close();
    }
}
