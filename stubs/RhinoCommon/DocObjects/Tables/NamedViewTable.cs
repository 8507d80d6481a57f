// Stand-in for RhinoCommon's named views (Rhino.DocObjects.ViewInfo, Rhino.DocObjects.Tables.NamedViewTable): a
// named view keeps a camera; restoring it into a viewport sets that viewport's camera and names the viewport
// after the view, as Rhino does.
using System;
using System.Collections.Generic;
using Rhino.Display;

namespace Rhino.DocObjects
{
    public class ViewInfo
    {
        internal ViewInfo(string name, RhinoViewport camera) { Name = name; Camera = camera; }
        public string Name { get; }
        internal RhinoViewport Camera { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class NamedViewTable
    {
        internal readonly List<ViewInfo> Views = new List<ViewInfo>();
        public int Count => Views.Count;
        public ViewInfo this[int index] => index >= 0 && index < Views.Count ? Views[index] : null;

        /// <summary>Adds a named view of the viewport's camera (replacing one of that name).</summary>
        internal void Add(string name, RhinoViewport viewport)
        {
            Views.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            Views.Add(new ViewInfo(name, viewport.CameraCopy()));
        }

        public bool Restore(int index, RhinoViewport viewport)
        {
            var view = this[index];
            if (view == null || viewport == null) return false;
            viewport.CopyCamera(view.Camera);
            viewport.Name = view.Name;
            return true;
        }
    }
}
