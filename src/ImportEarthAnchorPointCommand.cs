/*
 * Copies the earth anchor point from another .3dm file, chosen in a file dialog, into the active
 * document. The other file is opened headless, only its anchor point is read, and it is disposed
 * afterwards.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace Corgi
{
    public class ImportEarthAnchorPointCommand : Command
    {
        public ImportEarthAnchorPointCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ImportEarthAnchorPoint command.</summary>
        public static ImportEarthAnchorPointCommand Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "ImportEarthAnchorPoint"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("select 3dm file");
            string fileName = "";
            OpenFileDialog of = new()
            {
                Title = "Select Central File",
                Filter = "Rhino Files|*.3dm",
            };
            // Closing the dialog without choosing a file still returns Success, leaving the
            // document unchanged.
            if (of.ShowOpenDialog())
            {
                fileName = of.FileName;
                // A headless document is never shown in a view; a null result means the file could
                // not be opened.
                var doc2 = RhinoDoc.OpenHeadless(fileName);

                if (doc2 == null)
                {
                    RhinoApp.WriteLine("failed to open " + fileName);
                    return Result.Failure;
                }

                try
                {
                    doc.EarthAnchorPoint = doc2.EarthAnchorPoint;
                }
                finally
                {
                    // Disposing in finally releases the opened file even if the assignment throws.
                    doc2.Dispose();
                }
                RhinoApp.WriteLine("earth anchor point imported");
            }
            return Result.Success;
        }
    }
}
