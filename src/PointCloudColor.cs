/*
 * Colors point cloud points from the diffuse textures of selected surfaces. After the user picks
 * one or more point clouds and then one or more breps, every point of each cloud is projected
 * along the Z axis onto each brep that has a diffuse texture. The hit's position on the brep's
 * first surface is turned into 0 to 1 texture coordinates, and the sampled texture color is
 * written to that point. When several breps cover the same point, the one picked later overwrites
 * the earlier color. Each cloud is then put back into the document with Objects.Replace.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Collections.Generic;
using System;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.Collections;
using System.Runtime.InteropServices;
using Rhino.Display;

namespace Corgi
{
    public class PointCloudColor : Command
    {
        public PointCloudColor()
        {
            Instance = this;
        }

        public static PointCloudColor Instance { get; private set; }

        public override string EnglishName => "PointCloudColor";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject pointCloudsGetSurf = new GetObject();
            pointCloudsGetSurf.SetCommandPrompt("select pointClouds");
            pointCloudsGetSurf.GeometryFilter = Rhino.DocObjects.ObjectType.PointSet;
            pointCloudsGetSurf.GroupSelect = false;
            pointCloudsGetSurf.SubObjectSelect = false;
            pointCloudsGetSurf.EnableClearObjectsOnEntry(false);
            pointCloudsGetSurf.DeselectAllBeforePostSelect = true;
            // Requires at least one cloud with no upper limit; any result other than picked
            // objects ends the command with the getter's result.
            GetResult pointCloudsResult = pointCloudsGetSurf.GetMultiple(1, 0);
            if (pointCloudsResult != GetResult.Object) return pointCloudsGetSurf.CommandResult();

            GetObject imagesGetSurf = new GetObject();
            imagesGetSurf.SetCommandPrompt("select images");
            imagesGetSurf.GeometryFilter = ObjectType.Brep;
            imagesGetSurf.GroupSelect = false;
            imagesGetSurf.SubObjectSelect = false;
            imagesGetSurf.DeselectAllBeforePostSelect = false;
            GetResult imagesResult = imagesGetSurf.GetMultiple(1, 0);
            if (imagesResult != GetResult.Object) return imagesGetSurf.CommandResult();
            for (int j = 0; j < pointCloudsGetSurf.ObjectCount; j++)
            {
                RhinoObject obj1 = pointCloudsGetSurf.Object(j).Object();
                Guid pcId = pointCloudsGetSurf.Object(j).ObjectId;
                PointCloud pc = (PointCloud)obj1.Geometry;
                for (int i = 0; i < imagesGetSurf.ObjectCount; i++)
                {
                    RhinoObject obj = imagesGetSurf.Object(i).Object();
                    Brep brep = (Brep)obj.Geometry;
                    // GetMaterial(true) asks for the front-face material, from which a basic
                    // render material is built to reach its diffuse texture slot.
                    Material material = obj.GetMaterial(true);
                    RenderMaterial basicMaterial = RenderMaterial.CreateBasicMaterial(material, doc);
                    if (basicMaterial == null)
                    {
                        RhinoApp.WriteLine("no render material");
                        continue;
                    }
                    // Only the diffuse child slot is read; a brep with no texture there is
                    // reported and skipped.
                    string slotName = basicMaterial.TextureChildSlotName(RenderMaterial.StandardChildSlots.Diffuse);
                    RenderTexture renderTexture = basicMaterial.FindChild(slotName) as RenderTexture;

                    if (renderTexture == null)
                    {
                        RhinoApp.WriteLine("skipped surface without a diffuse texture");
                        continue;
                    }

                    using (var te = renderTexture.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.None))
                    {

                        te.Initialize();

                        // A zero vector is passed for both derivative arguments of GetColor.
                        Vector3d normal = new Vector3d(0, 0, 0);
                        // Only the brep's first surface is used for the UV lookup; its domain
                        // bounds normalize the parameters to 0 to 1.
                        double minU = brep.Surfaces[0].Domain(0).Min;
                        double maxU = brep.Surfaces[0].Domain(0).Max;
                        double minV = brep.Surfaces[0].Domain(1).Min;
                        double maxV = brep.Surfaces[0].Domain(1).Max;

                        List<Brep> breps = new List<Brep>();
                        breps.Add(brep);
                        // ProjectPointsToBrepsEx returns the hit points and, in id, the source
                        // point index for each hit, so a point may get several hits or none; id[k]
                        // is what ties a hit back to its cloud point.
                        Point3d[] close = Intersection.ProjectPointsToBrepsEx(breps, pc.GetPoints(), Vector3d.ZAxis, doc.ModelAbsoluteTolerance, out int[] id);
                        for (int k = 0; k < close.Length; k++)
                        {

                            brep.Surfaces[0].ClosestPoint(close[k], out double u, out double v);
                            // For example, a u domain of 0 to 10 with u = 2.5 gives 0.25.
                            Point3d p = new Point3d((u - minU) / (maxU - minU), (v - minV) / (maxV - minV), 0.0);//mapped u lerp to 0-1
                            Color4f color = te.GetColor(p, normal, normal);
                            System.Drawing.Color c = color.AsSystemColor();
                            pc[id[k]].Color = color.AsSystemColor();
                        }
                        te.Dispose();
                    }
                }
                // Writes the recolored cloud back under the same id once every selected brep has
                // been applied.
                doc.Objects.Replace(pcId, pc);
            }

            return Result.Success;
        }
    }
}
