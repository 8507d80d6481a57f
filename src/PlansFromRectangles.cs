/*
 * Makes one plan layout per selected planar curve, cut at that curve's plane. RunCommand collects
 * curves along with Scale and Far_Clipping options, fits a rectangle around each curve in its own
 * plane, and moves the plane origin to that rectangle's center. It then sorts the kept curves by
 * the center's Z and calls AddPlan for each inside one undo record. AddPlan follows the same page,
 * detail and clipping steps as the named-plane plans. In addition, a Scale of zero or less fits
 * the rectangle's height to the sheet height, and the two section layers are hidden inside the new
 * detail.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace Corgi
{
    public class PlansFromRectangles : Command
    {
        public PlansFromRectangles()
        {
            Instance = this;
        }

        public static PlansFromRectangles Instance { get; private set; }

        public override string EnglishName => "PlansFromRectangles";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Curves can be picked singly, by group or as sub-objects such as edges, and
            // selections already made are kept rather than cleared when picking starts.
            GetObject go = new GetObject();
            go.SetCommandPrompt("select Rectangles");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.GroupSelect = true;
            go.SubObjectSelect = true;
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            go.EnableHighlight(true);
            // options menus
            OptionDouble oScale = new OptionDouble(0);
            OptionDouble oFarClipping = new OptionDouble(4, 0, Double.MaxValue);
            go.AddOptionDouble("Scale", ref oScale);
            go.AddOptionDouble("Far_Clipping", ref oFarClipping);
            // asks for the geometry. repeats if the geometry is invalid
            GetResult selectResult;
            // GetMultiple(1, 0) asks for at least one curve with no upper limit. Picking an option
            // returns GetResult.Option, so the loop prompts again with the changed value. Any
            // other outcome ends the loop, returning early unless the command result is Success.
            do
            {
                selectResult = go.GetMultiple(1, 0);
                if (selectResult == GetResult.Option) continue;
                Result commandResult = go.CommandResult();
                if (commandResult != Result.Success) return commandResult;
                break;
            } while (true);
            // Read after the loop so the last values entered while picking are used.
            double scale = oScale.CurrentValue;
            double farOffset = oFarClipping.CurrentValue;
            uint sn = doc.BeginUndoRecord("PlansFromRectangles");
            int cutLineIndex = 0;
            int farClippingIndex = 0;
            MakeLayers(doc, ref cutLineIndex, ref farClippingIndex);
            // All three arrays are sized by the selection count, but only entries whose index
            // lands in indices are filled and used later.
            Curve[] curves = new Curve[go.ObjectCount];
            Plane[] planes = new Plane[go.ObjectCount];
            Rectangle3d[] rects = new Rectangle3d[go.ObjectCount];
            List<int> indices = new List<int>();
            for (int i = 0; i < curves.Length; i++)
            {
                curves[i] = go.Object(i).Curve();

                // A curve with no plane keeps default array entries and is never added to indices,
                // so AddPlan never sees it.
                if (!curves[i].TryGetPlane(out planes[i]))
                {
                    RhinoApp.WriteLine("skipped non-planar curve");
                    continue;
                }

                // Given a plane, GetBoundingBox returns in the out Box a box aligned to that
                // plane. Its X and Y intervals, measured in plane coordinates, give a rectangle
                // tight around the curve.
                BoundingBox bbox = curves[i].GetBoundingBox(planes[i], out var boundingsBox);
                rects[i] = new Rectangle3d(planes[i], boundingsBox.X, boundingsBox.Y);
                Point3d center = rects[i].Center;
                // Moving the origin to the rectangle center centers the plan view on the curve
                // without turning it. Rectangle3d holds its own copy of the plane, so rects[i]
                // keeps its corners.
                planes[i].Origin = center;
                indices.Add(i);
            }
            // orders the planes by height from lowest to highest
            indices.Sort((a, b) =>
            {
                // Sorting indices instead of the arrays keeps curves, planes and rectangles
                // matched by index.
                double heightC1 = planes[a].Origin.Z;
                return heightC1.CompareTo(planes[b].Origin.Z);
            });
            for (int i = 0; i < indices.Count; i++)
            {
                // The rectangle is passed so AddPlan can fit the scale to its height when Scale is
                // zero or less.
                AddPlan(doc, planes[indices[i]], scale, rects[indices[i]], farOffset, cutLineIndex, farClippingIndex);
            }
            doc.EndUndoRecord(sn);
            return Result.Success;
        }

        /// <summary>
        /// Finds or creates "02 GEOMETRY CTRL" and its children "Section Cut Line" and "Section Far
        /// Clipping" by full path, so repeated runs reuse the same layers. Any failed Layers.Add
        /// makes the return value false without stopping the remaining steps.
        /// </summary>
        private bool MakeLayers(RhinoDoc doc, ref int cutLineIndex, ref int farClippingIndex)
        {
            bool rc = true;
            int current = doc.Layers.CurrentLayerIndex;
            // FindByFullPath returns -1 when the layer is missing.
            int parentIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL", -1);
            Layer parentLayer;
            if (parentIndex == -1)
            {
                Layer newLayer = new Layer();
                newLayer.Name = "02 GEOMETRY CTRL";
                newLayer.Color = System.Drawing.Color.FromArgb(243, 243, 243);
                newLayer.PlotColor = System.Drawing.Color.FromArgb(243, 243, 243);
                newLayer.PlotWeight = 0.001;
                parentIndex = doc.Layers.Add(newLayer);
                if (parentIndex < 0) rc = false;
            }
            parentLayer = doc.Layers.FindIndex(parentIndex);
            cutLineIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Cut Line", -1);
            if (cutLineIndex == -1)
            {
                Layer newLayer = new Layer();
                // Children point at the parent through the Id of the layer found at parentIndex.
                newLayer.ParentLayerId = parentLayer.Id;
                newLayer.Name = "Section Cut Line";
                newLayer.Color = System.Drawing.Color.FromArgb(1, 1, 1);
                newLayer.PlotColor = System.Drawing.Color.FromArgb(1, 1, 1);
                newLayer.PlotWeight = 0.7;
                cutLineIndex = doc.Layers.Add(newLayer);
                if (cutLineIndex < 0) rc = false;
            }
            farClippingIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Far Clipping", -1);
            if (farClippingIndex == -1)
            {
                Layer newLayer = new Layer();
                
                newLayer.ParentLayerId = parentLayer.Id;
                newLayer.Name = "Section Far Clipping";
                newLayer.Color = System.Drawing.Color.FromArgb(127, 127, 127);
                newLayer.PlotColor = System.Drawing.Color.FromArgb(127, 127, 127);
                newLayer.PlotWeight = 0;
                farClippingIndex = doc.Layers.Add(newLayer);
                if (farClippingIndex < 0) rc = false;
            }
            return rc;
        }

        /// <summary>
        /// Creates one layout for a plane and its rectangle. It returns Failure only if the page
        /// can't be added, and Success otherwise, even when no detail is created. Both clipping
        /// planes and the layer visibility changes apply only to the new detail.
        /// </summary>
        public static Result AddPlan(RhinoDoc doc, Plane cPlane, double scale, Rectangle3d rect, double farOffset, int cutLineIndex, int farClippingIndex)
        {
            // UnitScale(Meters, model) converts meters to model units, so the near plane sits 1.2
            // m above the cut: 1.2 in a meter model, 1200 in a millimeter model.
            double scaleFactorUnit = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double nearOffset = 0.0;
            nearOffset = 1.2 * scaleFactorUnit;
            double scaleFactorPage = RhinoMath.UnitScale(UnitSystem.Inches, doc.PageUnitSystem);
            double scaleFactorPageMm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);
            // The default sheet is 17 by 11 inches expressed in page units.
            double ANSIc1 = 17 * scaleFactorPage;
            double ANSIc2 = 11 * scaleFactorPage;


            //Layout Setup
            bool ISO = false;

            // Only the metric units listed switch to the metric sheet; any other model unit keeps
            // the inch sheet. The test reads the model unit system, while the sizes are in page
            // units.
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters:
                    ISO = true;
                    break;
                case UnitSystem.Meters:
                    ISO = true;
                    break;
                case UnitSystem.Decimeters:
                    ISO = true;
                    break;
                case UnitSystem.Centimeters:
                    ISO = true;
                    break;

                case UnitSystem.Dekameters:
                    ISO = true;
                    break;
                case UnitSystem.Hectometers:
                    ISO = true;
                    break;
                case UnitSystem.Megameters:
                    ISO = true;
                    break;
                case UnitSystem.Kilometers:
                    ISO = true;
                    break;
                case UnitSystem.Gigameters:
                    ISO = true;
                    break;
            }

            // 420 by 297 mm is the ISO A3 sheet in landscape, converted to page units.
            if (ISO) { ANSIc1 = 420 * scaleFactorPageMm; ANSIc2 = 297 * scaleFactorPageMm; }


            RhinoPageView[] allViews = doc.Views.GetPageViews();
            // The cut height with three decimals names the page and detail, for example "Plan
            // 3.500"; curves at the same height give pages with the same name.
            string number = string.Format("{0:0.000}", cPlane.Origin.Z);
            string name = string.Format("Plan " + number);
            // creates page of list paper Size
            RhinoPageView page = doc.Views.AddPageView(name, ANSIc1, ANSIc2);
            if (page != null)
            {
                // Corners (0, height) and (width, 0) make the detail fill the sheet, so the sheet
                // height is also the detail height.
                Point2d vertex1 = new Point2d(0, ANSIc2);
                Point2d vertex2 = new Point2d(ANSIc1, 0);
                DetailViewObject detail1 = page.AddDetailView(name, vertex1, vertex2, DefinedViewportProjection.Top);
                if (detail1 != null)
                {
                    page.SetActiveDetail(detail1.Id);
                    // we can then get the detail and change stuff
                    detail1.Viewport.SetConstructionPlane(cPlane); // changes the detail's cplane
                    detail1.CommitChanges();
                    detail1.Viewport.SetToPlanView(cPlane.Origin, cPlane.XAxis, cPlane.YAxis, true); // changes the cPlane we look to
                    detail1.CommitViewportChanges();
                    // Each group of viewport edits is followed by CommitViewportChanges so it is
                    // written back to the detail object.
                    detail1.Viewport.DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.AmbientOcclusionId);
                    detail1.CommitViewportChanges();
                    detail1.Viewport.ConstructionGridVisible = false; // disables all gridVeiews
                    detail1.CommitViewportChanges();
                    detail1.Viewport.ConstructionAxesVisible = false; // disables construction axis lines
                    detail1.Viewport.WorldAxesVisible = false; // disables world axis lines
                    detail1.CommitViewportChanges();

                    // scales the detail accordingly: scale/userInput or height of rect/page size
                    if (scale <= 0) detail1.DetailGeometry.SetScale(rect.Height, doc.ModelUnitSystem, ANSIc2, doc.PageUnitSystem);
                    else detail1.DetailGeometry.SetScale(scale, doc.ModelUnitSystem, 1, doc.ModelUnitSystem);
                    // The fit branch above maps rect.Height model units onto ANSIc2 page units;
                    // for example, a 29.7 m tall rectangle in a meter model on a 297 mm sheet
                    // gives 1:100. Rectangle3d.Height runs along the plane's Y axis, the vertical
                    // of this plan view. Locking the projection keeps zooming inside the detail
                    // from changing the scale.
                    detail1.DetailGeometry.IsProjectionLocked = true;
                    detail1.CommitChanges();
                    // adds far and near clipping planes to the detail
                    List<Guid> clippedObjects = new List<Guid>();
                    // Listing only this detail's viewport id confines both clipping planes to this
                    // detail.
                    clippedObjects.Add(detail1.Viewport.Id);
                    var cutParams = new ObjectAttributes();
                    // Created hidden, on the cut line layer, and named like the page so each plane
                    // can be matched to its plan.
                    cutParams.Visible = false;
                    cutParams.LayerIndex = cutLineIndex;
                    cutParams.Name = name;

                    // The reversed X axis flips the near plane's normal against the cut plane's,
                    // while the far plane keeps the cut plane's axes. The near plane sits
                    // nearOffset above and the far plane farOffset below, facing opposite ways.
                    var nearCutPlane = new Plane(cPlane.PointAt(0, 0, nearOffset), cPlane.PointAt(-1, 0, nearOffset), cPlane.PointAt(0, 1, nearOffset));
                    Guid nearCutPlaneId = doc.Objects.AddClippingPlane(nearCutPlane, 1, 1, clippedObjects, cutParams);
                    var farCutPlane = new Plane(cPlane.PointAt(0, 0, -farOffset), cPlane.PointAt(1, 0, -farOffset), cPlane.PointAt(0, 1, -farOffset));
                    var farParams = new ObjectAttributes();
                    farParams.Visible = false;
                    farParams.LayerIndex = farClippingIndex;
                    farParams.Name = name;
                    // The far plane's sides are half the offset, for example 2 by 2 for an offset
                    // of 4.
                    Guid farCutPlaneId = doc.Objects.AddClippingPlane(farCutPlane, farOffset * .5, farOffset * .5, clippedObjects, farParams);

                    // MakeLayers leaves a negative index when Layers.Add fails, so the lookup is
                    // skipped in that case.
                    if (cutLineIndex >= 0)
                    {
                        // SetPerViewportVisible with the detail's id hides the layer only inside
                        // this detail; other views keep their own layer visibility.
                        Layer secLine = doc.Layers.FindIndex(cutLineIndex);
                        // set the cut plane visibility off for this viewport
                        secLine.SetPerViewportVisible(detail1.Id, false);
                    }
                    if (farClippingIndex >= 0)
                    {
                        Layer secFar = doc.Layers.FindIndex(farClippingIndex);
                        // set the far clipping plane visibility off for this viewport
                        secFar.SetPerViewportVisible(detail1.Id, false);
                    }

                    // sets the user strings for section cut planes
                    detail1.DetailGeometry.SetUserString("nearClipID", nearCutPlaneId.ToString());
                    // Offsets are written with double.ToString(), so the text follows the current
                    // culture's number format.
                    detail1.DetailGeometry.SetUserString("nearClip offset", nearOffset.ToString());
                    detail1.DetailGeometry.SetUserString("farClipID", farCutPlaneId.ToString());
                    detail1.DetailGeometry.SetUserString("farClip offset", farOffset.ToString());
                    detail1.CommitChanges();
                }
                // Success is returned once the page exists, even if AddDetailView gave null.
                return Result.Success;
            }
            return Result.Failure;
        }
    }
}
