/*
 * Aims the active viewport's camera straight at a chosen clipping plane. After one clipping plane
 * is picked, with reference objects allowed, the active viewport is added to the viewports that
 * plane clips. The camera is then placed on the plane's normal, looking back at the plane's
 * origin.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace RhinoCommands
{
    public class OrientCameraToClippingPlane : Command
    {
        static OrientCameraToClippingPlane _instance;
        public OrientCameraToClippingPlane()
        {
            _instance = this;
        }

        ///<summary>The only instance of the OrientCameraToClippingPlane command.</summary>
        public static OrientCameraToClippingPlane Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "OrientCameraToClippingPlane";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select clipping plane");
            go.ReferenceObjectSelect = true;
            go.SubObjectSelect = true;
            go.GroupSelect = false;
            go.GeometryFilter = ObjectType.ClipPlane;


            // Minimum and maximum are both 1, so exactly one plane is taken.
            go.GetMultiple(1, 1);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var objref = go.Object(0);

            var cpo = objref.Object() as ClippingPlaneObject;
            var cps = objref.ClippingPlaneSurface();

            var pl = cps.Plane;
            var viewport = doc.Views.ActiveView.ActiveViewport;

            // The second argument commits the change to the document.
            cpo.AddClipViewport(viewport,true);


            // PointAt(0,0,700) lies 700 units along the plane's Z axis; for example, a plane at
            // the world origin facing +Z puts the camera at (0,0,700) with its target at (0,0,0).
            viewport.SetCameraLocations(pl.PointAt(0,0,700), pl.Origin);

            return Result.Success;
        }
    }
}
