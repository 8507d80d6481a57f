// Stand-in for RhinoCommon's Layer (Rhino.DocObjects). Layers got from a document's table are its own,
// so a change to one applies at once.
using System;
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

        public bool HasPerViewportSettings(Guid viewportId) => false;
        public bool PerViewportIsVisible(Guid viewportId) => IsVisible;

        public bool CommitChanges() => Document != null;

        internal Layer Copy() => (Layer)MemberwiseClone();
    }
}
