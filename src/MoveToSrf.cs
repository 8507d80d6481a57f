/*
 * Drops each selected object onto chosen base Breps. The bottom center of the object's bounding
 * box is projected along world Z onto the bases, and the object is translated so that this point
 * lands on the first projected point. Objects whose point does not project stay where they are,
 * and non-Brep bases are skipped with a message. Redrawing is suspended during the moves and
 * restored at the end.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;

namespace Corgi
{
    public class MoveToSrf : Command
    {
        public MoveToSrf()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static MoveToSrf Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "MoveToSrf"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoView vie = doc.Views.ActiveView;
            Plane cplaney = vie.MainViewport.ConstructionPlane();

            GetObject movables = new GetObject();
            movables.SetCommandPrompt("select geometry to move");
            movables.GroupSelect = true;
            movables.GeometryFilter = ObjectType.AnyObject;
            movables.GetMultiple(1, 0);

            if (movables.CommandResult() != Result.Success)
                return movables.CommandResult();

            ObjRef[] mvin = movables.Objects();
            doc.Objects.UnselectAll();
            GetObject projections = new GetObject();
            projections.SetCommandPrompt("select base srf");

            // Only Brep objects are offered as bases, so both surfaces and polysurfaces qualify.
            projections.GeometryFilter = ObjectType.Brep;
            projections.GroupSelect = true;
            projections.GetMultiple(1, 0);

            if (projections.CommandResult() != Result.Success)
                return projections.CommandResult();

            ObjRef[] mvat = projections.Objects();
            doc.Objects.UnselectAll();

            doc.Views.RedrawEnabled = false;

            List<Brep> baseb = new List<Brep>();
            for (int i = 0; i < mvat.Length; i++)
            {
                Brep baseBrep = mvat[i].Geometry() as Brep;
                if (baseBrep == null)
                {
                    RhinoApp.WriteLine("skipped non-surface base object");
                }

                else
                    baseb.Add(baseBrep);
            }

            for (int i = 0; i < mvin.Length; i++)
            {
                BoundingBox bbo = mvin[i].Geometry().GetBoundingBox(false);
                Point3d midpoint = bbo.Center;
                // The bottom center uses the box center's X and Y with the box's lowest Z.
                midpoint.Z = bbo.Min.Z;

                List<Point3d> projector = new List<Point3d>();
                projector.Add(midpoint);

                // All base Breps are tested in one call. When several are hit, only the first
                // returned point is used.
                Point3d[] projected = Rhino.Geometry.Intersect.Intersection.ProjectPointsToBreps(baseb, projector, Vector3d.ZAxis, doc.ModelAbsoluteTolerance);
                                
                if (projected.Length != 0)
                {
                    // The translation carries the bottom center exactly onto the projected point.
                    // Passing true replaces the object rather than leaving a copy.
                    Transform xfo = Transform.Translation(projected[0] - midpoint);
                    doc.Objects.Transform(mvin[i].ObjectId, xfo, true);
                }


            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
