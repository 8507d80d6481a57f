/*
 * Imports a text point file, picked in a file dialog, into the Rhino document as one colored point
 * cloud. Each line is split on spaces and tabs. The first three fields give X, Y and Z, and either
 * a fourth field gives a gray level or fields four to six give red, green and blue. Points and
 * colors are gathered in two parallel lists, then the cloud is built from the points and colored
 * index by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Corgi
{
    public class ImportXYZCommand : Command
    {
        public ImportXYZCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static ImportXYZCommand Instance { get; private set; }

        /// <summary>
        /// Name typed at the Rhino command line to run this command.
        /// </summary>
        public override string EnglishName => "ImportXYZ";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Importing .XYZ files", EnglishName);

            string filename;

            var openFileDialog = new Rhino.UI.OpenFileDialog();
            openFileDialog.Filter = "XYZ Color files (*.xyz)|*.xyz | Text Files (*.txt) | *.txt";
            bool rc = openFileDialog.ShowOpenDialog();

            List<Point3d> pts = new List<Point3d>() { };
            List<Color> cols = new List<Color>() { };
            int skipped = 0;

            PointCloud pointCloud = new PointCloud();

            if (rc)
            {
                filename = openFileDialog.FileName;
                // The whole file is read at once; an exception from reading it is outside the
                // per-line try block below and is not caught there.
                string[] lines = System.IO.File.ReadAllLines(filename);
                RhinoApp.WriteLine("processing {0} points", lines.Length);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Mid gray is the fallback color; a line with exactly five fields keeps it
                    // because no branch below matches that count.
                    Color color = Color.FromArgb(127, 127, 127);

                    try
                    {
                        string[] parts = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                        // Blank lines and lines with fewer than three fields are counted as
                        // skipped rather than raising an error.
                        if (parts.Length < 3)
                        {
                            skipped++;
                            continue;
                        }

                        double x = double.Parse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                        double y = double.Parse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                        double z = double.Parse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                        Point3d point1 = new Point3d(x, y, z);

                        if (parts.Length == 3)
                        {
                            color = Color.FromArgb(127, 127, 127);
                        }
                        else if (parts.Length == 4)
                        {
                            // A single gray field is clamped into 0..255, so 300 becomes 255 and
                            // -4 becomes 0; a non-integer such as 12.5 makes int.Parse throw and
                            // the line is skipped.
                            int grayScale = int.Parse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                            grayScale = Math.Max(grayScale, 0);
                            grayScale = Math.Min(grayScale, 255);
                            color = Color.FromArgb(grayScale, grayScale, grayScale);
                        }
                        else if (parts.Length >= 6)
                        {
                            // These components are not clamped: Color.FromArgb throws for a value
                            // outside 0..255, so a line such as "1 2 3 256 0 0" lands in the catch
                            // and is skipped. Fields after the sixth are ignored.
                            int red = int.Parse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                            int green = int.Parse(parts[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                            int blue = int.Parse(parts[5], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
                            color = Color.FromArgb(red, green, blue);
                        }

                        // Both lists grow only after every parse on the line has succeeded, which
                        // keeps cols[k] the color of pts[k].
                        pts.Add(point1);
                        cols.Add(color);
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                if (skipped > 0)
                {
                    RhinoApp.WriteLine("skipped {0} malformed line(s)", skipped);
                }
            }
            else
            {
                // Cancelling the dialog ends the command with Failure and adds nothing to the
                // document.
                return Rhino.Commands.Result.Failure;
            }

            RhinoApp.WriteLine("pointCount = " + pts.Count.ToString());

            pointCloud = new PointCloud(pts);

            // Depends on the parallel lists: point q of the cloud takes color q.
            for (int q = 0; q < pointCloud.Count; q++)
            {
                pointCloud[q].Color = cols[q];
            }

            doc.Objects.AddPointCloud(pointCloud);

            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            RhinoApp.WriteLine("XYZ file imported");

            return Result.Success;
        }
    }
}
