/*
 * Lets the user pick an SVG file, hands it to SvgImporter.Import with the document, and on success
 * reports the imported object count and redraws the views.
 */
using System.IO;
using Rhino.Commands;
using Rhino;
using Rhino.UI;


namespace Corgi
{
    public class ImportSVG : Command
    {
        public ImportSVG() { Instance = this; }

        public static ImportSVG Instance { get; private set; }

        public override string EnglishName => "ImportSVG";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Picker de arquivo
            var dlg = new OpenFileDialog
            {
                Title = "Import SVG",
                Filter = "SVG (*.svg)|*.svg|All files (*.*)|*.*"
            };
            // Closing the dialog returns Cancel and leaves the document unchanged.
            if (!dlg.ShowOpenDialog()) return Result.Cancel;

            string path = dlg.FileName;
            // A blank or nonexistent path fails before the importer runs.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Result.Failure;

            // Importa
            int count;
            var res = SvgImporter.Import(path, doc, out count);

            // Any other result is returned as is, with no message or redraw.
            if (res == Result.Success)
            {
                RhinoApp.WriteLine("Imported {0} object(s) from SVG.", count);
                doc.Views.Redraw();
            }
            return res;
        }
    }
}
