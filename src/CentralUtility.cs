/*
 * Derives every path of the central-file scheme from the shared original path and the Windows user
 * name. It reads and appends the per-user lock files, which hold claimed object ids one per line,
 * and it locks or unlocks Rhino objects by id. GetUserCopyPath and TryGetOriginalPathFromUserCopy
 * are inverses for the current user, and GetLockFilePath keys the claim file on the same base
 * name. The checkout and check-in commands use these helpers to find a user's own claims and to
 * scan other users' lock files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Corgi
{
    // A "central" file lives in a shared location and each user opens a personal copy of
    // it, named "<base>.<windowsUsername>.ext". The "original" is the shared file; the "user copy" is
    // the working file for one user. Checkout of objects happens in the user copy, check in writes
    // back to the original.
    public static class CentralUtility
    {
        public static string GetUsername()
        {
            return Environment.UserName;
        }

        // If userCopyPath is "<dir>/<base>.<username>.ext", returns true and sets originalPath to
        // "<dir>/<base>.ext". Returns false if userCopyPath is not in the expected "<base>.<username>.ext" form.
        public static bool TryGetOriginalPathFromUserCopy(string userCopyPath, out string originalPath)
        {
            originalPath = null;
            if (string.IsNullOrWhiteSpace(userCopyPath)) return false;

            var dir = Path.GetDirectoryName(userCopyPath);
            var name = Path.GetFileNameWithoutExtension(userCopyPath);
            var ext = Path.GetExtension(userCopyPath);

            // Only the current user's name is accepted as the suffix, compared case-insensitively,
            // so another user's copy returns false.
            var suffix = "." + GetUsername();
            if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return false;

            // For "C:\p\Tower.user1.3dm" run as user1, name is "Tower.user1", baseName is "Tower"
            // and the result is "C:\p\Tower.3dm".
            var baseName = name.Substring(0, name.Length - suffix.Length);
            originalPath = Path.Combine(dir ?? string.Empty, baseName + ext);
            return true;
        }

        public static string GetUserCopyPath(string originalPath)
        {
            var dir = Path.GetDirectoryName(originalPath);
            var name = Path.GetFileNameWithoutExtension(originalPath);
            var ext = Path.GetExtension(originalPath);

            // For user1, "C:\p\Tower.3dm" becomes "C:\p\Tower.user1.3dm".
            return Path.Combine(dir ?? string.Empty, name + "." + GetUsername() + ext);
        }

        // Claims live in the central folder as "<base>.<username>.lock.txt" alongside the original.
        public static string GetLockFilePath(string originalPath)
        {
            // For "C:\p\Tower.3dm" and user1 this gives "C:\p\Tower.user1.lock.txt".
            return Path.Combine(
                Path.GetDirectoryName(originalPath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(originalPath) + "." + GetUsername() + ".lock.txt");
        }

        // True if any user's lock file for the original holds a claim on `objectId`; ownerUser is set
        // to that user.
        public static bool IsLockedByAnyone(string originalPath, Guid objectId, out string ownerUser)
        {
            ownerUser = null;
            var dir = Path.GetDirectoryName(originalPath) ?? string.Empty;
            var baseName = Path.GetFileNameWithoutExtension(originalPath);
            // A bare file name with no directory finds no lock files and reports no owner.
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(baseName)) return false;

            var prefix = baseName + ".";
            var candidates = Directory.GetFiles(dir, "*.lock.txt");
            foreach (var candidate in candidates)
            {
                var fileName = Path.GetFileName(candidate);
                // "Tower.user1.lock.txt" passes both checks and yields userName "user1"; the
                // current user's own file is scanned as well.
                if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var userPart = fileName.Substring(prefix.Length);
                if (!userPart.EndsWith(".lock.txt", StringComparison.OrdinalIgnoreCase)) continue;
                var userName = userPart.Substring(0, userPart.Length - ".lock.txt".Length);

                string[] lines;
                try
                {
                    lines = File.ReadAllLines(candidate);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                foreach (var line in lines)
                {
                    // Blank or non-GUID lines are ignored, and the first matching file in
                    // directory order decides the owner.
                    if (Guid.TryParse(line?.Trim(), out var guid) && guid == objectId)
                    {
                        ownerUser = userName;
                        return true;
                    }
                }
            }
            return false;
        }

        public static HashSet<Guid> ReadLockGuids(string lockFilePath)
        {
            var ids = new HashSet<Guid>();
            // A missing lock file means no claims rather than an error, and repeated GUIDs
            // collapse in the set.
            if (!File.Exists(lockFilePath)) return ids;
            foreach (var line in File.ReadAllLines(lockFilePath))
                if (Guid.TryParse(line?.Trim(), out var guid)) ids.Add(guid);
            return ids;
        }

        public static void AppendLockGuids(string lockFilePath, IEnumerable<Guid> guids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lockFilePath) ?? string.Empty);
            // Appends without checking for duplicates and creates the file if needed;
            // ReadLockGuids removes duplicates when the file is read.
            using (var sw = File.AppendText(lockFilePath))
                foreach (var id in guids) sw.WriteLine(id.ToString());
        }

        public static void RemoveLockFile(string lockFilePath)
        {
            // Delete failures are swallowed, so the lock file may remain.
            if (File.Exists(lockFilePath)) { try { File.Delete(lockFilePath); } catch { } }
        }

        public static void LockAllObjects(RhinoDoc doc)
        {
            if (doc == null) return;
            var objs = doc.Objects.GetObjectList(ObjectType.AnyObject);
            foreach (var o in objs) doc.Objects.Lock(o, true);
        }

        public static void LockObjects(RhinoDoc doc, IEnumerable<Guid> objectIds)
        {
            if (doc == null) return;
            foreach (var id in objectIds)
            {
                var obj = doc.Objects.FindId(id);
                // Ids with no object in the document are skipped silently.
                if (obj != null) doc.Objects.Lock(obj, true);
            }
        }

        public static void UnlockObjects(RhinoDoc doc, IEnumerable<Guid> objectIds)
        {
            if (doc == null) return;
            foreach (var id in objectIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null) doc.Objects.Unlock(obj, true);
            }
        }
    }
}
