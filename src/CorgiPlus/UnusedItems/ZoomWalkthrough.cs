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
            var loc = vp.CameraTarget;
            var target = vp.CameraLocation;
            var dir = loc - target;

            dir.Unitize();
            dir *= 20;
            vp.SetCameraTarget(target + dir, true);

            return Result.Success;
        }
    }
}
