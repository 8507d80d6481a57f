// Stand-in for RhinoCommon's view captures (Rhino.Display.ViewCapture, ZBufferCapture). Captures are plain: a
// view captures to a blank bitmap of its size (RhinoView.CaptureToBitmap).
namespace Rhino.Display
{
    public class ViewCapture
    {
    }

    public class ZBufferCapture
    {
        public ZBufferCapture(RhinoViewport viewport) { }
    }
}
