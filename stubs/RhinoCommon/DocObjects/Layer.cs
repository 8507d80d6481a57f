// Stand-in for RhinoCommon's Layer (Rhino.DocObjects). Layers got from a document's table are its own,
// so a change to one applies at once.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.DocObjects
{
    public class Layer
    {
        public const string PathSeparator = "::";
        internal RhinoDoc Document;

        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public Color PlotColor { get; set; } = Color.Black;
        public double PlotWeight { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        /// <summary>True for a layer that a worksession's reference model brought in.</summary>
        public bool IsReference { get; internal set; }
        public uint ReferenceModelSerialNumber { get; internal set; }

        public string FullPath
        {
            get
            {
                var parent = Document != null && ParentLayerId != Guid.Empty ? Document.Layers.FindId(ParentLayerId) : null;
                return parent == null ? Name : parent.FullPath + PathSeparator + Name;
            }
        }

        /// <summary>Visibility set for single viewports (a detail's), by viewport id.</summary>
        internal Dictionary<Guid, bool> PerViewportVisible = new Dictionary<Guid, bool>();
        public bool HasPerViewportSettings(Guid viewportId) => PerViewportVisible.ContainsKey(viewportId);
        public bool PerViewportIsVisible(Guid viewportId) => PerViewportVisible.TryGetValue(viewportId, out var visible) ? visible : IsVisible;
        public void SetPerViewportVisible(Guid viewportId, bool visible) => PerViewportVisible[viewportId] = visible;

        public bool CommitChanges() => Document != null;

        internal Layer Copy()
        {
            var copy = (Layer)MemberwiseClone();
            copy.PerViewportVisible = new Dictionary<Guid, bool>(PerViewportVisible);
            return copy;
        }
    }
}
