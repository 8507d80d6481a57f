/*
 * Saves one PNG per pair of named layer state and named view, captured in the Arctic display mode
 * from a model viewport. After the user picks an output folder, layer states form the outer loop
 * and named views the inner loop, so each layer state is restored once and every named view is
 * captured under it. Each image is written to a hidden temporary file, checked, copied over its
 * destination, and the temporary file is removed. Before the loop the current layer state is saved
 * under a unique name and the viewport projection is pushed. The finally block puts back the layer
 * state, projection, viewport name, display mode and active view on success, failure or exception.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.UI;

namespace Corgi
{
    public class RenderNamedViewsArctic : Command
    {
        public override string EnglishName => "RenderNamedViewsArctic";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            NamedViewTable namedViews = doc.NamedViews;
            NamedLayerStateTable layerStates = doc.NamedLayerStates;
            string[] layerStateNames = layerStates.Names;
            // With either table empty there would be zero images, so the command stops before
            // changing anything.
            if (namedViews.Count == 0 || layerStateNames.Length == 0)
            {
                RhinoApp.WriteLine(
                    "RenderNamedViewsArctic needs at least one named view and one layer state.");
                return Result.Nothing;
            }

            RhinoView[] standardViews = doc.Views.GetStandardRhinoViews();
            if (standardViews.Length == 0)
            {
                RhinoApp.WriteLine("No model viewport is available for capture.");
                return Result.Failure;
            }

            RhinoView captureView = doc.Views.ActiveView;
            // A layout page cannot serve as the capture view, so the first standard model view is
            // used instead.
            if (captureView == null || captureView is RhinoPageView)
                captureView = standardViews[0];

            // The mode is looked up before any document state changes, so a missing mode needs no
            // cleanup.
            DisplayModeDescription arctic = DisplayModeDescription.FindByName("Arctic");
            if (arctic == null)
            {
                RhinoApp.WriteLine("The Arctic display mode is unavailable.");
                return Result.Failure;
            }

            string outputFolder;
            Result folderResult = NamedViewLayerStateExport.SelectFolder(out outputFolder);
            // A canceled or failed folder pick returns its own result unchanged.
            if (folderResult != Result.Success)
                return folderResult;
            if (!NamedViewLayerStateExport.ValidateOutputNames(
                doc, layerStateNames, outputFolder))
                return Result.Failure;

            // Read from the document's active view, not captureView, so a layout that was active
            // is made active again at the end.
            RhinoView originalView = doc.Views.ActiveView;
            string originalViewport = captureView.ActiveViewport.Name;
            DisplayModeDescription originalDisplayMode =
                captureView.ActiveViewport.DisplayMode;

            // The random suffix keeps this temporary state from matching a user's layer state
            // name.
            string restoreState =
                "CorgiCaptureRestore_" + Guid.NewGuid().ToString("N");
            bool restoreSaved = false;
            bool viewProjectionPushed = false;
            int savedCount = 0;
            // Range of the progress meter; for example, 3 named views and 4 layer states give 12
            // images.
            int totalCount = namedViews.Count * layerStateNames.Length;

            try
            {
                // The flag is true only once the save succeeded, so the finally block restores and
                // deletes only a state that exists.
                restoreSaved = layerStates.Save(restoreState) >= 0;
                if (!restoreSaved)
                    throw new InvalidOperationException(
                        "Could not save the current layer state.");

                captureView.ActiveViewport.PushViewProjection();
                // Set right after the push, so the finally block pops only a projection that was
                // pushed.
                viewProjectionPushed = true;
                doc.Views.ActiveView = captureView;
                StatusBar.ShowProgressMeter(
                    0, totalCount, "Capturing Arctic named views and layer states",
                    true, true);

                foreach (string layerState in layerStateNames)
                {
                    // A failed restore throws to abort the whole run; the catch below reports how
                    // far it got.
                    if (!layerStates.Restore(
                        layerState, RestoreLayerProperties.All))
                        throw new InvalidOperationException(
                            "Could not restore layer state: " + layerState);

                    for (int namedViewIndex = 0;
                         namedViewIndex < namedViews.Count;
                         namedViewIndex++)
                    {
                        string namedView = namedViews[namedViewIndex].Name;
                        if (!namedViews.Restore(
                            namedViewIndex, captureView.ActiveViewport))
                            throw new InvalidOperationException(
                                "Could not restore named view: " + namedView);

                        // Redraws the view after both restores and before the capture.
                        captureView.Redraw();

                        string destination = NamedViewLayerStateExport.OutputPath(
                            outputFolder, namedView, layerState);
                        // The dot-prefixed GUID name cannot clash with output names, and the
                        // destination is only written from a file that passed the checks below.
                        string pendingPath = Path.Combine(
                            outputFolder,
                            ".corgi-arctic-" + Guid.NewGuid().ToString("N") + ".png");
                        try
                        {
                            // The bitmap is disposed as soon as it has been written to disk.
                            using (Bitmap capture = captureView.CaptureToBitmap(arctic))
                            {
                                if (capture == null)
                                    throw new InvalidOperationException(
                                        "Could not capture Arctic view: " +
                                        namedView + " / " + layerState);
                                capture.Save(pendingPath, ImageFormat.Png);
                            }

                            if (!File.Exists(pendingPath) ||
                                new FileInfo(pendingPath).Length == 0)
                                throw new InvalidOperationException(
                                    "Could not save PNG: " + destination);
                            // Overwrite is on, so an image from an earlier run at the same path is
                            // replaced.
                            File.Copy(pendingPath, destination, true);
                            savedCount++;
                            StatusBar.UpdateProgressMeter(savedCount, true);
                            RhinoApp.WriteLine("Saved {0}", destination);
                        }
                        finally
                        {
                            // Removes the temporary file whether the save succeeded or threw.
                            if (File.Exists(pendingPath))
                                File.Delete(pendingPath);
                        }
                    }
                }

                RhinoApp.WriteLine(
                    "Captured {0} Arctic PNG files in {1}", savedCount, outputFolder);
                return Result.Success;
            }
            catch (Exception exception)
            {
                // Images already saved stay on disk; the message gives the count, such as "stopped
                // after 5 of 12 images".
                RhinoApp.WriteLine(
                    "RenderNamedViewsArctic stopped after {0} of {1} images: {2}",
                    savedCount, totalCount, exception.Message);
                return Result.Failure;
            }
            finally
            {
                // This block also runs after the returns in the try and catch blocks, so cleanup
                // happens on every path.
                StatusBar.HideProgressMeter();
                if (restoreSaved)
                {
                    layerStates.Restore(
                        restoreState, RestoreLayerProperties.All);
                    layerStates.Delete(restoreState);
                }
                if (viewProjectionPushed)
                {
                    captureView.ActiveViewport.PopViewProjection();
                    // The viewport name read before the run is written back after the projection
                    // is popped.
                    captureView.ActiveViewport.Name = originalViewport;
                }
                // Reapplies the display mode read from the viewport before the run.
                if (originalDisplayMode != null)
                    captureView.ActiveViewport.DisplayMode = originalDisplayMode;
                if (originalView != null)
                    doc.Views.ActiveView = originalView;
                doc.Views.Redraw();
            }
        }
    }
}
