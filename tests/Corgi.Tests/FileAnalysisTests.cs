/*
 * Tests the file analysis commands on models saved as .3dm. AnalyzeFileSize reads the saved file
 * in the background and fills AnalyzeFileSizePanel, whose tabs hold grids and whose buttons
 * select, copy and refresh. The helpers find a tab by its text, read a grid column through each
 * cell's binding, and click buttons by label. syncExamineFile prints the chunk tree, and SyncHash
 * compares the active document's objects with an older file, including a hand-built version 4
 * archive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Eto.Forms;
using Rhino.Runtime;
using Xunit;

namespace Corgi.Tests
{
    public class FileAnalysisTests : HostTest
    {
        // A block "Chair" of two members with two instances in group "Chairs", two walls in group "Walls", a point.
        const string Model = "layer Walls::Interior\nlayer Furniture\ngroup Chairs\ngroup Walls\n"
            + "block Chair id=11111111-0000-0000-0000-000000000000\n"
            + "line 0,0,0 1,0,0 id=22222222-0000-0000-0000-000000000000 layer=Furniture block=Chair\n"
            + "circle 0,0,0 0.5 id=33333333-0000-0000-0000-000000000000 layer=Furniture block=Chair\n"
            + "insert Chair 0,0,0 id=44444444-0000-0000-0000-000000000000 layer=Furniture groups=0\n"
            + "insert 11111111-0000-0000-0000-000000000000 1,0,0,5,0,1,0,0,0,0,1,0,0,0,0,1 id=55555555-0000-0000-0000-000000000000 layer=Furniture groups=0\n"
            + "polyline 0,0,0 9,0,0 9,9,0 0,9,0 0,0,0 id=66666666-0000-0000-0000-000000000000 layer=Walls::Interior name=outline groups=1\n"
            + "line 0,0,0 4,0,0 id=77777777-0000-0000-0000-000000000000 layer=Walls::Interior groups=1\n"
            + "point 1,2,3 id=88888888-0000-0000-0000-000000000000\n";

        /// <summary>
        /// The digit fills the first group eight times: Id(7) is
        /// 77777777-0000-0000-0000-000000000000, matching the ids in Model.
        /// </summary>
        static Guid Id(int digit) => new Guid(new string((char)('0' + digit), 8) + "-0000-0000-0000-000000000000");

        /// <summary>
        /// Saving through the command writes the file the analysis later reads, and the path is
        /// returned for the checks.
        /// </summary>
        string Save(string model, string name)
        {
            Open(model);
            Run("_-Save \"" + PathIn(name) + "\"");
            return PathIn(name);
        }

        /// <summary>Runs the macro, then lets the background analysis land as Rhino's idle loop would.</summary>
        string RunAnalysis(string macro)
        {
            var start = Output.ToString().Length;
            Run(macro);
            // The host is pumped every 10 ms until output written after start mentions
            // AnalyzeFileSize, or until 30 seconds pass.
            for (var clock = Stopwatch.StartNew(); !Output.ToString().Substring(start).Contains("AnalyzeFileSize") && clock.ElapsedMilliseconds < 30000; Thread.Sleep(10))
                Host.Pump();
            return Output.ToString().Substring(start);
        }

        static Control Tab(string text) => AnalyzeFileSizePanel.Instance.Children.OfType<TabPage>().Single(p => p.Text == text);
        static GridView Grid(string tab) => Tab(tab).Children.OfType<GridView>().Single();
        /// <summary>
        /// Reads each row's text as the grid shows it, through the binding of the column's text
        /// cell.
        /// </summary>
        static string[] Column(string tab, int column) =>
            Grid(tab).DataStore.Select(((TextBoxCell)Grid(tab).Columns[column].DataCell).Binding.GetValue).ToArray();
        static void Click(string text) => AnalyzeFileSizePanel.Instance.Children.OfType<Button>().Single(b => b.Text == text).PerformClick();
        /// <summary>
        /// Sorted, so the comparisons do not depend on selection order.
        /// </summary>
        static Guid[] Selected() => Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(id => id).ToArray();

        [Fact]
        public void AnalyzeFileSizeFillsThePanelFromTheSavedFile()
        {
            // A 2048-byte texture, listed in the panel as 2 KB.
            File.WriteAllBytes(PathIn("brick.png"), new byte[2048]);
            Save(Model + "material Brick \"texture=" + PathIn("brick.png") + "\"\n", "model.3dm");
            var output = RunAnalysis("AnalyzeFileSize");

            Assert.Contains("AnalyzeFileSize: model.3dm is ", output);
            Assert.Contains("Objects is largest at", output);
            var tables = Column("Tables", 0);
            // Superset allows table rows beyond these. The overhead row must be absent, meaning
            // every byte fell into a named table.
            Assert.Superset(new[] { "Start section", "Objects", "Layers", "Groups", "Block definitions", "Plug-in data / render content", "End mark" }.ToHashSet(), tables.ToHashSet());
            Assert.DoesNotContain("Archive overhead / unclassified", tables);
            // Ids 2 to 8: the two block members, two inserts, two walls and the point, seven in
            // all.
            Assert.Equal(Enumerable.Range(2, 7).Select(Id).OrderBy(id => id), Column("Objects", 6).Select(Guid.Parse).OrderBy(id => id));
            Assert.Contains("outline", Column("Objects", 0));
            Assert.Equal(new[] { "Default", "Furniture", "Walls::Interior" }, Column("Layers", 0).OrderBy(n => n));
            Assert.Equal(new[] { "Chair" }, Column("Blocks", 0));
            // Chair's two members and its two inserts are summed in one detail cell.
            Assert.Equal(new[] { "2 definition members, 2 instances" }, Column("Blocks", 3));
            Assert.Equal(new[] { "Chairs", "Walls" }, Column("Groups", 0).OrderBy(n => n));
            Assert.Equal(new[] { "brick.png" }, Column("Textures", 0));
            Assert.Equal(new[] { "2 KB" }, Column("Textures", 1));
            Assert.Equal(new[] { "Corgi" }, Column("Plug-in Data", 0));
            // The chart drawable painted the Objects label.
            Assert.Contains("Objects", AnalyzeFileSizePanel.Instance.Children.OfType<Drawable>().Single().Painted.Texts);
        }

        [Fact]
        public void ThePanelButtonsSelectInTheDocumentCopyAndRefresh()
        {
            var path = Save(Model, "model.3dm");
            RunAnalysis("AnalyzeFileSize");

            Grid("Objects").SelectedRow = Array.IndexOf(Column("Objects", 6), Id(8).ToString());
            Click("Select Object");
            Assert.Equal(new[] { Id(8) }, Selected());
            Grid("Objects").SelectedRow = Array.IndexOf(Column("Objects", 6), Id(6).ToString());
            Click("Select + Zoom");
            Assert.Equal(new[] { Id(6) }, Selected());
            Grid("Layers").SelectedRow = Array.IndexOf(Column("Layers", 0), "Furniture");
            Click("Select Layer");
            // Furniture also holds the block members, yet only the two inserts are selected.
            Assert.Equal(new[] { Id(4), Id(5) }, Selected());
            Grid("Groups").SelectedRow = Array.IndexOf(Column("Groups", 0), "Walls");
            Click("Select Group");
            Assert.Equal(new[] { Id(6), Id(7) }, Selected());
            Grid("Blocks").SelectedRow = 0;
            Click("Select Block Instances");
            Assert.Equal(new[] { Id(4), Id(5) }, Selected());

            Click("Copy Summary");
            // The clipboard summary starts with the command name, then the file path on the next
            // line.
            Assert.StartsWith("AnalyzeFileSize" + Environment.NewLine + "File: " + path, new Clipboard().Text);

            // After an extra point is saved, Refresh reads the file again in the background, so
            // the same wait loop runs; 7 + 1 = 8 rows.
            Save(Model + "point 5,5,5\n", "model.3dm");
            var start = Output.ToString().Length;
            Click("Refresh");
            for (var clock = Stopwatch.StartNew(); !Output.ToString().Substring(start).Contains("AnalyzeFileSize") && clock.ElapsedMilliseconds < 30000; Thread.Sleep(10))
                Host.Pump();
            Assert.Equal(8, Grid("Objects").DataStore.Count());
        }

        [Fact]
        public void AnalyzeFileSizeNeedsASaved3dmFile()
        {
            Open(Model);
            // A model opened from text has no 3dm start section to read; a new, unsaved document
            // is refused before any read.
            Assert.Contains("AnalyzeFileSize failed: The file does not contain a readable 3dm start section.", RunAnalysis("AnalyzeFileSize"));
            Run("_-New");
            Assert.Contains("AnalyzeFileSize requires a saved .3dm file.", Run("AnalyzeFileSize"));
        }

        [Fact]
        public void SyncExamineFileDumpsTheChunksWithObjectIds()
        {
            Save(Model, "model.3dm");
            var output = Run("syncExamineFile");
            // Each record line carries its depth below the table and the object id.
            Assert.Contains("depth,0,TCODE:,TCODE_OBJECT_TABLE", output);
            foreach (var digit in Enumerable.Range(2, 7))
                Assert.Contains("depth,1,TCODE:,TCODE_OBJECT_RECORD,Guid:," + Id(digit), output);
        }

        [Fact]
        public void SyncHashReportsObjectsAddedChangedAndDeletedSinceAnOlderFile()
        {
            var older = Save(Model, "older.3dm");
            var newer = Model.Replace("id=88888888", "id=99999999").Replace("line 0,0,0 4,0,0", "line 0,0,0 5,0,0");
            Save(newer, "newer.3dm");

            // Save left the newer model open, so it is compared against the older file.
            var output = Run("SyncHash \"" + older + "\"");

            Assert.Contains("SyncHash: 1 added, 1 changed, 1 deleted.", output);
            Assert.Contains("Added " + Id(9), output);
            Assert.Contains("Changed " + Id(7), output);
            Assert.Contains("Deleted " + Id(8), output);

            Doc.Objects.Delete(Id(6), true); // an edit not saved yet
            // Deleting object 6 without saving still counts, so the comparison uses the document
            // in memory rather than the file on disk.
            Assert.Contains("SyncHash: 1 added, 1 changed, 2 deleted.", Run("SyncHash \"" + older + "\""));

            // a version 4 archive: 4-byte chunk lengths
            byte[] Chunk(uint code, params byte[][] data) => BitConverter.GetBytes(code).Concat(BitConverter.GetBytes(data.Sum(d => d.Length))).Concat(data.SelectMany(d => d)).ToArray();
            // A header ending in 4, then nested chunks whose innermost holds 4 bytes and the 16
            // bytes of Id(7).
            File.WriteAllBytes(PathIn("v4.3dm"), System.Text.Encoding.ASCII.GetBytes("3D Geometry File Format        4").Concat(Chunk(1, new byte[4]))
                .Concat(Chunk(0x10000013, Chunk(0x20008070, Chunk(0x02008072, new byte[4], Id(7).ToByteArray())), Chunk(0xFFFFFFFF))).Concat(Chunk(0x7FFF)).ToArray());
            // The document now holds 2, 3, 4, 5, 7 and 9. Id(7) is found with a different hash,
            // the other five are added, and nothing is deleted.
            Assert.Contains("SyncHash: 5 added, 1 changed, 0 deleted.", Run("SyncHash \"" + PathIn("v4.3dm") + "\""));

            Run("_-New");
            // Against an empty new document, all 7 objects of the older file count as deleted.
            Assert.Contains("SyncHash: 0 added, 0 changed, 7 deleted.", Run("SyncHash \"" + older + "\""));
        }
    }
}
