/*
 * Saves a PNG file for every pairing of a named layer state and a layout. A saved yes/no choice
 * decides whether each image carries its own filename as footer text. Each state is then restored,
 * and each layout is redrawn, captured to a bitmap and saved next to the chosen file. A handler
 * sets escapeKey, both loops break on it, and the handler is removed on every return path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
    public class PrintLayerStatesPNG : Command
    {
        static PrintLayerStatesPNG _instance;
        public PrintLayerStatesPNG()
        {
            _instance = this;
        }

        ///<summary>The only instance of the PrintLayerStatesPNG command.</summary>
        public static PrintLayerStatesPNG Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "PrintLayerStatesPNG";

        private bool escapeKey;

        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            escapeKey = true;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            escapeKey = false;
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;

            // Key for the label choice in the command's persistent settings, so the last answer
            // becomes the default next time.
            string sPrintLabel = "PrintLayerStatesPNGLabels";
            bool bPrintLabel = Settings.GetBool(sPrintLabel, false);
            // The prompt offers No/Yes with the stored value as the default, and the answer is
            // saved back at once.
            RhinoGet.GetBool("PrintLabels", true, "No", "Yes", ref bPrintLabel);
            Settings.SetBool(sPrintLabel, bPrintLabel);


            int imageWidth = 300;
            string saveDir = "";
            RhinoPageView[] pageViews = doc.Views.GetPageViews();
            NamedLayerStateTable namedLayerStateTable = doc.NamedLayerStates;
            if (pageViews.Length < 1 || namedLayerStateTable.Count < 1)
            {
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                return Result.Nothing;
            }

            var dlg = new Rhino.UI.SaveFileDialog();
            // The initial directory, title and suggested name are set only when the document has a
            // name. The name loses its last four characters, so "house.3dm" becomes "house".
            if (doc.Name != null)
            {
                dlg.InitialDirectory = doc.Path;
                dlg.Title = "Pick Directory";
                dlg.FileName = doc.Name.Remove(doc.Name.Length - 4);
            }

            if (dlg.ShowSaveDialog())
            {
                // Each PNG name below starts with the full chosen path, so Path.Combine(saveDir,
                // filename) returns that rooted name unchanged. For example, C:\out\plan gives
                // files such as C:\out\plan-layout Page 1-layerState A.png.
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
                str = string.Format("{0} png is being generated...  ", pageViews.Length * namedLayerStateTable.Count);
            }
            else
            {
                str = string.Format("{0} pngs are being generated...  ", pageViews.Length * namedLayerStateTable.Count);
            }
            StatusBar.ShowProgressMeter(0, pageViews.Length * namedLayerStateTable.Count, str, true, true);

            var progress = 0;

            var restoreLayerProps = RestoreLayerProperties.All;

            foreach (var layerState in namedLayerStateTable.Names)
            {
                if (escapeKey)
                {
                    break;
                }
                namedLayerStateTable.Restore(layerState, restoreLayerProps);

                foreach (RhinoPageView pageView in pageViews)
                {
                    if (escapeKey)
                    {
                        break;
                    }

                    // Redrawing and waiting for each layout lets the restored layer state appear
                    // before the capture.
                    pageView.Redraw();
                    RhinoApp.Wait();

                    ViewCaptureSettings viewCapture = new ViewCaptureSettings(pageView, imageWidth);
                    viewCapture.OutputColor = ViewCaptureSettings.ColorMode.PrintColor;
                    // The background and the background bitmap are both left out of the image.
                    viewCapture.DrawBackground = false;
                    viewCapture.DrawBackgroundBitmap = false;
                    viewCapture.DrawClippingPlanes = false;
                    viewCapture.DrawAxis = false;

                    var filename = dlg.FileName + "-layout " + pageView.PageName + "-layerState " + layerState + ".png";

                    if (bPrintLabel)
                    {
                        viewCapture.FooterText = filename;
                    }


                    Bitmap bitmap = ViewCapture.CaptureToBitmap(viewCapture);

                    // A failed capture saves nothing but still advances the progress meter.
                    if (bitmap != null)
                    {
                        bitmap.Save(Path.Combine(saveDir, filename), ImageFormat.Png);
                    }

                    progress++;
                    StatusBar.UpdateProgressMeter(progress, true);
                }
            }
            if (escapeKey)
            {
                StatusBar.HideProgressMeter();
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                return Result.Cancel;
            }
            StatusBar.HideProgressMeter();
            // Reports the base path the PNG names were built from, not a single file.
            RhinoApp.WriteLine("file saved as " + Path.Combine(saveDir, dlg.FileName));
            RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
            return Result.Success;
        }
    }
}
