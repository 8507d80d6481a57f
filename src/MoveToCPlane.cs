/*
 * Moves each selected object vertically so the bottom of its bounding box sits at the height where
 * the active construction plane passes under the box's center. A vertical line through the center
 * is intersected with the plane. The object is then translated along world Z by the difference
 * between that height and the box's minimum Z. Redrawing is suspended while objects move.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;

namespace Corgi
{
    public class MoveToCPlane : Command
    {
        public MoveToCPlane()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static MoveToCPlane Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "MoveToCPlane"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoView vie = doc.Views.ActiveView;
            Plane cplaney = vie.MainViewport.ConstructionPlane();
            ObjRef[] objs;
            
            Result rc = RhinoGet.GetMultipleObjects("select geometry", false,
          ObjectType.AnyObject, out objs);
            if (rc != Result.Success || objs == null || objs.Length < 1)
            {
                return Result.Cancel;
            }

            doc.Views.RedrawEnabled = false;
            for (int i = 0; i < objs.Length; i++)
            {
                BoundingBox bbo = objs[i].Geometry().GetBoundingBox(false);
                
                Point3d midpoint = bbo.Center;
                // Only the line's direction matters here: LinePlane gives the parameter on the
                // infinite line, so the plane may lie outside z -1..1.
                Line topline = new Line(new Point3d(midpoint.X, midpoint.Y, -1), new Point3d(midpoint.X, midpoint.Y, 1));

                double param;
                var intersects = Rhino.Geometry.Intersect.Intersection.LinePlane(topline, cplaney, out param);

                // A plane that contains the vertical direction gives no single intersection point,
                // so the object is skipped.
                if (!intersects)
                {
                    RhinoApp.WriteLine("object skipped: direction parallel to cplane");
                    continue;
                }
                Point3d newpos = topline.PointAt(param);

                Transform xfo = Transform.Translation(new Vector3d(0, 0, newpos.Z - bbo.Min.Z));
                doc.Objects.Transform(objs[i].ObjectId, xfo, true);

            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
