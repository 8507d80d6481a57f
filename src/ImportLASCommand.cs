/*
 * Imports one or more LAS or LAZ files, creating one point cloud per classification found in each
 * file. Files ending in .laz are read point by point through the LASzip reader. All other files
 * are loaded whole and parsed from fixed header byte offsets with BitConverter, which is why the
 * little-endian check comes first. Every point gets a grey colour from its intensity and a class
 * number; the points are then grouped by class, and each group is added as a cloud named after its
 * class. An Escape handler is subscribed at the start of RunCommand and removed before each
 * return.
 */
using LASzip.Net;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Corgi
{
    public class ImportLASCommand : Command
    {
        /// <summary>
        /// Set by the Escape handler and reset at the start of every run.
        /// </summary>
        bool escapeKey;
        public ImportLASCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ImportLAS command.</summary>
        public static ImportLASCommand Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "ImportLAS"; }
        }

        /// <summary>
        /// Subscribed only while RunCommand runs; besides setting the flag, it hides the status bar
        /// progress meter.
        /// </summary>
        void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            escapeKey = true;
            StatusBar.HideProgressMeter();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            escapeKey = false;
            RhinoApp.EscapeKeyPressed -= new EventHandler(RhinoApp_EscapeKeyPressed); // left subscribed by a run that threw
            // Removing first leaves at most one subscription, and a freshly created delegate still
            // removes the old one because delegates compare equal by target and method.
            RhinoApp.EscapeKeyPressed += new EventHandler(RhinoApp_EscapeKeyPressed);

            // BitConverter reads in the machine's byte order, while the file fields are
            // little-endian, so on a big-endian machine the import is refused.
            if (!BitConverter.IsLittleEndian)
            {
                RhinoApp.WriteLine("Big Endian Error");
                RhinoApp.EscapeKeyPressed -= new EventHandler(RhinoApp_EscapeKeyPressed);
                return Result.Failure;
            }

            RhinoApp.WriteLine("Importing .Las files", this.EnglishName);

            string path;
            var sigC = new char[4];
            string sigStr;
            // These header values are shared by all files in the run; each raw file overwrites
            // them before use, and the .laz branch sets only pointCount.
            UInt32 dataOffset = 0;
            UInt64 pointCount = 0;
            char verMaj, verMin;
            int recordFormat;
            short recordLen;
            double scaleFacX = 1d;
            double scaleFacY = 1d;
            double scaleFacZ = 1d;
            double offsetX = 0d;
            double offsetY = 0d;
            double offsetZ = 0d;

            OpenFileDialog ofdialog = new()
            {
                MultiSelect = true,
                Title = "Select LAS File",
                Filter = "*.*"
            };
            if (ofdialog.ShowOpenDialog())
            {
                Point3d[] verts;
                Color[] cols;
                int[] classes;
                for (int fileN = 0; fileN < ofdialog.FileNames.Length; fileN++)
                {
                    path = ofdialog.FileNames[fileN];
                    RhinoApp.WriteLine("import " + path);
                    // The extension test ignores case, so .LAZ also goes to the LASzip reader, and
                    // every other extension, including .las, takes the raw parser.
                    if (ofdialog.FileNames[fileN].EndsWith(".laz", StringComparison.OrdinalIgnoreCase))
                    {
                        laszip laz = new();
                        bool isCompressed = false;
                        laz.open_reader(path, out isCompressed);
                        long count = 0;
                        // The reader's count sizes three parallel arrays, which share index i for
                        // a point's position, colour and class.
                        laz.get_number_of_point(ref count);
                        pointCount = (UInt64)count;
                        RhinoApp.WriteLine("pointCount = " + pointCount);
                        verts = new Point3d[count];
                        cols = new Color[count];
                        classes = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            laz.read_point();
                            laszip_point a = laz.point;
                            double[] xyz = new double[3];
                            laz.get_coordinates(xyz); // the stored integers with the header's scale and offset
                            verts[i] = new Point3d(xyz[0], xyz[1], xyz[2]);
                            // Intensity becomes a grey level: 32768 gives 32768 / 65536 * 255 =
                            // 127.5, truncated to 127, and the largest 16-bit value 65535 gives
                            // 254. The clamps keep the result within the 0 to 255 range that
                            // Color.FromArgb accepts.
                            int col = (int)(a.intensity / 65536.0 * 255.0);
                            col = Math.Max(col, 0);
                            col = Math.Min(col, 255);
                            cols[i] = Color.FromArgb(col, col, col);
                            classes[i] = a.classification;
                        }
                        laz.close_reader();
                    }
                    else
                    {
                        // The whole file is read into memory at once, so memory use on this path
                        // grows with file size.
                        byte[] data = System.IO.File.ReadAllBytes(path);

                        sigC[0] = (char)data[0];
                        sigC[1] = (char)data[1];
                        sigC[2] = (char)data[2];
                        sigC[3] = (char)data[3];
                        sigStr = new string(sigC);

                        // The version bytes are cast to char but compared as numbers below; for
                        // example, a version 1.2 file has verMaj 1 and verMin 2.
                        verMaj = (char)data[24];
                        verMin = (char)data[25];

                        dataOffset = BitConverter.ToUInt32(data, 96);

                        // A minor version of 4 or more, or a major of 2 or more, selects the
                        // 64-bit point count at byte 247. Version 1.2 takes the else branch and
                        // reads a 32-bit count at byte 107. Record format, record length, scales
                        // and offsets come from the same offsets in both branches.
                        if (verMaj >= 2 || verMin >= 4)
                        {
                            recordFormat = data[104];
                            recordLen = BitConverter.ToInt16(data, 105);
                            pointCount = BitConverter.ToUInt64(data, 247);

                            scaleFacX = BitConverter.ToDouble(data, 131);
                            scaleFacY = BitConverter.ToDouble(data, 139);
                            scaleFacZ = BitConverter.ToDouble(data, 147);
                            offsetX = BitConverter.ToDouble(data, 155);
                            offsetY = BitConverter.ToDouble(data, 163);
                            offsetZ = BitConverter.ToDouble(data, 171);
                        }
                        else
                        {
                            recordFormat = data[104];
                            recordLen = BitConverter.ToInt16(data, 105);
                            pointCount = BitConverter.ToUInt32(data, 107);

                            scaleFacX = BitConverter.ToDouble(data, 131);
                            scaleFacY = BitConverter.ToDouble(data, 139);
                            scaleFacZ = BitConverter.ToDouble(data, 147);
                            offsetX = BitConverter.ToDouble(data, 155);
                            offsetY = BitConverter.ToDouble(data, 163);
                            offsetZ = BitConverter.ToDouble(data, 171);
                        }

                        // The arrays are sized from the header count, so if the data holds fewer
                        // records than that count, the remaining slots keep their default values.
                        verts = new Point3d[pointCount];
                        cols = new Color[pointCount];
                        classes = new int[pointCount];

                        // The two branches differ only in where the class byte is read: offset 15
                        // of a record for formats 0 to 5, and offset 16 for 6 and above, including
                        // any unknown format through default.
                        switch (recordFormat)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                                for (int i = 0; i < verts.Length; i++)
                                {
                                    // Stops before reading a record that would run past the end of
                                    // the data. Slots not reached stay as a point at the origin
                                    // with an empty colour and class 0, and are grouped like any
                                    // other point.
                                    if (dataOffset + recordLen > data.Length)
                                    {
                                        break;
                                    }
                                    // Coordinates are 32-bit integers at the start of each record,
                                    // converted as scale * value + offset; for example, a stored X
                                    // of 12345 with scale 0.01 and offset 1000 gives 1123.45.
                                    var x = (double)BitConverter.ToInt32(data, (int)dataOffset);
                                    var y = (double)BitConverter.ToInt32(data, (int)dataOffset + 4);
                                    var z = (double)BitConverter.ToInt32(data, (int)dataOffset + 8);

                                    double xx = scaleFacX * x + offsetX;
                                    double yy = scaleFacY * y + offsetY;
                                    double zz = scaleFacZ * z + offsetZ;

                                    // Bytes 12 and 13 of the record hold the 16-bit intensity,
                                    // which is mapped to grey the same way as in the LAZ branch.
                                    int col = (int)(BitConverter.ToUInt16(data, (int)dataOffset + 12) / 65536.0 * 255.0);
                                    col = Math.Max(col, 0);
                                    col = Math.Min(col, 255);

                                    classes[i] = data[dataOffset + 15];

                                    verts[i] = new Point3d(xx, yy, zz);
                                    cols[i] = Color.FromArgb(col, col, col);
                                    // The header's record length, not a fixed size, advances to
                                    // the next record, so any extra bytes at the end of a record
                                    // are skipped.
                                    dataOffset += (uint)recordLen;
                                }
                                break;
                            case 6:
                            case 7:
                            case 8:
                            case 9:
                            case 10:
                            default:
                                // Same steps as the loop above, except for the offset of the class
                                // byte.
                                for (int i = 0; i < verts.Length; i++)
                                {
                                    if (dataOffset + recordLen > data.Length)
                                    {
                                        break;
                                    }
                                    var x = (double)BitConverter.ToInt32(data, (int)dataOffset);
                                    var y = (double)BitConverter.ToInt32(data, (int)dataOffset + 4);
                                    var z = (double)BitConverter.ToInt32(data, (int)dataOffset + 8);

                                    double xx = scaleFacX * x + offsetX;
                                    double yy = scaleFacY * y + offsetY;
                                    double zz = scaleFacZ * z + offsetZ;

                                    int col = (int)(BitConverter.ToUInt16(data, (int)dataOffset + 12) / 65536.0 * 255.0);
                                    col = Math.Max(col, 0);
                                    col = Math.Min(col, 255);

                                    classes[i] = data[dataOffset + 16];

                                    verts[i] = new Point3d(xx, yy, zz);
                                    cols[i] = Color.FromArgb(col, col, col);
                                    dataOffset += (uint)recordLen;
                                }
                                break;
                        }
                    }

                    // Distinct class numbers are collected first; a HashSet gives no ordering, so
                    // the order in which clouds are added does not follow the class numbers.
                    HashSet<int> set = new(classes);
                    int[] arr = new int[set.Count];
                    set.CopyTo(arr);

                    for (int i = 0; i < arr.Length; i++)
                    {
                        List<Point3d> inverts = new();
                        List<Color> incolors = new();
                        // Every class scans all points again, so grouping costs the number of
                        // classes times the number of points.
                        for (int a = 0; a < classes.Length; a++)
                        {
                            if (arr[i] == classes[a])
                            {
                                inverts.Add(verts[a]);
                                incolors.Add(cols[a]);
                            }
                        }
                        // Points and colours are added in the same order, so index a in the cloud
                        // matches index a in incolors.
                        PointCloud pc = new(inverts);
                        for (int a = 0; a < pc.Count; a++)
                        {
                            pc[a].Color = incolors[a];
                        }
                        ObjectAttributes att = new();
                        // Each cloud is named through getClassification, and its other attributes
                        // are left at their defaults.
                        att.Name = getClassification(arr[i]);
                        doc.Objects.AddPointCloud(pc, att);
                    }
                }
            }
            else
            {
                RhinoApp.EscapeKeyPressed -= new EventHandler(RhinoApp_EscapeKeyPressed);
                return Result.Failure;
            }


            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            RhinoApp.WriteLine("Las file imported");
            RhinoApp.EscapeKeyPressed -= new EventHandler(RhinoApp_EscapeKeyPressed);
            return Result.Success;
        }

        /// <summary>
        /// Maps a class number to a display name; 8, 12 and any number not listed, such as 19 and
        /// above, all return Reserved.
        /// </summary>
        private string getClassification(int classification)
        {
            switch (classification)
            {
                case 0:
                    return "Never classified";
                case 1:
                    return "Unclassified";
                case 2:
                    return "Ground";
                case 3:
                    return "Low Vegetation";
                case 4:
                    return "Medium Vegetation";
                case 5:
                    return "High Vegetation";
                case 6:
                    return "Building";
                case 7:
                    return "Low Point (noise)";
                case 8:
                    return "Reserved";
                case 9:
                    return "Water";
                case 10:
                    return "Rail";
                case 11:
                    return "Road Surface";
                case 12:
                    return "Reserved";
                case 13:
                    return "Wire-Guard";
                case 14:
                    return "Wire-Conductor";
                case 15:
                    return "Transmission Tower";
                case 16:
                    return "Wire-structure Connector";
                case 17:
                    return "Bridge Deck";
                case 18:
                    return "High Noise";
                default:
                    return "Reserved";
            }
        }
    }
}
