/*
 * Writes small SVG, XYZ, LAS, LAZ and OSM inputs into the test folder, runs each import command on
 * them and checks what lands in the document: object counts per layer, positions, hatch areas,
 * colours and user strings. WriteLas builds LAS files byte by byte, so point scaling, classes and
 * the compression flag are exactly known. ImportOSM runs through RunImportOsm, which points the
 * endpoint variable at a local server and sets the working directory, restoring both afterwards;
 * the other imports call Run directly. The last two tests copy an earth anchor point from a saved
 * file and set it from a city name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class ImportTests : HostTest
    {
        // Around the anchor ImportOSM defaults to (BNA, 36.13165 N 86.66866 W): a building, a road, a terminal, a way
        // whose other node is not in the file, and a track 8 km away (another zoom-14 tile).
        const string Osm = @"<osm version=""0.6"">
  <node id=""1"" lat=""36.1310"" lon=""-86.6700""/><node id=""2"" lat=""36.1320"" lon=""-86.6700""/>
  <node id=""3"" lat=""36.1320"" lon=""-86.6690""/><node id=""4"" lat=""36.1310"" lon=""-86.6690""/>
  <node id=""5"" lat=""36.1300"" lon=""-86.6710""/><node id=""6"" lat=""36.1330"" lon=""-86.6680""/>
  <node id=""7"" lat=""36.1340"" lon=""-86.6675""/><node id=""8"" lat=""36.1345"" lon=""-86.6675""/><node id=""9"" lat=""36.1345"" lon=""-86.6670""/>
  <node id=""11"" lat=""36.2000"" lon=""-86.6000""/><node id=""12"" lat=""36.2010"" lon=""-86.6000""/>
  <way id=""100""><nd ref=""1""/><nd ref=""2""/><nd ref=""3""/><nd ref=""4""/><nd ref=""1""/><tag k=""building"" v=""yes""/></way>
  <way id=""101""><nd ref=""5""/><nd ref=""6""/><tag k=""highway"" v=""residential""/><tag k=""name"" v=""Main Street""/><tag k=""tiger:county"" v=""Davidson""/></way>
  <way id=""102""><nd ref=""7""/><nd ref=""8""/><nd ref=""9""/><nd ref=""7""/><tag k=""aeroway"" v=""terminal""/></way>
  <way id=""104""><nd ref=""1""/><nd ref=""99""/><tag k=""highway"" v=""service""/></way>
  <way id=""103""><nd ref=""11""/><nd ref=""12""/><tag k=""highway"" v=""track""/></way>
</osm>";

        /// <summary>
        /// Writes the text to the named file in the test folder and returns its full path, ready to
        /// quote into a command macro.
        /// </summary>
        string Write(string name, string text) { File.WriteAllText(PathIn(name), text); return PathIn(name); }
        /// <summary>
        /// Matches objects by the full path of their layer, so a nested layer is written
        /// parent::child, as in plan::Doors.
        /// </summary>
        static RhinoObject[] OnLayer(string path) => Doc.Objects.Where(o => Doc.Layers[o.Attributes.LayerIndex].FullPath == path).ToArray();

        /// <summary>A LAS 1.2 file of point format 0 (scale 0.01, offset 1000,2000,0); format | 0x80 marks compressed points.</summary>
        void WriteLas(string name, byte format, params (int x, int y, int z, ushort intensity, byte cls)[] points)
        {
            // The 227-byte LAS 1.2 public header: signature, version bytes 1 and 2, header size
            // and point-data offset both 227, the point format byte, a 20-byte record length and
            // the point count.
            var h = new byte[227];
            Encoding.ASCII.GetBytes("LASF").CopyTo(h, 0); h[24] = 1; h[25] = 2; h[104] = format;
            BitConverter.GetBytes((ushort)227).CopyTo(h, 94); BitConverter.GetBytes(227u).CopyTo(h, 96);
            BitConverter.GetBytes((ushort)20).CopyTo(h, 105); BitConverter.GetBytes((uint)points.Length).CopyTo(h, 107);
            // Scale factors for x, y and z are all 0.01 and the offsets are 1000, 2000 and 0, so a
            // stored x of 100 reads back as 1000 + 100 × 0.01 = 1001.
            for (int i = 0; i < 3; i++) { BitConverter.GetBytes(0.01).CopyTo(h, 131 + 8 * i); BitConverter.GetBytes(new[] { 1000.0, 2000, 0 }[i]).CopyTo(h, 155 + 8 * i); }
            using (var w = new BinaryWriter(File.Create(PathIn(name))))
            {
                w.Write(h);
                // Each 20-byte record is three int32 coordinates, the intensity, a zero flags
                // byte, the class byte and four zero bytes.
                foreach (var p in points) { w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(p.intensity); w.Write((byte)0); w.Write(p.cls); w.Write(0); }
            }
        }

        [Fact]
        public void ImportSvgAddsShapesFillsTextAndGroupsOnTheFileLayer()
        {
            var svg = Write("plan.svg", @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 200 100"">
  <style>.red { stroke: #ff0000; }</style>
  <line id=""l1"" x1=""0"" y1=""0"" x2=""10"" y2=""0"" stroke=""black""/>
  <circle cx=""50"" cy=""50"" r=""10"" fill=""#00ff00""/>
  <ellipse cx=""100"" cy=""50"" rx=""20"" ry=""10"" fill=""none"" stroke=""blue""/>
  <rect x=""10"" y=""60"" width=""30"" height=""20"" class=""red""/>
  <polyline points=""0,0 10,10 20,0"" stroke=""black""/>
  <path d=""M 60 0 H 100 V 40 H 60 Z M 70 10 H 80 V 20 H 70 Z"" fill=""gray""/>
  <g id=""Doors"">
    <path id=""p1"" d=""M 150 50 L 170 50 A 10 10 0 0 1 150 50 Z"" fill=""#0000ff""/>
    <path d=""M 0 90 C 10 80 20 80 30 90 Q 40 100 50 90"" stroke=""black""/>
    <text x=""5"" y=""95"" font-size=""4"">Hello <tspan>world</tspan></text>
  </g>
</svg>");
            var printed = Run("ImportSVG \"" + svg + "\"");

            // Thirteen objects: nine from outside the group land on the file's layer plan, and the
            // four inside the Doors group go to the sublayer plan::Doors, tagged with the group
            // name and joined into a Rhino group.
            Assert.Contains("Imported 13 object(s) from SVG.", printed);
            Assert.Equal(9, OnLayer("plan").Length);
            var doors = OnLayer("plan::Doors");
            Assert.Equal(4, doors.Length);
            Assert.All(doors, o => Assert.Equal("Doors", o.Attributes.GetUserString("svg:groups")));
            Assert.Equal(4, Doc.Groups.GroupMembers(Doc.Groups.FindName("Doors").Index).Length);
            var line = (LineCurve)OnLayer("plan").Single(o => o.Name == "l1").Geometry;
            Assert.Equal(new Point3d(0, 100, 0), line.PointAtStart); // y flipped in the view box
            // The rect has no stroke attribute of its own; its red comes from the .red class rule
            // in the style element.
            Assert.Equal(Color.FromArgb(255, 0, 0), OnLayer("plan").Single(o => o.Attributes.GetUserString("svg:tag") == "rect").Attributes.ObjectColor);

            var hatches = Doc.Objects.Where(o => o.Geometry is Hatch).ToArray();
            Assert.Equal(new[] { "#00ff00", "gray", "#0000ff" }, hatches.Select(h => h.Attributes.GetUserString("svg:fill")));
            // The circle of radius 10 hatches to π × 10² = 100π.
            Assert.Equal(Math.PI * 100, AreaMassProperties.Compute((Hatch)hatches[0].Geometry).Area, 6);
            // The 40 × 40 outer square minus the 10 × 10 inner square gives 1600 − 100 = 1500.
            Assert.Equal(1500, AreaMassProperties.Compute((Hatch)hatches[1].Geometry).Area, 6); // the inner square is a hole
            // The radius-10 arc from 170,50 back to 150,50 spans a diameter, so line plus arc
            // bound 100π / 2 = 50π.
            Assert.Equal(Math.PI * 50, AreaMassProperties.Compute((Hatch)hatches[2].Geometry).Area, 6); // line and arc joined
            Assert.Equal("Hello world", doors.Select(o => o.Geometry).OfType<TextEntity>().Single().PlainText);
        }

        [Fact]
        public void ImportSvgEndsAnArcBetweenQuarterPointsAtItsEndPoint()
        {
            var svg = Write("pie.svg", @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 200 100""><path d=""M130 40 A10 10 0 0 1 138.660254 45 L130 50 Z"" fill=""red""/></svg>");
            Run("ImportSVG \"" + svg + "\"");
            var pie = (Hatch)Doc.Objects.Single(o => o.Geometry is Hatch).Geometry;
            // The centre is 130,50: the start lies 10 below it and the end at 8.66, −5 from it, so
            // the arc turns 60 degrees and the sector is 100π / 6.
            Assert.Equal(Math.PI * 100 / 6, AreaMassProperties.Compute(pie).Area, 4); // a 60 degree sector
        }

        [Fact]
        public void ImportSvgSkipsDefinitionsAndReadsPackedArcFlagsRgbaColoursAndOneCornerRadius()
        {
            var svg = Write("packed.svg", @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 200 100"">
  <defs><clipPath id=""c""><rect width=""50"" height=""50""/></clipPath></defs>
  <path d=""M130 40a10 10 0 0020 0Z 5 5"" fill=""#ff000080""/>
  <rect x=""10"" y=""10"" width=""40"" height=""20"" rx=""5"" stroke=""blue""/>
</svg>");
            // The clip path's rect inside defs adds nothing to the count of three.
            Assert.Contains("Imported 3 object(s) from SVG.", Run("ImportSVG \"" + svg + "\""));

            var half = Doc.Objects.Single(o => o.Geometry is Hatch);
            // In a0020 0 both flags are packed against the 20, so the arc ends at relative 20,0,
            // that is 150,40, a radius-10 half circle of area 50π; the 5 5 after Z draws nothing.
            Assert.Equal(Math.PI * 50, AreaMassProperties.Compute((Hatch)half.Geometry).Area, 6); // a half disc, the path ends at the stray numbers
            // #ff000080 is read as RGBA, giving alpha 0x80 = 128 on red.
            Assert.Equal(Color.FromArgb(128, 255, 0, 0), half.Attributes.ObjectColor);
            var rect = (Curve)Doc.Objects.Single(o => o.Attributes.GetUserString("svg:tag") == "rect").Geometry;
            // The rect's top-left corner 10,10 flips to 10,90; a corner of radius 5 keeps the
            // curve 5√2 − 5 from that point, where a sharp corner would give 0.
            rect.ClosestPoint(new Point3d(10, 90, 0), out double t);
            Assert.Equal(5 * Math.Sqrt(2) - 5, rect.PointAt(t).DistanceTo(new Point3d(10, 90, 0)), 6); // ry is rx: the corner is rounded
        }

        [Fact]
        public void ImportXyzAddsOneColouredPointCloudAndCountsSkippedLines()
        {
            // Three numbers get grey 127, one extra value is a grey level and three extra are RGB;
            // x y z and 1 2 are the two skipped lines, while tabs and double spaces still split
            // fields.
            var xyz = Write("pts.xyz", "1 2 3\n4 5 6 200\n7 8 9 255 0 0\nx y z\n1 2\n10\t11  12\n");
            var printed = Run("ImportXYZ \"" + xyz + "\"");

            Assert.Contains("skipped 2 malformed line(s)", printed);
            var cloud = (PointCloud)Doc.Objects.Single().Geometry;
            Assert.Equal(new[] { new Point3d(1, 2, 3), new Point3d(4, 5, 6), new Point3d(7, 8, 9), new Point3d(10, 11, 12) }, cloud.GetPoints());
            Assert.Equal(new[] { Color.FromArgb(127, 127, 127), Color.FromArgb(200, 200, 200), Color.FromArgb(255, 0, 0), Color.FromArgb(127, 127, 127) }, cloud.GetColors());
        }

        [Fact]
        public void ImportLasAddsACloudPerClassFromLasAndUncompressedLaz()
        {
            // Two class-2 points and one class-6 point; intensities 32768 and 65535 become greys
            // 127 and 254, as asserted below.
            WriteLas("scan.las", 0, (100, 200, 300, 32768, 2), (110, 210, 310, 65535, 2), (120, 220, 320, 0, 6));
            // The .laz copy keeps the uncompressed point format, so it imports like the .las file.
            File.Copy(PathIn("scan.las"), PathIn("scan.laz"));
            var printed = Run("ImportLAS \"" + PathIn("scan.las") + "\" \"" + PathIn("scan.laz") + "\" _Enter");

            Assert.Contains("Las file imported", printed);
            var clouds = Doc.Objects.Select(o => (o.Name, Cloud: (PointCloud)o.Geometry)).ToArray();
            Assert.Equal(new[] { "Ground", "Building", "Ground", "Building" }, clouds.Select(c => c.Name));
            foreach (var (name, cloud) in clouds.Where(c => c.Name == "Ground"))
            {
                Assert.Equal(new Point3d(1001, 2002, 3), cloud[0].Location);
                // Raw 110, 210, 310 scale to 1001.1, 2002.1, 3.1; compared by distance because
                // steps of 0.01 are not exact in binary.
                Assert.Equal(new Point3d(1001.1, 2002.1, 3.1).DistanceTo(cloud[1].Location), 0, 9);
                Assert.Equal(new[] { Color.FromArgb(127, 127, 127), Color.FromArgb(254, 254, 254) }, cloud.GetColors());
            }
        }

        [Fact]
        public void ImportLasRefusesCompressedLaz()
        {
            // Format 0x80 sets the compression bit, and the same bytes are copied under an
            // upper-case .LAZ name too.
            WriteLas("packed.laz", 0x80, (100, 200, 300, 32768, 2));
            File.Copy(PathIn("packed.laz"), PathIn("SCAN.LAZ"));
            var printed = Run("ImportLAS \"" + PathIn("packed.laz") + "\" \"" + PathIn("SCAN.LAZ") + "\" _Enter");

            Assert.Contains("pointCount = 0", printed);
            Assert.Empty(Doc.Objects);
        }

        [Fact]
        public void ImportOsmFilePlacesWaysByTheTypedLatitudeAndLongitude()
        {
            var osm = Write("map.osm", Osm);
            // The typed latitude and longitude become the earth anchor, and the ways are placed
            // relative to that point.
            Run("ImportOsmFile \"" + osm + "\" 36.1316 -86.6687");

            Assert.Equal(36.1316, Doc.EarthAnchorPoint.EarthBasepointLatitude);
            Assert.Equal(4, OnLayer("5-light").Length);
            Assert.Single(OnLayer("1-heavy"));
            Assert.Single(OnLayer("0-x-heavy"));
            var building = ((Curve)OnLayer("1-heavy")[0].Geometry).GetBoundingBox(true);
            Assert.Equal(-117.0, building.Min.X, 1); // 0.0013 degrees west at 90.0 km a degree of longitude
            Assert.Equal(-66.6, building.Min.Y, 1);  // 0.0006 degrees south at 111.0 km a degree of latitude
            Assert.Equal(90.0, building.Diagonal.X, 1);
            Assert.Equal(111.0, building.Diagonal.Y, 1);
        }

        /// <summary>Runs ImportOSM against the Overpass replacement serving the test's .osm file; the tile cache goes in the test folder.</summary>
        string RunImportOsm(string macro, string endpoint = null)
        {
            // The endpoint variable and working directory are process-wide, so both are restored
            // in finally even when the command throws; a given endpoint is used instead of the
            // local server's.
            var cwd = Environment.CurrentDirectory;
            using (var server = new Overpass.OverpassServer(Write("map.osm", Osm)))
                try
                {
                    Environment.SetEnvironmentVariable("CORGI_OVERPASS_ENDPOINTS", endpoint ?? server.Endpoint);
                    Environment.CurrentDirectory = Dir;
                    return Run(macro);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CORGI_OVERPASS_ENDPOINTS", null);
                    Environment.CurrentDirectory = cwd;
                }
        }

        [Fact]
        public void ImportOsmDownloadsTheWaysOfTheBoxFromTheOverpassServer()
        {
            // A 300 by 300 box around the origin lies in one tile and yields the building, the
            // road and the terminal; neither the service way with a missing node nor the distant
            // track adds a curve.
            var printed = RunImportOsm("-ImportOSM -150,-150,150,150");

            Assert.Contains("EarthAnchorPoint not set — defaulting to BNA", printed);
            Assert.Contains("1 tiles complete, 0 failed, 3 curves added", printed);
            Assert.Equal("BNA", Doc.EarthAnchorPoint.Name);
            var road = OnLayer("05-light").Single().Attributes;
            Assert.Equal("101", road.GetUserString("osm:id"));
            Assert.Equal("Main Street", road.GetUserString("osm:name"));
            // The tiger:county tag is not copied as a user string.
            Assert.Null(road.GetUserString("osm:tiger:county"));
            Assert.Equal("yes", OnLayer("01-heavy").Single().Attributes.GetUserString("osm:building"));
            Assert.Equal("terminal", OnLayer("00-x-heavy").Single().Attributes.GetUserString("osm:aeroway"));
        }

        [Fact]
        public void ImportOsmCountsATileThatDoesNotParseAsFailedAndCachesNoBadPayload()
        {
            // Binding port 0 and stopping again yields a free local port for the HttpListener.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start(); var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (var cut = new System.Net.HttpListener())
            {
                cut.Prefixes.Add("http://127.0.0.1:" + port + "/");
                cut.Start();
                // The listener answers its one request with an unterminated osm element, a payload
                // that cannot parse.
                cut.BeginGetContext(r => { var c = cut.EndGetContext(r); var body = Encoding.UTF8.GetBytes("<osm><node id=\"1\""); c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); }, null);
                Assert.Contains("0 tiles complete, 1 failed", RunImportOsm("-ImportOSM -150,-150,150,150", "http://127.0.0.1:" + port + "/api/interpreter?data="));
            }
            var cache = Path.Combine(Dir, @"C:\temp\OSM");
            // A failed tile must leave no file in the cache.
            Assert.False(Directory.Exists(cache) && Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Any());

            // Widening the box to x 1000 takes in a second tile that holds no ways, so the curve
            // count stays 3.
            Assert.Contains("2 tiles complete, 0 failed, 3 curves added", RunImportOsm("-ImportOSM -150,-150,1000,150"));
            var east = Directory.GetFiles(cache, "*.osm", SearchOption.AllDirectories).OrderBy(f => f).Last(); // the tile without ways, read first
            // Overwriting that cached tile with a truncated document makes the next run read a bad
            // cached payload: that tile fails while the other still adds its 3 curves.
            File.WriteAllText(east, "<osm><node id=\"5\" lat=\"36.13\" lon=\"-86.671\"/><node id=\"6\" lat=\"36.133\" lon=\"-86.668\"/><way id=\"101\"><nd ref=\"5\"/><nd ref=\"6\"/></way><way");
            Assert.Contains("1 tiles complete, 1 failed, 3 curves added", RunImportOsm("-ImportOSM -150,-150,1000,150"));
        }

        [Fact]
        public void ImportOsmTakesAPickedBoundaryAndRefusesAnUnorderedScriptedBox()
        {
            // A closed 300 by 300 polyline with a fixed id, picked below as the boundary.
            Open("polyline -150,-150,0 150,-150,0 150,150,0 -150,150,0 -150,-150,0 id=11111111-1111-1111-1111-111111111111");
            var printed = RunImportOsm("ImportOSM 11111111-1111-1111-1111-111111111111 _Enter");
            Assert.Contains("3 curves added", printed);

            // A box given as the max corner and then the min corner is refused, so the document
            // keeps only the polyline and the three curves.
            printed = RunImportOsm("-ImportOSM 150,150,-150,-150");
            Assert.Contains("scripted bounding box requires xmax > xmin and ymax > ymin", printed);
            Assert.Equal(4, Doc.Objects.Count());
        }

        [Fact]
        public void ImportEarthAnchorPointCopiesItFromA3dm()
        {
            Open("earthanchor 47.3769 8.5417 408 10,20,0 0,1,0 1,0,0 name=Zurich");
            Run("_-Save \"" + PathIn("site.3dm") + "\"");
            Run("_-New");
            Run("ImportEarthAnchorPoint \"" + PathIn("site.3dm") + "\"");

            var anchor = Doc.EarthAnchorPoint;
            Assert.True(anchor.EarthLocationIsSet());
            Assert.Equal((47.3769, 8.5417, 408.0, "Zurich"), (anchor.EarthBasepointLatitude, anchor.EarthBasepointLongitude, anchor.EarthBasepointElevation, anchor.Name));
            Assert.Equal(new Point3d(10, 20, 0), anchor.ModelBasePoint);
        }

        [Fact]
        public void SetEarthAnchorPointFromNameSetsTheCitysLocation()
        {
            Run("SetEarthAnchorPointFromName \"new york\"");

            var anchor = Doc.EarthAnchorPoint;
            Assert.Equal((40.7128, -74.0060, "new york"), (anchor.EarthBasepointLatitude, anchor.EarthBasepointLongitude, anchor.Name));
        }
    }
}
