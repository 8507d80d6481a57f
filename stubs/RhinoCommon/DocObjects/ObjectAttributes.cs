// Stand-in for RhinoCommon's object attributes and their enums (Rhino.DocObjects). User text keys are looked
// up ignoring case, as Rhino does.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000,
        Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000,
        PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000,
        MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000,
        ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }

    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

    public class ObjectAttributes
    {
        Dictionary<string, string> _userStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<string> _keyOrder = new List<string>();
        List<int> _groups = new List<int>();

        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }
        public int DisplayOrder { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; } = ObjectPlotColorSource.PlotColorFromLayer;
        public ObjectPlotWeightSource PlotWeightSource { get; set; } = ObjectPlotWeightSource.PlotWeightFromLayer;
        public double PlotWeight { get; set; }
        public int WireDensity { get; set; } = 1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;
        /// <summary>Sets the object's material to the document material this render material stands for.</summary>
        public Render.RenderMaterial RenderMaterial { set { MaterialIndex = value?.MaterialIndex ?? -1; } }

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._userStrings = new Dictionary<string, string>(_userStrings, StringComparer.OrdinalIgnoreCase);
            a._keyOrder = new List<string>(_keyOrder);
            a._groups = new List<int>(_groups);
            return a;
        }

        public int UserStringCount => _userStrings.Count;
        public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) return DeleteUserString(key);
            var existing = _keyOrder.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (existing == null) _keyOrder.Add(key);
            _userStrings[key] = value;
            return true;
        }
        public bool DeleteUserString(string key)
        {
            if (key == null || !_userStrings.Remove(key)) return false;
            _keyOrder.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            return true;
        }
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var k in _keyOrder) c.Add(k, _userStrings[k]);
            return c;
        }

        public int GroupCount => _groups.Count;
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }

        /// <summary>The colour the object is drawn with in a viewport.</summary>
        public Color DrawColor(RhinoDoc document, Guid viewportId)
        {
            // This stub ignores viewportId, so a layer's per-viewport colour never applies here,
            // unlike Rhino, which draws with the layer's colour set for that viewport (such as a
            // detail's) when one is set.
            if (ColorSource == ObjectColorSource.ColorFromObject) return ObjectColor;
            if (ColorSource == ObjectColorSource.ColorFromMaterial && MaterialSource == ObjectMaterialSource.MaterialFromObject
                && document?.Materials.FindIndex(MaterialIndex) is Material material) return material.DiffuseColor;
            var layer = document?.Layers.FindIndex(LayerIndex);
            return layer?.Color ?? Color.Black;
        }
        public Color DrawColor(RhinoDoc document) => DrawColor(document, Guid.Empty);
    }
}
