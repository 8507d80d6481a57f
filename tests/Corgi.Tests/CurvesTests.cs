/*
 * Tests the curve and point commands. Each test opens a text model whose objects carry fixed ids,
 * runs a command macro, and checks the geometry left in the document. The helpers tell seeded
 * objects from those the commands add by the a0000000 id prefix, read numbers back from printed
 * lines, and compare points within 1e-6. Covered are Slope, SlopeCrv, RoadwayRamp, ForceJoin,
 * ExtrudePts, Arrow, ConnectAll and ConnectNearest.
 */
using System;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class CurvesTests : HostTest
    {
        /// <summary>
        /// The number fills the last group as 12 hex digits: Id(5) ends in 000000000005.
        /// </summary>
        static string Id(int n) => "a0000000-0000-0000-0000-" + n.ToString("x12");
        static RhinoObject Obj(int n) => Doc.Objects.FindId(Guid.Parse(Id(n)));
        /// <summary>
        /// Objects without the seed prefix were created by the command under test; they come back
        /// in document order.
        /// </summary>
        static RhinoObject[] Added() => Doc.Objects.Where(o => !o.Id.ToString().StartsWith("a0000000")).ToArray();
        /// <summary>
        /// Takes the one output line that starts with prefix and parses the rest as an
        /// invariant-culture number; Single fails if that line is missing or repeated.
        /// </summary>
        static double Printed(string output, string prefix) =>
            double.Parse(output.Split('\n').Single(l => l.StartsWith(prefix)).Substring(prefix.Length), CultureInfo.InvariantCulture);
        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, expected + " != " + actual);

        /// <summary>
        /// A cubic from 0,0,0 to 10,0,5 whose control heights go 0, 4, −2, 5, so its height rises
        /// and falls along the way.
        /// </summary>
        const string Wavy = "nurbs 3 0,0,0,1,1,1 0,0,0 3.3333333333333335,0,4 6.666666666666667,0,-2 10,0,5 id=a0000000-0000-0000-0000-000000000001\n";
        /// <summary>
        /// Points 1 and 2 lie on y=35, point 3 at 1,36, and points 4 and 5 on y=30, giving two sets
        /// to connect.
        /// </summary>
        const string Points = "point 0,35,0 id=a0000000-0000-0000-0000-000000000001\npoint 10,35,0 id=a0000000-0000-0000-0000-000000000002\n"
            + "point 1,36,0 id=a0000000-0000-0000-0000-000000000003\npoint 0,30,0 id=a0000000-0000-0000-0000-000000000004\npoint 5,30,0 id=a0000000-0000-0000-0000-000000000005\n";

        [Fact]
        public void SlopePrintsRiseOverRun()
        {
            Open("line 0,0,0 10,0,5 id=" + Id(1) + "\nline 0,0,0 0,0,5 id=" + Id(2) + "\n");
            // Rise 5 over run 10 gives 0.5; the vertical line has no run and is reported as an
            // error.
            Assert.Contains("Slope = 0.5", Run("Slope " + Id(1)));
            Assert.Contains("zero length = error", Run("Slope " + Id(2)));
        }

        [Fact]
        public void SlopeCrvRegradesTheCurveByLengthKeepingTheStartTangent()
        {
            Open(Wavy);
            var start = ((Curve)Obj(1).Geometry).TangentAtStart;
            var printed = Run("SlopeCrv On ConstantSlope delete " + Id(1));
            // The printed slope equals that of the straight line from start to end, 5 over 10.
            Assert.Equal(0.5, Printed(printed, "Crv updated, slope = "), 6);
            var curve = (NurbsCurve)Obj(1).Geometry;
            Assert.Single(Doc.Objects);
            Near(new Point3d(10, 0, 5), curve.PointAtEnd);
            Assert.True((curve.TangentAtStart - start).Length < 1e-6);
            // Twenty-one samples check that each height is above the one before, which the wavy
            // input did not satisfy.
            var z = Enumerable.Range(0, 21).Select(i => curve.PointAt(i / 20.0).Z).ToArray();
            Assert.True(z.Zip(z.Skip(1), (a, b) => b > a).All(up => up), "heights rise along the curve");

            Open(Wavy);
            // With keep, the regraded curve is added beside the original, so the document holds
            // two objects.
            Run("SlopeCrv _Enter _Enter keep " + Id(1));
            Assert.Equal(2, Doc.Objects.Count());

            // a polyline is regraded too: each corner rises with the length before it
            Open("polyline 0,0,0 6,0,0 6,8,5 id=" + Id(1) + "\n");
            Run("SlopeCrv _Enter _Enter delete " + Id(1));
            var corners = ((NurbsCurve)Obj(1).Geometry).Points.Select(p => p.Location).ToArray();
            Assert.Equal(3, corners.Length);
            // Corner height follows the 3D length before it. The first leg is 6 long and the
            // second √(8² + 5²) = √89 ≈ 9.43, so the corner sits at 5·6 / 15.43 ≈ 1.94.
            Near(new Point3d(6, 0, 5 * 6 / (6 + Math.Sqrt(89))), corners[1]);
            Near(new Point3d(6, 8, 5), corners[2]);
        }

        [Fact]
        public void RoadwayRampRegradesFromThePickedStartToTheEndElevation()
        {
            Open("nurbs 2 0,0,1,1 0,0,0 5,5,0 10,0,0 id=" + Id(1) + "\n");
            var length = ((Curve)Obj(1).Geometry).GetLength();
            // The start is picked at the far end, 10,0,3, so the ramp runs reversed, down to
            // 0,0,1.
            var printed = Run("RoadwayRamp " + Id(1) + " 10,0,3 0,0,1");
            // The expected value treats the original length L as the sloped length: a rise of 1 −
            // 3 = −2 over a run of √(L² − 4).
            Assert.Equal(-2 / Math.Sqrt(length * length - 4), Printed(printed, "Ramp updated, slope = "), 9);
            var ramp = (NurbsCurve)Doc.Objects.Single().Geometry;
            Assert.Equal(3, ramp.Degree);
            Near(new Point3d(10, 0, 3), ramp.PointAtStart);
            Near(new Point3d(0, 0, 1), ramp.PointAtEnd);
            // The result is rebuilt at degree 3, and at mid-parameter it stands halfway between 3
            // and 1.
            Assert.Equal(2, ramp.PointAt(0.5).Z, 9);

            // a line is converted and regraded; Enter at a point prompt leaves the curve as it is
            Open("line 0,0,0 10,0,0 id=" + Id(1) + "\n");
            Run("RoadwayRamp " + Id(1) + " 0,0,1 10,0,3");
            ramp = (NurbsCurve)Doc.Objects.Single().Geometry;
            Near(new Point3d(0, 0, 1), ramp.PointAtStart);
            Near(new Point3d(10, 0, 3), ramp.PointAtEnd);
            Open("line 0,0,0 10,0,0 id=" + Id(1) + "\n");
            // Enter at both point prompts leaves the line untouched, still a LineCurve.
            Run("RoadwayRamp " + Id(1) + " _Enter _Enter");
            Assert.Equal(new Line(0, 0, 0, 10, 0, 0), ((LineCurve)Obj(1).Geometry).Line);
        }

        [Fact]
        public void ForceJoinSnapsEndsJoinsSelectsAndDeletesTheInputs()
        {
            Open("line 0,20,0 5,20,0 id=" + Id(1) + "\nline 5.05,20,0 10,20,0 id=" + Id(2) + "\narc 10.02,20,0 12,22,0 14,20,0 id=" + Id(3) + "\n");
            var arc = ((Curve)Obj(3).Geometry).GetLength();
            // The gaps of 0.05 and 0.02 are inside the 0.1 tolerance; yes deletes the three
            // inputs.
            Run("ForceJoin " + Id(1) + " " + Id(2) + " " + Id(3) + " _Enter 0.1 yes");
            var joined = Doc.Objects.Single();
            Assert.IsType<PolyCurve>(joined.Geometry);
            Assert.NotEqual(0, joined.IsSelected(false));
            var curve = (Curve)joined.Geometry;
            Near(new Point3d(0, 20, 0), curve.PointAtStart);
            Near(new Point3d(14, 20, 0), curve.PointAtEnd);
            // Each end is moved onto the next start: the first line now runs 0 to 5.05 and the
            // second 5.05 to 10.02. The total is 5.05 + 4.97 plus the arc.
            Assert.Equal(5.05 + 4.97 + arc, curve.GetLength(), 9);
        }

        [Fact]
        public void ForceJoinKeepsInputsUnchangedAndLeavesFarEndsApart()
        {
            // The second line is drawn backwards, and the third starts 10 away, far beyond the
            // tolerance.
            Open("line 0,0,0 5,0,0 id=" + Id(1) + "\nline 10,0,0 5.05,0,0 id=" + Id(2) + "\nline 20,0,0 30,0,0 id=" + Id(3) + "\n");
            Run("ForceJoin " + Id(1) + " " + Id(2) + " " + Id(3) + " _Enter 0.1 no");
            Assert.Equal(new Point3d(5, 0, 0), ((LineCurve)Obj(1).Geometry).Line.To);
            var added = Added();
            Assert.Equal(2, added.Length);
            var polyline = ((PolylineCurve)added[0].Geometry).ToPolyline();
            // The reversed line still joins, with the first end snapped to 5.05; the far line is
            // added as a separate LineCurve, and the inputs stay as they were.
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(5.05, 0, 0), new Point3d(10, 0, 0) }, polyline);
            Assert.IsType<LineCurve>(added[1].Geometry);
        }

        [Fact]
        public void ExtrudePtsAddsLinesAlongTheDirectionOrZ()
        {
            Open(Points);
            // The direction 0,0,0 to 3,4,0 has length 5, so a distance of 2 moves each point by
            // 2·(0.6, 0.8) = (1.2, 1.6).
            Run("ExtrudePts " + Id(1) + " " + Id(2) + " _Enter 0,0,0 3,4,0 2");
            Assert.Equal(new[] { new Line(0, 35, 0, 1.2, 36.6, 0), new Line(10, 35, 0, 11.2, 36.6, 0) }.Select(l => l.To), Added().Select(o => ((LineCurve)o.Geometry).Line.To));
            // Two equal direction points give no direction, so the line goes up Z by 3.
            Run("ExtrudePts " + Id(3) + " _Enter 1,1,1 1,1,1 3");
            Assert.Equal(new Point3d(1, 36, 3), ((LineCurve)Added().Last().Geometry).Line.To);
        }

        [Fact]
        public void ArrowFilletsTheCurveAndGroupsItWithAnArrowhead()
        {
            Open("polyline 0,40,0 10,40,0 10,50,0 id=" + Id(1) + "\n");
            Run("Arrow 1 " + Id(1) + " _Enter 0.5 2");
            var path = Obj(1);
            var curve = Assert.IsType<PolyCurve>(path.Geometry);
            // A radius-2 fillet shortens each 10-long leg to 8 and adds a quarter arc of 2π·2/4 =
            // π.
            Assert.Equal(8 + Math.PI + 8, curve.GetLength(), 6);
            // Mid-domain lies on the arc, centred at 8,42, at 45° toward the corner: 8 + √2, 42 −
            // √2.
            Near(new Point3d(10 - 2 + Math.Sqrt(2), 42 - Math.Sqrt(2), 0), curve.PointAt(curve.Domain.Mid));
            Assert.Equal("Arrow", path.Attributes.Name);
            Assert.Equal("Arrow", path.Attributes.GetUserString("Name"));
            var head = Added().Single();
            // The arrowhead is a three-point polyline at the end 10,50, reaching 0.5 to each side
            // and 0.375 back along the curve.
            Assert.Equal(new[] { new Point3d(10.5, 49.625, 0), new Point3d(10, 50, 0), new Point3d(9.5, 49.625, 0) }, ((PolylineCurve)head.Geometry).ToPolyline());
            Assert.Equal(path.Attributes.GetGroupList(), head.Attributes.GetGroupList());

            Open("polyline 0,40,0 10,40,0 10,50,0 id=" + Id(1) + "\n");
            // A radius of 20 cannot fit the 10-long legs, so the curve stays a polyline.
            Run("Arrow 1 " + Id(1) + " _Enter 0.5 20");
            Assert.IsType<PolylineCurve>(Obj(1).Geometry);
            Assert.Equal("Arrow", Obj(1).Attributes.Name);
            // the corner that cannot be filleted keeps the curve, grouped with its arrowhead
            Assert.Equal(new[] { Obj(1).Id, Added().Single().Id }, Doc.Groups.GroupMembers(Added().Single().Attributes.GetGroupList().Single()).Select(o => o.Id));
        }

        [Fact]
        public void ConnectAllJoinsEveryFirstPointToEveryNextPointInOneGroup()
        {
            Open(Points);
            Run("ConnectAll " + Id(1) + " " + Id(2) + " _Enter " + Id(4) + " " + Id(5) + " _Enter");
            var lines = Added();
            // Two start points times two end points make 4 lines, all in one new group.
            Assert.Equal(4, lines.Length);
            Assert.Single(lines.Select(o => o.Attributes.GetGroupList().Single()).Distinct());

            Open(Points);
            Run("ConnectAll ConnectMethod=Nearest " + Id(1) + " " + Id(2) + " _Enter " + Id(4) + " " + Id(5) + " _Enter");
            // With Nearest, 0,35 goes to 0,30 and 10,35 goes to 5,30.
            Assert.Equal(new[] { new Point3d(0, 30, 0), new Point3d(5, 30, 0) }, Added().Select(o => ((LineCurve)o.Geometry).Line.To));
        }

        [Fact]
        public void ConnectNearestJoinsEachPointToTheNearestOfTheOtherSet()
        {
            Open(Points);
            Run("ConnectNearest " + Id(1) + " " + Id(2) + " " + Id(3) + " _Enter " + Id(4) + " " + Id(5) + " _Enter");
            var lines = Added().Select(o => ((LineCurve)o.Geometry).Line).ToArray();
            // Point 1,36 is √37 ≈ 6.08 from 0,30 but √52 ≈ 7.21 from 5,30, so it also goes to
            // 0,30.
            Assert.Equal(new[] { "0,35,0>0,30,0", "10,35,0>5,30,0", "1,36,0>0,30,0" }, lines.Select(l => l.From + ">" + l.To));
            Assert.Single(Added().Select(o => o.Attributes.GetGroupList().Single()).Distinct());

            Open(Points);
            // The ConnectMethod option switches this command to all pairs, 2 × 2 = 4 lines.
            Run("ConnectNearest ConnectMethod=ConnectAll " + Id(1) + " " + Id(2) + " _Enter " + Id(4) + " " + Id(5) + " _Enter");
            Assert.Equal(4, Added().Length);
        }
    }
}
