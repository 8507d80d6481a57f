/*
 * Tests view and construction-plane commands by opening small text models, running each command as
 * a typed macro, and checking geometry, viewport state or printed text. Objects are found by fixed
 * ids, and points are compared by distance within a tolerance. Dialogs are answered through
 * Window.ModalShown, which the base class clears before and after each test, so a test sets its
 * handler before the Run that shows the window. Interactive commands are driven by MouseMove,
 * MouseDown and MouseUp tokens in the macro, with each token giving a world point.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class ViewsTests : HostTest
    {
        /// <summary>
        /// Each prefix lacks the last hex digit of a GUID, so appending one digit gives a full id,
        /// and several objects can share a prefix.
        /// </summary>
        const string A = "aaaaaaaa-0000-0000-0000-00000000000", B = "bbbbbbbb-0000-0000-0000-00000000000";
        // a 4 x 2 rectangle at z 0 and a point at z 3: their box runs 0..4, 0..2, 0..3
        const string Block = "polyline 0,0,0 4,0,0 4,2,0 0,2,0 0,0,0 id=" + A + "1\npoint 0,0,3 id=" + A + "2\n";
        /// <summary>
        /// Picks both objects of Block, then ends the selection.
        /// </summary>
        const string Picked = A + "1 " + A + "2 _Enter";

        static RhinoObject Obj(string id) => Doc.Objects.FindId(Guid.Parse(id));
        /// <summary>
        /// Casts to PolylineCurve, so it only works on ids of polyline records.
        /// </summary>
        static Point3d[] Points(string id) => ((PolylineCurve)Obj(id).Geometry).ToPolyline().ToArray();
        static Rhino.Display.RhinoViewport Viewport => Doc.Views.ActiveView.ActiveViewport;
        static void Near(Point3d expected, Point3d actual, double tolerance = 1e-9) => Assert.True(expected.DistanceTo(actual) <= tolerance, expected + " != " + actual);
        /// <summary>
        /// Reuses the point overload by treating both vectors as positions, so the tolerance
        /// applies to their difference.
        /// </summary>
        static void Near(Vector3d expected, Vector3d actual) => Near(new Point3d(expected), new Point3d(actual));

        [Fact]
        public void CPlaneFromLineSetsAPlanViewOnThePlaneThroughTheLine()
        {
            Open("line 1,2,0 4,6,0 id=" + A + "1\n");
            Run("CPlaneFromLine " + A + "1");
            var cplane = Viewport.ConstructionPlane();
            Near(new Point3d(1, 2, 0), cplane.Origin);
            // The line runs from 1,2 to 4,6. That is a step of 3,4 with length 5, so the unit x
            // axis is 0.6,0.8,0.
            Near(new Vector3d(0.6, 0.8, 0), cplane.XAxis);
            Assert.True(Viewport.IsParallelProjection);
            Near(-cplane.ZAxis, Viewport.CameraDirection);
            Near(cplane.Origin, Viewport.CameraTarget);
        }

        [Fact]
        public void MoveToCPlaneDropsEachBoxBottomOntoTheConstructionPlane()
        {
            // The view's cplane sits at z -2. The rectangle's box bottom is at z 0, so it moves
            // down by 2.
            Open("view Perspective 60,-80,50 0,0,0 0,0,1 perspective 50 0,0,-2 1,0,0 0,1,0 active=true\n" + Block);
            Run("MoveToCPlane " + A + "1 _Enter");
            Assert.All(Points(A + "1"), p => Assert.Equal(-2, p.Z));

            // a construction plane that a vertical line never meets leaves the object where it is
            Open("view Perspective 60,-80,50 0,0,0 0,0,1 perspective 50 0,0,0 1,0,0 0,0,1 active=true\n" + Block);
            Assert.Contains("object skipped: direction parallel to cplane", Run("MoveToCPlane " + A + "2 _Enter"));
            // The point keeps z 3 because the move was refused rather than clipped.
            Assert.Equal(new Point3d(0, 0, 3), ((Point)Obj(A + "2").Geometry).Location);
        }

        [Fact]
        public void OrientCameraToClippingPlaneClipsTheViewportAndLooksAlongTheNormal()
        {
            // The plane's axes are 1,0,0 and 0,0,1. Their cross product, 0,-1,0, is the normal the
            // camera must look along.
            Open("clippingplane 5,5,0 1,0,0 0,0,1 -5,5 -5,5 id=" + A + "1\n");
            Run("OrientCameraToClippingPlane " + A + "1");
            Assert.Contains(Viewport.Id, ((ClippingPlaneSurface)Obj(A + "1").Geometry).ViewportIds());
            Assert.Equal(new Point3d(5, 5, 0), Viewport.CameraLocation);
            Near(new Vector3d(0, -1, 0), Viewport.CameraDirection);
        }

        [Fact]
        public void OrientToNamedCplaneMovesTheSelectionFromOnePlaneToTheOther()
        {
            // In Wall, the point 1,0,2 is 1 along x and 2 along y. Placed on Roof, that is 10,0,3
            // + 1·(0,1,0) + 2·(-1,0,0) = 8,1,3.
            Open("cplane Wall 0,0,0 1,0,0 0,0,1\ncplane Roof 10,0,3 0,1,0 -1,0,0\npoint 1,0,2 id=" + A + "1\npoint 7,7,7 id=" + A + "2\n");
            // Only A1 is selected, so A2 must stay at 7,7,7.
            Doc.Objects.Select(Guid.Parse(A + "1"));
            Window.ModalShown = w =>
            {
                var radios = w.Children.OfType<RadioButton>().ToArray(); // FROM Wall, FROM Roof, TO Wall, TO Roof
                radios[0].Checked = true;
                radios[3].Checked = true;
                w.Children.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
            Assert.Contains("Selected FROM: Wall, TO: Roof", Run("OrientToNamedCplane"));
            Near(new Point3d(8, 1, 3), ((Point)Obj(A + "1").Geometry).Location);
            Assert.Equal(new Point3d(7, 7, 7), ((Point)Obj(A + "2").Geometry).Location);

            // Cancel must leave A1 where the first run put it.
            Window.ModalShown = w => w.Children.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
            Assert.DoesNotContain("Transformed", Run("OrientToNamedCplane"));
            Near(new Point3d(8, 1, 3), ((Point)Obj(A + "1").Geometry).Location);
        }

        [Fact]
        public void OrientToObjectsCopiesFromTheSourceFrameOntoEachTargetInGroups()
        {
            // B1 is the source frame: its origin is 0,0,0 and it runs along x. B2 starts at 20,0,0
            // heading +y, and B3 starts at 0,20,0 heading -x.
            Open("point 1,1,0 id=" + A + "1\ncircle 2,0,0 0.5 id=" + A + "2\nline 0,0,0 10,0,0 id=" + B + "1\n"
                + "line 20,0,0 20,10,0 id=" + B + "2\nline 0,20,0 -10,20,0 id=" + B + "3\n");
            // The first selection holds the objects to copy. In the second, the first curve gives
            // the source frame and the rest give targets.
            Run("OrientToObjects " + A + "1 " + A + "2 _Enter " + B + "1 " + B + "2 " + B + "3 _Enter");
            Assert.Null(Obj(A + "1"));
            Assert.Null(Obj(A + "2"));
            var points = Doc.Objects.Select(o => o.Geometry).OfType<Point>().Select(p => p.Location).ToList();
            Assert.Equal(2, points.Count);
            // Point 1,1 in B1's frame, placed on B2 with x along 0,1,0 and y along -1,0,0, gives
            // 19,1,0. On B3 it gives -1,19,0.
            Assert.Contains(new Point3d(19, 1, 0), points);
            Assert.Contains(new Point3d(-1, 19, 0), points);
            var copies = Doc.Objects.Where(o => !(o.Geometry is LineCurve)).ToList();
            // Two objects times two targets gives four copies, and the originals are gone.
            Assert.Equal(4, copies.Count);
            Assert.All(copies, o => Assert.Contains(0, o.Attributes.GetGroupList()));
            // Each copy has exactly one group besides 0, and there are two such groups, one per
            // target.
            Assert.Equal(2, copies.Select(o => o.Attributes.GetGroupList().Single(g => g != 0)).Distinct().Count());

            // a source or target curve without a start frame (a zero-length line) copies nothing and keeps the objects
            foreach (var curves in new[] { B + "4 " + B + "1", B + "1 " + B + "4" })
            {
                Open("point 1,1,0 id=" + A + "1\nline 0,0,0 10,0,0 id=" + B + "1\nline 5,5,0 5,5,0 id=" + B + "4\n");
                Run("OrientToObjects " + A + "1 _Enter " + curves + " _Enter");
                // The count of 3 shows nothing was added or deleted, in either curve order.
                Assert.Equal(3, Doc.Objects.Count());
                Assert.Equal(new Point3d(1, 1, 0), ((Point)Obj(A + "1").Geometry).Location);
            }
        }

        [Fact]
        public void PasteToCplanePutsTheClipboardObjectsOnTheConstructionPlane()
        {
            Open("view Perspective 60,-80,50 0,0,0 0,0,1 perspective 50 100,0,10 0,1,0 -1,0,0 active=true\n"
                + "polyline 2,3,1 6,3,1 6,5,1 2,5,1 2,3,1 id=" + A + "1\n");
            Run("CopyToClipboard " + A + "1 _Enter");
            Run("PasteToCplane");
            Assert.Equal(2, Doc.Objects.Count());
            var pasted = Doc.Objects.Single(o => o.Id != Guid.Parse(A + "1"));
            // Each corner keeps its offset from the lowest corner 2,3,1, laid along the plane's
            // axes. For example, 6,3,1 is 4 along x, which becomes 100,0,10 + 4·(0,1,0) =
            // 100,4,10.
            var expected = new[] { new Point3d(100, 0, 10), new Point3d(100, 4, 10), new Point3d(98, 4, 10), new Point3d(98, 0, 10) };
            var corners = Points(pasted.Id.ToString());
            for (int i = 0; i < 4; i++) Near(expected[i], corners[i]);
        }

        [Fact]
        public void ZoomWalkthroughBringsTheTargetTo20UnitsBeforeTheCamera()
        {
            var location = Viewport.CameraLocation;
            var direction = Viewport.CameraDirection;
            Run("ZoomWalkthrough");
            // Only the target moves; the camera location is unchanged.
            Assert.Equal(location, Viewport.CameraLocation);
            Near(location + direction * 20, Viewport.CameraTarget);
        }

        [Fact]
        public void ScaleBoxDrawsTheBoxAndDraggingAHandleScalesAlongItsAxis()
        {
            Open(Block);
            int drawnBoxes = 0;
            // The count is read by a callback queued on the UI loop, which runs while Run pumps.
            Application.Instance.AsyncInvoke(() => drawnBoxes = Doc.Views.ActiveView.Display.DrawnBoxes.Count);
            // hover the +x face handle, press, drag it to x 8 (twice as far from the -x face), release
            Run("ScaleBox " + Picked + " MouseMove=4,1,1.5 MouseDown=4,1,1.5 MouseMove=8,1,1.5 MouseUp=8,1,1.5");
            Assert.Equal(7, drawnBoxes);
            // The -x face at x 0 is the fixed side. Dragging the +x face from 4 to 8 doubles the
            // width, so corner 1 goes from 4 to 8.
            Assert.Equal(8, Points(A + "1")[1].X, 1);
            Assert.Equal(0, Points(A + "1")[0].X, 9);
            Assert.Empty(Doc.Views.ActiveView.Display.DrawnBoxes);
        }

        [Fact]
        public void ScaleBoxClickRunsScale1DAndEscapeLeavesTheObjects()
        {
            Open(Block);
            // Escape ends the command without changing the rectangle.
            Run("ScaleBox " + Picked + " _Escape");
            Assert.Equal(4, Points(A + "1")[1].X);

            // a click on a handle without a drag hands over to Scale1D from the opposite face; the user gives the end
            Doc.Objects.Select(new[] { Guid.Parse(A + "1"), Guid.Parse(A + "2") });
            // The point 2,1,3 is the centre of the top face of the 0..4, 0..2, 0..3 box. Scaling
            // from the bottom face to w0,0,6 gives a factor of 6/3 = 2, so the point moves from z
            // 3 to 6 and the rectangle stays at z 0.
            Run("ScaleBox MouseMove=2,1,3 MouseDown=2,1,3 MouseUp=2,1,3 w0,0,6");
            Assert.All(Points(A + "1"), p => Assert.Equal(0, p.Z, 9));
            Assert.Equal(new Point3d(0, 0, 6), ((Point)Obj(A + "2").Geometry).Location);
        }

        // the view's capture is blank (its background, here 190 gray); its depth is all at the far plane, white
        static void SaveZBuffer(Action<Control[]> edit)
        {
            Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = System.Drawing.Color.FromArgb(190, 190, 190);
            Window.ModalShown = w =>
            {
                // The children are read before editing, so the edits and the Save click act on the
                // same controls.
                var controls = w.Children.ToArray();
                edit(controls);
                controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            };
        }

        [Fact]
        public void ZBufferSavesTheEditedDepthCaptureAsAnImage()
        {
            var path = PathIn("z.png");
            // Single throws unless the dialog has exactly one check box.
            SaveZBuffer(c => c.OfType<CheckBox>().Single().Checked = true);
            Run("ZBuffer " + path);
            using (var image = new System.Drawing.Bitmap(path))
            {
                Assert.Equal(new System.Drawing.Size(800, 600), image.Size);
                Assert.Equal(0, image.GetPixel(400, 300).R); // the far plane inverted, not the shaded view
            }
        }
    }
}
