// Stand-in for RhinoCommon's Rhino.UI file dialogs: the path comes as the macro's next token.
namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }
        public bool MultiSelect { get; set; }
        /// <summary>Takes the next token as the chosen path; none, or _Cancel, cancels.</summary>
        public bool ShowOpenDialog()
        {
            var token = Runtime.Host.NextToken();
            if (token == null || Input.Custom.GetBaseClass.Is(token, "Cancel")) return false;
            FileName = token;
            return true;
        }
    }
}
