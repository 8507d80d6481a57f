/*
 * Checks objects out of a central file for the current user. Every object in the user copy is
 * normally locked, so the command unlocks them just long enough for a selection and then relocks
 * them. It sorts the picks into already owned, claimed by another user, or free, and appends the
 * free ids to the user's lock file. It then rereads other users' lock files and drops any id that
 * someone else also claimed. Finally it unlocks the remaining ids so they can be edited and later
 * sent back by SyncToCentral.
 */
using System;
using System.Collections.Generic;
using Rhino.PlugIns;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Forms;
using Rhino.Input.Custom;
using Rhino.Input;
using System.Xml.Linq;
using System.IO;
using Rhino.Display;
using System.Linq;


namespace Corgi
{
    public class UnlockFromCentral : Command
    {
        public UnlockFromCentral()
        {
            Instance = this;
        }

        public static UnlockFromCentral Instance { get; private set; }

        public override string EnglishName => "UnlockFromCentral";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if(doc == null || string.IsNullOrEmpty(doc.Path))
            {
                RhinoApp.WriteLine("Save the document first.");
                return Result.Failure;
            }

            if(!CentralUtility.TryGetOriginalPathFromUserCopy(doc.Path, out var originalPath) || !File.Exists(originalPath))
            {
                RhinoApp.WriteLine("Active file is not a Central user copy. Use OpenFromCentral to start.");
                return Result.Failure;
            }

            var allObjects = doc.Objects.GetObjectList(ObjectType.AnyObject);
            // Records exactly which objects were locked, so the same set can be restored after
            // picking.
            var lockedIds = allObjects.Where(o => o.IsLocked).Select(o => o.Id).ToList();
            CentralUtility.UnlockObjects(doc, lockedIds);

            var rc = RhinoGet.GetMultipleObjects("Select objects to check out", false, ObjectType.AnyObject, out var objRefs);

            // Relocking happens before the result is checked, so a cancelled pick leaves the locks
            // as they were.
            CentralUtility.LockObjects(doc, lockedIds);

            if(rc != Result.Success || objRefs == null || objRefs.Length == 0)
                return Result.Cancel;

            var objIds = new List<Guid>();
            var alreadyOwned = new List<Guid>();
            var otherOwners = new List<(Guid id, string owner)>();
            var lockFile = CentralUtility.GetLockFilePath(originalPath);
            // Holds this user's current claims; picking an owned object again is reported but not
            // appended twice.
            var existing = CentralUtility.ReadLockGuids(lockFile);

            foreach (var objRef in objRefs)
            {
                var obj = objRef.Object();
                if (obj == null) continue;

                var objId = obj.Id;

                if (existing.Contains(objId))
                {
                    alreadyOwned.Add(objId);
                    continue;
                }

                // The owner check excludes this user, whose own claims were handled just above.
                if (CentralUtility.IsLockedByAnyone(originalPath, objId, out var owner) &&
                    !string.Equals(owner, CentralUtility.GetUsername(), StringComparison.OrdinalIgnoreCase))
                {
                    otherOwners.Add((objId, owner));
                    continue;
                }

                objIds.Add(objId);
            }

            if (alreadyOwned.Count > 0)
            {
                RhinoApp.WriteLine($"{alreadyOwned.Count} objects already checked out; skipped.");
            }
            if (otherOwners.Count > 0)
            {
                // At most five conflicts are listed; with eight, five lines print and then "...and
                // 3 more."
                foreach (var o in otherOwners.Take(5))
                    RhinoApp.WriteLine($"Object {o.id} is checked out by {o.owner}.");
                if (otherOwners.Count > 5) RhinoApp.WriteLine($"...and {otherOwners.Count - 5} more.");
            }
            if (objIds.Count == 0) return Result.Nothing;

            // The ids are written before verification, and the pass that follows removes any that
            // turn out to be shared.
            CentralUtility.AppendLockGuids(lockFile, objIds);

            // Another user may have claimed some of these between our lock-file read above and our write
            // below — append-only lock files don't verify exclusivity on write. Re-read every other
            // user's lock file after writing ours; if anyone else holds a claim on one of these ids,
            // release that id back to them and warn rather than silently checking out in parallel.
            var foreignClaims = new HashSet<Guid>();
            var dirForLocks = Path.GetDirectoryName(originalPath) ?? string.Empty;
            var baseForLocks = Path.GetFileNameWithoutExtension(originalPath);
            // Uses the same lock-file name parsing as IsLockedByAnyone, but this user's file is
            // skipped and an unreadable file is ignored.
            foreach (var candidate in Directory.GetFiles(dirForLocks, "*.lock.txt"))
            {
                var fileName = Path.GetFileName(candidate);
                if (!fileName.StartsWith(baseForLocks + ".", StringComparison.OrdinalIgnoreCase)) continue;
                var userPart = fileName.Substring(baseForLocks.Length + 1);
                if (!userPart.EndsWith(".lock.txt", StringComparison.OrdinalIgnoreCase)) continue;
                var otherUser = userPart.Substring(0, userPart.Length - ".lock.txt".Length);
                if (string.Equals(otherUser, CentralUtility.GetUsername(), StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    foreach (var g in CentralUtility.ReadLockGuids(candidate)) foreignClaims.Add(g);
                }
                catch (IOException) { }
            }
            var conflicted = objIds.Where(id => foreignClaims.Contains(id)).ToList();
            if (conflicted.Count > 0)
            {
                // Re-read our lock file (now including our just-appended GUIDs) minus the conflicted ones,
                // release those back, and re-lock so Rhino-side selection stays right.
                var ownLocks = CentralUtility.ReadLockGuids(lockFile);
                foreach (var id in conflicted) ownLocks.Remove(id);
                // The lock file is rewritten in full from the set, so its line order may change.
                File.WriteAllLines(lockFile, ownLocks.Select(g => g.ToString()));
                // Conflicted objects stay locked here, matching the relock done after picking.
                CentralUtility.LockObjects(doc, conflicted);
                RhinoApp.WriteLine(
                    $"{conflicted.Count} objects were checked out by another user during selection; re-locked.");
                foreach (var id in conflicted) objIds.Remove(id);
                if (objIds.Count == 0)
                {
                    doc.Views.Redraw();
                    return Result.Nothing;
                }
            }

            // Only now are the claimed objects unlocked, which makes them editable and lets
            // SyncToCentral copy them back.
            CentralUtility.UnlockObjects(doc, objIds);
            RhinoApp.WriteLine($"Checked out {objIds.Count} objects.");
            doc.Views.Redraw();
            return Result.Success;
        }

    }
}
