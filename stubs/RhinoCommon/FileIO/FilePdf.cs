// Stand-in for RhinoCommon's FilePdf (Rhino.FileIO): printing is plain. AddPage adds a blank page of the
// capture's paper size (its pixels at its resolution) that shows the capture's footer text, if any, at its
// foot (8 pt, a quarter inch in); Write writes those pages as a valid PDF 1.4 file (Helvetica, the footer's
// characters outside ASCII as "?").
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Display;

namespace Rhino.FileIO
{
    public class FilePdf
    {
        readonly List<(double Width, double Height, string Footer)> _pages = new List<(double, double, string)>();
        FilePdf() { }
        public static FilePdf Create() => new FilePdf();

        /// <summary>Adds a page for the capture as it is set now; the new page's number (from 1).</summary>
        public int AddPage(ViewCaptureSettings settings)
        {
            _pages.Add((settings.MediaSize.Width * 72.0 / settings.Resolution, settings.MediaSize.Height * 72.0 / settings.Resolution, settings.FooterText));
            return _pages.Count;
        }

        public void Write(string filename)
        {
            // objects: 1 catalog, 2 page tree, 3 font, then for each page its page and its content
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + _pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            };
            for (int i = 0; i < _pages.Count; i++)
            {
                var (width, height, footer) = _pages[i];
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(width) + " " + Num(height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                var content = string.IsNullOrEmpty(footer) ? "" : "BT /F1 8 Tf 18 12 Td (" + Escape(footer) + ") Tj ET\n";
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(filename, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        static string Escape(string text) =>
            new string(text.Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
