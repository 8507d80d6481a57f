/*
 * Checks the solid-building commands: turning breps into extrusions, pipes into cylinders and
 * boxes into fitted boxes, sweeping pipes and profiles, stepping ramps, cutting holes, reducing
 * polysurfaces, ribbons and trusses. Inputs are text model records built inline, with BoxBrep
 * writing a closed box as six quad faces. Each test runs one command on picked ids and measures
 * the result by type, volume, area or bounding box. Grouped finds the objects a command put in one
 * group with a picked curve. Some commands keep option values between runs, which the tests read
 * through the command instance's Settings.
 */
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class SolidsTests : HostTest
    {
        const string A = "a1111111-1111-1111-1111-111111111111", B = "b2222222-2222-2222-2222-222222222222", C = "c3333333-3333-3333-3333-333333333333";
        const string D = "d4444444-4444-4444-4444-444444444444", E = "e5555555-5555-5555-5555-555555555555";

        /// <summary>A Brep record of six quad faces for the box between two corners.</summary>
        internal static string BoxBrep(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Invariant formatting keeps the decimal point in any culture; the trailing space lets
            // points concatenate into one record.
            string P(double x, double y, double z) => FormattableString.Invariant($"{x},{y},{z} ");
            // Faces run bottom, top, front (y0), back (y1), left (x0), right (x1), each wound so
            // its normal points out of the box.
            var faces = new[]
            {
                new[] { P(x0, y0, z0), P(x0, y1, z0), P(x1, y1, z0), P(x1, y0, z0) }, new[] { P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1) },
                new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1) }, new[] { P(x0, y1, z0), P(x0, y1, z1), P(x1, y1, z1), P(x1, y1, z0) },
                new[] { P(x0, y0, z0), P(x0, y0, z1), P(x0, y1, z1), P(x0, y1, z0) }, new[] { P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1) },
            };
            // Appending f[0] closes each loop back at its first corner, giving five points per
            // polyline.
            return "brep " + string.Concat(faces.Select(f => "face loop polyline " + string.Concat(f) + f[0]));
        }
        static RhinoObject Obj(string id) => Doc.Objects.FindId(Guid.Parse(id));
        /// <summary>
        /// An extrusion is turned into a brep first so one call measures either kind; any other
        /// geometry fails the cast.
        /// </summary>
        static double Volume(GeometryBase g) => ((g as Extrusion)?.ToBrep() ?? (Brep)g).GetVolume();
        /// <summary>
        /// Both corners must match within 1e-6.
        /// </summary>
        static void Near(BoundingBox expected, BoundingBox actual) => Assert.True(expected.Min.DistanceTo(actual.Min) < 1e-6 && expected.Max.DistanceTo(actual.Max) < 1e-6, actual.Min + " " + actual.Max);
        /// <summary>
        /// Uses the object's first group and throws if it has none.
        /// </summary>
        static RhinoObject[] Grouped(string id) => Doc.Groups.GroupMembers(Obj(id).Attributes.GetGroupList()[0]);

        [Fact]
        public void ExtrusionsFromBrepNestedReplacesSolidsAlsoInBlocksAndRemembersDisplay()
        {
            // A is a 2 x 1 x 3 closed box with user text, B a single open triangle, Blk a unit box
            // inserted as C, and P1 and P2 each nest an insert of Blk, placed as D and E.
            Open(BoxBrep(0, 0, 0, 2, 1, 3) + " id=" + A + " name=solid user.k=v\nbrep face loop polyline 5,0,0 6,0,0 6,1,0 5,0,0 name=open id=" + B
                + "\nblock Blk\n" + BoxBrep(0, 0, 0, 1, 1, 1) + " block=Blk\ninsert Blk 10,0,0 id=" + C + "\n"
                + "block P1\ninsert Blk 0,0,0 block=P1\nblock P2\ninsert Blk 5,0,0 block=P2\ninsert P1 0,9,0 id=" + D + "\ninsert P2 0,9,0 id=" + E + "\n");
            // No answers the display prompt, as the stored setting at the end confirms.
            Run("ExtrusionsFromBrepNested No " + A + " " + B + " " + D + " " + E + " " + C + " _Enter");
            var solid = Doc.Objects.Single(o => o.Name == "solid");
            Assert.IsType<Extrusion>(solid.Geometry);
            Assert.Equal("v", solid.Attributes.GetUserString("k"));
            // 2 x 1 x 3 = 6, and the bounding box shows the box did not move.
            Assert.Equal(6, Volume(solid.Geometry), 6);
            Near(new BoundingBox(0, 0, 0, 2, 1, 3), solid.Geometry.GetBoundingBox(true));
            // The open face is no solid and stays a brep.
            Assert.IsType<Brep>(Doc.Objects.Single(o => o.Name == "open").Geometry);
            Assert.IsType<Extrusion>(Doc.InstanceDefinitions.Find("Blk").GetObjects().Single().Geometry);
            Assert.All(new[] { "P1", "P2" }, p => Assert.IsType<InstanceReferenceGeometry>(Doc.InstanceDefinitions.Find(p).GetObjects().Single().Geometry)); // both keep the nested block
            // The default true would be returned if nothing were stored, so false here comes from
            // the saved No.
            Assert.False(ExtrusionsFromBrepNested.Instance.Settings.GetBool("ExtrusionsFromBrepNestedDisplay", true));
        }

        [Fact]
        public void ASolidThatIsNoPrismStaysABrep()
        {
            // A closed tetrahedron, which has no two parallel faces.
            Open("brep face loop polyline 0,0,0 0,1,0 1,0,0 0,0,0 face loop polyline 0,0,0 1,0,0 0,0,1 0,0,0 face loop polyline 0,0,0 0,0,1 0,1,0 0,0,0 face loop polyline 1,0,0 0,1,0 0,0,1 1,0,0 id=" + A + "\n");
            // _Enter accepts the display prompt, which is then stored as true.
            Run("ExtrusionsFromBrepNested _Enter " + A + " _Enter");
            Assert.IsType<Brep>(Doc.Objects.Single().Geometry);
            Assert.True(ExtrusionsFromBrepNested.Instance.Settings.GetBool("ExtrusionsFromBrepNestedDisplay", false));
        }

        [Fact]
        public void ExtrusionsFromPipeMakesACappedCylinderOnlyOfATwoVertexPipe()
        {
            // C's end loop is no circle: it is skipped, and the pipe after it is still made
            Open("brep face surface extrusion 0,0,0 1,0,0 0,0,3 none 0,0,1 0,0,1 profile circle 0,0,0 1 face loop circle 0,0,3 1 face loop circle 0,0,0 1 0,0,-1 1,0,0 id=" + A
                + "\nbrep face loop polyline 5,0,0 6,0,0 6,1,0 5,0,0 face loop polyline 5,0,0 6,1,0 5,0,1 5,0,0 face loop polyline 5,0,0 5,0,1 6,0,0 5,0,0 id=" + B
                + "\nbrep face surface extrusion 9,0,0 1,0,0 9,0,3 none 0,0,1 0,0,1 profile circle 0,0,0 1 face loop nurbs 2 0,0,1,2,2 10,0,3 9,3,3 8,0,3 10,0,3 face loop circle 9,0,0 1 0,0,-1 1,0,0 id=" + C + "\n");
            // C is picked first, so its skip must not stop A and B.
            Run("ExtrusionsFromPipe " + C + " " + A + " " + B + " _Enter");
            Assert.IsType<Brep>(Obj(C).Geometry);
            var pipe = Assert.IsType<Extrusion>(Obj(A).Geometry);
            // pi x 1 x 1 x 3 = 3 pi.
            Assert.Equal(3 * Math.PI, Volume(pipe), 6);
            Near(new BoundingBox(-1, -1, 0, 1, 1, 3), pipe.GetBoundingBox(true));
            // B is no pipe and stays a brep.
            Assert.IsType<Brep>(Obj(B).Geometry);
        }

        [Fact]
        public void ExtrusionsFromBoxFitsTheBoxInThePlaneOfTheFirstFace()
        {
            Open(BoxBrep(0, 0, 0, 2, 1, 1) + " id=" + A + "\nline 0,0,0 1,1,1 id=" + B + "\nbrep face loop polyline 5,0,0 6,0,0 6,1,0 5,1,0 5,0,0 id=" + C + "\n");
            // Turns the box 30 degrees about z through the origin so its faces no longer line up
            // with the world axes.
            Doc.Objects.Transform(Guid.Parse(A), Transform.Rotation(Math.PI / 6, Point3d.Origin), true);
            // The line B prints the skip message; A is still handled.
            Assert.Contains("skipped object that is not a brep", Run("ExtrusionsFromBox " + C + " " + A + " " + B + " _Enter"));
            // 2 x 1 x 1 = 2, so the fitted box followed the rotation.
            Assert.Equal(2, Volume(Assert.IsType<Extrusion>(Obj(A).Geometry)), 6);
            Assert.IsType<Brep>(Obj(C).Geometry); // a flat surface has no box
        }

        [Fact]
        public void SquarePipeExtrudesLinesSweepsPolylinesAndGroupsThemWithTheCurve()
        {
            Open("line 0,0,0 4,0,0 id=" + A + "\npolyline 0,2,0 3,2,0 3,5,0 id=" + B + "\narc 10,0,0 11,1,0 12,0,0 id=" + C + "\n");
            // 0.2 and 0.1 set the section, giving an area of 0.02; 0 answers the last prompt.
            Run("SquarePipe " + A + " " + B + " " + C + " _Enter 0.2 0.1 0");
            // The 4-long line gives 4 x 0.02 = 0.08 as an extrusion grouped with it.
            Assert.Equal(0.08, Volume(Assert.IsType<Extrusion>(Grouped(A).Single(o => o.Id != Guid.Parse(A)).Geometry)), 9);
            // The polyline is 3 + 3 long, so the swept solid holds 6 x 0.02 = 0.12.
            var swept = Assert.IsType<Brep>(Grouped(B).Single(o => o.Id != Guid.Parse(B)).Geometry);
            Assert.True(swept.IsSolid);
            Assert.Equal(0.12, swept.GetVolume(), 9);
            // The arc's group holds only the arc: no pipe is made for it.
            Assert.Single(Grouped(C));
        }

        [Fact]
        public void SweepProfileSweepsTheFileCurvesAlongEachEdge()
        {
            // A 0.2 x 0.1 rectangle and a radius 0.05 circle centred at x 0.5, saved as the
            // profile file.
            Open("polyline 0,0,0 0.2,0,0 0.2,0.1,0 0,0.1,0 0,0,0\ncircle 0.5,0,0 0.05\n");
            Run("-Save \"" + PathIn("profile.3dm") + "\"");
            Open("line 0,0,0 0,0,3 id=" + A + "\npolyline 5,0,0 8,0,0 8,3,0 id=" + B + "\n");
            // The profile file path is answered after the picks.
            Run("SweepProfile " + A + " " + B + " _Enter \"" + PathIn("profile.3dm") + "\"");
            var straight = Grouped(A).Where(o => o.Geometry is Brep).Select(o => (Brep)o.Geometry).ToList();
            // Four faces for the rectangle and one for the circle, so neither sweep along the line
            // is capped.
            Assert.Equal(new[] { 4, 1 }, straight.Select(b => b.Faces.Count));
            // The circle keeps its x and y offsets and spans the line's full 3 in z.
            Near(new BoundingBox(0.45, -0.05, 0, 0.55, 0.05, 3), straight[1].GetBoundingBox(true));
            Assert.Equal(8, ((Brep)Grouped(B).Single(o => o.Geometry is Brep).Geometry).Faces.Count);
            Assert.Equal(3, Grouped(B).Count(o => o.Geometry is Curve));
        }

        [Fact]
        public void RampToStairsStacksStepsUnderEachFace()
        {
            // Two faces each 2 long in x and rising 0.5, from z 0 to 0.5 and then to 1.
            Open("brep face loop polyline 0,0,0 2,0,0.5 2,1,0.5 0,1,0 0,0,0 face loop polyline 2,0,0.5 4,0,1 4,1,1 2,1,0.5 2,0,0.5 id=" + A + "\n");
            Run("RampToStairs " + A + " _Enter 0.3");
            var steps = Doc.Objects.Where(o => o.Geometry is Extrusion).Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Z).ThenBy(b => b.Min.X).ToList();
            Assert.Equal(5, steps.Count);
            // The step from z 1/3 to 2/3 runs under the face from x 4/3 to 2.
            Near(new BoundingBox(4.0 / 3, 0, 1.0 / 3, 2, 1, 2.0 / 3), steps[2]);
            Near(new BoundingBox(8.0 / 3, 0, 2.0 / 3, 4, 1, 1), steps[4]);
            // All five steps share the first group.
            Assert.Equal(5, Doc.Groups.GroupMembers(0).Length);

            // each ramp is divided by the typed step: rises of 0.9 and 1.0 at 0.25 give 3 steps of 0.3 and 4 of 0.25
            Open("brep face loop polyline 0,0,0 1.5,0,0.45 1.5,1,0.45 0,1,0 0,0,0 face loop polyline 1.5,0,0.45 3,0,0.9 3,1,0.9 1.5,1,0.45 1.5,0,0.45 id=" + A
                + "\nbrep face loop polyline 0,5,0 2,5,0.5 2,6,0.5 0,6,0 0,5,0 face loop polyline 2,5,0.5 4,5,1 4,6,1 2,6,0.5 2,5,0.5 id=" + B + "\n");
            Run("RampToStairs " + A + " " + B + " _Enter 0.25");
            // Ordering by y puts ramp A (y 0..1) before B (y 5..6), so Distinct gives the step
            // heights in ramp order.
            var heights = Doc.Objects.Where(o => o.Geometry is Extrusion).Select(o => o.Geometry.GetBoundingBox(true)).OrderBy(b => b.Min.Y).Select(b => Math.Round(b.Max.Z - b.Min.Z, 9));
            Assert.Equal(new[] { 0.3, 0.25 }, heights.Distinct());
        }

        [Fact]
        public void PerforationsCutsTheCurvesInThePlaneAsHoles()
        {
            // A 4 x 2 panel, a radius 0.5 circle and a unit square inside it, and a circle lifted
            // to z 5 out of the panel's plane.
            Open("brep face loop polyline 0,0,0 4,0,0 4,2,0 0,2,0 0,0,0 id=" + A + "\ncircle 1,1,0 0.5 id=" + B + "\npolyline 2.5,0.5,0 3.5,0.5,0 3.5,1.5,0 2.5,1.5,0 2.5,0.5,0 id=" + C
                + "\ncircle 1,1,5 0.5 id=d4444444-4444-4444-4444-444444444444\n");
            Run("Perforations " + A + " _Enter " + B + " " + C + " d4444444-4444-4444-4444-444444444444 _Enter");
            var panel = (Brep)Obj(A).Geometry;
            // The outer boundary plus two holes: the lifted circle cuts nothing.
            Assert.Equal(3, panel.Faces[0].Loops.Count);
            // 8 less the unit square and pi x 0.5 x 0.5.
            Assert.Equal(8 - 1 - Math.PI / 4, AreaMassProperties.Compute(panel).Area, 6);
        }

        [Fact]
        public void ReducePolysrfKeepsTheLargestFaceAndDeletesOrKeepsTheInputAsTheOptionSays()
        {
            Open(BoxBrep(0, 0, 0, 2, 1, 3) + " id=" + A + " name=solid\nextrusion 10,0,0 1,0,0 10,0,3 both 0,0,1 0,0,1 profile polyline 0,0,0 2,0,0 2,1,0 0,1,0 0,0,0 name=box id=" + B + "\n");
            // With Keep, the new face joins the box, so two objects are named solid and A remains.
            Run("-ReducePolysrf DeleteInputSurfaces=Keep " + A + " _Enter");
            Assert.Equal(2, Doc.Objects.Count(o => o.Name == "solid"));
            Assert.NotNull(Obj(A));
            // This run deletes its inputs, as the absence of A and B below shows.
            Run("ReducePolysrf " + B + " " + A + " _Enter");
            var face = Assert.IsType<Brep>(Doc.Objects.First(o => o.Name == "solid").Geometry);
            Assert.Null(Obj(A));
            // The largest face of the 2 x 1 x 3 box is 2 x 3 = 6.
            Assert.Equal(6, AreaMassProperties.Compute(face).Area, 9);
            Assert.Null(Obj(B)); // an extrusion is reduced as its Brep
            Assert.Equal(6, AreaMassProperties.Compute(Assert.IsType<Brep>(Doc.Objects.Single(o => o.Name == "box").Geometry)).Area, 9);
        }

        [Fact]
        public void RibbonMultipleLoftsBetweenOffsetsAndSkipsFreeFormCurves()
        {
            // A polyline 4 + 3 long, a half circle of radius 1 and length pi, and a cubic NURBS
            // that is skipped.
            Open("polyline 0,0,0 4,0,0 4,3,0 id=" + A + "\narc 10,0,0 11,1,0 12,0,0 id=" + B + "\nnurbs 3 0,0,0,1,1,1 20,0,0 21,1,0 22,-1,0 23,0,0 id=" + C + "\n");
            // 1 is the width, so each area is length times 1: 7 and pi.
            Run("RibbonMultiple " + A + " " + B + " " + C + " _Enter 1");
            var ribbons = Doc.Objects.Where(o => o.Geometry is Brep).Select(o => AreaMassProperties.Compute((Brep)o.Geometry).Area).ToList();
            Assert.Equal(2, ribbons.Count);
            Assert.Equal(7, ribbons[0], 6);
            Assert.Equal(Math.PI, ribbons[1], 4);
        }

        [Fact]
        public void TrussBuildsGroupedMembersAndRemembersItsSettings()
        {
            Open("line 0,0,0 19,0,0 id=" + A + "\narc 30,0,0 39.5,2,0 49,0,0 id=" + B + "\n");
            // Type, profile and a fixed depth of 2 are set before the picks.
            var printed = Run("Truss TrussType PrattTruss Profile TubeProfile DepthMode FixedDepth FixedDepth 2 _Enter " + A + " " + B + " _Enter");
            Assert.Contains("Depth: 2 m (fixed)", printed);
            var straight = Doc.Groups.GroupMembers(0);
            // The straight span gives three curves and two extrusions running more than 18 along
            // x.
            Assert.Equal(3, straight.Count(o => o.Geometry is Curve));
            Assert.Equal(2, straight.Count(o => o.Geometry is Extrusion e && e.GetBoundingBox(true).Diagonal.X > 18));
            // The members hang below the line, from z 0 down to -2.
            Assert.Equal(0, straight.Max(o => o.Geometry.GetBoundingBox(true).Max.Z), 6);
            Assert.Equal(-2, straight.Min(o => o.Geometry.GetBoundingBox(true).Min.Z), 6);
            // 19 / 2 gives 9.5 panels: the Pratt web takes an even 8, so its middle web stands at midspan
            var web = straight.Select(o => o.Geometry).OfType<PolylineCurve>().Single();
            Assert.Contains(Enumerable.Range(0, web.PointCount), k => Math.Abs(web.Point(k).X - 9.5) < 1e-9);
            // The arc's group has no member running more than 18 along x.
            Assert.DoesNotContain(Doc.Groups.GroupMembers(1), o => o.Geometry is Extrusion e && e.GetBoundingBox(true).Diagonal.X > 18);
            // cancelled choices keep the earlier ones
            printed = Run("Truss TrussType _Cancel Profile _Cancel _Enter _Cancel");
            Assert.Contains("Truss Type: PrattTruss", printed);
            Assert.Contains("Profile: TubeProfile", printed);
        }
    }
}
