// Stand-in for RhinoCommon's file dialogs (Rhino.UI): nothing is shown; the dialog takes the macro's next token
// as the chosen path ("_Cancel", or no token left, cancels).
using System;
using System.IO;

namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public bool MultiSelect { get; set; }
        public string FileName { get; set; }

        public bool ShowOpenDialog()
        {
            var token = Runtime.Host.NextToken();
            if (token == null || string.Equals(token.TrimStart('_'), "Cancel", StringComparison.OrdinalIgnoreCase)) return false;
            FileName = Path.GetFullPath(token);
            return true;
        }
    }
}
