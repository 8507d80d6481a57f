// Stand-in for RhinoCommon's views and viewports (Rhino.Display) and the document's view table: the four
// standard views of a fixed size, each with a camera and a construction plane. Redraw runs the conduits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoViewport
    {
        Plane _cplane = Plane.WorldXY;
        internal RhinoViewport(string name) { Name = name; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Plane ConstructionPlane() => _cplane;
        public void SetConstructionPlane(Plane plane) => _cplane = plane;
        /// <summary>Display is plain: there is no camera to move.</summary>
        public bool ZoomExtentsSelected() => true;
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name)
        {
            Document = doc;
            MainViewport = new RhinoViewport(name);
        }
        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public virtual RhinoViewport ActiveViewport => MainViewport;
        public Size Size { get; } = new Size(800, 600);
        /// <summary>What the last frame drew (the stand-in's display pipeline keeps it).</summary>
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public void Redraw()
        {
            if (Document.Views.RedrawEnabled) DisplayConduit.DrawFrame(this);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public class ViewTable
    {
        readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc)
        {
            foreach (var name in new[] { "Top", "Front", "Right", "Perspective" }) _views.Add(new RhinoView(doc, name));
            ActiveView = _views[3];
        }
        public bool RedrawEnabled { get; set; } = true;
        public RhinoView ActiveView { get; set; }
        public void Redraw()
        {
            foreach (var v in _views) v.Redraw();
        }
        public RhinoView[] GetStandardRhinoViews() => _views.ToArray();
    }
}
