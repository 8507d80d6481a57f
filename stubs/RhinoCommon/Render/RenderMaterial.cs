// Stand-in for RhinoCommon's RenderMaterial and RenderMaterialTable (Rhino.Render): a basic render material
// stands for a plain Material; adding it to a document's render materials adds that material to the
// document's material table, as Rhino keeps the two in step.
using System;
using Rhino.DocObjects;

namespace Rhino.Render
{
    public class RenderMaterial
    {
        internal readonly Material Material;
        internal RenderMaterial(Material material) { Material = material; }
        internal RhinoDoc Document;
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => Material.Name;
        /// <summary>The index of the document material it stands for, or -1 when not in a document.</summary>
        internal int MaterialIndex => Document == null ? -1 : Material.Index;

        public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4 }
        public string TextureChildSlotName(StandardChildSlots slot) =>
            slot == StandardChildSlots.Diffuse ? "bitmap-texture" : slot == StandardChildSlots.None ? "" : slot.ToString().ToLowerInvariant() + "-texture";
        /// <summary>The texture in the slot: a basic material's diffuse bitmap, if it has one.</summary>
        public RenderTexture FindChild(string childSlotName) =>
            childSlotName == "bitmap-texture" && Material.BitmapTexturePath != null ? new RenderTexture(Material.BitmapTexturePath) : null;

        /// <summary>A new basic render material of the material's settings, not yet in the document.</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) =>
            material == null ? null : new RenderMaterial(material.Copy());
    }

    public class RenderMaterialTable
    {
        readonly RhinoDoc _doc;
        internal RenderMaterialTable(RhinoDoc doc) { _doc = doc; }

        public bool Add(RenderMaterial renderMaterial)
        {
            if (renderMaterial == null || renderMaterial.Document != null) return false;
            renderMaterial.Document = _doc;
            renderMaterial.Material.RenderMaterial = renderMaterial;
            _doc.Materials.Add(renderMaterial.Material);
            return true;
        }
    }
}
