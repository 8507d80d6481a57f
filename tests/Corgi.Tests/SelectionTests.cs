/*
 * Checks the selection and display commands against one text model that mixes text tags, curves on
 * a parent and child layer, a hidden and a locked circle, user text keys in differing case, and
 * two inserts of one block. Object ids end in a small number padded to twelve digits, so Selected
 * can report the selection as sorted integers and Attributes can find an object by that number.
 * Most tests open the model, run a command with picks ending in _Enter, and compare the selected
 * numbers or changed attributes. The panel test instead drives the Eto controls of the SelUserText
 * panel directly, firing events by hand.
 */
using System;
using System.Linq;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class SelectionTests : HostTest
    {
        /// <summary>
        /// D12 pads to twelve digits, matching the ids written out in Model.
        /// </summary>
        static string Id(int n) => "00000000-0000-0000-0000-" + n.ToString("D12");
        /// <summary>
        /// Text 1 has hatchID=12 and text 2 an empty HatchID; the Arrow names differ in key and
        /// value case across 3, 8 and 9; 6 is hidden and 7 locked. The block member line has no id,
        /// so the eleven numbered objects are the top-level ones.
        /// </summary>
        const string Model =
            "layer Walls\nlayer \"Walls::Inner\"\n" +
            "text \"Room 1\" 1,1,0 id=00000000-0000-0000-0000-000000000001 user.hatchID=12\n" +
            "text \"Room 2\" 3,1,0 id=00000000-0000-0000-0000-000000000002 user.HatchID=\n" +
            "line 0,0,0 1,0,0 id=00000000-0000-0000-0000-000000000003 layer=Walls user.hatchID=12 user.Name=Arrow\n" +
            "arc 0,0,0 1,1,0 2,0,0 id=00000000-0000-0000-0000-000000000004 layer=Walls\n" +
            "nurbs 2 0,0,1,1 1,0,0 1,1,0,0.7071067811865476 0,1,0 id=00000000-0000-0000-0000-000000000005 layer=\"Walls::Inner\"\n" +
            "circle 5,5,0 3 id=00000000-0000-0000-0000-000000000006 mode=hidden\n" +
            "circle 5,5,0 4 id=00000000-0000-0000-0000-000000000007 mode=locked\n" +
            "polyline 0,0,0 1,0,0 1,1,0 id=00000000-0000-0000-0000-000000000008 user.name=Arrow\n" +
            "point 1,2,4 id=00000000-0000-0000-0000-000000000009 user.Name=arrow\n" +
            "block Chair\nline 0,0,0 1,0,0 block=Chair\n" +
            "insert Chair 5,5,0 id=00000000-0000-0000-0000-000000000010\ninsert Chair 8,5,0 id=00000000-0000-0000-0000-000000000011\n";

        /// <summary>
        /// The 24-character prefix is cut off to leave the number; the two false arguments leave
        /// out lights and grips. Sorting makes the result independent of selection order.
        /// </summary>
        static int[] Selected() => Doc.Objects.GetSelectedObjects(false, false).Select(o => int.Parse(o.Id.ToString().Substring(24))).OrderBy(n => n).ToArray();
        static ObjectAttributes Attributes(int n) => Doc.Objects.FindId(Guid.Parse(Id(n))).Attributes;

        [Fact]
        public void SelTagSelectsAnnotationsWithAHatchId()
        {
            Open(Model);
            Assert.Contains("1 object added to selection.", Run("SelTag"));
            Assert.Equal(new[] { 1 }, Selected());
        }

        [Fact]
        public void SelTopKeepsTheLargestFaceWithTheSourceAttributes()
        {
            // A 4 x 4 face and a 4 x 1 face; the largest has area 16.
            Open("brep face loop polyline 0,0,0 4,0,0 4,4,0 0,4,0 0,0,0 face loop polyline 0,0,0 4,0,0 4,0,1 0,0,1 0,0,0 id=" + Id(1) + " name=slab user.Phase=1\n");
            Run("SelTop " + Id(1) + " _Enter");
            // Single shows the source brep is gone and only the face is left.
            var top = Doc.Objects.Single();
            Assert.Equal(16, AreaMassProperties.Compute((Brep)top.Geometry).Area, 9);
            Assert.Equal("slab", top.Attributes.Name);
            Assert.Equal("1", top.Attributes.GetUserString("phase"));
        }

        [Fact]
        public void SelArcSelectsVisibleUnlockedArcsAndCircles()
        {
            Open(Model);
            Run("SelArc");
            // Arc 4 and NURBS curve 5 are taken; circles 6 and 7 are left out, one hidden and one
            // locked.
            Assert.Equal(new[] { 4, 5 }, Selected());
            Doc.Objects.UnselectAll();
            // Hiding Walls also hides its child Walls::Inner, so neither 4 nor 5 is selected the
            // second time.
            Doc.Layers[Doc.Layers.FindByFullPath("Walls", -1)].IsVisible = false;
            Run("SelArc");
            Assert.Empty(Selected());
        }

        [Fact]
        public void SelArrowSelectsNameArrowWithTheKeyInAnyCase()
        {
            Open(Model);
            Run("SelArrow");
            // 3 (Name=Arrow) and 8 (name=Arrow) match but 9 (Name=arrow) does not: the key matches
            // in any case, the value only exactly.
            Assert.Equal(new[] { 3, 8 }, Selected());
        }

        [Fact]
        public void SelUserTextFillsThePanelWhoseBoxesHideSelectAndRewriteThePairs()
        {
            Open("point 0,0,0 id=" + Id(1) + " user.Phase=1\npoint 1,0,0 id=" + Id(2) + " user.Phase=1 user.Kind=Tree\npoint 2,0,0 id=" + Id(3) + "\n");
            Run("SelUserText");
            var panel = SelUserTextPanel.Instance;
            var boxes = panel.Children.OfType<TextBox>().ToList();
            // One box per distinct key=value pair, in sorted order; point 3 has no user text and
            // adds none.
            Assert.Equal(new[] { "Kind=Tree", "Phase=1" }, boxes.Select(b => b.Text));
            var checks = panel.Children.OfType<CheckBox>().ToList(); // per row: Visible, Select
            var buttons = panel.Children.OfType<Button>().ToDictionary(b => b.Text);

            // checks[3] is the Select box of the Phase=1 row, which points 1 and 2 both carry.
            checks[3].Checked = true;
            Assert.Equal(new[] { 1, 2 }, Selected());
            buttons["Clear All"].PerformClick();
            Assert.Empty(Selected());
            // checks[0] is the Visible box of the Kind=Tree row; only point 2 has that pair, so
            // only it is hidden.
            checks[0].Checked = false;
            Assert.False(Attributes(2).Visible);
            Assert.True(Attributes(1).Visible);
            buttons["Hide All"].PerformClick();
            Assert.False(Attributes(1).Visible);
            buttons["Show All"].PerformClick();
            Assert.True(Attributes(1).Visible && Attributes(2).Visible);

            boxes[1].Text = "Phase=2";
            // The edit is applied on LostFocus, raised here by hand, and rewrites the pair on each
            // object in the row.
            Raise(boxes[1], "LostFocus");
            Assert.Equal("2", Attributes(1).GetUserString("Phase"));
            boxes[1].Text = "Phase=3"; // the same row again
            // The row now has to find its objects by the rewritten pair, so 3 still reaches object
            // 1.
            Raise(boxes[1], "LostFocus");
            Assert.Equal("3", Attributes(1).GetUserString("Phase"));
            boxes[0].Text = "Species=Oak";
            Raise(boxes[0], "LostFocus");
            // Changing the key removes Kind and writes Species with the new value.
            Assert.Null(Attributes(2).GetUserString("Kind"));
            Assert.Equal("Oak", Attributes(2).GetUserString("Species"));
            buttons["Select All"].PerformClick();
            Assert.Equal(new[] { 1, 2 }, Selected());

            checks[0].Checked = false; // hidden from the panel, still listed after a refresh
            buttons["Refresh"].PerformClick();
            // Refresh rebuilds the rows from the current user text, so hidden object 2 still lists
            // Species=Oak.
            Assert.Equal(new[] { "Phase=3", "Species=Oak" }, panel.Children.OfType<TextBox>().Select(b => b.Text));
            // Index 2 is the Visible box of the Species=Oak row; turning it off and on shows
            // object 2 again.
            var shown = panel.Children.OfType<CheckBox>().ToList()[2];
            shown.Checked = false;
            shown.Checked = true;
            Assert.True(Attributes(2).Visible);
        }

        [Fact]
        public void SelObjectsOnLayerSelectsEverythingOnThePickedObjectsLayers()
        {
            Open(Model);
            Run("SelObjectsOnLayer " + Id(3) + " " + Id(5) + " _Enter");
            Assert.Equal(new[] { 3, 4, 5 }, Selected());
        }

        [Fact]
        public void SelSameBlockSelectsEveryInstanceOfThePickedDefinition()
        {
            Open(Model);
            // Picking insert 10 also selects 11, the other insert of Chair.
            Run("SelSameBlock " + Id(10) + " _Enter");
            Assert.Equal(new[] { 10, 11 }, Selected());
        }

        [Fact]
        public void LayerHideAttachedHidesTheReferenceModelsTopLayerAndLeavesOwnLayers()
        {
            System.IO.File.WriteAllText(PathIn("ref.txt"), "layer \"Site::Trees\"\ncircle 0,0,0 1 id=" + Id(20) + " layer=\"Site::Trees\"\n");
            // The worksession lists ref.txt, whose objects then come in under a top layer named
            // after that file.
            System.IO.File.WriteAllText(PathIn("ws.rws"), "ref.txt\n");
            Open(Model);
            Run("-Worksession _Open \"" + PathIn("ws.rws") + "\"");
            // Object 3 belongs to the open model, so no layer is hidden.
            Run("LayerHideAttached " + Id(3));
            Assert.All(Doc.Layers, l => Assert.True(l.IsVisible));
            Run("LayerHideAttached " + Id(20));
            Assert.Equal(new[] { "ref.txt" }, Doc.Layers.Where(l => !l.IsVisible).Select(l => l.FullPath));
        }

        [Fact]
        public void IsocurvesOffReachesIntoTheBlockDefinition()
        {
            Open(Model);
            // Curve 5 is not picked and keeps density 1; the Chair member is changed through
            // insert 10.
            Run("IsocurvesOff " + Id(10) + " " + Id(4) + " _Enter");
            Assert.Equal(-1, Attributes(10).WireDensity);
            Assert.Equal(-1, Attributes(4).WireDensity);
            Assert.Equal(1, Attributes(5).WireDensity);
            Assert.Equal(-1, Doc.InstanceDefinitions.Find("Chair").GetObjects().Single().Attributes.WireDensity);
        }

        [Fact]
        public void DisplayColorCommandsSetTheSourceInsideBlocksToo()
        {
            // Gives the line inside Chair a colour of its own before the insert's colour source is
            // changed.
            Open(Model.Replace("block=Chair", "block=Chair color=1,2,3"));
            Run("DisplayColorByMaterial " + Id(10) + " _Enter");
            Assert.Equal(ObjectColorSource.ColorFromMaterial, Attributes(10).ColorSource);
            var member = Doc.InstanceDefinitions.Find("Chair").GetObjects().Single();
            Assert.Equal(ObjectColorSource.ColorFromMaterial, member.Attributes.ColorSource);
            Run("DisplayColorByLayer " + Id(10) + " _Enter");
            Assert.Equal(ObjectColorSource.ColorFromLayer, member.Attributes.ColorSource);
        }

        [Fact]
        public void RandomMaterialGivesEachObjectOneOfTheGraysOnce()
        {
            Open(Model);
            Run("RandomMaterial " + Id(3) + " " + Id(8) + " _Enter");
            Assert.Equal(256, Doc.Materials.Count);
            Assert.Equal("Gray 7", Doc.Materials[7].Name);
            // Each gray's index, name number and RGB channels agree, as index 7 shows.
            Assert.Equal(System.Drawing.Color.FromArgb(7, 7, 7), Doc.Materials[7].DiffuseColor);
            foreach (var n in new[] { 3, 8 })
            {
                Assert.Equal(ObjectMaterialSource.MaterialFromObject, Attributes(n).MaterialSource);
                Assert.StartsWith("Gray ", Doc.Materials[Attributes(n).MaterialIndex].Name);
            }
            Run("RandomMaterial " + Id(4) + " _Enter");
            // A second run reuses the existing grays rather than adding another 256.
            Assert.Equal(256, Doc.Materials.Count);
            Assert.InRange(Attributes(4).MaterialIndex, 0, 255);
        }

        [Fact]
        public void NothingPickedOrNoUserTextLeavesTheDocumentAsItWas()
        {
            // Runs before any Open, on a document with no user text.
            Assert.Contains("No objects with user text found in the document.", Run("SelUserText"));
            Open(Model);
            Run("SelTop _Enter");
            Run("RandomMaterial _Enter");
            // Eleven top-level objects and no materials show that neither empty pick added or
            // removed anything.
            Assert.Equal(11, Doc.Objects.Count);
            Assert.Equal(0, Doc.Materials.Count);
        }
    }
}
