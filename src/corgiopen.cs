using System;
using Rhino.PlugIns;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Forms;
using Rhino.Input.Custom;
using System.IO;
using Rhino.Render;
using Rhino.Runtime;
using System.Collections.Concurrent;
using System.Net.Http;
using Rhino.Input;

namespace Corgi
{
    /// <summary>
    /// ScriptRunner is needed to run _-Open, which replaces the active document.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class OpenFromCentral : Command
    {
        static OpenFromCentral _instance;
        public OpenFromCentral()
        {
            _instance = this;
        }

        public static OpenFromCentral Instance => _instance;
        public override string EnglishName => "OpenFromCentral";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Let the user pick the shared central file (not a user copy like "Name.username.3dm").
            var dlg = new OpenFileDialog
            {
                Title = "Select Central .3dm to open",
                Filter = "Rhino Files (*.3dm)|*.3dm",
                MultiSelect = false
            };
            if (!dlg.ShowOpenDialog())
                return Result.Cancel;

            var selectedPath = dlg.FileName;

            // ---------------------------------------------------------
            // Build user-specific path
            // ---------------------------------------------------------
            var userFilePath = CentralUtility.GetUserCopyPath(selectedPath);

            // Create a personal copy of the central file. File.Copy (not RunScript Open) so a failed
            // copy cannot still "open" some other stale path; require ActiveDoc to be the user copy.
            try
            {
                // Overwrite replaces any earlier copy for this user, including edits not yet
                // synced back.
                File.Copy(selectedPath, userFilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Could not prepare user copy: " + ex.Message);
                return Result.Failure;
            }

            var ok = RhinoApp.RunScript($"_-Open \"{userFilePath}\" _Enter", false);
            if (!ok)
            {
                RhinoApp.WriteLine("Failed to open user copy.");
                return Result.Failure;
            }

            var opened = RhinoDoc.ActiveDoc;
            // Locking and claiming happen only if the document now active is the user copy,
            // matched case-insensitively.
            if (opened == null || !string.Equals(opened.Path, userFilePath, StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("User copy was not opened; no locks created.");
                return Result.Failure;
            }

            // Lock all objects so the user can explicitly check out what they need.
            CentralUtility.LockAllObjects(opened);

            // Claim the central file with an empty lock file so other users see it's checked out.
            // The central original itself is never locked in Rhino.
            var lockFile = CentralUtility.GetLockFilePath(selectedPath);
            if (!File.Exists(lockFile))
            {
                // CreateNew throws if the file appeared after the Exists check. That IOException
                // is swallowed, so existing claims are never truncated.
                try { using (new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write)) { } }
                catch (IOException) { }
            }

            RhinoApp.WriteLine($"Opened user file: {userFilePath}\nAll objects locked. Ready for checkout.");
            return Result.Success;
        }
    }
}
