/*
 * Writes one PDF with a page for every pairing of a named layer state and a layout. Each state is
 * restored in turn, the views are redrawn, and every layout is added as a vector page, so the
 * pages are grouped state by state. The escapeKey field, set by the EscapeKeyPressed handler, lets
 * the user stop both loops. The handler is subscribed at the start and removed on every return
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Render.ChangeQueue;
using Rhino.UI;

namespace RhinoCommands
{
    public class PrintLayerStatesPDF : Command
    {
        static PrintLayerStatesPDF _instance;
        public PrintLayerStatesPDF()
        {
            _instance = this;
        }

        ///<summary>The only instance of the PrintLayerStatesPDF command.</summary>
        public static PrintLayerStatesPDF Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "PrintLayerStatesPDF";

        /// <summary>
        /// Set only by the Escape handler and reset at the start of each run; both loops check it
        /// before each step.
        /// </summary>
        private bool escapeKey;

        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            escapeKey = true;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            escapeKey = false;
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;
            int imageWidth = 300;
            string saveDir = "";
            RhinoPageView[] pageViews = doc.Views.GetPageViews();
            NamedLayerStateTable namedLayerStateTable = doc.NamedLayerStates;
            // With no layouts or no named layer states there is nothing to print, so the command
            // returns Nothing.
            if (pageViews.Length < 1 || namedLayerStateTable.Count < 1)
            {
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                return Result.Nothing;
            }

            var dlg = new Rhino.UI.SaveFileDialog
            {
                InitialDirectory = doc.Path,
                Title = "Pick Directory"
            };
            if (doc.Name != null)
            {
                // Drops the last four characters to strip the extension; for example, "house.3dm"
                // becomes "house".
                dlg.FileName = doc.Name.Remove(doc.Name.Length - 4);
            }

            if (dlg.ShowSaveDialog())
            {
                // Example: choosing C:\out\plan.pdf leaves FileName as C:\out\plan and saveDir as
                // C:\out. Because FileName is then a rooted path, Path.Combine returns it
                // unchanged, and the file is written as C:\out\plan.pdf.
                if (dlg.FileName.EndsWith(".pdf") && dlg.FileName.Length > 4)
                {
                    dlg.FileName = dlg.FileName.Remove(dlg.FileName.Length - 4);
                }
                saveDir = Directory.GetParent(dlg.FileName).FullName;
            }
            else
            {
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                return Result.Cancel;
            }


            var str = "";
            if (pageViews.Length == 1 && namedLayerStateTable.Count == 1)
            {
                str = string.Format("{0} view is being generated...  ", pageViews.Length * namedLayerStateTable.Count);
            }
            else
            {
                str = string.Format("{0} views are being generated...  ", pageViews.Length * namedLayerStateTable.Count);
            }
            // The meter's range is layouts times states; for example, 3 layouts and 4 states give
            // 12 steps.
            StatusBar.ShowProgressMeter(0, pageViews.Length * namedLayerStateTable.Count, str, true, true);

            var progress = 0;

            var filePdf = FilePdf.Create();
            var restoreLayerProps = RestoreLayerProperties.All;

            foreach (var layerState in namedLayerStateTable.Names)
            {
                if (escapeKey)
                {
                    break;
                }
                // Restoring every layer property, redrawing and waiting lets the display update
                // before the pages are captured. The last restored state stays in effect after the
                // command ends.
                namedLayerStateTable.Restore(layerState, restoreLayerProps);
                doc.Views.Redraw();
                RhinoApp.Wait();

                foreach (var pageView in pageViews)
                {
                    if (escapeKey)
                    {
                        break;
                    }
                    var viewCapture = new ViewCaptureSettings(pageView, imageWidth);
                    // Pages are captured as vector output rather than raster.
                    viewCapture.RasterMode = false;
                    viewCapture.OutputColor = ViewCaptureSettings.ColorMode.PrintColor;
                    viewCapture.DrawBackground = true;
                    viewCapture.DrawClippingPlanes = false;
                    viewCapture.DrawAxis = false;
                    viewCapture.FooterText = dlg.FileName + "-layout " + pageView.PageName + "-layerState " + layerState + ".pdf";
                    filePdf.AddPage(viewCapture);

                    progress++;
                    StatusBar.UpdateProgressMeter(progress, true);
                }
            }

            // On Escape the PDF is never written, so the pages already added are not saved.
            if (escapeKey)
            {
                StatusBar.HideProgressMeter();
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                return Result.Cancel;
            }

            filePdf.Write(Path.Combine(saveDir, dlg.FileName) + ".pdf");
            StatusBar.HideProgressMeter();
            RhinoApp.WriteLine("file saved as " + Path.Combine(saveDir, dlg.FileName) + ".pdf");

            RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
            return Result.Success;
        }
    }
}
