/*
 * Drives the section and plan commands on a small millimetre model and checks the layout pages,
 * detail viewports and clipping planes they leave behind. Each test opens a text model with Open,
 * types a command line with Run, then reads state from Doc or from a text copy of the document
 * saved with -Save. The saved copy is used because its detail records carry the page-to-model
 * ratio and the user text naming each detail's near and far clipping planes. Clips follows those
 * ids back to the plane objects. The static helpers read Doc, so they only make sense after Open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class SectionsTests : HostTest
    {
        /// <summary>
        /// The last group has eleven digits, and each model line appends one more, so A + "1"
        /// through A + "6" are complete, distinct object ids.
        /// </summary>
        const string A = "aaaaaaaa-0000-0000-0000-00000000000";
        // in millimetres: a sloping line along x, a line along y at 3000, a 4000 x 2000 rectangle and a point above it
        const string Model = "units Millimeters\nline 0,0,500 10000,0,0 id=" + A + "1\nline 0,5000,3000 0,0,3000 id=" + A + "2\n"
            + "polyline 0,0,0 4000,0,0 4000,2000,0 0,2000,0 0,0,0 id=" + A + "3\npoint 0,0,3000 id=" + A + "4\n";
        /// <summary>
        /// Full layer paths, with :: between parent and child, that the near and far clipping
        /// planes must sit on.
        /// </summary>
        const string Cut = "02 GEOMETRY CTRL::Section Cut Line", Far = "02 GEOMETRY CTRL::Section Far Clipping";

        /// <summary>
        /// Compares by distance rather than per coordinate, so the tolerance bounds the whole
        /// error; the failure message shows both points.
        /// </summary>
        static void Near(Point3d expected, Point3d actual, double tolerance = 1e-6) => Assert.True(expected.DistanceTo(actual) <= tolerance, expected + " != " + actual);
        /// <summary>
        /// Vectors are compared as the points they reach from the origin, so direction checks here
        /// use unit vectors on both sides.
        /// </summary>
        static void Near(Vector3d expected, Vector3d actual) => Near(new Point3d(expected), new Point3d(actual));
        static RhinoPageView[] Pages => Doc.Views.GetPageViews();
        /// <summary>
        /// Single throws unless the page has exactly one detail, so every use also asserts one
        /// detail per page.
        /// </summary>
        static DetailViewObject Detail(RhinoPageView page) => page.GetDetailViews().Single();
        /// <summary>
        /// The cast throws if the id names an object that is not a clipping plane.
        /// </summary>
        static ClippingPlaneObject Clip(string id) => (ClippingPlaneObject)Doc.Objects.FindId(Guid.Parse(id));
        static string Layer(RhinoObject o) => Doc.Layers.FindIndex(o.Attributes.LayerIndex).FullPath;

        /// <summary>Saves the document as a text model; the detail records and their page-to-model ratios.</summary>
        string[] SavedDetails(out double[] ratios)
        {
            // The dashed -Save form takes the file name on the command line; the quotes keep a
            // path with spaces as one token.
            Run("-Save \"" + PathIn("saved.txt") + "\"");
            var details = File.ReadAllLines(PathIn("saved.txt")).Where(l => l.StartsWith("detail ")).ToArray();
            // The ratio is the first token after "locked" or "unlocked" in each record, parsed
            // with the invariant culture so the decimal point reads the same on any machine; a
            // 1:100 detail yields 0.01. Ratios line up index for index with the returned records.
            ratios = details.Select(l => double.Parse(Regex.Match(l, " (?:un)?locked (\\S+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return details;
        }
        string SavedText()
        {
            // Returns the path, not the text; the caller reads the file itself.
            Run("-Save \"" + PathIn("section.txt") + "\"");
            return PathIn("section.txt");
        }
        /// <summary>
        /// Takes the value after geometry.&lt;key&gt;= up to the next quote or space; the optional
        /// leading quote lets it match quoted and bare pairs alike. An absent key gives an empty
        /// match, which Guid.Parse in Clip rejects.
        /// </summary>
        static string UserText(string record, string key) => Regex.Match(record, "\"?geometry\\." + key + "=([^\" ]+)").Groups[1].Value;

        /// <summary>A detail's near and far clipping planes, found from its user text; each clips only the detail.</summary>
        static (ClippingPlaneObject near, ClippingPlaneObject far) Clips(string record, DetailViewObject detail)
        {
            var near = Clip(UserText(record, "nearClipID"));
            var far = Clip(UserText(record, "farClipID"));
            // Each plane must list this detail as its only viewport, sit on its own layer, and
            // neither plane object may be visible.
            Assert.Equal(new[] { detail.Id }, near.ClippingPlaneGeometry.ViewportIds());
            Assert.Equal(new[] { detail.Id }, far.ClippingPlaneGeometry.ViewportIds());
            Assert.Equal(Cut, Layer(near));
            Assert.Equal(Far, Layer(far));
            Assert.False(near.Attributes.Visible || far.Attributes.Visible);
            return (near, far);
        }

        [Fact]
        public void SectionBoxPutsSixClippingPlanesTwoMetresOutsideThePickedObjects()
        {
            Open(Model);
            // The rectangle supplies the 4000 x 2000 footprint and the point at z 3000 the height
            // of the box.
            Run("SectionBox " + A + "3 " + A + "4 _Enter");
            // Filtered by name so only the command's planes are counted.
            var planes = Doc.Objects.OfType<ClippingPlaneObject>().Where(o => o.Name == "SectionBox").ToArray();
            Assert.Equal(6, planes.Length);
            // the box runs 0..4000, 0..2000, 0..3000 mm; 2 m is 2000 mm
            var expected = new[] { new Point3d(2000, -2000, 1500), new Point3d(6000, 1000, 1500), new Point3d(2000, 4000, 1500),
                new Point3d(-2000, 1000, 1500), new Point3d(2000, 1000, -2000), new Point3d(2000, 1000, 5000) };
            // Planes are compared by index, so the order they are enumerated in matters: front,
            // right, back, left, bottom, top. Each origin is its face centre pushed out 2000, e.g.
            // the front at y 0 - 2000 with x and z at the box centre 2000 and 1500.
            for (int i = 0; i < 6; i++) Near(expected[i], planes[i].ClippingPlaneGeometry.Plane.Origin);
            // All six share one group: their group lists together hold a single distinct index.
            Assert.Single(planes.SelectMany(p => p.Attributes.GetGroupList()).Distinct());
            // Each plane clips only the viewport that was active when the command ran.
            Assert.All(planes, p => Assert.Equal(new[] { Doc.Views.ActiveView.ActiveViewportID }, p.ClippingPlaneGeometry.ViewportIds()));
            Assert.All(planes, p => Assert.Equal("SectionBox", p.Attributes.GetUserString("Name")));
        }

        [Fact]
        public void SectionsFromLinesMakesALayoutLookingAtTheCutAndTheSavedModelKeepsIt()
        {
            Open(Model);
            Run("SectionsFromLines " + A + "1 _Enter 100 50");
            // Reopens from the saved text so every later check reads what survives the round trip.
            Open(File.ReadAllText(SavedText()), "reopened.txt");
            var page = Pages.Single();
            Assert.Equal("Section 1", page.PageName);
            Assert.Equal(420, page.PageWidth); // A3 for metric models
            Assert.Equal(297, page.PageHeight);
            var detail = Detail(page);
            var vp = detail.Viewport;
            // the cut runs along x at the line's lower end (z 0); the view looks square at it
            Assert.True(vp.IsParallelProjection);
            // 5000 is the midpoint of the line's x span 0..10000.
            Near(new Point3d(5000, 0, 0), vp.CameraTarget);
            Near(new Vector3d(0, -1, 0), vp.CameraDirection);
            Assert.True(detail.DetailGeometry.IsProjectionLocked);
            Assert.Equal("Ambient Occlusion", vp.DisplayMode.EnglishName);
            var record = SavedDetails(out var ratios).Single();
            Assert.Equal(1 / 100.0, ratios[0], 9); // 1:100 in any units
            var clips = Clips(record, detail);
            Assert.Equal("Section 1 nearClip", clips.near.Name);
            // The far plane sits 50 along the view direction (-y) from the cut, the 50 answered
            // above.
            Near(new Point3d(5000, -50, 0), clips.far.ClippingPlaneGeometry.Plane.Origin);

            // a model in feet gets a 17 x 11 inch page (in the page's millimetres)
            Open("units Feet\nline 0,0,0 10,0,0 id=" + A + "1\n");
            // Three Enters end picking and accept the default for each prompt.
            Run("SectionsFromLines " + A + "1 _Enter _Enter _Enter");
            // 17 x 25.4 = 431.8 and 11 x 25.4 = 279.4.
            Assert.Equal(431.8, Pages.Single().PageWidth, 9);
            Assert.Equal(279.4, Pages.Single().PageHeight, 9);
        }

        [Fact]
        public void SectionPerspectiveFromLinesPutsAPerspectiveCameraBehindTheCut()
        {
            Open(Model);
            // The single 50 is the far clip distance, as the far plane check below shows.
            Run("SectionPerspectiveFromLines " + A + "1 _Enter 50");
            var detail = Detail(Pages.Single());
            var vp = detail.Viewport;
            Assert.True(vp.IsPerspectiveProjection);
            Assert.Equal(18, vp.Camera35mmLensLength);
            Near(new Point3d(5000, 0, 0), vp.CameraTarget);
            // 165 x 304.8 converts feet to the model's millimetres; the camera stands on +y,
            // opposite the -y view direction.
            Near(new Point3d(5000, 165 * 304.8, 0), vp.CameraLocation); // 165 ft behind the cut
            var record = SavedDetails(out var ratios).Single();
            Assert.Equal(0, ratios[0]); // a perspective detail has no scale
            Near(new Point3d(5000, -50, 0), Clips(record, detail).far.ClippingPlaneGeometry.Plane.Origin);
        }

        [Fact]
        public void PlansFromLinesMakesAPlanLayoutForEachCurveFromTheLowest()
        {
            Open(Model);
            Run("PlansFromLines " + A + "2 " + A + "1 _Enter 50 200");
            Assert.Equal(new[] { "Plan 0.000", "Plan 3000.000" }, Pages.Select(p => p.PageName));
            var detail = Detail(Pages[1]);
            var cplane = detail.Viewport.ConstructionPlane();
            Near(new Point3d(0, 2500, 3000), cplane.Origin);
            Near(Vector3d.ZAxis, cplane.ZAxis);
            Near(-Vector3d.ZAxis, detail.Viewport.CameraDirection);
            var records = SavedDetails(out var ratios);
            Assert.Equal(1 / 50.0, ratios[1], 9);
            var clips = Clips(records[1], detail);
            Assert.Equal(4200, clips.near.ClippingPlaneGeometry.Plane.Origin.Z, 9); // 1.2 m above the plan
            // 200 below the plan: 3000 - 200 = 2800.
            Assert.Equal(2800, clips.far.ClippingPlaneGeometry.Plane.Origin.Z, 9);
        }

        [Fact]
        public void PlansFromNamedCPlanesMakesAPlanForEachNamedPlaneFromTheLowest()
        {
            // Upper is listed before Ground, yet Ground (z 0) becomes the first page; Ground's x
            // axis points along +y, which the check below expects in its detail.
            Open("units Millimeters\ncplane Upper 0,0,3000 1,0,0 0,1,0\ncplane Ground 0,0,0 0,1,0 -1,0,0\n");
            // 200 gives the 1:200 ratio and 4 the far depth, putting the far plane at z -4 under
            // Ground.
            Run("PlansFromNamedCPlanes 200 4");
            Assert.Equal(new[] { "Plan 0.000", "Plan 3000.000" }, Pages.Select(p => p.PageName));
            var detail = Detail(Pages[0]);
            Near(new Vector3d(0, 1, 0), detail.Viewport.ConstructionPlane().XAxis);
            var records = SavedDetails(out var ratios);
            Assert.Equal(1 / 200.0, ratios[0], 9);
            Assert.Equal(-4, Clips(records[0], detail).far.ClippingPlaneGeometry.Plane.Origin.Z, 9);

            Open("units Millimeters\n");
            // With no named planes the command only prints a message and makes no page.
            Assert.Contains("no Named CPlanes saved in the file", Run("PlansFromNamedCPlanes 200 4"));
            Assert.Empty(Pages);
        }

        [Fact]
        public void PlansFromRectanglesCentresAPlanOnEachPlanarCurveAndHidesTheClippingLayersInIt()
        {
            Open(Model);
            // The option is set before the pick; the far plane then sits 10 below the rectangle at
            // z 0.
            Run("PlansFromRectangles Far_Clipping=10 " + A + "3 _Enter");
            var detail = Detail(Pages.Single());
            // 2000,1000 is the centre of the 4000 x 2000 rectangle.
            Near(new Point3d(2000, 1000, 0), detail.Viewport.CameraTarget);
            foreach (var path in new[] { Cut, Far })
            {
                // -1 is the value returned when the path is not found; both clipping layers must
                // be off in the new detail yet stay on in the first standard view.
                var layer = Doc.Layers.FindIndex(Doc.Layers.FindByFullPath(path, -1));
                Assert.False(layer.PerViewportIsVisible(detail.Id));
                Assert.True(layer.PerViewportIsVisible(Doc.Views.GetStandardRhinoViews()[0].MainViewport.Id));
            }
            var records = SavedDetails(out var ratios);
            // 297 mm of A3 height over the 2000 mm rectangle gives 0.1485.
            Assert.Equal(297 / 2000.0, ratios[0], 9); // without a scale the rectangle's height fills the page
            Assert.Equal(-10, Clips(records[0], detail).far.ClippingPlaneGeometry.Plane.Origin.Z, 9);

            // a curve that is not planar is skipped; the Scale option, chosen amid the picks, sets the scale of each plan
            Open(Model + "polyline 0,0,0 1,0,0 1,1,1 0,1,0 id=" + A + "5\npolyline 0,0,3000 2000,0,3000 2000,1000,3000 0,1000,3000 0,0,3000 id=" + A + "6\n");
            // Curve 5 rises to z 1 at one corner, so it is not planar. Both remaining plans come
            // out at 0.01, including curve 3 picked before the Scale option.
            Assert.Contains("skipped non-planar curve", Run("PlansFromRectangles " + A + "5 " + A + "3 Scale=100 " + A + "6 _Enter"));
            Assert.Equal(new[] { "Plan 0.000", "Plan 3000.000" }, Pages.Select(p => p.PageName));
            SavedDetails(out ratios);
            Assert.Equal(new[] { 0.01, 0.01 }, ratios.Select(r => Math.Round(r, 9)));
        }
    }
}
