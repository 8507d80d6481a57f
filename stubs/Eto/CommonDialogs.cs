// Stand-in for Eto.Forms' folder dialog: nothing is shown. The host answers for the user through
// SelectFolderDialog.Answer, given the folder the dialog starts in (Rhino's host stand-in sets it: its next
// command-line token is the folder, _Enter keeps the one it starts in, null cancels).
using System;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel }

    public class SelectFolderDialog
    {
        /// <summary>The host's side: the folder the user chooses from the one the dialog starts in, or null to cancel.</summary>
        public static Func<string, string> Answer;
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            var folder = Answer?.Invoke(Directory);
            if (folder == null) return DialogResult.Cancel;
            Directory = folder;
            return DialogResult.Ok;
        }
    }
}
