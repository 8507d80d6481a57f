// Stand-in for RhinoCommon's RenderSettings (Rhino.Render): the document's own settings (a change applies at
// once). Rendering is plain: the host's Render command renders the active viewport to a blank image.
namespace Rhino.Render
{
    public class RenderSettings
    {
        public enum RenderingSources { ActiveViewport }
        public RenderingSources RenderSource { get; set; } = RenderingSources.ActiveViewport;
    }
}
