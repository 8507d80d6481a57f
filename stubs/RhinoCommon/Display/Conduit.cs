// Stand-in for RhinoCommon's display conduits and pipeline (Rhino.Display). Nothing is rendered: a view's
// Redraw calls each enabled conduit's hooks, and the pipeline records what it is asked to draw.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();
        bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) EnabledConduits.Add(this); else EnabledConduits.Remove(this);
                OnEnable(value);
            }
        }
        protected virtual void OnEnable(bool enable) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One frame of a view, as the display pipeline runs it.</summary>
        internal static void DrawFrame(RhinoView view)
        {
            var doc = view.Document;
            var pipeline = view.Display;
            pipeline.Clear();
            var conduits = EnabledConduits.ToArray();
            var bbox = new CalculateBoundingBoxEventArgs(doc, view.ActiveViewport);
            foreach (var c in conduits) c.CalculateBoundingBox(bbox);
            var drawArgs = new DrawEventArgs(doc, view.ActiveViewport, pipeline);
            foreach (var c in conduits) c.PreDrawObjects(drawArgs);
            foreach (var obj in doc.Objects)
            {
                var cull = new CullObjectEventArgs(doc, view.ActiveViewport, obj);
                foreach (var c in conduits) c.ObjectCulling(cull);
                if (!cull.CullObject) pipeline.DrawnObjects.Add(obj.Id);
            }
            foreach (var c in conduits) c.PostDrawObjects(drawArgs);
            foreach (var c in conduits) c.DrawForeground(drawArgs);
            foreach (var c in conduits) c.DrawOverlay(drawArgs);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, RhinoViewport viewport, DisplayPipeline display) { RhinoDoc = doc; Viewport = viewport; Display = display; }
        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(RhinoDoc doc, RhinoViewport viewport, RhinoObject obj) : base(doc, viewport, null) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc, RhinoViewport viewport) : base(doc, viewport, null) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    /// <summary>Records what a frame drew: the document objects not culled, and the conduits' curves.</summary>
    public class DisplayPipeline
    {
        public List<Guid> DrawnObjects { get; } = new List<Guid>();
        public List<Curve> DrawnCurves { get; } = new List<Curve>();
        public List<Box> DrawnBoxes { get; } = new List<Box>();
        internal void Clear() { DrawnObjects.Clear(); DrawnCurves.Clear(); DrawnBoxes.Clear(); }
        public void DrawBox(Box box, Color color) => DrawnBoxes.Add(box);
        /// <summary>
        /// The transform is ignored; only the object's id is recorded, whereas RhinoCommon draws
        /// the object moved by the transform.
        /// </summary>
        public void DrawObject(RhinoObject rhinoObject, Transform xform) => DrawnObjects.Add(rhinoObject.Id);
        /// <summary>
        /// Colour and thickness are not kept; only the curve is recorded, for a test to inspect.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) => DrawnCurves.Add(curve);
        public void DrawCurve(Curve curve, Color color) => DrawnCurves.Add(curve);
        public void DrawLine(Point3d from, Point3d to, Color color) => DrawnCurves.Add(new LineCurve(from, to));
    }
}
