/*
 * Checks a user copy back into its central original. It reads the user's claimed ids from their
 * lock file, opens the original headless and deletes those ids there. It then adds every
 * non-reference object of the user copy that is unlocked or claimed, mapping layers by full path.
 * After the central file is written, it deletes the lock file, overwrites the user copy with the
 * saved original, reopens it fully locked and recreates an empty lock file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Forms;
using Rhino.Input.Custom;
using System.Linq;
using System.IO;

namespace Corgi
{
    /// <summary>
    /// ScriptRunner style is needed because the command runs _-New and _-Open through
    /// RhinoApp.RunScript.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class SyncToCentral : Command
    {
        static SyncToCentral _instance;
        public SyncToCentral()
        {
            _instance = this;
        }

        public static SyncToCentral Instance => _instance;
        public override string EnglishName => "SyncToCentral";

        protected override Result RunCommand(RhinoDoc userDoc, RunMode mode)
        {
            if(userDoc == null || string.IsNullOrEmpty(userDoc.Path))
            {
                RhinoApp.WriteLine("Save the document first.");
                return Result.Failure;
            }

            // Only a file named "<base>.<user>.ext" for the current user, whose original still
            // exists, can be checked in.
            if(!CentralUtility.TryGetOriginalPathFromUserCopy(userDoc.Path, out var originalPath) || !File.Exists(originalPath))
            {
                RhinoApp.WriteLine($"Active file is not a Central user copy. Use OpenFromCentral to start.");
                return Result.Failure;
            }

            // Read the lock file to see what this user has claimed.
            var lockFilePath = CentralUtility.GetLockFilePath(originalPath);
            // With no lock file the set is empty, so nothing is deleted from central, though
            // unlocked objects are still copied.
            var userIds = CentralUtility.ReadLockGuids(lockFilePath);

            var lockedIdSet = new HashSet<Guid>(userIds);

            // Open the original headless and replace the claimed objects with what the user is sending
            // back. Writes straight to the central .3dm — never re-saves the user copy over it.
            using (var origDoc = RhinoDoc.OpenHeadless(originalPath))
            {
                int removed = 0;
                foreach (var id in userIds)
                {
                    var origObj = origDoc.Objects.FindId(id);
                    // Claimed ids absent from the original are skipped and not counted.
                    if (origObj != null) { origDoc.Objects.Delete(origObj, true); removed++; }
                }
                RhinoApp.WriteLine($"Deleted {removed} checked out objects from central file.");

                // Keeps objects the user may have changed: unlocked ones, which include
                // checked-out and newly added objects, plus claimed ones even if locked. Reference
                // geometry and unclaimed locked objects stay out.
                var edited = userDoc.Objects.GetObjectList(ObjectType.AnyObject)
                    .Where(o => !o.IsReference && (!o.IsLocked || lockedIdSet.Contains(o.Id)))
                    .ToList();

                int copied = 0;
                foreach (var o in edited)
                {
                    var attrs = o.Attributes.Duplicate();
                    // The layer index is remapped because the two documents number their layers
                    // independently.
                    attrs.LayerIndex = mapLayerIndex(userDoc, origDoc, o.Attributes.LayerIndex);
                    var newId = origDoc.Objects.Add(o.Geometry, attrs);
                    if (newId != Guid.Empty) copied++;
                }

                RhinoApp.WriteLine($"Copied {copied} objects from user file to central file.");

                // Write directly to the central path (the original .3dm). Surface read-only/disk errors
                // instead of silent loss.
                var options = new FileWriteOptions();
                if (!origDoc.Write3dmFile(originalPath, options))
                {
                    RhinoApp.WriteLine(
                        $"Could not write the central file ({originalPath}) — check read-only/permissions. " +
                        $"Nothing was checked in; your edits are still in {userDoc.Path}.");
                    // Returning here leaves the lock file and the user copy untouched, so the
                    // claims survive a failed write.
                    return Result.Failure;
                }
                RhinoApp.WriteLine("Central file saved.");
            }

            // The lock file is deleted only after the write has succeeded, which releases this
            // user's claims.
            CentralUtility.RemoveLockFile(lockFilePath);
            RhinoApp.WriteLine("Lock file removed.");

            // Clearing Modified lets the _-New script close this document without a save prompt.
            userDoc.Modified = false;
            RhinoApp.WriteLine("User document marked as unmodified.");

            // Reopen a fresh working copy: make an empty doc first so the current user-copy buffer
            // can close without prompting, then re-copy the user copy from central.
            var userCopyPath = CentralUtility.GetUserCopyPath(originalPath);
            userDoc.Views.RedrawEnabled = false;
            try
            {
                var newDocScript = "_-New None _Enter";
                RhinoApp.RunScript(newDocScript, false);
                // The user copy is overwritten with the just-saved original, so it now holds every
                // user's checked-in work.
                File.Copy(originalPath, userCopyPath, overwrite: true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Could not prepare user copy: {ex.Message}");
                userDoc.Views.RedrawEnabled = true;
                return Result.Failure;
            }
            var reopenScript = $"_-Open \"{userCopyPath}\" _Enter";
            RhinoApp.RunScript(reopenScript, false);

            // Relock everything so the reopened document is fully locked and ready for the next checkout.
            var reopened = RhinoDoc.ActiveDoc;
            if (reopened == null || !string.Equals(reopened.Path, userCopyPath, StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine($"Check in complete, but the user copy did not reopen. Open it manually: {userCopyPath}");
                return Result.Success;
            }

            CentralUtility.LockAllObjects(reopened);

            // Recreate the empty lock file so other users still see a claim after check-in.
            if (!File.Exists(lockFilePath))
            {
                // An empty file still marks the central file as claimed for other users, but it
                // claims no objects.
                File.WriteAllText(lockFilePath, string.Empty);
            }

            reopened.Views.RedrawEnabled = true;
            reopened.Views.Redraw();

            RhinoApp.WriteLine($"Opened user file: {userCopyPath}\nAll objects locked. Ready for checkout.");

            RhinoApp.WriteLine("Check in complete.");
            return Result.Success;
        }

        static int mapLayerIndex(RhinoDoc fromDoc, RhinoDoc toDoc, int fromIndex)
        {
            if (fromIndex < 0 || fromIndex >= fromDoc.Layers.Count) return fromIndex;
            var layer = fromDoc.Layers[fromIndex];
            var idx = toDoc.Layers.FindByFullPath(layer.FullPath, -1);
            if (idx < 0)
            {
                idx = toDoc.Layers.AddPath(layer.FullPath, layer.Color);
            }
            return idx < 0 ? fromIndex : idx;
        }
    }
}
