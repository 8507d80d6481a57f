/*
 * Creates one layout page per picked curve, each holding a detail that looks down on a plan cut at
 * the curve's height, bounded by two clipping planes. RunCommand asks for curves, a drawing scale
 * and a far clipping depth, and creates the control layers if they are missing. It then flattens
 * each curve to the height of its lower end, sorts the curves by height and hands each one to
 * AddPlanFromLine as a straight line. That method builds the cut plane, adds the page and detail,
 * sets the view and scale, and stores the clipping plane ids on the detail. All of it sits inside
 * one undo record.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Corgi
{
    public class PlansFromLines : Command
    {
        public PlansFromLines()
        {
            Instance = this;
        }

        ///<summary>The only instance of the PlansFromLines command.</summary>
        public static PlansFromLines Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "PlansFromLines";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Every exit path below ends this record, so the layer, page and clipping plane
            // additions undo together.
            uint sn0 = doc.BeginUndoRecord("PlansFromLines");

            GetObject go = new GetObject();
            go.SetCommandPrompt("select curves");
            go.GeometryFilter = ObjectType.Curve;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // Keeps preselected curves and does not deselect them when more are picked.
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
            {
                doc.EndUndoRecord(sn0);
                return go.CommandResult();
            }

            //scale
            double scale = 1200;
            // Defaults to 1:1200; AddPlanFromLine uses this value for the detail scale.
            if (RhinoGet.GetNumber("Scale 1:x", true, ref scale) != Result.Success)
            {
                doc.EndUndoRecord(sn0);
                return Result.Cancel;
            }

            // Depth below the cut, in model units, for the far clipping plane; the near plane uses
            // a fixed distance set in AddPlanFromLine.
            double offset = 200;
            if (RhinoGet.GetNumber("Clipping Offset", true, ref offset) != Result.Success)
            {
                doc.EndUndoRecord(sn0);
                return Result.Cancel;
            }

            int currentLayerIndex = doc.Layers.CurrentLayerIndex;
            // The parent layer is found by full path and created only when missing, so an existing
            // layer keeps its own colours and weights.
            int toDraw = doc.Layers.FindByFullPath("02 GEOMETRY CTRL", -1);
            if (toDraw == -1)
            {
                Layer l = new Layer();
                l.Name = "02 GEOMETRY CTRL";
                l.Color = System.Drawing.Color.FromArgb(243, 243, 243);
                l.PlotColor = System.Drawing.Color.FromArgb(243, 243, 243);
                l.PlotWeight = 0.001;
                toDraw = doc.Layers.Add(l);
            }
            Layer toDrawLayer = doc.Layers.FindIndex(toDraw);

            // Child layers are looked up by their parent::child path, so later runs find them
            // again instead of adding copies.
            int cutLineIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Cut Line", -1);
            if (cutLineIndex == -1)
            {
                Layer l = new Layer();
                l.ParentLayerId = toDrawLayer.Id;
                l.Name = "Section Cut Line";
                l.Color = System.Drawing.Color.FromArgb(1, 1, 1);
                l.PlotColor = System.Drawing.Color.FromArgb(1, 1, 1);
                l.PlotWeight = 0.7;
                cutLineIndex = doc.Layers.Add(l);
            }

            int farClippingIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Far Clipping", -1);
            if (farClippingIndex == -1)
            {
                Layer l = new Layer();
                l.ParentLayerId = toDrawLayer.Id;
                l.Name = "Section Far Clipping";
                l.Color = System.Drawing.Color.FromArgb(127, 127, 127);
                l.PlotColor = System.Drawing.Color.FromArgb(127, 127, 127);
                l.PlotWeight = 0;
                farClippingIndex = doc.Layers.Add(l);
            }

            //FLATTEN CURVES TO LOWEST Z
            Rhino.Geometry.Curve[] sortedCurves = new Rhino.Geometry.Curve[go.ObjectCount];
            for (int i = 0; i < sortedCurves.Length; i++)
            {
                // Works on a duplicate, so the picked curves in the document are left unchanged.
                sortedCurves[i] = (Rhino.Geometry.Curve)go.Object(i).Object().Geometry.Duplicate();
                // Both ends move to the lower end height; for example, ends at z 3 and z 5 both
                // end up at z 3.
                double z = Math.Min(sortedCurves[i].PointAtStart.Z, sortedCurves[i].PointAtEnd.Z);
                sortedCurves[i].SetStartPoint(new Rhino.Geometry.Point3d(sortedCurves[i].PointAtStart.X, sortedCurves[i].PointAtStart.Y, z));
                sortedCurves[i].SetEndPoint(new Rhino.Geometry.Point3d(sortedCurves[i].PointAtEnd.X, sortedCurves[i].PointAtEnd.Y, z));
            }

            //SORT CURVES
            Array.Sort<Curve>(sortedCurves, (Rhino.Geometry.Curve c1, Rhino.Geometry.Curve c2) =>
            {
                // Sorts ascending by start height, so pages are created from the lowest plan to
                // the highest.
                return c1.PointAtStart.Z.CompareTo(c2.PointAtStart.Z);
            });

            for (int i = 0; i < sortedCurves.Length; i++)
            {
                // Only the end points are kept, so the curve's shape between them plays no part in
                // the plan.
                Rhino.Geometry.Line sectionLine = new Rhino.Geometry.Line(sortedCurves[i].PointAtStart, sortedCurves[i].PointAtEnd);

                // The returned Result is ignored, so a failed page does not stop the remaining
                // ones.
                AddPlanFromLine(doc, sectionLine, scale, offset, cutLineIndex, farClippingIndex);
            }

            doc.EndUndoRecord(sn0);

            return Result.Success;
        }

        /// <summary>
        /// Builds the cut plane with its origin at the line midpoint, its X axis from end to start,
        /// and its Y axis the horizontal perpendicular. For a line from (0,0,0) to (10,0,0), X is
        /// (-1,0,0) and Y is (10,0,0) × Z = (0,-10,0), so the normal X × Y is (0,0,1), pointing up.
        /// </summary>
        public static Result AddPlanFromLine(RhinoDoc doc, Line sectionLine, double scale, double farOffset, int cutLineIndex, int farClippingIndex)
        {
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double offset = 0;
            // The near clipping distance is fixed at 1.2 metres converted to model units, for
            // example 1200 in a millimetre model.
            offset = 1.2 * unitScale;
            Vector3d d1 = sectionLine.From - sectionLine.To;
            Vector3d d2 = Vector3d.CrossProduct(sectionLine.To - sectionLine.From, Vector3d.ZAxis);

            Plane cPlane = new Plane(sectionLine.PointAt(0.5), d1, d2);
            // For any horizontal line the normal already points up; the flip covers non-horizontal
            // lines passed to this public method, so the detail always looks from above.
            if (cPlane.ZAxis * Vector3d.ZAxis < 0)
            {
                cPlane.Flip();
            }

            // Conversion factors from inches and from millimetres into page units.
            double pageUnitScale = RhinoMath.UnitScale(UnitSystem.Inches, doc.PageUnitSystem);
            double pageUnitScale2 = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);

            //17 x 11 in
            double viewScaleX = 17 * pageUnitScale;
            double viewScaleY = 11 * pageUnitScale;

            //A3
            switch (doc.ModelUnitSystem)
            {
                // Each metric model unit selects a 420 by 297 mm sheet in page units, so the sheet
                // size follows the model unit system rather than the page unit system.
                case UnitSystem.Millimeters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Centimeters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Decimeters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Meters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Dekameters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Hectometers:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Kilometers:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Megameters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
                case UnitSystem.Gigameters:
                    { viewScaleX = 420 * pageUnitScale2; viewScaleY = 297 * pageUnitScale2; break; }
            }

            Rhino.Display.RhinoPageView[] pageViews = doc.Views.GetPageViews();
            // Page and detail are named after the line height to three decimals, for example "Plan
            // 3.500", so heights that round alike share a name.
            String zHeight = string.Format("{0:0.000}", sectionLine.FromZ);
            string planName = "Plan " + zHeight;
            Rhino.Display.RhinoPageView rhinoPageView = doc.Views.AddPageView(planName, viewScaleX, viewScaleY);
            if (rhinoPageView != null)
            {
                // The detail covers the whole sheet, from top-left (0, height) to bottom-right
                // (width, 0).
                Point2d cPlPt = new Point2d(0.0, viewScaleY);
                Point2d cNrPt = new Point2d(viewScaleX, 0.0);
                DetailViewObject detail = rhinoPageView.AddDetailView(planName, cPlPt, cNrPt, Rhino.Display.DefinedViewportProjection.Top);

                if (detail != null)
                {
                    rhinoPageView.SetActiveDetail(detail.Id);

                    // The cut plane becomes the detail's construction plane before the view is
                    // aligned to it.
                    detail.Viewport.SetConstructionPlane(cPlane);
                    detail.CommitChanges();

                    // Looks straight down the cut plane normal, centred on the line midpoint, with
                    // the cut plane's X and Y as the screen axes.
                    detail.Viewport.SetToPlanView(cPlane.Origin, cPlane.XAxis, cPlane.YAxis, true);

                    detail.CommitViewportChanges();

                    detail.Viewport.DisplayMode = Rhino.Display.DisplayModeDescription.GetDisplayMode(Rhino.Display.DisplayModeDescription.AmbientOcclusionId);
                    detail.CommitViewportChanges();
                    detail.Viewport.ConstructionGridVisible = false;
                    detail.CommitViewportChanges();
                    detail.Viewport.ConstructionAxesVisible = false;
                    detail.Viewport.WorldAxesVisible = false;
                    detail.CommitViewportChanges();

                    // One page unit shows the scale value in model units, for example 1 mm of
                    // sheet for 1200 mm of model at the default. The projection is then locked.
                    detail.DetailGeometry.SetScale(scale, doc.ModelUnitSystem, 1, doc.ModelUnitSystem);
                    detail.DetailGeometry.IsProjectionLocked = true;
                    detail.CommitChanges();

                    List<Guid> viewport = new List<Guid>();
                    // Both clipping planes act only in this detail's viewport.
                    viewport.Add(detail.Viewport.Id);

                    // Hidden objects on the control layers, named like the page so they can be
                    // matched to it.
                    ObjectAttributes attr0 = new ObjectAttributes();
                    attr0.Visible = false;
                    attr0.LayerIndex = cutLineIndex;
                    attr0.Name = planName;

                    // The near plane sits offset above the cut along the normal. Its X axis runs
                    // toward -X, so its normal points down, opposite the far plane's.
                    Plane plane0 = new Plane(cPlane.PointAt(0, 0, offset), cPlane.PointAt(-1, 0, offset), cPlane.PointAt(0, 1, offset));
                    Guid nearClipping = doc.Objects.AddClippingPlane(plane0, 1, 1, viewport, attr0);

                    ObjectAttributes attr1 = new ObjectAttributes();
                    attr1.Visible = false;
                    attr1.LayerIndex = farClippingIndex;
                    attr1.Name = planName;

                    Plane planeFar = new Plane(cPlane.PointAt(0, 0, -farOffset), cPlane.PointAt(1, 0, -farOffset), cPlane.PointAt(0, 1, -farOffset));
                    // The far plane lies farOffset below the cut and is drawn half that size each
                    // way, for example 100 by 100 for the default 200.
                    Guid farClipping = doc.Objects.AddClippingPlane(planeFar, farOffset * 0.5, farOffset * 0.5, viewport, attr1);

                    // Stores the plane ids and distances on the detail as user strings, so the
                    // detail carries the ids and offsets of its own clipping planes.
                    detail.DetailGeometry.SetUserString("nearClipID", nearClipping.ToString());
                    detail.DetailGeometry.SetUserString("nearClip offset", offset.ToString());
                    detail.DetailGeometry.SetUserString("farClipID", farClipping.ToString());
                    detail.DetailGeometry.SetUserString("farClip offset", farOffset.ToString());
                    detail.CommitChanges();
                }
                // Returns Success once the page exists, even if the detail could not be added.
                return Result.Success;
            }
            // Reached only when the page view could not be added.
            return Result.Failure;
        }
    }
}
