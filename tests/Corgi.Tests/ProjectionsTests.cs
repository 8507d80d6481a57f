/*
 * Builds small scenes from object text with fixed ids and runs the commands that project between
 * objects: texture colour onto cloud points, clipping clouds by a closed solid, line-of-sight
 * colouring, dropping objects, moving onto a surface and projecting corners onto a mesh. Geo finds
 * an object's geometry by id, and Bottom reads the lowest z of its bounding box, which the
 * placement tests compare.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class ProjectionsTests : HostTest
    {
        const string A = "a1111111-1111-1111-1111-111111111111", B = "b2222222-2222-2222-2222-222222222222", C = "c3333333-3333-3333-3333-333333333333";
        static GeometryBase Geo(string id) => Doc.Objects.FindId(Guid.Parse(id)).Geometry;
        static double Bottom(string id) => Geo(id).GetBoundingBox(true).Min.Z;

        [Fact]
        public void PointCloudColorTakesTheDiffuseTexturePixelUnderEachPoint()
        {
            using (var image = new Bitmap(2, 2))
            {
                // Red top left, lime top right, blue bottom left, white bottom right.
                image.SetPixel(0, 0, Color.Red); image.SetPixel(1, 0, Color.Lime); image.SetPixel(0, 1, Color.Blue); image.SetPixel(1, 1, Color.White);
                image.Save(PathIn("img.png"));
            }
            Open("material Img texture=\"" + PathIn("img.png") + "\"\nbrep face loop polyline 0,0,0 2,0,0 2,2,0 0,2,0 0,0,0 material=0 materialsource=object id=" + A
                + "\nbrep face loop polyline 5,0,0 6,0,0 6,1,0 5,0,0 id=" + B + "\npointcloud 0.5,0.5,3 1.5,0.5,3 0.5,1.5,3 1.5,1.5,-1 9,9,9 id=" + C + "\n");
            // Surface B has no material, so it is reported and skipped.
            Assert.Contains("skipped surface without a diffuse texture", Run("PointCloudColor " + C + " _Enter " + A + " " + B + " _Enter"));
            var colors = ((PointCloud)Geo(C)).GetColors().Select(c => c.ToArgb()).ToArray();
            // The square spans 0 to 2, so 0.5,0.5 falls on the bottom-left pixel (blue), 1.5,0.5
            // on white and 0.5,1.5 on red; 1.5,1.5 lies below the surface yet still takes lime.
            Assert.Equal(new[] { Color.Blue, Color.White, Color.Red, Color.Lime }.Select(c => c.ToArgb()), colors.Take(4));

            Open("material Img texture=\"" + PathIn("img.png") + "\"\nbrep face loop polyline 0,0,0 2,0,0 2,2,1 0,2,1 0,0,0 material=0 materialsource=object id=" + A
                + "\npointcloud 0.5,0.9,2 id=" + C + "\n");
            Run("PointCloudColor " + C + " _Enter " + A + " _Enter");
            // Straight below 0.5,0.9 lies in the lower half (blue); the nearest point of the plane
            // z = y / 2 is at y = 1.52, in the upper half.
            Assert.Equal(Color.Blue.ToArgb(), ((PointCloud)Geo(C)).GetColors()[0].ToArgb()); // under the point on the tilted image, not nearest to it
        }

        [Fact]
        public void PointCloudDeleteKeepsThePointsOutsideOrInsideAndRefusesAnOpenPolysurface()
        {
            var model = SolidsTests.BoxBrep(0, 0, 0, 2, 2, 2) + " id=" + A + "\nbrep face loop polyline 5,0,0 6,0,0 6,1,0 5,0,0 face loop polyline 5,0,0 6,1,0 5,0,1 5,0,0 id=" + B
                + "\npointcloud 1,1,1 3,3,3 0,1,1 1.9,0.1,1.5 colors 255,0,0 0,255,0 0,0,255 9,9,9 id=" + C + "\n";
            Open(model);
            Assert.Contains("clipped 2 points", Run("pointCloudDeleteInside " + C + " " + A));
            // The face point survives deleting inside but not deleting outside, so a point on the
            // boundary counts as outside; colours move with their points, leaving lime first.
            Assert.Equal(new[] { new Point3d(3, 3, 3), new Point3d(0, 1, 1) }, ((PointCloud)Geo(C)).GetPoints());
            Assert.Equal(Color.Lime.ToArgb(), ((PointCloud)Geo(C)).GetColors()[0].ToArgb());
            Open(model);
            Assert.Contains("clipped 2 points", Run("pointCloudDeleteOutside " + C + " " + A));
            Assert.Equal(new[] { new Point3d(1, 1, 1), new Point3d(1.9, 0.1, 1.5) }, ((PointCloud)Geo(C)).GetPoints());
            // B is two open faces; the refusal leaves the two points already kept.
            Assert.Contains("selected polysurface is not closed", Run("pointCloudDeleteOutside " + C + " " + B));
            Assert.Equal(2, ((PointCloud)Geo(C)).Count);
        }

        [Fact]
        public void LineOfSightColoursEachVertexByTheViewPointsItsLineIsBlockedFrom()
        {
            Open("point 0,0,5 id=" + A + "\npoint 10,10,5 id=" + B + "\n" + SolidsTests.BoxBrep(4, 4, 0.5, 6, 6, 3) + " id=" + C
                + "\nmesh 4 0,0,0 10,0,0 10,10,0 0,10,0 1 0,1,2,3 id=d4444444-4444-4444-4444-444444444444\nbrep face loop polyline 0,0,0 10,0,0 10,10,0 0,10,0 0,0,0 id=e5555555-5555-5555-5555-555555555555\n");
            Run("LineOfSight " + A + " " + B + " _Enter " + C + " _Enter d4444444-4444-4444-4444-444444444444 e5555555-5555-5555-5555-555555555555 _Enter");
            var colors = ((Mesh)Geo("d4444444-4444-4444-4444-444444444444")).VertexColors.Select(c => c.ToArgb());
            // From 0,0,0 the line to 10,10,5 passes x = y = 5 at height 2.5, inside the box's 0.5
            // to 3, so that corner and 10,10,0 are each blocked from one view point and get the
            // lighter blue; the other two corners see both.
            Assert.Equal(new[] { Color.FromArgb(127, 193, 226), Color.FromArgb(0, 131, 197), Color.FromArgb(127, 193, 226), Color.FromArgb(0, 131, 197) }.Select(c => c.ToArgb()), colors);
            // a surface is meshed and coloured alike: the corners on the diagonal through the box are hidden from one view point
            var surface = Assert.IsType<Mesh>(Geo("e5555555-5555-5555-5555-555555555555"));
            Assert.Equal(surface.Vertices.Select(v => (v.X == v.Y ? Color.FromArgb(127, 193, 226) : Color.FromArgb(0, 131, 197)).ToArgb()), surface.VertexColors.Select(c => c.ToArgb()));
        }

        [Fact]
        public void DropMovesEachObjectOntoTheFirstObjectUnderIt()
        {
            Open("brep face loop polyline -5,-5,0 20,-5,0 20,20,0 -5,20,0 -5,-5,0\nbrep face loop polyline 10,0,2 12,0,2 12,2,2 10,2,2 10,0,2\n" + SolidsTests.BoxBrep(0, 0, 5, 2, 2, 6)
                + " id=" + A + "\nline 10.5,0.5,4 11.5,0.5,4 id=" + B + "\npoint 50,50,3 id=" + C + "\n");
            Run("Drop " + A + " " + B + " " + C + " _Enter");
            // The box falls onto the ground plane at 0 and the line onto the raised square at 2;
            // the point at 50,50 has nothing below it and stays at 3.
            Assert.Equal(new[] { 0.0, 2, 3 }, new[] { Bottom(A), Bottom(B), Bottom(C) });

            // a round object's own face does not stop its ray
            Open("brep face loop polyline -5,-5,0 5,-5,0 5,5,0 -5,5,0 -5,-5,0\nextrusion 0,0,4 1,0,0 0,0,6 both 0,0,1 0,0,1 profile circle 0,0,0 1 id=" + A + "\n");
            Run("Drop " + A + " _Enter");
            Assert.Equal(0, Bottom(A), 9);
        }

        [Fact]
        public void MoveToSrfPutsTheBottomCentreOnTheSurfaceAboveOrBelow()
        {
            Open("brep face loop polyline 0,-5,0 10,-5,1 10,5,1 0,5,0 0,-5,0 id=" + A + "\n" + SolidsTests.BoxBrep(4, 0, 3, 6, 2, 4) + " id=" + B + "\npoint 8,1,-2 id=" + C + "\n");
            Run("MoveToSrf " + B + " " + C + " _Enter " + A + " _Enter");
            // The surface rises as z = x / 10, so the box's bottom centre at x = 5 moves down to
            // 0.5 and the point at x = 8 moves up from −2 to 0.8.
            Assert.Equal(0.5, Bottom(B), 9);
            Assert.Equal(0.8, Bottom(C), 9);
        }

        [Fact]
        public void ProjectCornersToMeshAddsACopyWithItsCornersOnTheMesh()
        {
            Open("brep face loop polyline 0,0,5 2,0,5 2,1,5 0,1,5 0,0,5 face loop polyline 2,0,5 4,0,5 4,1,5 2,1,5 2,0,5 id=" + A + " name=site\nmesh 4 0,-1,0 5,-1,0 5,2,1.5 0,2,0 1 0,1,2,3 id=" + B + "\n");
            Run("ProjectCornersToMesh " + A + " _Enter " + B + " _Enter");
            // The source stays at height 5; the projected copy keeps the name site and is a
            // separate object.
            Assert.Equal(5, Bottom(A));
            var copy = (Brep)Doc.Objects.Single(o => o.Name == "site" && o.Id != Guid.Parse(A)).Geometry;
            Assert.Equal(new[] { 0, 0.5, 0.6, 0, 0.5, 1 }, copy.Vertices.Select(v => Math.Round(v.Location.Z, 9))); // the mesh's two triangles leave each face twisted
            Assert.Equal(1, copy.GetBoundingBox(true).Max.Z, 9);
        }
    }
}
