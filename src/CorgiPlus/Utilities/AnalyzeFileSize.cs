using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Corgi
{
    public class AnalyzeFileSize : Rhino.Commands.Command
    {
        public AnalyzeFileSize()
        {
            Instance = this;
            Panels.RegisterPanel(PlugIn, typeof(AnalyzeFileSizePanel), "File Size Analysis", null);
        }

        public static AnalyzeFileSize Instance { get; private set; }

        // return the name of the command. You can literally return whatever you want, but
        // it's a really good idea to return the command name that the user will type to
        // run your command.
        public override string EnglishName => "AnalyzeFileSize";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The analysis works from the file on disk, so an unsaved or moved document ends with
            // Nothing rather than opening the panel.
            if (doc is null || string.IsNullOrWhiteSpace(doc.Path) || !System.IO.File.Exists(doc.Path))
            {
                RhinoApp.WriteLine("AnalyzeFileSize requires a saved .3dm file. Save the document and run the command again.");
                return Rhino.Commands.Result.Nothing;
            }

            Panels.OpenPanel(AnalyzeFileSizePanel.PanelId);
            // The serial number and modified flag go with the path, so the panel receives the
            // document state at request time.
            AnalyzeFileSizePanel.RequestAnalysis(doc.Path, doc.RuntimeSerialNumber, doc.Modified);
            // Starting the pending analysis is queued on the UI loop, so it runs after this
            // command returns and the panel has opened.
            Application.Instance.AsyncInvoke(AnalyzeFileSizePanel.TryBeginPendingAnalysis);

            return Rhino.Commands.Result.Success;
        }
    }
}
