/*
 * Removes the points of a point cloud that lie inside a closed polysurface. The user picks one
 * cloud and one brep, and an open brep stops the command. Every point is tested with
 * IsPointInside, and the points outside are gathered along with their colors in matching order. A
 * new cloud built from them replaces the original, followed by a count of the removed points.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Corgi
{
    public class PointCloudDeleteInside : Command
    {
        public PointCloudDeleteInside()
        {
            Instance = this;
        }

        public static PointCloudDeleteInside Instance { get; private set; }

        public override string EnglishName => "pointCloudDeleteInside";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject getPC = new GetObject();
            getPC.SetCommandPrompt("select a pointCloud");
            getPC.GeometryFilter = Rhino.DocObjects.ObjectType.PointSet;
            getPC.GroupSelect = false;
            getPC.SubObjectSelect = false;
            getPC.EnableClearObjectsOnEntry(false);
            getPC.DeselectAllBeforePostSelect = true;
            // Get() takes a single object; anything other than an object pick cancels the command.
            GetResult pcGet = getPC.Get();
            if (pcGet != GetResult.Object) return Result.Cancel; //User cancelled Command.

            RhinoObject obj1 = getPC.Object(0).Object();
            Guid pcId = getPC.Object(0).ObjectId;
            PointCloud pc = (PointCloud)obj1.Geometry;

            GetObject getBRep = new GetObject();
            getBRep.SetCommandPrompt("select a closed Polysurface");
            getBRep.GeometryFilter = ObjectType.Brep;
            getBRep.GroupSelect = false;
            getBRep.SubObjectSelect = false;
            getBRep.DeselectAllBeforePostSelect = false;
            GetResult r = getBRep.Get();
            if (r != GetResult.Object) return Result.Cancel; //User cancelled Command.

            RhinoObject obj = getBRep.Object(0).Object();
            Brep brep = (Brep)obj.Geometry;
            // IsPointInside needs a closed brep to tell inside from outside, so open ones are
            // refused.
            if (!brep.IsSolid)
            {
                RhinoApp.WriteLine("selected polysurface is not closed");
                return Result.Failure;
            }
            RhinoApp.WriteLine("threads processing");
            bool hasColor = pc.ContainsColors;
            Point3d[] points = pc.GetPoints();
            System.Drawing.Color[] colors = pc.GetColors();
            List<Point3d> outsidePointsTemp = new List<Point3d>();
            List<System.Drawing.Color> outsideColorsTemp = new List<System.Drawing.Color>();
            double toll = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Passed as strictlyIn, so points lying on the surface within tolerance count as not
            // inside and are kept.
            bool walls = true;
            List<int> indexesToRemove = new List<int>();

            // Colors are added in step with their points, and only when the cloud has colors, so
            // outsideColorsTemp[i] matches the i-th kept point.
            for (int i = 0; i < points.Length; i++)
            {
                if (!brep.IsPointInside(points[i], toll, walls))
                {
                    outsidePointsTemp.Add(points[i]);
                    if (hasColor) outsideColorsTemp.Add(colors[i]);
                }
            }

            // The new cloud follows the order of outsidePointsTemp, which lets the colors be
            // copied back by index.
            PointCloud newPC = new PointCloud(outsidePointsTemp);

            if (hasColor)
            {
                for (int i = 0; i < newPC.Count; i++)
                {
                    newPC[i].Color = outsideColorsTemp[i];
                }

            }



            RhinoDoc.ActiveDoc.Objects.Replace(pcId, newPC);
            // The removed count is the original total minus the kept points; for example, 10000
            // points with 9200 kept reports "clipped 800 points".
            RhinoApp.WriteLine("clipped " + (points.Length - outsidePointsTemp.Count).ToString() + " points");

            return Result.Success;
        }
    }
}
