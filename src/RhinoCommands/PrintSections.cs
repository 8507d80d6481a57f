/*
 * Builds a single PDF with three pages per layout. The first shows every detail in the Wireframe
 * display mode, the second in Arctic, and the third in Arctic after clipping planes on the
 * "Section Far Clipping" layer are detached from each detail. A finally block puts back the detail
 * display modes and the detached clipping planes after each layout. If that layer doesn't exist,
 * the original modes are restored and the command fails without writing the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace RhinoCommands
{
    public class PrintSections : Command
    {
        static PrintSections _instance;
        public PrintSections()
        {
            _instance = this;
        }

        ///<summary>The only instance of the PrintSections command.</summary>
        public static PrintSections Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "PrintSections";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The dialog opens on the desktop with untitled.pdf, and the chosen path is used as
            // the output file as it stands.
            var sfd = new SaveFileDialog
            {
                Filter = "*.pdf",
                DefaultExt = ".pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Title = "save",
                FileName = "untitled.pdf"
            };

            string filename = "";

            if (sfd.ShowSaveDialog())
            {
                filename = sfd.FileName;
            }
            else
            {
                return Result.Cancel;
            }

            var pageViews = doc.Views.GetPageViews(); // all page views, which can now have multiple detail views

            string str;
            if (pageViews.Length > 1)
            {
                str = string.Format("{0} pdfs are being generated...  ", pageViews.Length);
            }
            else
            {
                str = string.Format("{0} pdf is being generated...  ", pageViews.Length);
            }
            StatusBar.ShowProgressMeter(0, pageViews.Length, str, true, true);

            var filePdf = FilePdf.Create();

            int imageWidth = 300;

            foreach (var pageView in pageViews)
            {
                var detailViews = pageView.GetDetailViews();

                // prevDisplayModes is indexed the same way as detailViews, so the restore step can
                // use position i for detail i.
                var prevDisplayModes = new string[detailViews.Length];
                // Capture the original display modes before modification for each detail
                for (int i = 0; i < detailViews.Length; i++)
                {
                    // Each detail must be made the active one so that ActiveViewport refers to
                    // that detail's viewport.
                    pageView.SetActiveDetail(detailViews[i].Id);
                    prevDisplayModes[i] = pageView.ActiveViewport.DisplayMode.EnglishName;
                    pageView.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Wireframe");
                }

                // The same capture settings object is passed for all three pages of this layout.
                var viewCaptureWireView = new ViewCaptureSettings(pageView, imageWidth);
                var pageNumberAtBegin = filePdf.AddPage(viewCaptureWireView) - 1;

                for (int i = 0; i < detailViews.Length; i++)
                {
                    pageView.SetActiveDetail(detailViews[i].Id);
                    pageView.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Arctic");
                }
                filePdf.AddPage(viewCaptureWireView);

                /*
                 * Find the layer, detach its clipping planes from the details, capture image
                */
                Rhino.DocObjects.Layer layerToRemove = doc.Layers.FindName("Section Far Clipping");
                // The lookup runs inside the layout loop. If the layer is missing, the check fires
                // on the first layout after its first two pages are added but before anything is
                // written.
                if (layerToRemove == null)
                {
                    for (int i = 0; i < detailViews.Length; i++)
                    {
                        pageView.SetActiveDetail(detailViews[i].Id);
                        pageView.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName(prevDisplayModes[i]);
                    }
                    StatusBar.HideProgressMeter();
                    RhinoApp.WriteLine("layer \"Section Far Clipping\" not found");
                    return Result.Failure;
                }

                var guidToRemove = layerToRemove.Id;

                // Maps each detail's id to the ids of the clipping planes detached from it, so the
                // finally block reattaches exactly those.
                var changeLayerDict = new Dictionary<Guid, List<Guid>>();
                try
                {
                    for (var i = 0; i < detailViews.Length; i++)
                    {
                        pageView.SetActiveDetail(detailViews[i].Id);
                        // Only clipping planes that clip this detail are examined, and those on
                        // the target layer stop clipping it.
                        var clippings = doc.Objects.FindClippingPlanesForViewport(pageView.ActiveViewport);
                        var clist = new List<Guid>();
                        for (var j = 0; j < clippings.Length; j++)
                        {
                            var layerIndex = clippings[j].Attributes.LayerIndex;
                            var layerId = doc.Layers.FindIndex(layerIndex).Id;
                            if (guidToRemove == layerId)
                            {
                                clist.Add(clippings[j].Id);
                                clippings[j].RemoveClipViewport(pageView.ActiveViewport, true);
                            }
                        }

                        changeLayerDict.Add(detailViews[i].Id, clist);
                    }
                    // Redrawing and waiting lets the third page be captured without the detached
                    // planes.
                    pageView.Redraw();
                    RhinoApp.Wait();
                    filePdf.AddPage(viewCaptureWireView);
                }
                finally
                {
                    // Set everything back
                    for (var i = 0; i < detailViews.Length; i++)
                    {
                        pageView.SetActiveDetail(detailViews[i].Id);
                        var list = changeLayerDict[detailViews[i].Id];
                        for (int j = 0; j < list.Count; j++)
                        {
                            var clippingPlane = doc.Objects.FindId(list[j]) as ClippingPlaneObject;
                            // Reattaches each plane to the detail it was removed from; the detail
                            // then gets its saved display mode back by name.
                            clippingPlane.AddClipViewport(pageView.ActiveViewport, true);
                        }
                        pageView.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName(prevDisplayModes[i]);
                    }
                }
                // With absolute set to false, the meter advances by one for each layout.
                StatusBar.UpdateProgressMeter(1, false);
            }
            filePdf.Write(filename);
            StatusBar.HideProgressMeter();
            RhinoApp.WriteLine("file saved as " + filename);
            return Result.Success;
        }
    }
}
