/*
 * Removes from a chosen point cloud every point that does not lie strictly inside a chosen closed
 * polysurface, and keeps the colors of the points that remain. The user picks the cloud first and
 * the solid second. Each point is tested against the solid, and the kept points and their colors
 * go into parallel lists. A new cloud built from those lists replaces the original object under
 * the same id, carrying only positions and colors.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corgi
{
    public class PointCloudDeleteOutside : Command
    {
        public PointCloudDeleteOutside()
        {
            Instance = this;
        }

        public static PointCloudDeleteOutside Instance { get; private set; }

        public override string EnglishName => "pointCloudDeleteOutside";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("select a pointCloud");
            go.GeometryFilter = ObjectType.PointSet;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            // Objects already selected when the command starts are accepted as the cloud instead
            // of being cleared.
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = true;
            GetResult result = go.Get();

            if (result != GetResult.Object)
                return Result.Cancel;

            RhinoObject obj1 = go.Object(0).Object();
            Guid guid = go.Object(0).ObjectId;
            PointCloud pc = (PointCloud)obj1.Geometry;

            GetObject go2 = new GetObject();
            go2.SetCommandPrompt("select a closed Polysurface");
            go2.GeometryFilter = ObjectType.PolysrfFilter;
            go2.GroupSelect = false;
            go2.SubObjectSelect = false;
            // Left false so the cloud from the first pick stays selected while the solid is
            // picked.
            go2.DeselectAllBeforePostSelect = false;
            GetResult result2 = go2.Get();
           
            if (result2 != GetResult.Object)
                return Result.Cancel;

            RhinoObject obj2 = go2.Object(0).Object();
            Brep brep = (Brep)obj2.Geometry;

            // The inside test is only meaningful for a closed brep, so an open polysurface ends
            // the command before any point is tested.
            if (!brep.IsSolid)
            {
                RhinoApp.WriteLine("selected polysurface is not closed");
                return Result.Failure;
            }

            RhinoApp.WriteLine("threads processing");
            bool bhasColor = pc.ContainsColors;
            Point3d[] pts = pc.GetPoints();
            System.Drawing.Color[] clrs = pc.GetColors();

            List<Point3d> insidePts = new List<Point3d>();
            List<System.Drawing.Color> insideClrs = new List<System.Drawing.Color>();
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            bool strictlyInside = true;
            List<int> indices = new List<int>();

            for (int i = 0; i < pts.Length; i++)
            {
                // With strictlyInside true, a point lying on the surface within tolerance counts
                // as outside and is removed.
                if (brep.IsPointInside(pts[i], tolerance, strictlyInside))
                {
                    insidePts.Add(pts[i]);
                    // Colors are added only for kept points and in the same order, so
                    // insideClrs[n] belongs to insidePts[n].
                    if(bhasColor)
                        insideClrs.Add(clrs[i]);
                }
            }

            PointCloud insidePc = new PointCloud(insidePts);
            if (bhasColor)
            {
                // The new cloud keeps the list order, so index i here matches the color collected
                // for that point.
                for (int i = 0; i < insidePc.Count; i++)
                    insidePc[i].Color = insideClrs[i];
            }

            RhinoDoc.ActiveDoc.Objects.Replace(guid, insidePc);
            // Reports the removed count; for example, 1000 input points with 800 inside prints
            // "clipped 200 points".
            RhinoApp.WriteLine("clipped " + (pts.Length - insidePts.Count) + " points");

            return Result.Success;
        }
    }
}
