using System;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;

namespace Corgi
{
    /// <summary>
    /// our implementation of the rhino "Paste to Cplane" command
    /// </summary>
    [System.Runtime.InteropServices.Guid("8027F680-3645-4EFA-A3C1-34768C386BA6"), CommandStyle(Style.ScriptRunner)]
    public class PasteToCplane : Command
    {
        public PasteToCplane()
        {
            Instance = this;
        }

        ///<summary>The only instance of the PasteToCplane command.</summary>
        public static PasteToCplane Instance { get; private set; }
        
        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "PasteToCplane";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {            

            //add a marker point so that the pasted objects can be found by serial number
            var nextSerialNumber = RhinoObject.NextRuntimeSerialNumber;
            // The marker takes the serial number read just before, so Find returns it.
            // AllObjectsSince(serial + 1) then returns only what Paste added, without the marker.
            var originPoint = doc.Objects.AddPoint(Point3d.Origin);
            var markerPoint = doc.Objects.Find(nextSerialNumber);

            RhinoApp.RunScript("_Paste", true);

            // When Paste does not succeed, the marker is removed and nothing else changes.
            if (Result.Success != Command.LastCommandResult)
            {
                //Successful completion is not the only way to stop this command, but it is the only time where we need to change behavior
                RhinoApp.WriteLine("last command result error");
                doc.Objects.Delete(markerPoint);
                return Result.Nothing;
            }

            var nextSerialNumber2 = RhinoObject.NextRuntimeSerialNumber;


            var pastedGeometry = doc.Objects.AllObjectsSince(nextSerialNumber + 1);
            BoundingBox pastedBBox = BoundingBox.Empty;
            for (int i = 0; i < pastedGeometry.Length; i++)
            {
                BoundingBox objBBox = pastedGeometry[i].Geometry.GetBoundingBox(false);
                pastedBBox = BoundingBox.Union(pastedBBox, objBBox);
            }
           
            // GetCorners puts the minimum corner at 0, the +X corner at 1 and the +Y corner at 3,
            // giving a world-aligned frame at the box's lower corner. Example: box (2,3,0)-(5,7,1)
            // gives origin (2,3,0), X toward (5,3,0) and Y toward (2,7,0). Zero X or Y extent
            // gives no valid plane.
            var origin = pastedBBox.GetCorners()[0];
            var boundingBoxPoints = pastedBBox.GetCorners();
            
            RhinoView view = doc.Views.ActiveView;
            Point2d mouseScreenSpace = Rhino.UI.MouseCursor.Location;
            Point2d screenPoint = view.ScreenToClient(mouseScreenSpace);
            RhinoViewport viewport = view.ActiveViewport;
            Transform screenToWorld = viewport.GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            var cplane = view.MainViewport.ConstructionPlane();
            Plane pastedPlane = new Plane(origin, boundingBoxPoints[1], boundingBoxPoints[3]);

            // Maps that corner and the world axes onto the active cplane's origin and axes.
            Transform CPlaneToCPlane = Transform.PlaneToPlane(pastedPlane, cplane);
            for (int i = 0; i < pastedGeometry.Length; i++)
            {
                // Passing true replaces the pasted objects rather than copying them.
                Guid objRef = doc.Objects.Transform(pastedGeometry[i], CPlaneToCPlane, true);
            }

            doc.Objects.Delete(markerPoint);

            // Starts Move with 0,0,0 already entered as the base point. The user then picks the
            // destination.
            RhinoApp.RunScript("_Move 0,0,0 ", true);

            doc.Views.RedrawEnabled = true;

            return Result.Success;
        }
    }
}
