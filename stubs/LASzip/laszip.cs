// Replacement of LASzip.Net's reader (namespace LASzip.Net): only the members Corgi's ImportLASCommand calls.
// It reads a LAS file's header and its point records as they are stored (uncompressed, any point format 0-10);
// LAZ decompression is beyond it, so a file whose points are compressed is refused (open_reader returns 1).
using System;
using System.IO;

namespace LASzip.Net
{
    /// <summary>One point record: X, Y, Z as stored (integers, before the header's scale and offset), its intensity and class.</summary>
    public class laszip_point
    {
        public int X;
        public int Y;
        public int Z;
        public ushort intensity;
        public byte classification;
    }

    public class laszip
    {
        byte[] _data;
        long _count, _read;
        int _offset, _recordLength, _format;
        double[] _scale = new double[3], _origin = new double[3];

        public laszip_point point = new laszip_point();

        /// <summary>Opens a LAS file for reading; 0 on success, 1 when it is not LAS or its points are compressed.</summary>
        public int open_reader(string file_name, out bool is_compressed)
        {
            is_compressed = false;
            _data = null; _count = _read = 0;
            var data = File.ReadAllBytes(file_name);
            if (data.Length < 227 || data[0] != 'L' || data[1] != 'A' || data[2] != 'S' || data[3] != 'F') return 1;
            _format = data[104];
            is_compressed = (_format & 0xC0) != 0; // LASzip marks compressed point formats with bit 7 (and 6)
            if (is_compressed) return 1;
            _offset = (int)BitConverter.ToUInt32(data, 96);
            _recordLength = BitConverter.ToUInt16(data, 105);
            _count = BitConverter.ToUInt32(data, 107);
            if (data[24] == 1 && data[25] >= 4 && data.Length >= 255) _count = (long)BitConverter.ToUInt64(data, 247);
            for (int i = 0; i < 3; i++) { _scale[i] = BitConverter.ToDouble(data, 131 + 8 * i); _origin[i] = BitConverter.ToDouble(data, 155 + 8 * i); }
            _count = Math.Min(_count, Math.Max(0, (data.Length - _offset) / Math.Max(1, _recordLength)));
            _data = data;
            return 0;
        }

        public int get_number_of_point(ref long npoints)
        {
            npoints = _data == null ? 0 : _count;
            return _data == null ? 1 : 0;
        }

        /// <summary>Reads the next point record into <see cref="point"/>.</summary>
        public int read_point()
        {
            if (_data == null || _read >= _count) return 1;
            int at = _offset + (int)(_read++ * _recordLength);
            point = new laszip_point
            {
                X = BitConverter.ToInt32(_data, at),
                Y = BitConverter.ToInt32(_data, at + 4),
                Z = BitConverter.ToInt32(_data, at + 8),
                intensity = BitConverter.ToUInt16(_data, at + 12),
                classification = _format >= 6 ? _data[at + 16] : (byte)(_data[at + 15] & 0x1F),
            };
            return 0;
        }

        /// <summary>The current point's coordinates with the header's scale and offset applied.</summary>
        public int get_coordinates(double[] coordinates)
        {
            coordinates[0] = _scale[0] * point.X + _origin[0];
            coordinates[1] = _scale[1] * point.Y + _origin[1];
            coordinates[2] = _scale[2] * point.Z + _origin[2];
            return 0;
        }

        public int close_reader()
        {
            _data = null;
            return 0;
        }
    }
}
