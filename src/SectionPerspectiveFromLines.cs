/*
 * Lays out a section perspective page for each selected plan curve. After the user picks curves
 * and a far clipping distance, the control layer and its two sublayers are found or created. Each
 * curve's end points are flattened to their lower Z, and the resulting line is passed to
 * AddSectionPerspectiveFromLine. That method adds a layout page with a full-page perspective
 * detail. It aims the camera across the cut and adds hidden near and far clipping planes limited
 * to that detail. Their ids are recorded on the detail.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;
using Color = System.Drawing.Color;

namespace Corgi
{
    public class SectionPerspectiveFromLines : Rhino.Commands.Command
    {
        public SectionPerspectiveFromLines()
        {
            Instance = this;
        }

        ///<summary>The only instance of the SectionPerspectiveFromLines command.</summary>
        public static SectionPerspectiveFromLines Instance { get; private set; }

        public override string EnglishName => "SectionPerspectiveFromLines";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // All pages, details and layers created below belong to one undo record; every return
            // in this method ends it first.
            uint undoRecordSerialNumber = doc.BeginUndoRecord("SectionPerspectiveFromLines");
            GetObject go = new GetObject();
            go.SetCommandPrompt("select lines in plan to generate section perspective layout");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            // At least one curve is required and there is no upper limit; groups are selected
            // whole.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
                return go.CommandResult();
            }

            // Distance beyond the cut at which the far clipping plane is placed; 100 model units
            // unless changed.
            double farOffset = 100.0;
            if (RhinoGet.GetNumber("Clipping Offset", true, ref farOffset) != Rhino.Commands.Result.Success)
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
                return Rhino.Commands.Result.Cancel;
            }

            // Define layer structure
           int parentLayer = doc.Layers.CurrentLayerIndex;
            // FindByFullPath returns -1 when the layer is missing, so each layer is created only
            // on first use and reused afterwards.
            int cLayerIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL", -1);
            if (cLayerIndex == -1)
            {
                Layer rLayer = new Layer();
                rLayer.Name = "02 GEOMETRY CTRL";
                rLayer.Color = Color.FromArgb(243, 243, 243);
                rLayer.PlotColor = Color.FromArgb(243, 243, 243);
                rLayer.PlotWeight = 0.001;
                cLayerIndex = doc.Layers.Add(rLayer);
            }
            Layer cLayer = doc.Layers.FindIndex(cLayerIndex);
            // Both sublayers are parented to the control layer through its Id, which is why that
            // layer is looked up again above.
            int cutLineIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Cut Line", -1);
            if (cutLineIndex == -1)
            {
                Layer cutline = new Layer();
                cutline.ParentLayerId = cLayer.Id;
                cutline.Name = "Section Cut Line";
                cutline.Color = Color.FromArgb(1, 1, 1);
                cutline.PlotColor = Color.FromArgb(1, 1, 1);
                cutline.PlotWeight = 0.7;
                cutLineIndex = doc.Layers.Add(cutline);
            }
            int farClippingIndex = doc.Layers.FindByFullPath("02 GEOMETRY CTRL::Section Far Clipping", -1);
            if (farClippingIndex == -1)
            {
                Layer farClip = new Layer();
                farClip.ParentLayerId = cLayer.Id;
                farClip.Name = "Section Far Clipping";
                farClip.Color = Color.FromArgb(127, 127, 127);
                farClip.PlotColor = Color.FromArgb(127, 127, 127);
                farClip.PlotWeight = 0;
                farClippingIndex = doc.Layers.Add(farClip);
            }

            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject obj = go.Object(i).Object();

                Curve curve = obj.Geometry as Curve;
                Point3d sPoint = curve.PointAtStart;
                Point3d ePoint = curve.PointAtEnd;

                // Both ends take the lower Z: a curve from Z 3 to Z 5 yields a level cut line at Z
                // 3.
                double minElevation = Math.Min(sPoint.Z, ePoint.Z);
                sPoint.Z = minElevation;
                ePoint.Z = minElevation;

                Line cutLine = new Line(sPoint, ePoint);

                AddSectionPerspectiveFromLine(doc, cutLine, farOffset, cutLineIndex, farClippingIndex);
            }

            doc.EndUndoRecord(undoRecordSerialNumber);

            return Rhino.Commands.Result.Success;
        }

        public static Result AddSectionPerspectiveFromLine(RhinoDoc doc, Line sectionLine, double farOffset, int cutLineIndex, int farClippingIndex)
        {
            // The vertical plane through the cut line has its X axis from the line's end toward
            // its start and world Z as its Y. For a line from (0,0,0) to (10,0,0) its normal is
            // +Y.
            Plane cutPlane = new Plane(sectionLine.PointAt(0.5), sectionLine.From - sectionLine.To, Vector3d.ZAxis);

            double CLIP_LENGTH = 0.0;
            // Page sizes are given in inches or millimetres and converted to the document's page
            // units with these factors.
            double scaleFactor = RhinoMath.UnitScale(UnitSystem.Inches, doc.PageUnitSystem);
            double mmscaleFactor = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);

            // Imperial model units give a 17 × 11 inch page. The metric units listed below switch
            // to 420 × 297 mm, whatever the page unit system.
            double PORTRAIT_WIDTH_INCH  = 17 * scaleFactor;
            double PORTRAIT_HEIGHT_INCH = 11 * scaleFactor;
            bool cm_page = false;
            if (doc.ModelUnitSystem == UnitSystem.Millimeters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Centimeters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Decimeters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Meters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Dekameters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Hectometers) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Kilometers) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Megameters) { cm_page = true; }
            if (doc.ModelUnitSystem == UnitSystem.Gigameters) { cm_page = true; }
            if (cm_page)
            {
                PORTRAIT_WIDTH_INCH = 420 * mmscaleFactor;
                PORTRAIT_HEIGHT_INCH = 297 * mmscaleFactor;
            }

            Rhino.Display.RhinoPageView[] pViews = doc.Views.GetPageViews();
            // Pages are numbered from the count of existing page views: with two pages the new one
            // is named Section 3.
            int nPageViewIndex = 1;
            if (pViews != null)
            { nPageViewIndex = pViews.Length + 1; }
            string sectionName = string.Format("Section {0}", nPageViewIndex);

            Rhino.Display.RhinoPageView page = doc.Views.AddPageView(sectionName, PORTRAIT_WIDTH_INCH, PORTRAIT_HEIGHT_INCH);

            if (page != null)
            {
                Rhino.Geometry.Point2d p1 = new Rhino.Geometry.Point2d(0, PORTRAIT_HEIGHT_INCH);
                Rhino.Geometry.Point2d p2 = new Rhino.Geometry.Point2d(PORTRAIT_WIDTH_INCH, 0);

                // The detail spans the whole sheet, from the top-left corner (0, height) to the
                // bottom-right (width, 0).
                DetailViewObject detail = page.AddDetailView(sectionName, p1, p2, Rhino.Display.DefinedViewportProjection.Perspective);
                if (detail != null)
                {
                    page.SetActiveDetail(detail.Id);

                    // One foot in model units, e.g. 12 in an inch model, so the camera distance
                    // below is 165 feet in any unit system.
                    double cameraHeight = RhinoMath.UnitScale(UnitSystem.Feet, doc.ModelUnitSystem);
#pragma warning disable CS0618 // Type or member is obsolete
                    // The target is the cut line midpoint and the camera sits 165 feet along the
                    // cut plane normal, looking back through the cut. For the example line in
                    // feet, the camera is at (5,165,0) and the target at (5,0,0).
                    detail.Viewport.SetCameraLocations(cutPlane.Origin, cutPlane.PointAt(0, 0, 55 * 3 * cameraHeight));
#pragma warning restore CS0618 // Type or member is obsolete
                    detail.CommitViewportChanges();



                    // Each viewport change is followed by its own CommitViewportChanges call so it
                    // is written to the detail.
                    detail.Viewport.Camera35mmLensLength = 18;
                    detail.CommitViewportChanges();

                    detail.Viewport.DisplayMode = Rhino.Display.DisplayModeDescription.GetDisplayMode(Rhino.Display.DisplayModeDescription.AmbientOcclusionId);
                    detail.CommitViewportChanges();

                    detail.Viewport.ConstructionGridVisible = false;
                    detail.CommitViewportChanges();

                    detail.Viewport.ConstructionAxesVisible = false;
                    detail.CommitViewportChanges();

                    detail.Viewport.WorldAxesVisible = false;
                    detail.CommitViewportChanges();

                    // Locking the projection keeps the perspective from being changed by
                    // navigating inside the detail.
                    detail.DetailGeometry.IsProjectionLocked = true;
                    detail.CommitViewportChanges();

                    detail.CommitChanges();

                    // Both clipping planes clip only this detail's viewport.
                    List<Guid> associatedViewport = new List<Guid>();
                    associatedViewport.Add(detail.Viewport.Id);

                    ObjectAttributes nearClip_attributes = new ObjectAttributes();
                    nearClip_attributes.Visible = false;
                    nearClip_attributes.LayerIndex = cutLineIndex;
                    nearClip_attributes.Name = sectionName + " nearClip";
                    // The near plane lies in the cut plane with its X axis reversed, so its normal
                    // points away from the camera, toward the far plane.
                    Plane nearClipping = new Plane(cutPlane.PointAt(0, 0, 0), cutPlane.PointAt(-1, 0, 0), cutPlane.PointAt(0, 1, 0));
                    Guid ids_nearClip = doc.Objects.AddClippingPlane(nearClipping, 1, 1, associatedViewport, nearClip_attributes);

                    // The far plane sits farOffset behind the cut, away from the camera, with its
                    // normal toward the near plane. With the default offset and the example line
                    // it lies at y = -100.
                    Plane farClipping = new Plane(cutPlane.PointAt(0, 0, farOffset * -1), cutPlane.PointAt(1, 0, farOffset * -1), cutPlane.PointAt(0, 1, farOffset * -1));
                    ObjectAttributes farClip_attributes = new ObjectAttributes();
                    farClip_attributes.Visible = false;
                    farClip_attributes.LayerIndex = farClippingIndex;
                    farClip_attributes.Name = sectionName + " farClip";
                    Guid ids_farClip = doc.Objects.AddClippingPlane(farClipping, farOffset * 0.5, farOffset * 0.5, associatedViewport, farClip_attributes);

                    // Plane ids and offsets are stored as user strings on the detail geometry so
                    // each clipping plane can be found from its detail; the near offset is always
                    // 0.
                    detail.DetailGeometry.SetUserString("nearClipID", ids_nearClip.ToString());
                    detail.DetailGeometry.SetUserString("nearClip offset", CLIP_LENGTH.ToString());
                    detail.DetailGeometry.SetUserString("farClipID", ids_farClip.ToString());
                    detail.DetailGeometry.SetUserString("farClip offset", farOffset.ToString());
                    detail.CommitChanges();
                }
                // Success is returned once the page exists, even if its detail could not be added.
                return Result.Success;
            }
            // Failure means the page view itself could not be created.
            return Result.Failure;
        }
    }
}
