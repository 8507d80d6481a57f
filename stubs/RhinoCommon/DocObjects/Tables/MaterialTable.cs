// Stand-in for RhinoCommon's Material and MaterialTable (Rhino.DocObjects, Rhino.DocObjects.Tables): a
// document's basic materials, found by name or index; each has the render material that stands for it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public class Material
    {
        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.White;
        public int Index { get; internal set; } = -1;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
        /// <summary>The path of the diffuse bitmap texture, if any (text model: texture=).</summary>
        internal string BitmapTexturePath;
        /// <summary>The render material of a document material.</summary>
        public RenderMaterial RenderMaterial { get; internal set; }

        internal Material Copy()
        {
            var m = (Material)MemberwiseClone();
            m.Index = -1; m.Id = Guid.NewGuid(); m.IsDeleted = false; m.RenderMaterial = null;
            return m;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class MaterialTable
    {
        readonly RhinoDoc _doc;
        readonly List<Material> _materials = new List<Material>();
        internal MaterialTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _materials.Count;
        public Material this[int index] => _materials[index];
        public Material FindIndex(int index) => index >= 0 && index < _materials.Count ? _materials[index] : null;
        /// <summary>The index of the material of that name (ignoring case), or -1.</summary>
        public int Find(string materialName, bool ignoreDeletedMaterials) =>
            _materials.FindIndex(m => (!ignoreDeletedMaterials || !m.IsDeleted) && string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds the material (the host reading a model, or a render material added); returns its index.</summary>
        internal int Add(Material material)
        {
            material.Index = _materials.Count;
            if (material.RenderMaterial == null) material.RenderMaterial = new RenderMaterial(material) { Document = _doc };
            _materials.Add(material);
            _doc.Modified = true;
            return material.Index;
        }
    }
}
