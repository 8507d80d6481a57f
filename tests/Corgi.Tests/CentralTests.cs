/*
 * Exercises the Central worksharing commands end to end. A model is saved as a central .3dm, and
 * OpenFromCentral opens a per-user copy, central.<user>.3dm, with every object locked and an empty
 * lock file, central.<user>.lock.txt. UnlockFromCentral records claimed ids in that lock file, and
 * SyncToCentral merges claimed and new objects back before reopening a locked copy. Lock files
 * named for other users block claims, and closing or shutting down removes this user's lock files.
 * The last two tests cover the worksession a saved model can embed under the
 * Corgi.HasEmbeddedWorksession flag.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace Corgi.Tests
{
    public class CentralTests : HostTest
    {
        /// <summary>
        /// A and B are the ids of the two lines in Model, so tests can pick and find them; the
        /// model has three objects in all.
        /// </summary>
        const string A = "11111111-1111-1111-1111-111111111111", B = "22222222-2222-2222-2222-222222222222";
        const string Model = "layer Walls color=255,0,0\nline 0,0,0 10,0,0 id=" + A + " layer=Walls\nline 0,5,0 10,5,0 id=" + B + "\npoint 1,2,3\n";
        /// <summary>
        /// The current user name is part of every copy and lock file name checked below.
        /// </summary>
        static readonly string User = Environment.UserName;

        /// <summary>Writes the central file from a text model and opens this user's copy of it.</summary>
        string OpenFromCentral(string model = Model, string name = "central")
        {
            Open(model);
            var central = PathIn(name + ".3dm");
            Run("_-Save \"" + central + "\"");
            Run("OpenFromCentral \"" + central + "\"");
            return central;
        }

        /// <summary>
        /// Finds the object in the active document by its id string and reports its lock state.
        /// </summary>
        static bool Locked(string id) => Doc.Objects.FindId(Guid.Parse(id)).IsLocked;

        [Fact]
        public void OpenFromCentralOpensALockedUserCopyAndClaimsTheCentralFile()
        {
            Open(Model);
            var central = PathIn("central.3dm");
            Run("_-Save \"" + central + "\"");
            var printed = Run("OpenFromCentral \"" + central + "\"");

            var copy = PathIn("central." + User + ".3dm");
            Assert.Contains("Opened user file: " + copy, printed);
            Assert.Equal(copy, Doc.Path);
            Assert.Equal(3, Doc.Objects.Count());
            Assert.All(Doc.Objects, o => Assert.True(o.IsLocked));
            // An empty lock file means this user has claimed nothing yet.
            Assert.Equal("", File.ReadAllText(PathIn("central." + User + ".lock.txt")));
        }

        [Fact]
        public void UnlockFromCentralChecksOutThePickedObjectsExceptThoseAnotherUserClaimed()
        {
            OpenFromCentral();
            // A lock file named for another user, bob, already lists B, so claiming B must be
            // refused.
            File.WriteAllText(PathIn("central.bob.lock.txt"), B + "\n");

            var printed = Run("UnlockFromCentral " + A + " " + B + " _Enter");

            Assert.Contains("Object " + B + " is checked out by bob.", printed);
            Assert.Contains("Checked out 1 objects.", printed);
            Assert.False(Locked(A));
            Assert.True(Locked(B));
            // Only A is written to this user's lock file, one id per line.
            Assert.Equal(new[] { A }, File.ReadAllLines(PathIn("central." + User + ".lock.txt")));

            printed = Run("UnlockFromCentral " + A + " _Enter");
            // Picking an object already in this user's lock file is reported and skipped, not
            // claimed twice.
            Assert.Contains("1 objects already checked out; skipped.", printed);
        }

        [Fact]
        public void SyncToCentralChecksInClaimedAndNewObjectsAndReopensALockedCopy()
        {
            var central = OpenFromCentral();
            Run("UnlockFromCentral " + A + " _Enter");
            // The claimed line is moved up 3, and a point is added on a new child layer of Walls,
            // so the sync has one changed and one new object.
            Doc.Objects.Transform(Guid.Parse(A), Transform.Translation(0, 0, 3), true);
            var parent = Doc.Layers.FindByFullPath("Walls", -1);
            var added = Doc.Objects.AddPoint(new Point3d(7, 7, 7), new Rhino.DocObjects.ObjectAttributes
            { LayerIndex = Doc.Layers.Add(new Rhino.DocObjects.Layer { Name = "New", ParentLayerId = Doc.Layers[parent].Id }) });

            var printed = Run("SyncToCentral");

            // The central copy of A is deleted. The two copied objects are the moved A and the new
            // point, so central ends with 3 + 1 = 4 objects.
            Assert.Contains("Deleted 1 checked out objects from central file.", printed);
            Assert.Contains("Copied 2 objects from user file to central file.", printed);
            Assert.Contains("Check in complete.", printed);
            using (var saved = RhinoDoc.OpenHeadless(central))
            {
                Assert.Equal(4, saved.Objects.Count());
                Assert.Equal(3, ((Curve)saved.Objects.FindId(Guid.Parse(A)).Geometry).PointAtStart.Z);
                var point = saved.Objects.FindId(added);
                // The new layer is recreated in central under its parent, keeping the full path
                // Walls::New.
                Assert.Equal("Walls::New", saved.Layers[point.Attributes.LayerIndex].FullPath);
            }
            // After syncing, the user copy is reopened with every object locked and the claims
            // cleared.
            Assert.Equal(PathIn("central." + User + ".3dm"), Doc.Path);
            Assert.Equal(4, Doc.Objects.Count());
            Assert.All(Doc.Objects, o => Assert.True(o.IsLocked));
            Assert.Equal("", File.ReadAllText(PathIn("central." + User + ".lock.txt")));
        }

        [Fact]
        public void CentralCommandsRefuseAFileThatIsNotAUserCopy()
        {
            // No saved document is active yet, so the command stops before any Central check.
            Assert.Contains("Save the document first.", Run("SyncToCentral"));
            Open(Model);
            Run("_-Save \"" + PathIn("plain.3dm") + "\"");
            Assert.Contains("Active file is not a Central user copy. Use OpenFromCentral to start.", Run("UnlockFromCentral"));
            Assert.Contains("Active file is not a Central user copy. Use OpenFromCentral to start.", Run("SyncToCentral"));
        }

        [Fact]
        public void ClosingOrShuttingDownDeletesThisUsersLockFilesOfTheCopyAndItsReferenceModels()
        {
            // The copy of 'other' is opened first, so its lock file is left behind; the
            // worksession below then attaches other.3dm as a reference model of the active copy.
            OpenFromCentral(Model, "other");
            OpenFromCentral();
            var mine = PathIn("central." + User + ".lock.txt");
            var reference = PathIn("other." + User + ".lock.txt");
            var bobs = PathIn("central.bob.lock.txt");
            File.WriteAllText(reference, "");
            File.WriteAllText(bobs, "");
            File.WriteAllText(PathIn("session.rws"), "other.3dm\n");
            Run("_-Worksession _Open \"" + PathIn("session.rws") + "\"");

            // A new document closes the copy: this user's lock files for the copy and for the
            // referenced model are deleted, and bob's is kept.
            Run("_-New None");
            Assert.False(File.Exists(mine));
            Assert.False(File.Exists(reference));
            Assert.True(File.Exists(bobs));

            Run("OpenFromCentral \"" + PathIn("central.3dm") + "\"");
            Assert.True(File.Exists(mine));
            // Shutdown must delete the lock as well; the plug-in is loaded again in finally so
            // later tests still have the commands.
            Host.Shutdown();
            try { Assert.False(File.Exists(mine)); }
            finally { Host.LoadPlugIn(typeof(CorgiPlugin).Assembly); }
        }

        [Fact]
        public void AModelFlaggedForAnEmbeddedWorksessionWithoutOneOpensAgain()
        {
            // The flag is set, but no worksession was ever embedded; reopening must still succeed
            // and load the point.
            Open("string Corgi.HasEmbeddedWorksession true\npoint 1,2,3\n");
            Run("_-Save \"" + PathIn("flagged.txt") + "\"");
            Assert.DoesNotContain("Unable to open", Run("_-Open \"" + PathIn("flagged.txt") + "\""));
            Assert.Equal(new Point3d(1, 2, 3), ((Point)Doc.Objects.Single().Geometry).Location);
        }

        [Fact]
        public void TheEmbeddedWorksessionSurvivesASaveAndIsWrittenBackAndOpenedOnIdle()
        {
            File.WriteAllText(PathIn("site.txt"), "layer Site\nline 0,0,0 5,5,0 layer=Site\n");
            File.WriteAllText(PathIn("session.rws"), "site.txt\n");
            Open("string Corgi.HasEmbeddedWorksession true\npoint 0,0,0\n");
            Run("_-Worksession _Open \"" + PathIn("session.rws") + "\"");
            var saved = PathIn("embedded.3dm");
            Run("_-Save \"" + saved + "\"");
            // With the .rws file and the in-memory EmbeddedDict both gone, the reopened
            // worksession can come only from the saved model.
            File.Delete(PathIn("session.rws"));
            WorksessionEmbed.EmbeddedDict.Clear();

            Run("_-Open \"" + saved + "\"");

            // On open, the embedded worksession is written beside the model as embedded.rws and
            // attached, bringing site.txt in as a reference layer with its one object.
            var rws = PathIn("embedded.rws");
            Assert.Equal("site.txt\n", File.ReadAllText(rws));
            Assert.Equal(rws, Doc.Worksession.FileName);
            var layer = Doc.Layers.Single(l => l.Name == "Site");
            Assert.True(layer.IsReference);
            Assert.Equal(PathIn("site.txt"), Doc.Worksession.ModelPathFromSerialNumber(layer.ReferenceModelSerialNumber));
            Assert.Single(Doc.Objects, o => o.IsReference);

            File.Delete(rws);
            // OpenEmbeddedWorksession writes the deleted .rws again; once the flag is false it
            // reports that nothing is embedded.
            Run("OpenEmbeddedWorksession");
            Assert.True(File.Exists(rws));
            Doc.Strings.SetString("Corgi.HasEmbeddedWorksession", "false");
            Assert.Contains("No embedded worksession found in this document.", Run("OpenEmbeddedWorksession"));
        }
    }
}
