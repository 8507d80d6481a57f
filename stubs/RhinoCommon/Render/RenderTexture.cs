// Stand-in for RhinoCommon's RenderTexture (Rhino.Render): a texture's id and the image file it reads (a File3dm
// makes them for its materials' bitmap textures, a basic material for its diffuse one). Its evaluator reads the
// image (System.Drawing) and gives the nearest pixel's colour at (u, v), repeating, v up from the image's bottom.
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Render
{
    public class RenderTexture
    {
        internal RenderTexture(string filename) { Filename = filename; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Filename { get; }

        public enum TextureEvaluatorFlags { None = 0, Normal = 0, DisableFiltering = 1, DisableLocalMapping = 2, DisableAdjustment = 4, DisableProjectionChange = 8 }
        public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => new TextureEvaluator(Filename);
    }

    public class TextureEvaluator : IDisposable
    {
        readonly string _path;
        Bitmap _image;
        internal TextureEvaluator(string path) { _path = path; }
        /// <summary>Reads the image; false when it cannot be read.</summary>
        public bool Initialize()
        {
            try { _image = _image ?? new Bitmap(_path); return true; }
            catch (Exception e) when (e is ArgumentException || e is System.IO.IOException) { return false; }
        }
        public Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy)
        {
            if (!Initialize()) return Color4f.Black;
            int Wrap(double t, int n) => Math.Min(n - 1, (int)Math.Floor((t - Math.Floor(t)) * n));
            return new Color4f(_image.GetPixel(Wrap(uvw.X, _image.Width), _image.Height - 1 - Wrap(uvw.Y, _image.Height)));
        }
        public void Dispose() { _image?.Dispose(); _image = null; }
    }
}

namespace Rhino.Display
{
    public struct Color4f
    {
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
        public static Color4f Black => new Color4f(0, 0, 0, 1);
        public Color AsSystemColor() => Color.FromArgb((int)Math.Round(A * 255), (int)Math.Round(R * 255), (int)Math.Round(G * 255), (int)Math.Round(B * 255));
    }
}
