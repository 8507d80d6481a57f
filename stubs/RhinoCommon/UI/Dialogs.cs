// Stand-in for RhinoCommon's file dialogs (Rhino.UI): nothing is shown; the dialog takes the macro's next token
// as the chosen path ("_Cancel", or no token left, cancels). A multi-select open dialog takes path tokens up to
// "_Enter".
using System;
using System.Collections.Generic;
using System.IO;

namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public bool MultiSelect { get; set; }
        public string FileName { get; set; }
        public string[] FileNames { get; private set; } = new string[0];

        public bool ShowOpenDialog()
        {
            var token = Runtime.Host.NextToken();
            if (token == null || string.Equals(token.TrimStart('_'), "Cancel", StringComparison.OrdinalIgnoreCase)) return false;
            FileName = Path.GetFullPath(token);
            var names = new List<string> { FileName };
            while (MultiSelect && (token = Runtime.Host.NextToken()) != null && !string.Equals(token.TrimStart('_'), "Enter", StringComparison.OrdinalIgnoreCase))
                names.Add(Path.GetFullPath(token));
            FileNames = names.ToArray();
            return true;
        }
    }

    public class SaveFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        /// <summary>The extension a chosen name without one gets.</summary>
        public string DefaultExt { get; set; }

        public bool ShowSaveDialog()
        {
            var token = Runtime.Host.NextToken();
            if (token == null || string.Equals(token.TrimStart('_'), "Cancel", StringComparison.OrdinalIgnoreCase)) return false;
            FileName = Path.GetFullPath(token);
            if (!string.IsNullOrEmpty(DefaultExt) && !Path.HasExtension(FileName)) FileName += "." + DefaultExt.TrimStart('.');
            return true;
        }
    }
}
