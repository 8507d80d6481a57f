/*
 * Runs the block commands through the test host: each test builds a model from the text format,
 * runs a command macro, then checks the printed lines, the definition members and, through a save
 * to text, the attributes written out. UpdateLinkedBlocks is tried on linked files that exist, are
 * missing or are not models. The two Enscape commands share the Assets model, which mixes
 * brep-based, mesh-based and line-based definitions.
 */
using System;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace Corgi.Tests
{
    public class BlockTests : HostTest
    {
        [Fact]
        public void UpdateLinkedBlocksRefreshesChangedFilesAndReportsMissingAndUnreadableOnes()
        {
            var door = PathIn("door.txt");
            File.WriteAllText(door, "layer Doors\npolyline 0,0,0 1,0,0 1,2,0 0,2,0 0,0,0 layer=Doors user.Part=leaf\n");
            File.WriteAllText(PathIn("broken.txt"), "not a model\n");
            // Door, Window and Broken name a source file and Chair does not, so only the first
            // three count as linked blocks.
            Open("block Door source=\"" + door + "\"\nblock Window source=\"" + PathIn("none.txt") + "\"\nblock Broken source=\"" + PathIn("broken.txt") + "\"\n"
                + "block Chair\nline 0,0,0 1,0,0 block=Chair\n");
            var printed = Run("UpdateLinkedBlocks");
            Assert.Contains("Updating Door", printed);
            Assert.Contains("Linked file for Window not found.", printed);
            Assert.Contains("Linked file for Broken not readable.", printed);
            // Three blocks are linked, but only Door's file exists and reads as a model, so only
            // one is updated.
            Assert.Contains("File has 3 linked block(s), 1 updated", printed);
            var member = Doc.InstanceDefinitions.Find("Door").GetObjects().Single();
            Assert.Equal("leaf", member.Attributes.GetUserString("part"));
            Assert.Equal("Doors", Doc.Layers[member.Attributes.LayerIndex].FullPath);

            // Nothing changed on disk since the last update, so a second run updates none.
            Assert.Contains("File has 3 linked block(s), 0 updated", Run("UpdateLinkedBlocks"));
            Run("-Save \"" + PathIn("saved.txt") + "\"");
            // The write time is moved back an hour and the saved model is reopened, and Door still
            // updates: an older time counts as a change, not only a newer one.
            File.SetLastWriteTimeUtc(door, File.GetLastWriteTimeUtc(door).AddHours(-1));
            Open(File.ReadAllText(PathIn("saved.txt")), "reopened.txt");
            Assert.Contains("Updating Door", Run("UpdateLinkedBlocks"));
        }

        /// <summary>
        /// The model is in millimetres with three definitions: Enscape_Tree_Oak of two brep faces
        /// on layer Trees, the Revit-style Person_Standing definition of two meshes, and
        /// Enscape_Person_Standing of one line, which is neither brep nor mesh.
        /// </summary>
        const string Assets = "units Millimeters\nblock Enscape_Tree_Oak\n"
            + "brep face loop polyline 0,0,0 4,0,0 4,4,0 0,4,0 0,0,0 loop polyline 1,1,0 2,1,0 2,2,0 1,2,0 1,1,0 block=Enscape_Tree_Oak layer=Trees\n"
            + "brep face loop polyline 0,0,0 4,0,0 4,0,1 0,0,1 0,0,0 block=Enscape_Tree_Oak\n"
            + "block \"Enscape AssetDefinition 7 Person_Standing\"\n"
            + "mesh 4 0,0,0 1,0,0 1,1,0 0,1,0 1 0,1,2,3 \"block=Enscape AssetDefinition 7 Person_Standing\"\n"
            + "mesh 3 0,0,1 1,0,1 1,1,1 1 0,1,2 \"block=Enscape AssetDefinition 7 Person_Standing\"\n"
            + "block Enscape_Person_Standing\nline 0,0,0 1,0,0 block=Enscape_Person_Standing\n";

        /// <summary>
        /// Saves to out.txt and returns the one mesh line ending with the given block suffix;
        /// Single fails the test if there is none or there are several.
        /// </summary>
        string SavedMesh(string block)
        {
            Run("-Save \"" + PathIn("out.txt") + "\"");
            return File.ReadAllLines(PathIn("out.txt")).Single(l => l.StartsWith("mesh ") && l.EndsWith(block));
        }

        [Fact]
        public void EnscapeBlocksFromSketchupMergesTheBrepsIntoOneTaggedMesh()
        {
            Open(Assets + "mesh 3 0,0,1 1,0,1 1,1,1 1 0,1,2 block=Enscape_Tree_Oak\n"); // breps, then a mesh
            var printed = Run("EnscapeBlocksFromSketchup");
            Assert.Contains("updated Enscape_Tree_Oak", printed);
            Assert.Contains("skipped Enscape_Person_Standing: definition is not brep or mesh based", printed);
            var member = Doc.InstanceDefinitions.Find("Enscape_Tree_Oak").GetObjects().Single();
            // The first face is a 4 by 4 square less a 1 by 1 hole, so 15; the upright face is 4
            // by 1, so 4; the appended triangle is half a unit square, so 0.5.
            Assert.Equal(15 + 4 + 0.5, AreaMassProperties.Compute((Mesh)member.Geometry).Area, 6);
            Assert.Equal("Trees", Doc.Layers[member.Attributes.LayerIndex].FullPath);
            var saved = SavedMesh("block=Enscape_Tree_Oak");
            Assert.Contains("geometry.Enscape.Asset.Id=00000000-0000-0000-0000-00000000a001 geometry.Enscape.Asset.Source=REMOTE geometry.Enscape.Asset.UnitScale=1000 ", saved);
        }

        [Fact]
        public void EnscapeBlocksFromRevitTagsDefinitionsByTheEndOfTheirName()
        {
            Open(Assets + "brep face loop polyline 0,0,0 1,0,0 1,1,0 0,1,0 0,0,0 \"block=Enscape AssetDefinition 7 Person_Standing\"\n" // meshes, then a brep
                + "block \"Enscape AssetDefinition 9 Tree_Oak\"\nbrep face loop polyline 0,0,0 1,0,0 1,1,0 0,1,0 0,0,0 \"block=Enscape AssetDefinition 9 Tree_Oak\"\n"
                + "mesh 3 0,0,1 1,0,1 1,1,1 1 0,1,2 \"block=Enscape AssetDefinition 9 Tree_Oak\"\n"); // a brep, then a mesh
            var printed = Run("EnscapeBlocksFromRevit");
            Assert.Contains("updated Enscape AssetDefinition 7 Person_Standing", printed);
            Assert.Contains("updated Enscape AssetDefinition 9 Tree_Oak", printed);
            var mesh = (Mesh)Doc.InstanceDefinitions.Find("Enscape AssetDefinition 7 Person_Standing").GetObjects().Single().Geometry;
            // The two meshes bring 4 + 3 = 7 vertices and the meshed 1 by 1 brep face adds 4 more,
            // 11 in all.
            Assert.Equal(7 + 4, mesh.Vertices.Count);
            // The saved block attribute is quoted because the name has spaces, hence the trailing
            // quote in the suffix.
            Assert.Contains("geometry.Enscape.Asset.Id=00000000-0000-0000-0000-00000000b002 geometry.Enscape.Asset.Source=REMOTE", SavedMesh("Person_Standing\""));
            // The Revit command leaves the SketchUp-named definition as it was, with both brep
            // members.
            Assert.Equal(2, Doc.InstanceDefinitions.Find("Enscape_Tree_Oak").GetObjects().Length);
        }
    }
}
