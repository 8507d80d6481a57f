// Stand-in for Eto.Forms' folder dialog: nothing is shown. The host answers for the user through
// SelectFolderDialog.Answer (Rhino's host stand-in sets it: its next command-line token is the folder; null
// cancels), as its own file dialogs do.
using System;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel }

    public class SelectFolderDialog
    {
        /// <summary>The host's side: the folder the user chooses, or null when the user cancels.</summary>
        public static Func<string> Answer;
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            var folder = Answer?.Invoke();
            if (folder == null) return DialogResult.Cancel;
            Directory = folder;
            return DialogResult.Ok;
        }
    }
}
