/*
 * Checks the Insulation display. The command stores its settings as Corgi.Display.Insulation user
 * strings on a curve, and the display then draws a zig-zag in place of the unselected curve,
 * following later moves and deletes. BakeCorgiDisplay turns that drawing into a real curve, and
 * ClearCorgiDisplay removes the keys. Redraw forces a redraw and returns the pipeline whose
 * DrawnObjects and DrawnCurves record what was drawn.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class DerivedDisplayTests : HostTest
    {
        const string Id = "11111111-1111-1111-1111-111111111111";
        const string Model = "units Meters\nline 0,0,0 2,0,0 id=" + Id + " layer=Walls name=wall\n";
        /// <summary>
        /// Insulated already carries the version and width keys, as if the command had run, but no
        /// spacing or plane keys.
        /// </summary>
        const string Insulated = "units Meters\nline 0,0,0 2,0,0 id=" + Id + " layer=Walls name=wall user.Corgi.Display.Insulation.Version=1 user.Corgi.Display.Insulation.WidthMeters=0.2\n";

        static Rhino.Display.DisplayPipeline Redraw()
        {
            Doc.Views.Redraw();
            return Doc.Views.ActiveView.Display;
        }

        [Fact]
        public void InsulationTagsTheCurveAndTheConduitDrawsTheZigZagInItsPlace()
        {
            Open(Model);
            var printed = Run("Insulation " + Id + " _Enter 0.2");
            Assert.Contains("Insulation enabled on 1 curve(s). Width: 0.2", printed);
            var attributes = Doc.Objects.FindId(Guid.Parse(Id)).Attributes;
            Assert.Equal("1", attributes.GetUserString("Corgi.Display.Insulation.Version"));
            Assert.Equal("0.2", attributes.GetUserString("Corgi.Display.Insulation.WidthMeters"));
            // Besides the width, the command stores a spacing ratio of 0.25 and the Top plane
            // normal 0,0,1 by default.
            Assert.Equal("0.25", attributes.GetUserString("Corgi.Display.Insulation.SpacingRatio"));
            Assert.Equal("0,0,1", attributes.GetUserString("Corgi.Display.Insulation.CPlaneNormal"));

            var display = Doc.Views.ActiveView.Display;
            Assert.Empty(display.DrawnObjects);
            var zigzag = display.DrawnCurves.Single();
            // The unselected tagged curve is not drawn itself. The zig-zag starts half the 0.2
            // width to one side, at 0,−0.1,0, and ends on the other side, at 2,0.1,0.
            Assert.Equal(new Point3d(0, -0.1, 0), zigzag.PointAtStart);
            Assert.Equal(new Point3d(2, 0.1, 0), zigzag.PointAtEnd);

            Doc.Objects.Select(Guid.Parse(Id));
            // Once selected, the curve itself is drawn again.
            Assert.Contains(Guid.Parse(Id), Redraw().DrawnObjects);

            Open(Model);
            // Enter at the width prompt accepts 0.2.
            Assert.Contains("Width: 0.2", Run("Insulation " + Id + " _Enter _Enter"));

            // a bent curve drawn on the Front plane keeps its zig-zag on that plane
            Open(Insulated.Replace("line 0,0,0 2,0,0", "polyline 0,0,0 2,0,0 2,0,2").Replace("\n", " user.Corgi.Display.Insulation.CPlaneNormal=0,-1,0\n"));
            var bent = Redraw().DrawnCurves.Single().GetBoundingBox(true);
            Assert.Equal(0, bent.Max.Y - bent.Min.Y, 9);
        }

        [Fact]
        public void BakeAddsTheZigZagWithTheSourceAttributesLessTheDisplayKeys()
        {
            Open(Insulated);
            Assert.Contains("Baked 1 derived object(s).", Run("BakeCorgiDisplay " + Id + " _Enter ReplaceInput=No"));
            var baked = Doc.Objects.Single(o => o.Id != Guid.Parse(Id));
            Assert.IsType<NurbsCurve>(baked.Geometry);
            Assert.Equal("wall", baked.Attributes.Name);
            Assert.Equal("Walls", Doc.Layers[baked.Attributes.LayerIndex].FullPath);
            // Every key on the source was a display key, so the baked curve has no user strings;
            // its name and layer are copied.
            Assert.Empty(baked.Attributes.GetUserStrings().AllKeys);
            Assert.NotNull(Doc.Objects.FindId(Guid.Parse(Id)));

            Open(Insulated);
            Run("BakeCorgiDisplay " + Id + " _Enter ReplaceInput=Yes");
            // ReplaceInput=Yes deletes the source, leaving only the baked curve.
            Assert.Null(Doc.Objects.FindId(Guid.Parse(Id)));
            Assert.Single(Doc.Objects);
        }

        [Fact]
        public void ClearRemovesTheDisplayKeysAndThePlainCurveIsDrawnAgain()
        {
            Open(Insulated.Replace("\n", " user.Note=kept\n") + "point 5,5,5\n");
            var point = Doc.Objects.Last().Id;
            // The point has no display keys, so only the curve is counted; user.Note survives the
            // clear.
            Assert.Contains("Cleared Corgi display metadata on 1 object(s).", Run("ClearCorgiDisplay " + Id + " " + point + " _Enter"));
            var strings = Doc.Objects.FindId(Guid.Parse(Id)).Attributes.GetUserStrings();
            Assert.Equal(new[] { "Note" }, strings.AllKeys);
            var display = Doc.Views.ActiveView.Display;
            Assert.Contains(Guid.Parse(Id), display.DrawnObjects);
            Assert.Empty(display.DrawnCurves);
        }

        [Fact]
        public void TheDrawnZigZagFollowsTransformsAndDeletesAndNothingBakesFromAPlainCurve()
        {
            Open(Insulated);
            Doc.Objects.Transform(Guid.Parse(Id), Transform.Translation(0, 10, 0), true);
            // The curve is moved 10 along Y and the zig-zag follows: its start goes from 0,−0.1 to
            // 0,9.9.
            Assert.Equal(new Point3d(0, 9.9, 0), Redraw().DrawnCurves.Single().PointAtStart);
            Doc.Objects.Delete(Doc.Objects.Single().Id, true);
            Assert.Empty(Redraw().DrawnCurves);

            Open(Model);
            // A curve with no display keys gives nothing to bake.
            Assert.Contains("Baked 0 derived object(s).", Run("BakeCorgiDisplay " + Id + " _Enter _Enter"));
            Assert.Single(Doc.Objects);
        }
    }
}
