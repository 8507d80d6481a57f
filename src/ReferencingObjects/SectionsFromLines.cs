/*
 * Turns each selected curve into a section drawing. RunCommand collects curves, a scale and a
 * far-clipping depth, and makes sure the control layer and its two sublayers exist. It then
 * flattens each curve's endpoints to the lower of their two heights and hands the resulting line
 * to AddSectionFromLine. That method adds a new layout page holding one detail that looks
 * square-on at the plane through the line, then adds near and far clipping planes that act only in
 * that detail and records their ids and offsets as user text on it. Everything sits inside one
 * undo record, which is closed on every return path of RunCommand.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.Input;
using System.Linq;

namespace Corgi
{
    public class SectionsFromLines : Command
    {
        public SectionsFromLines()
        {
            Instance = this;
        }

        public static SectionsFromLines Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "SectionsFromLines"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Opened before any prompt so every layer, page and clipping plane added below undoes
            // as one step; each early return must end this same record.
            uint undoRecordSerialNumber = doc.BeginUndoRecord("SectionsFromLines");

            var selectCurves = new GetObject();
            selectCurves.SetCommandPrompt("select curves");
            selectCurves.GeometryFilter = ObjectType.Curve;
            // Picking one member of a group selects the whole group.
            selectCurves.GroupSelect = true;
            selectCurves.SubObjectSelect = false;
            selectCurves.EnableClearObjectsOnEntry(false);
            selectCurves.DeselectAllBeforePostSelect = false;
            // GetMultiple(1, 0) needs at least one curve and sets no upper limit; objects already
            // selected stay selected because clearing on entry and deselecting before post-select
            // are both off.
            selectCurves.GetMultiple(1, 0);

            if (selectCurves.CommandResult() != Result.Success)
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
                return selectCurves.CommandResult();
            }

            // The true argument lets Enter accept the shown default of 1200; the value becomes
            // model length per one unit of page length in SetScale.
            double scale = 1200;
            if (RhinoGet.GetNumber("Scale 1:x", true, ref scale) != Result.Success)
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
                return Result.Cancel;
            }

            // Depth in model units from the cut to the far clipping plane, which also sets that
            // plane's drawn size.
            double farOffset = 100;
            if (RhinoGet.GetNumber("Clipping Offset", true, ref farOffset) != Result.Success)
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
                return Result.Cancel;
            }


            //***** Corgi Layer Setup

            int currentLayer = doc.Layers.CurrentLayerIndex;

            // FindByFullPath returns the given -1 when the layer is missing, and only then is the
            // light gray control layer created.
            int ctrlIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL", -1);

            if (ctrlIndex == -1)
            {
                Rhino.DocObjects.Layer ctrlLayer = new Rhino.DocObjects.Layer();
                ctrlLayer.Name = "02 GEOMETRY CTRL";
                ctrlLayer.Color = System.Drawing.Color.FromArgb(243, 243, 243);
                ctrlLayer.PlotColor = System.Drawing.Color.FromArgb(243, 243, 243);
                ctrlLayer.PlotWeight = 0.001;
                ctrlIndex = doc.Layers.Add(ctrlLayer);
            }

            // The layer object is fetched so its Id can parent both sublayers below.
            var ctrlLayerRef = doc.Layers.FindIndex(ctrlIndex);

            // Child paths join parent and child with '::'; an existing sublayer is reused as is,
            // keeping its own color and weight.
            int cutsIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Cut Line", -1);

            if (cutsIndex == -1)
            {
                Rhino.DocObjects.Layer cutsLayer = new Rhino.DocObjects.Layer();
                cutsLayer.ParentLayerId = ctrlLayerRef.Id;
                cutsLayer.Name = "Section Cut Line";
                cutsLayer.Color = System.Drawing.Color.FromArgb(1, 1, 1);
                cutsLayer.PlotColor = System.Drawing.Color.FromArgb(1, 1, 1);
                cutsLayer.PlotWeight = 0.7;
                cutsIndex = doc.Layers.Add(cutsLayer);
            }

            int farClipIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Far Clipping", -1);

            if (farClipIndex == -1)
            {
                Rhino.DocObjects.Layer farClipLayer = new Rhino.DocObjects.Layer();
                farClipLayer.ParentLayerId = ctrlLayerRef.Id;
                farClipLayer.Name = "Section Far Clipping";
                farClipLayer.Color = System.Drawing.Color.FromArgb(127, 127, 127);
                farClipLayer.PlotColor = System.Drawing.Color.FromArgb(127, 127, 127);
                farClipLayer.PlotWeight = 0;
                farClipIndex = doc.Layers.Add(farClipLayer);
            }

            // A failed section marks the command as failed but the loop still processes the
            // remaining curves.
            Result result = Result.Success;
            for (int i = 0; i < selectCurves.ObjectCount; i++)
            {
                RhinoObject crvRef = selectCurves.Object(i).Object();
                Curve crv = (Curve)crvRef.Geometry;
                Point3d from = crv.PointAtStart;
                Point3d to = crv.PointAtEnd;

                // Both ends drop to the lower height so the section line is level, e.g. ends at
                // Z=5 and Z=2 both become Z=2; only the endpoints are used, so a bent curve acts
                // as its straight chord.
                double datum = Math.Min(from.Z, to.Z);
                from.Z = datum;
                to.Z = datum;

                Line selLine = new Line(from, to);

                if (AddSectionFromLine(doc, selLine, scale, farOffset, cutsIndex, farClipIndex) != Result.Success)
                    result = Result.Failure;
            }

            doc.EndUndoRecord(undoRecordSerialNumber);


            return result;
        }

        //***** AddSection From Line

        public static Result AddSectionFromLine(RhinoDoc doc, Line sectionLine, double scale, double farOffset, int cutLineIndex, int farClippingIndex)
        {
            //***** Setup plane and clipping distances

            Plane plane = new Plane(sectionLine.PointAt(0.5), sectionLine.From - sectionLine.To, Vector3d.ZAxis);
            // The section plane above is centered on the line's midpoint with X running from end
            // to start and Y pointing up, so its normal is level and perpendicular to the line;
            // the near cut sits on that plane at zero offset.
            double nearOffset = 0;
            // UnitScale gives the factor from the first unit to the page units, e.g. 25.4 from
            // inches to millimeters, so the default sheet is 17 x 11 inches in page units.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, doc.PageUnitSystem);
            double metricScale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);
            double pageWidth = 17.0 * unitScale;
            double pageHeight = 11.0 * unitScale;

            // Any metric model unit from millimeters to gigameters switches the sheet to 420 x 297
            // mm; every other model unit keeps 17 x 11 inches, while both sizes are expressed in
            // page units.
            bool milUnits = false;

            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters: milUnits = true;
                    break;

                case UnitSystem.Centimeters: milUnits = true;
                    break;

                case UnitSystem.Decimeters: milUnits = true;
                    break;

                case UnitSystem.Meters: milUnits = true;
                    break;

                case UnitSystem.Dekameters: milUnits = true;
                    break;

                case UnitSystem.Hectometers: milUnits = true;
                    break;

                case UnitSystem.Kilometers: milUnits = true;
                    break;

                case UnitSystem.Megameters: milUnits = true;
                    break;

                case UnitSystem.Gigameters: milUnits = true;
                    break;
            }

            if (milUnits)
            {
                pageWidth = 420 * metricScale;
                pageHeight = 297 * metricScale;
            }


            //***** Create page view

            RhinoPageView[] views = doc.Views.GetPageViews();
            // The page is named from the count of existing layouts, e.g. three layouts give
            // "Section 4".
            int index = (views == null) ? 1 : views.Length + 1;
            string name = string.Format("Section {0}", index);
            // A null page view means the layout could not be created, so the section fails before
            // any clipping plane is added.
            RhinoPageView pageView = doc.Views.AddPageView(name, pageWidth, pageHeight);

            if (pageView == null)
            {
                return Result.Failure;
            }
            else
            {
                // Corners at top-left (0, height) and bottom-right (width, 0) make the detail fill
                // the whole sheet.
                Point2d pt1 = new Point2d(0, pageHeight);
                Point2d pt2 = new Point2d(pageWidth, 0);
                DetailViewObject detail = pageView.AddDetailView(name, pt1, pt2, DefinedViewportProjection.Top);

                if (detail == null)
                {
                    // The new, empty layout is closed before the failure is reported.
                    pageView.Close();
                    return Result.Failure;
                }
                else
                {
                    pageView.SetActiveDetail(detail.Id);

                    //***** Create viewport

                    detail.Viewport.SetToPlanView(plane.Origin, plane.XAxis, plane.YAxis, true);
                    // Each change to the detail's viewport is committed so it is written back to
                    // the detail object; the true argument to SetToPlanView also aligns the
                    // construction plane.
                    detail.CommitViewportChanges();

                    detail.Viewport.DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.AmbientOcclusionId);
                    detail.CommitViewportChanges();

                    detail.Viewport.ConstructionGridVisible = false;
                    detail.CommitViewportChanges();

                    detail.Viewport.ConstructionAxesVisible = false;
                    detail.Viewport.WorldAxesVisible = false;
                    detail.CommitViewportChanges();

                    // Page and model lengths share the model unit, so scale 1200 in meters shows
                    // 1200 m of model per 1 m of sheet; the projection is then locked.
                    detail.DetailGeometry.SetScale(scale, doc.ModelUnitSystem, 1.0, doc.ModelUnitSystem);
                    detail.DetailGeometry.IsProjectionLocked = true;
                    detail.CommitChanges();

                    //*****Create Clipping Planes

                    List<System.Guid> selectedViews = new List<System.Guid>();
                    // Both clipping planes list only this detail's viewport, so they cut geometry
                    // there and nowhere else.
                    selectedViews.Add(detail.Viewport.Id);

                    ObjectAttributes cutLineAttributes = new ObjectAttributes();
                    // Clipping planes are hidden, put on the control sublayers and named after the
                    // page so each can be matched to its section.
                    cutLineAttributes.Visible = false;
                    cutLineAttributes.LayerIndex = cutLineIndex;
                    cutLineAttributes.Name = name + " nearClip";

                    // The near plane's X runs along -X of the section plane, so its normal points
                    // the opposite way; it is 1 x 1 unit and lies on the section line.
                    Plane cutLine = new Plane(plane.PointAt(0.0, 0.0, nearOffset), plane.PointAt(-1.0, 0.0, nearOffset), plane.PointAt(0.0, 1.0, nearOffset));
                    System.Guid cutLineClipId = doc.Objects.AddClippingPlane(cutLine, 1.0, 1.0, selectedViews, cutLineAttributes);

                    // The far plane sits farOffset back along the section plane's -Z with the
                    // original orientation, so the two planes face each other across a slab
                    // farOffset deep.
                    Plane farClipLine = new Plane(plane.PointAt(0.0, 0.0, -farOffset), plane.PointAt(1.0, 0.0, -farOffset), plane.PointAt(0.0, 1.0, -farOffset));

                    ObjectAttributes farClipLineAttributes = new ObjectAttributes();
                    farClipLineAttributes.Visible = false;
                    farClipLineAttributes.LayerIndex = farClippingIndex;
                    farClipLineAttributes.Name = name + " farClip";

                    // Drawn farOffset/2 wide and tall, e.g. 50 x 50 for an offset of 100.
                    System.Guid farClipLineId = doc.Objects.AddClippingPlane(farClipLine, farOffset * 0.5, farOffset * 0.5, selectedViews, farClipLineAttributes);

                    //*****Set User Text

                    detail.DetailGeometry.SetUserString("nearClipID", cutLineClipId.ToString());
                    detail.DetailGeometry.SetUserString("nearClip offset", nearOffset.ToString());

                    detail.DetailGeometry.SetUserString("farClipID", farClipLineId.ToString());
                    detail.DetailGeometry.SetUserString("farClip offset", farOffset.ToString());
                    detail.CommitChanges();

                    return Result.Success;
                }
            }
        }
    }
}
