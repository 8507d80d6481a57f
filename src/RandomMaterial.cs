/*
 * Gives each selected object one of 256 gray render materials, chosen at random. Material n is
 * named "Gray n" with diffuse color (n, n, n). It is reused when a material of that name is
 * already in the document and added otherwise, so repeated runs do not add the set again. Each
 * object is then set to take its material from the object with the chosen material.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Render;
using System;
using System.Drawing;

namespace Corgi
{
    public class RandomMaterial : Command
    {
        public RandomMaterial()
        {
            Instance = this;
        }

        public static RandomMaterial Instance { get; private set; }

        public override string EnglishName => "RandomMaterial";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("select geometry to move");
            go.GeometryFilter = ObjectType.AnyObject;
            // Picking one member of a group selects the whole group.
            go.GroupSelect = true;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var objrefs = go.Objects();


            RenderMaterial[] renderMats = new RenderMaterial[256];
            for (int i = 0; i < renderMats.Length; i++)
            {
                String grayName = "Gray " + i;
                Material material = new Material();
                material.DiffuseColor = Color.FromArgb(i, i, i);
                material.Name = grayName;

                RenderMaterial renderMat1 = RenderMaterial.CreateBasicMaterial(material, doc);

                // The name lookup decides reuse; -1 means no material of that name was found.
                int matid = doc.Materials.Find(grayName, true);
                if (matid == -1)
                {
                    renderMats[i] = renderMat1;
                    doc.RenderMaterials.Add(renderMat1);
                }
                else
                {
                    renderMats[i] = doc.Materials.FindIndex(matid).RenderMaterial;
                }
            }

            doc.Views.RedrawEnabled = false;
            Random random = new Random();

            for(int i = 0; i < objrefs.Length; i++)
            {
                // The upper bound is exclusive, giving 0 to 255, which matches both the array
                // indices and the gray levels.
                int index = random.Next(0, 256);
                RhinoObject obj = objrefs[i].Object();
                Rhino.DocObjects.ObjectAttributes oa = obj.Attributes.Duplicate();
                // Material from object makes the assigned material apply instead of the layer's.
                oa.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                oa.RenderMaterial = renderMats[index];
                // The copied and edited attributes are written back, with the quiet flag set.
                doc.Objects.ModifyAttributes(obj, oa, true);
            }

            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
