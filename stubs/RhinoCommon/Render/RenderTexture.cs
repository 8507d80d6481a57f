// Stand-in for RhinoCommon's RenderTexture (Rhino.Render): a texture's id and the image file it reads. So far
// only a File3dm makes them, one for each of its materials' bitmap textures.
using System;

namespace Rhino.Render
{
    public class RenderTexture
    {
        internal RenderTexture(string filename) { Filename = filename; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Filename { get; }
    }
}
