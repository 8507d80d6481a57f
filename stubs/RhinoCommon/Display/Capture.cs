// Stand-in for RhinoCommon's view captures (Rhino.Display.ViewCapture, ViewCaptureSettings, ZBufferCapture).
// Captures are plain: a view captures to a blank bitmap of its size (RhinoView.CaptureToBitmap), its depth to a
// white one (ZBufferCapture: all at the far plane); a capture of
// a layout is a blank bitmap of its paper at the settings' resolution, white, or clear without a background,
// with the settings' footer text at its foot (8 pt, a quarter inch in), as a print of it shows.
using System.Drawing;

namespace Rhino.Display
{
    public class ViewCapture
    {
        public static Bitmap CaptureToBitmap(ViewCaptureSettings settings)
        {
            var bitmap = new Bitmap(settings.MediaSize.Width, settings.MediaSize.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(settings.DrawBackground ? Color.White : Color.Transparent);
                if (!string.IsNullOrEmpty(settings.FooterText))
                    using (var font = new Font(FontFamily.GenericSansSerif, (float)settings.Resolution * 8 / 72, GraphicsUnit.Pixel))
                        g.DrawString(settings.FooterText, font, Brushes.Black, (float)settings.Resolution / 4, bitmap.Height - (float)settings.Resolution * 20 / 72);
            }
            return bitmap;
        }
    }

    public class ViewCaptureSettings
    {
        public enum ColorMode { PrintColor }

        /// <summary>The layout's paper at a resolution in dots per inch.</summary>
        public ViewCaptureSettings(RhinoPageView sourcePageView, double dpi)
        {
            var inches = RhinoMath.UnitScale(sourcePageView.Document.PageUnitSystem, UnitSystem.Inches);
            MediaSize = new Size((int)System.Math.Round(sourcePageView.PageWidth * inches * dpi), (int)System.Math.Round(sourcePageView.PageHeight * inches * dpi));
            Resolution = dpi;
        }
        /// <summary>The capture's size in pixels.</summary>
        internal Size MediaSize { get; }
        internal double Resolution { get; }
        /// <summary>
        /// These flags are stored but never read here, so they do not change the bitmap; in
        /// RhinoCommon they decide what the capture draws.
        /// </summary>
        public bool RasterMode { get; set; } = true;
        public ColorMode OutputColor { get; set; }
        public bool DrawBackground { get; set; } = true;
        public bool DrawBackgroundBitmap { get; set; } = true;
        public bool DrawClippingPlanes { get; set; } = true;
        public bool DrawAxis { get; set; } = true;
        public string FooterText { get; set; }
    }

    /// <summary>The viewport's depth in gray; nothing is drawn here, so every pixel is at the far plane (white).</summary>
    public class ZBufferCapture : System.IDisposable
    {
        readonly RhinoViewport _viewport;
        public ZBufferCapture(RhinoViewport viewport) { _viewport = viewport; }
        public Bitmap GrayscaleDib()
        {
            var bitmap = new Bitmap(_viewport.Bounds.Width, _viewport.Bounds.Height);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            return bitmap;
        }
        /// <summary>
        /// Nothing is freed here; RhinoCommon's ZBufferCapture releases its native depth buffer on
        /// Dispose.
        /// </summary>
        public void Dispose() { }
    }
}
