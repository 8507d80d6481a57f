// Stand-in for RhinoCommon's RenderTexture (Rhino.Render): a texture's id and the image file it reads. The
// host saves no textures, so none is made yet.
using System;

namespace Rhino.Render
{
    public abstract class RenderTexture
    {
        public Guid Id { get; protected set; }
        public string Filename { get; protected set; }
    }
}
