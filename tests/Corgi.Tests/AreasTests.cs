/*
 * Exercises the plug-in's area commands against small text models through the host test base.
 * These include the area schedule panel, the TSV exports, area tags, hatch and surface conversion,
 * and elevation dots. Each test opens a model and runs commands as macro text, whose tokens answer
 * prompts, pick lists ended by _Enter, and file dialogs. It then checks document objects, grid
 * cells, clipboard text or the files written. Expected areas are in square millimetres and come
 * from the shapes described in the Model comment.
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
    /// <summary>
    /// The base class gives the tests Doc, Open, Run and PathIn; several tests search the string
    /// Run returns for the messages a command prints.
    /// </summary>
    public class AreasTests : HostTest
    {
        /// <summary>
        /// Fixed object ids written into the text models, so a test can pick an object by typing
        /// its id at a prompt and find it again afterwards with Find.
        /// </summary>
        const string Office = "11111111-1111-1111-1111-111111111111", Stair = "22222222-2222-2222-2222-222222222222";
        const string Roof = "33333333-3333-3333-3333-333333333333", Slab = "44444444-4444-4444-4444-444444444444";
        const string Open1 = "55555555-5555-5555-5555-555555555555";
        // mm: Office 4000 x 3000 at z 0; Stair 2000 x 2000 less a 1000 x 1000 hole at z 3000; Roof 1000 x 1000 at z 6000; Slab a 2000 x 1000 mesh
        const string Model = "units Millimeters\nhatchpattern SolidProfile\n"
            + "hatch 0 outer polyline 0,0,0 4000,0,0 4000,3000,0 0,3000,0 0,0,0 id=" + Office + " \"layer=Bldg::L1::Rooms::Office\" name=Office1 user.Building=A user.Phase=New \"user.Room Name=Office 1\" \"user.Program Category=Work\"\n"
            + "hatch 0 outer polyline 0,0,3000 2000,0,3000 2000,2000,3000 0,2000,3000 0,0,3000 inner polyline 500,500,3000 1500,500,3000 1500,1500,3000 500,1500,3000 500,500,3000 id=" + Stair + " layer=Bldg::L1::Core name=Stair user.Building=B\n"
            + "brep face loop polyline 0,0,6000 1000,0,6000 1000,1000,6000 0,1000,6000 0,0,6000 id=" + Roof + " \"layer=Bldg::L1::Rooms::Office\" name=Roof user.Phase=Old\n"
            + "mesh 4 0,0,0 2000,0,0 2000,1000,0 0,1000,0 1 0,1,2,3 name=Slab id=" + Slab + "\n";

        /// <summary>
        /// Returns null once the object has been deleted, which the HatchToSrf and SrfToHatch tests
        /// rely on.
        /// </summary>
        static RhinoObject Find(string id) => Doc.Objects.FindId(Guid.Parse(id));
        /// <summary>
        /// Line endings are normalized before splitting so row indexes hold on any platform; a
        /// trailing newline would add an empty last row, so the row counts asserted below also mean
        /// no newline follows the last row.
        /// </summary>
        static string[] Rows(string path) => File.ReadAllText(path).Replace("\r\n", "\n").Split('\n');

        [Fact]
        public void AreaSchedulePanelFillsRegroupsTotalsAndCopiesTheRows()
        {
            Open(Model);
            Run("AreaSchedule");
            var panel = Rhino.UI.Panels.GetPanel<AreaSchedulePanel>(Doc);
            var grid = panel.Children.OfType<GridView>().Single();
            var buttons = panel.Children.OfType<Button>().ToList();
            var boxes = panel.Children.OfType<CheckBox>().ToList();
            // Reads each row through every column's text binding, so the cells come back as the
            // grid formats them, with group separators.
            string[][] Cells() => grid.DataStore.Select(r => grid.Columns.Select(c => ((TextBoxCell)c.DataCell).Binding.GetValue(r)).ToArray()).ToArray();

            // Itemized gives one row per object in document order. Room Name shows the object
            // name, not the user string of that name, and the unlayered mesh falls on Default with
            // no parents. Stair is 4,000,000 less its 1,000,000 hole, giving 3,000,000.
            boxes.Single(b => b.Text == "Itemize List").Checked = true;
            buttons.Single(b => b.Text == "Update").PerformClick();
            Assert.Equal("Area (mm)", grid.Columns[0].HeaderText);
            Assert.Equal(new[]
            {
                new[] { "12,000,000", "Office", "Rooms", "L1", "Bldg", "Office1", "A", "New", "0", "Hatch" },
                new[] { "3,000,000", "Core", "L1", "Bldg", "", "Stair", "B", "", "3000", "Hatch" },
                new[] { "1,000,000", "Office", "Rooms", "L1", "Bldg", "Roof", "", "Old", "6000", "Brep" },
                new[] { "2,000,000", "Default", "", "", "", "Slab", "", "", "0", "Mesh" },
            }.Select(r => string.Join("|", r)), Cells().Select(r => string.Join("|", r)));

            // Grouping by layer name sums Office 12,000,000 and Roof 1,000,000 into 13,000,000.
            boxes.Single(b => b.Text == "Itemize List").Checked = false; // back to the last sort: by layer, largest first
            Assert.Equal(new[] { "13,000,000 Office", "3,000,000 Core", "2,000,000 Default" }, Cells().Select(r => r[0] + " " + r[1]));

            boxes.Single(b => b.Text == "Grand Total").Checked = true;
            var header = grid.Columns.Single(c => c.ID == "building");
            // Invoking the private backing field of ColumnHeaderClick stands in for a click on the
            // Building header, which regroups the rows by that column.
            var click = typeof(GridView).GetField("ColumnHeaderClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            ((EventHandler<GridColumnEventArgs>)click.GetValue(grid))(grid, new GridColumnEventArgs(header));
            // Building A is Office 12,000,000 and B is Stair 3,000,000. Roof and Slab have no
            // building, so they make the blank group, 1,000,000 + 2,000,000. The total row adds
            // 18,000,000 and puts its label in the Layer Name cell.
            Assert.Equal(new[] { "12,000,000 A", "3,000,000 B", "3,000,000 blank", "18,000,000 Grand Total" },
                Cells().Select(r => r[0] + " " + (r[1] == "Grand Total" ? r[1] : r[6])));

            // Copy writes the rows tab-separated, with raw numbers in place of the grid's
            // formatted ones.
            buttons.Single(b => b.Text == "Copy").PerformClick();
            var copied = new Clipboard().Text.Replace("\r\n", "\n").Split('\n');
            // The header ends in a tab because the tenth column's header is empty.
            Assert.Equal("Area (mm)\tLayer Name\tLayer Parent 1\tLayer Parent 2\tLayer Parent 3\tRoom Name\tBuilding\tPhase\tElevation\t", copied[0]);
            // In a group row only the area and the grouped column are filled.
            Assert.Equal("12000000\t\t\t\t\t\tA\t\t\t", copied[1]);
            Assert.Equal("18000000\tGrand Total\t\t\t\t\t\t\t\t", copied[4]);
            boxes.Single(b => b.Text == "Grand Total").Checked = false;
        }

        [Fact]
        public void AreaScheduleFromFilesWritesTheChosenFilesRowsInTheActiveUnits()
        {
            // A model in metres. Flat1 is 2 x 5 m at z 3, and the schedule reports it as
            // 10,000,000 and 3000 because it uses the units of the active document, Model in
            // millimetres.
            Open("units Meters\nhatch 0 outer polyline 0,0,3 2,0,3 2,5,3 0,5,3 0,0,3 layer=Tower::Flat name=Flat1 user.Building=T user.Phase=P1\n"
                + "hatch 0 outer polyline 0,0,3 1,0,3 2,0,3 0,0,3 layer=Tower::Flat name=Flat2\n", "b.txt"); // no area to compute
            Run("-Save \"" + PathIn("b.3dm") + "\"");
            Open(Model);
            Run("-Save \"" + PathIn("a.3dm") + "\"");
            // The two path tokens answer the multi-select open dialog and _Enter ends the list, so
            // b's rows come before a's.
            var printed = Run("AreaScheduleFromFiles \"" + PathIn("b.3dm") + "\" \"" + PathIn("a.3dm") + "\" _Enter");
            Assert.Contains("file saved at " + PathIn("a.tsv"), printed);
            var rows = Rows(PathIn("a.tsv"));
            // The Date Updated cells carry the local date.
            var date = DateTime.Now.ToString("yyyyMMdd");
            Assert.Equal("Area (mm)\tLayer Name\tLayer Parent 1\tLayer Parent 2\tLayer Parent 3\tRoom Name\tBuilding\tPhase\tElevation\tFilename\tDate Updated\tObject Type", rows[0]);
            Assert.Equal("10000000\tFlat\tTower\t\t\tFlat1\tT\tP1\t3000\tb\t" + date + "\tHatch", rows[1]);
            // The collinear Flat2 reports 0 for both area and elevation, with empty Building and
            // Phase.
            Assert.Equal("0\tFlat\tTower\t\t\tFlat2\t\t\t0\tb\t" + date + "\tHatch", rows[2]);
            // Row 4 is a's second object, Stair: b's two rows come first, then a's in model order
            // starting with Office.
            Assert.Equal("3000000\tCore\tL1\tBldg\t\tStair\tB\t\t3000\ta\t" + date + "\tHatch", rows[4]);
            // The header, two rows from b and four from a, where a's brep and mesh are included.
            Assert.Equal(7, rows.Length);
        }

        [Fact]
        public void ExportHatchesToTsvWritesEveryHatchBesideTheDocumentWhenScripted()
        {
            Open(Model + "hatch 0 outer polyline 0,0,0 1,0,0 2,0,0 0,0,0 layer=Flat\n"); // no area to compute
            // With the leading dash no dialog is asked, and the file goes into a tsv folder beside
            // the document, named after it.
            Assert.Contains("file saved at " + PathIn(Path.Combine("tsv", "model.tsv")), Run("-ExportHatchesToTSV"));
            var rows = Rows(PathIn(Path.Combine("tsv", "model.tsv")));
            Assert.Equal("Program Category\tRoom Name\tArea (mm)\tElevation\tBuilding\tPhase\tFilename\tLayer\tDate Updated", rows[0]);
            // Only hatches are written, with the Program Category and Room Name user strings
            // first; this export stamps the UTC date, unlike the schedule's local date.
            Assert.Equal("Work\tOffice 1\t12000000\t0\tA\tNew\tmodel\tOffice\t" + DateTime.UtcNow.ToString("yyyyMMdd"), rows[1]);
            // Stair has neither of those user strings, so its row begins with two empty cells.
            Assert.StartsWith("\t\t3000000\t3000\tB\t\tmodel\tCore\t", rows[2]);
            Assert.StartsWith("\t\t0\t0\t\t\tmodel\tFlat\t", rows[3]);
            // The header plus the three hatches; Roof and Slab are not hatches.
            Assert.Equal(4, rows.Length);
        }

        [Fact]
        public void ExportsNameTheReferenceModelOfReferenceObjects()
        {
            // A right triangle with unit legs: 1 x 1 / 2 = 0.5 mm2.
            Open("units Millimeters\nhatch 0 outer polyline 0,0,0 1,0,0 0,1,0 0,0,0 layer=Flats\n", "ref.txt");
            Run("-Save \"" + PathIn("ref.3dm") + "\"");
            File.WriteAllText(PathIn("ws.rws"), "ref.3dm\n");
            Open(Model);
            Run("-Worksession _Open \"" + PathIn("ws.rws") + "\"");
            Run("-ExportHatchesToTSV");
            // The reference hatch follows Office and Stair, and its Filename cell names ref, the
            // model it comes from, rather than the active model.
            Assert.StartsWith("\t\t0.5\t0\t\t\tref\tFlats\t", Rows(PathIn(Path.Combine("tsv", "model.tsv")))[3]);
        }

        [Fact]
        public void ExportAreasToTsvWritesThePickedSurfacesToTheChosenFile()
        {
            Open(Model);
            // Roof is picked by id, _Enter ends the pick, and the next token answers the save
            // dialog; a name without an extension gets the default one, giving picked.tsv.
            Run("ExportAreasToTSV " + Roof + " _Enter \"" + PathIn("picked") + "\"");
            var rows = Rows(PathIn("picked.tsv"));
            Assert.StartsWith("\t\t1000000\t6000\t\tOld\tmodel\tOffice\t", rows[1]);
            // The header and the one picked surface.
            Assert.Equal(2, rows.Length);
        }

        [Fact]
        public void UnsavedDocumentsAreNotExported()
        {
            // No model is opened in this test, so the document has no file for the exports to go
            // beside.
            Assert.Contains("Save the document before exporting.", Run("-ExportHatchesToTSV"));
            Assert.Contains("AreaScheduleFromFiles: save the document before exporting.", Run("-AreaScheduleFromFiles"));
            Assert.Contains("Save the document before exporting.", Run("-ExportAreasToTSV"));
        }

        [Fact]
        public void ExtractWireframeFromHatchesAddsTheBoundariesWithTheHatchAttributes()
        {
            Open(Model);
            Run("ExtractWireframeFromHatches " + Stair + " _Enter");
            var curves = Doc.Objects.Where(o => o.Geometry is Curve).ToList();
            // Stair's outer 2000 square has a perimeter of 8000 and its 1000 hole one of 4000.
            Assert.Equal(new[] { 8000.0, 4000.0 }, curves.Select(c => Math.Round(((Curve)c.Geometry).GetLength(), 6)));
            Assert.All(curves, c => Assert.Equal("B", c.Attributes.GetUserString("Building")));
            Assert.All(curves, c => Assert.Equal("Core", Doc.Layers[c.Attributes.LayerIndex].Name));
        }

        [Fact]
        public void TagAddsLayerAreaTagsAtTheCentroids()
        {
            Open(Model + "line 0,0,0 1000,0,0 id=" + Open1 + "\n");
            // The last token, 250, answers the text height prompt that follows the pick list.
            Run("Tag " + Open1 + " " + Stair + " _Enter 250"); // an open curve has no area: no tag
            var tag = Doc.Objects.OfType<TextObject>().Single();
            // The layer name, then the area with group separators and the document's unit.
            Assert.Equal("Core\r\n3,000,000 mm2", tag.TextGeometry.PlainText);
            // The centred hole leaves the area centroid at the middle of the square, at the
            // hatch's height.
            Assert.True(tag.TextGeometry.Plane.Origin.DistanceTo(new Point3d(1000, 1000, 3000)) < 1e-6);
            Assert.Equal(250, tag.TextGeometry.TextHeight);
            // The hatchID user string ties the tag to its hatch; TagUpdate reads it back.
            Assert.Equal(Stair, tag.Attributes.GetUserString("hatchID"));
        }

        [Fact]
        public void TagNameAddsNamedAreaTagsAndTagUpdateRewritesThemFromTheirHatches()
        {
            Open(Model + "line 0,0,0 1000,0,0 id=" + Open1 + "\n");
            Run("TagName " + Open1 + " " + Office + " _Enter 100");
            var tag = Doc.Objects.OfType<TextObject>().Single();
            // 12,000,000 mm2 is 12 m2, about 129.17 square feet, shown rounded to whole feet.
            Assert.Equal("Office1\r\n129 SF", tag.TextGeometry.PlainText);
            Assert.True(tag.TextGeometry.Plane.Origin.DistanceTo(new Point3d(2000, 1500, 0)) < 1e-6);
            Assert.Equal(100, tag.TextGeometry.TextHeight);
            Assert.Equal(Office, tag.Attributes.GetUserString("hatchID"));

            // Scaling by 2 quadruples the area to 48 m2, about 516.67 square feet, which shows as
            // 517 once TagUpdate rewrites the text from the hatch its hatchID names.
            Doc.Objects.Transform(Find(Office), Transform.Scale(Point3d.Origin, 2), true);
            Run("TagUpdate " + tag.Id + " _Enter");
            Assert.Equal("Office1\r\n517 SF", ((TextObject)Doc.Objects.FindId(tag.Id)).TextGeometry.PlainText);
        }

        [Fact]
        public void TagUpdateSkipsTagsWhoseSourceIsMissingOrNotAHatch()
        {
            // Four tags, one per skip case: an id of no object, the Roof brep's id, an unreadable
            // id, and no hatchID at all.
            Open(Model
                + "text gone 0,0,0 id=aaaaaaaa-0000-0000-0000-000000000001 user.hatchID=99999999-9999-9999-9999-999999999999\n"
                + "text srf 0,0,0 id=aaaaaaaa-0000-0000-0000-000000000002 user.hatchID=" + Roof + "\n"
                + "text bad 0,0,0 id=aaaaaaaa-0000-0000-0000-000000000003 user.hatchID=xyz\n"
                + "text plain 0,0,0 id=aaaaaaaa-0000-0000-0000-000000000004\n");
            var printed = Run("TagUpdate " + string.Join(" ", Doc.Objects.OfType<TextObject>().Select(t => t.Id)) + " _Enter");
            Assert.Contains("skipped tag: tagged object no longer exists", printed);
            Assert.Contains("skipped tag: tagged object is not a hatch", printed);
            Assert.Contains("skipped tag with unreadable hatchID \"xyz\"", printed);
            // None of the four texts is rewritten.
            Assert.Equal(new[] { "gone", "srf", "bad", "plain" }, Doc.Objects.OfType<TextObject>().Select(t => t.TextGeometry.PlainText));
        }

        [Fact]
        public void HatchToSrfExplodesHatchesIntoPlanarSurfacesWithTheirHoles()
        {
            Open(Model);
            Run("HatchToSrf " + Stair + " _Enter");
            // The hatch is deleted, and the one new brep keeps the hole as a second loop.
            Assert.Null(Find(Stair));
            var brep = (Brep)Doc.Objects.Single(o => o.Geometry is Brep && o.Id != Guid.Parse(Roof)).Geometry;
            Assert.Equal(2, brep.Faces[0].Loops.Count);
            Assert.Equal(3000000, AreaMassProperties.Compute(brep).Area, 6);
        }

        [Fact]
        public void HatchToSrfNeedsTheSolidProfilePattern()
        {
            Open(Model.Replace("hatchpattern SolidProfile\n", ""));
            // The command stops before changing anything, so the hatch remains.
            Assert.Contains("hatch pattern \"SolidProfile\" not found", Run("HatchToSrf " + Stair + " _Enter"));
            Assert.NotNull(Find(Stair));
        }

        [Fact]
        public void SrfToHatchHatchesFacesAndDeletesOrKeepsThemAsTheOptionSays()
        {
            // Adds an extrusion named Wall, so a surface that is not stored as a Brep can be
            // picked later.
            Open(Model + "extrusion 0,0,0 1,0,0 0,0,1000 none 0,0,1 0,0,1 profile line 0,0,0 1000,0,0 name=Wall\n");
            Run("SrfToHatch DeleteInputSurfaces=Keep " + Roof + " _Enter");
            Assert.NotNull(Find(Roof));
            var hatch = Doc.Objects.OfType<HatchObject>().Last();
            Assert.Equal(Doc.HatchPatterns.FindName("SolidProfile").Index, hatch.HatchGeometry.PatternIndex);
            Assert.Equal("Roof", hatch.Attributes.Name);
            Assert.Equal(1000000, AreaMassProperties.Compute(hatch.HatchGeometry).Area, 6);

            // an extrusion (a wall surface) is hatched as its Brep
            Run("SrfToHatch DeleteInputSurfaces=Delete " + Roof + " " + Doc.Objects.Single(o => o.Name == "Wall").Id + " _Enter");
            Assert.Null(Find(Roof));
            // Office, Stair, the hatch from the Keep run, and new ones for Roof and the wall make
            // five.
            Assert.Equal(5, Doc.Objects.OfType<HatchObject>().Count());
            Assert.Equal(1000000, AreaMassProperties.Compute(Doc.Objects.OfType<HatchObject>().Last().HatchGeometry).Area, 6);
        }

        [Fact]
        public void DotElevationDotsThePointsHeightsAboveTheBasePointInOneGroup()
        {
            Open("units Millimeters\npoint 0,0,1500 id=" + Office + "\npoint 5,0,4500 id=" + Stair + "\n");
            Run("DotElevation 0,0,1000 " + Office + " " + Stair + " _Enter");
            var dots = Doc.Objects.Select(o => o.Geometry).OfType<TextDot>().ToList();
            // Heights are measured from the base point's z: 1500 - 1000 = 500 and 4500 - 1000 =
            // 3,500, printed with two decimals and a group separator, and each dot sits on its
            // point.
            Assert.Equal(new[] { "500.00", "3,500.00" }, dots.Select(d => d.Text));
            Assert.Equal(new Point3d(5, 0, 4500), dots[1].Point);
            // Every dot made in one run shares a single group.
            var groups = Doc.Objects.Where(o => o.Geometry is TextDot).Select(o => o.Attributes.GetGroupList().Single()).Distinct();
            Assert.Single(groups);
        }
    }
}
