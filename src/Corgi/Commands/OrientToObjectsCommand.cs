/*
 * Copies a set of picked objects onto each of several target curves, orienting each copy by planes
 * built from the curves. The user picks the objects, then one source curve, then any number of
 * target curves, in that order. TryCreatePlaneFromCurveTangent turns each curve into a plane at
 * its start point, and each target gets a plane-to-plane copy of all picked objects. All copies go
 * into one new group, and when more than one object was picked, the copies for each target also
 * get their own group. The originals are deleted at the end.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.DocObjects.Tables;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Forms;

namespace Corgi
{
    public class OrientToObjectsCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Set by the constructor so other code can reach the command object that Rhino creates.
        /// </summary>
        public static OrientToObjectsCommand Instance { get; private set; }
        public override string EnglishName => "OrientToObjects";

        public OrientToObjectsCommand() => Instance = this;

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Fixed at false here, so the originals are always deleted once any copy exists.
            bool testMode = false;

            //step 1: selecting the objects to be oriented to axis
            var goA = new GetObject();
            goA.SetCommandPrompt("Select Objects to Transform");
            goA.GeometryFilter = Rhino.DocObjects.ObjectType.AnyObject;
            goA.GroupSelect = true;
            goA.SubObjectSelect = false;
            // Requires at least one object, with no upper limit.
            goA.GetMultiple(1, 0);

            if (goA.CommandResult() != Rhino.Commands.Result.Success)
            {
                return goA.CommandResult();
            }
            var objectsToBeMoved = goA.Objects();

            // Clears the selection so the next prompts start with nothing selected.
            doc.Objects.UnselectAll();

            //step 2: select the source curve that the others will orient from
            var goB = new GetObject();
            goB.SetCommandPrompt("Select Object 1 (source)");
            goB.GeometryFilter = ObjectType.Curve;
            goB.SubObjectSelect = false;
            goB.Get();
            if (goB.CommandResult() != Rhino.Commands.Result.Success)
                return goB.CommandResult();

            // A null or non-curve geometry fails the plane check below, which ends the command
            // with Failure.
            var crv = goB.Object(0).Geometry() as Curve;
            if (!TryCreatePlaneFromCurveTangent(crv, out var fromPlane))
                return Rhino.Commands.Result.Failure;

            doc.Objects.UnselectAll();

            //step 3: select the target curves to where the selected objects should be moved
            var goTgtPlane = new GetObject();
            goTgtPlane.SetCommandPrompt("Select Objects 2 (target)");
            goTgtPlane.GeometryFilter = ObjectType.Curve;
            goTgtPlane.GroupSelect = true;  
            goTgtPlane.SubObjectSelect = false;
            goTgtPlane.GetMultiple(1, 0);
            if (goTgtPlane.CommandResult() != Rhino.Commands.Result.Success)
                return goTgtPlane.CommandResult();

            //step 4/5: tranform objects loop
            var newGroupIndex = doc.Groups.Add();
            var newGeoIDs = new List<Guid>();

            foreach (var objRef in goTgtPlane.Objects())
            {
                var tgtPlaneCurve = objRef.Geometry() as Curve;

                // A target whose plane cannot be built is skipped instead of failing the whole
                // command.
                if (!TryCreatePlaneFromCurveTangent(tgtPlaneCurve, out var toPlane))
                    continue;
                var transform1 = Transform.PlaneToPlane(fromPlane, toPlane);

                // The 0 is only a placeholder; it is used only when a per-target group is created
                // below.
                var newSubGroupIndex = 0;
                if (goA.ObjectCount > 1)
                    newSubGroupIndex = doc.Groups.Add();

                foreach (var oldGeo in objectsToBeMoved)
                {
                    // Passing false keeps the original and produces a copy; Guid.Empty marks a
                    // failed transform, and that copy is skipped.
                    var newGeoID = doc.Objects.Transform(oldGeo.ObjectId, transform1, false);
                    if (newGeoID != Guid.Empty)
                    {
                        newGeoIDs.Add(newGeoID);
                        if (goA.ObjectCount > 1)
                            doc.Groups.AddToGroup(newSubGroupIndex, newGeoID);
                    }
                }
            }

            // If no copies were made at all, the command ends with Failure, the new group stays
            // empty and the originals are kept.
            if (newGeoIDs.Count == 0)
                return Rhino.Commands.Result.Failure;

            foreach (var newGeoID in newGeoIDs)
            {
                doc.Groups.AddToGroup(newGroupIndex, newGeoID);
            }

            if (!testMode)
            {
                foreach (var oldGeo in objectsToBeMoved)
                {
                    // Originals are deleted only after all copies exist, because every target
                    // copies from them.
                    doc.Objects.Delete(oldGeo, true);
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("Transformation applied."); 

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Builds a plane at the curve start with the start tangent as X and tangent × world Z as
        /// Y. For a tangent along world X, (1,0,0) × (0,0,1) = (0,-1,0), so Y points along negative
        /// world Y. A vertical tangent gives a zero cross product and falls back to world Y.
        /// </summary>
        public static bool TryCreatePlaneFromCurveTangent(Curve crv, out Plane plane)
        {
            plane = Plane.Unset;

            if (crv == null || !crv.IsValid)
                return false;

            Vector3d tangent = crv.TangentAtStart;
            // Unitize fails on a zero-length tangent, and the method then reports false.
            if (!tangent.Unitize())
                return false;

            Vector3d up = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            if (up.IsZero) up = Vector3d.YAxis;
            if (!up.Unitize())
                return false;

            Point3d origin = crv.PointAtStart;

            plane = new Plane(origin, tangent, up);
            return true;
        }
    }
}
