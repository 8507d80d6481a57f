/*
 * Sets the active viewport's plan view and construction plane from a picked curve, using only the
 * curve's start and end points. The start point becomes the origin. A non-vertical chord becomes
 * the X axis; a vertical chord becomes the Y axis, with world X kept as the X axis.
 */
using System;
using Rhino.PlugIns;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Forms;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino.Display;

namespace Corgi
{
    public class CPlaneFromLine : Command
    {
        public CPlaneFromLine()
        {
            Instance = this;
        }

        public static CPlaneFromLine Instance { get; private set; }

        public override string EnglishName
        {
            get { return "CPlaneFromLine"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command will set cPlane", EnglishName);

            GetObject go = new GetObject();
            go.SetCommandPrompt("select a curve");
            go.GeometryFilter = ObjectType.Curve;
            go.GroupSelect = false;
            go.SubObjectSelect = false;
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;

            GetResult rc = go.Get();
            if (rc != GetResult.Object)
                return Result.Cancel;

            // The geometry filter admits only curves, so the cast holds; only the straight chord
            // from start to end is used, whatever the curve's shape in between.
            var rhObject = go.Object(0).Object();
            var line = (Curve)rhObject.Geometry;

            var lineVec = line.PointAtEnd - line.PointAtStart;
            lineVec.Unitize();

            bool defaultXDirection = true;

            // Only a unit chord whose Z component has magnitude exactly 1 counts as vertical; any
            // slight tilt takes the other branch.
            if (Math.Abs(lineVec * Vector3d.ZAxis) < 1.0) // if line not vertical derive the cPlane xAxis from it
            {
                defaultXDirection = false;
            }

            Vector3d xAxis;
            Plane newCPlane;

            if (defaultXDirection)
            {
                xAxis = Vector3d.XAxis;
                newCPlane = new Plane(line.PointAtStart, xAxis, lineVec);
            }
            else
            {
                // Crossing with world Z gives a horizontal vector perpendicular to the chord; for
                // a chord along (1,0,0) it is (0,-1,0).
                xAxis = Vector3d.CrossProduct(lineVec, Vector3d.ZAxis);
                newCPlane = new Plane(line.PointAtStart, lineVec, xAxis);
            }

            var view = doc.Views.ActiveView;
            // The final true also makes this plane the viewport's construction plane.
            view.MainViewport.SetToPlanView(newCPlane.Origin, newCPlane.XAxis, newCPlane.YAxis, true);

            return Result.Success;
        }
    }
}
