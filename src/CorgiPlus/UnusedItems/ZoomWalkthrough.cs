/*
 * Moves the camera target of the active view's main viewport to a point 20 units ahead of the
 * camera along its current viewing direction. It reads the viewport from the active document
 * rather than from the doc argument.
 */
using Rhino;
using Rhino.Commands;

namespace RhinoCommands
{
    public class ZoomWalkthrough : Command
    {
        static ZoomWalkthrough _instance;
        public ZoomWalkthrough()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ZoomWalkthrough command.</summary>
        public static ZoomWalkthrough Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "ZoomWalkthrough";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var vp = RhinoDoc.ActiveDoc.Views.ActiveView.MainViewport;
            var target = vp.CameraTarget;
            var loc = vp.CameraLocation;
            var dir = target - loc;

            // Unitizing and then scaling sets the new target exactly 20 units from the camera
            // whatever the old distance was; a target 100 units away ends up 20 away.
            dir.Unitize();
            dir *= 20;
            vp.SetCameraTarget(loc + dir, true);

            return Result.Success;
        }
    }
}
