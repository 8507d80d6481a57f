/*
 * Opens documents with layers, layer states, named views, layouts, details and clipping planes,
 * runs the export and print commands, and checks the files they leave: PNG names, sizes and
 * content, and the pages of the written PDF. AssertPngs, HasInk and PdfPages read those files
 * back. AssertRestored checks that the active view, layer visibility and layer state list are the
 * document's own again afterwards. Further tests cover refusals when layouts, states, named views
 * or the far clipping layer are missing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Xunit;

namespace Corgi.Tests
{
    public class PrintingTests : HostTest
    {
        // two layer states, two named views; the document itself has Roof visible and Furniture hidden, unlocked
        const string States = "layer Walls\nlayer Roof\nlayer Furniture visible=false\n"
            + "layerstate Day Walls=visible Roof=visible Furniture=visible\nlayerstate Night Walls=visible Roof=hidden Furniture=hidden,locked\n";
        const string NamedViews = States + "namedview North 0,50,10 0,0,0 0,0,1 perspective 50\nnamedview Plan 0,0,100 0,0,0 0,1,0 parallel 50\n";
        /// <summary>
        /// View name before layer state name, in the ordinal order AssertPngs compares.
        /// </summary>
        static readonly string[] ViewStatePngs = { "North-Day.png", "North-Night.png", "Plan-Day.png", "Plan-Night.png" };
        // two layouts of 40 x 20 and 20 x 40 mm (472 x 236 pixels at 300 dpi); the first has a detail that two
        // clipping planes clip (one on the far clipping layer), the second a detail that one clips
        const string P = "11111111-0000-0000-0000-00000000000", D = "22222222-0000-0000-0000-00000000000", C = "33333333-0000-0000-0000-00000000000";
        const string Pages = "pageunits Millimeters\npage \"Plan A\" 40 20 id=" + P + "1\npage \"Plan B\" 20 40 id=" + P + "2\n";
        const string Sections = Pages
            + "detail 0,20 40,0 Top 0,0,100 0,0,0 0,1,0 parallel 50 0,0,0 1,0,0 0,1,0 Shaded unlocked 0 id=" + D + "1 page=" + P + "1\n"
            + "detail 0,40 20,0 Front 0,-100,0 0,0,0 0,0,1 parallel 50 0,0,0 1,0,0 0,0,1 Rendered unlocked 0 id=" + D + "2 page=" + P + "2\n"
            + "clippingplane 0,0,3 1,0,0 0,1,0 -5,5 -5,5 " + D + "1 id=" + C + "1 layer=Walls\n";
        const string FarPlanes = "clippingplane 0,0,10 1,0,0 0,-1,0 -5,5 -5,5 " + D + "1 id=" + C + "2 \"layer=Section Far Clipping\"\n"
            + "clippingplane 0,5,0 1,0,0 0,0,1 -5,5 -5,5 " + D + "2 id=" + C + "3 \"layer=Section Far Clipping\"\n";

        /// <summary>The folder holds these PNG files (no others) and each loads; the first is the size given.</summary>
        static void AssertPngs(string folder, Size first, params string[] names)
        {
            // The folder's PNG names, sorted ordinally, must equal names exactly, so any extra or
            // missing file fails; callers pass names already in that order.
            Assert.Equal(names, Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            foreach (var name in names)
                using (var png = new Bitmap(Path.Combine(folder, name))) Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, png.RawFormat);
            using (var png = new Bitmap(Path.Combine(folder, names[0]))) Assert.Equal(first, png.Size);
        }

        /// <summary>True when some pixel of the image is not clear.</summary>
        static bool HasInk(string path)
        {
            using (var png = new Bitmap(path))
                return Enumerable.Range(0, png.Height).Any(y => Enumerable.Range(0, png.Width).Any(x => png.GetPixel(x, y).A != 0));
        }

        static string[] PdfPages(string path)
        {
            var pdf = File.ReadAllText(path);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
            // Each match is a page object's MediaBox width and height followed by its content
            // stream, which is either empty or one text-showing line; the result joins the size
            // with that text, or with nothing.
            return Regex.Matches(pdf, @"/MediaBox \[0 0 ([\d.]+ [\d.]+)\][^\n]*\nendobj\n\d+ 0 obj\n<< /Length \d+ >>\nstream\n(?:BT [^\n]*?\(([^\n]*)\) Tj ET\n)?endstream")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
        }

        static void AssertRestored()
        {
            var viewport = Doc.Views.ActiveView.ActiveViewport;
            Assert.Equal("Perspective", viewport.Name);
            Assert.Equal(new Rhino.Geometry.Point3d(60, -80, 50), viewport.CameraLocation);
            Assert.True(Doc.Layers.FindName("Roof").IsVisible);
            // Furniture is back to hidden and unlocked, even though the Night state locks it.
            Assert.False(Doc.Layers.FindName("Furniture").IsVisible || Doc.Layers.FindName("Furniture").IsLocked);
            Assert.Equal(new[] { "Day", "Night" }, Doc.NamedLayerStates.Names);
        }

        [Fact]
        public void RenderNamedViewsArcticCapturesEachNamedViewInEachLayerStateThenRestores()
        {
            Open(NamedViews);
            // Two named views times two layer states give four captures.
            Assert.Contains("Captured 4 Arctic PNG files in " + PathIn("out"), Run("RenderNamedViewsArctic \"" + PathIn("out") + "\""));
            AssertPngs(PathIn("out"), new Size(800, 600), ViewStatePngs);
            AssertRestored();
            // The Arctic captures leave the viewport in Wireframe display mode.
            Assert.Equal("Wireframe", Doc.Views.ActiveView.ActiveViewport.DisplayMode.EnglishName);
        }

        [Fact]
        public void RenderNamedViewsLayerStatesRendersEachNamedViewInEachLayerStateThenRestores()
        {
            Open(NamedViews);
            Assert.Contains("Rendered 4 PNG files in " + PathIn("out"), Run("RenderNamedViewsLayerStates \"" + PathIn("out") + "\""));
            AssertPngs(PathIn("out"), new Size(800, 600), ViewStatePngs);
            AssertRestored();
            // Rendering leaves no render window behind to save.
            Assert.Contains("No render window is open.", Run("-SaveRenderWindowAs \"" + PathIn("late.png") + "\""));
        }

        [Fact]
        public void NamedViewExportsNeedViewsAndStatesRefuseCollidingNamesAndRememberTheFolder()
        {
            Open(States);
            Assert.Contains("needs at least one named view and one layer state", Run("RenderNamedViewsArctic \"" + PathIn("out") + "\""));
            Open(States + "namedview Plan 0,0,100 0,0,0 0,1,0 parallel 50\nnamedview Plan. 0,0,50 0,0,0 0,1,0 parallel 50\n");
            // Plan and Plan. both map to Plan-Day.png, so the command stops before writing any
            // file.
            Assert.Contains("Two view/layer-state pairs map to the same PNG: " + PathIn("out/Plan-Day.png"), Run("RenderNamedViewsArctic \"" + PathIn("out") + "\""));
            Assert.Empty(Directory.GetFiles(PathIn("out")));
            Open(NamedViews);
            Run("RenderNamedViewsLayerStates _Cancel");
            // After a cancelled run, _Enter accepts the folder remembered from the earlier run,
            // which is where the PNGs land.
            Run("RenderNamedViewsArctic _Enter");
            AssertPngs(PathIn("out"), new Size(800, 600), ViewStatePngs);
        }

        [Fact]
        public void PrintLayerStatesPdfPrintsEachLayoutInEachLayerStateToOnePdf()
        {
            Open(States + Pages);
            Assert.Contains("file saved as " + PathIn("states.pdf"), Run("PrintLayerStatesPDF \"" + PathIn("states.pdf") + "\""));
            var footer = PathIn("states-layout Plan {0}-layerState {1}.pdf");
            // Pages run layout by layout within each state. 40 × 20 mm at 300 dpi is 472 × 236
            // pixels, and 472 × 72 / 300 = 113.28 points wide by 236 × 72 / 300 = 56.64 high; each
            // page carries a footer naming its layout and state.
            Assert.Equal(new[] { "113.28 56.64 " + string.Format(footer, "A", "Day"), "56.64 113.28 " + string.Format(footer, "B", "Day"),
                "113.28 56.64 " + string.Format(footer, "A", "Night"), "56.64 113.28 " + string.Format(footer, "B", "Night") }, PdfPages(PathIn("states.pdf")));
            Assert.False(Doc.Layers.FindName("Roof").IsVisible); // the last state stays restored
        }

        [Fact]
        public void PrintLayerStatesPngSavesEachLayoutInEachLayerStateLabelledAsRemembered()
        {
            Open(States + Pages);
            // Three runs into prefixes b, a and c: No, then Yes, then _Enter, which reuses the
            // last answer.
            Run("PrintLayerStatesPNG No \"" + PathIn("b") + "\"");
            Assert.Contains("file saved as " + PathIn("a"), Run("PrintLayerStatesPNG Yes \"" + PathIn("a") + "\""));
            Run("PrintLayerStatesPNG _Enter \"" + PathIn("c") + "\"");
            var names = new[] { "Plan A-layerState Day", "Plan A-layerState Night", "Plan B-layerState Day", "Plan B-layerState Night" };
            AssertPngs(Dir, new Size(472, 236), "abc".SelectMany(run => names.Select(n => run + "-layout " + n + ".png")).ToArray());
            // Plan B is 20 × 40 mm, so its images are portrait, 236 × 472.
            using (var png = new Bitmap(PathIn("a-layout Plan B-layerState Night.png"))) Assert.Equal(new Size(236, 472), png.Size);
            Assert.True(HasInk(PathIn("a-layout Plan A-layerState Day.png")));
            // With No the layout image stays fully transparent.
            Assert.False(HasInk(PathIn("b-layout Plan A-layerState Day.png")));
            Assert.True(HasInk(PathIn("c-layout Plan A-layerState Day.png"))); // _Enter keeps the remembered Yes
        }

        [Fact]
        public void PrintSectionsPrintsThreePagesALayoutThenRestoresDisplayModesAndClippingPlanes()
        {
            Open(States + Sections + FarPlanes);
            Assert.Contains("file saved as " + PathIn("sections.pdf"), Run("PrintSections \"" + PathIn("sections") + "\""));
            // Three pages for each of the two layouts, at the same page sizes as above and with no
            // footer text.
            Assert.Equal(new[] { "113.28 56.64 ", "113.28 56.64 ", "113.28 56.64 ", "56.64 113.28 ", "56.64 113.28 ", "56.64 113.28 " }, PdfPages(PathIn("sections.pdf")));
            var details = Doc.Views.GetPageViews().SelectMany(p => p.GetDetailViews()).ToArray();
            Assert.Equal(new[] { "Shaded", "Rendered" }, details.Select(d => d.Viewport.DisplayMode.EnglishName));
            Guid[] Clipped(string plane) => ((ClippingPlaneObject)Doc.Objects.FindId(Guid.Parse(C + plane))).ClippingPlaneGeometry.ViewportIds();
            // After printing, planes 1 and 2 clip detail 1 again and plane 3 clips detail 2.
            Assert.Equal(new[] { Guid.Parse(D + "1"), Guid.Parse(D + "1"), Guid.Parse(D + "2") }, new[] { "1", "2", "3" }.SelectMany(Clipped));
        }

        [Fact]
        public void PrintingNeedsLayoutsAndLayerStatesAndSectionsTheFarClippingLayer()
        {
            Open(States);
            // Without layouts this run writes nothing, and without layer states neither does the
            // next; the final check finds no x file at all.
            Run("PrintLayerStatesPDF \"" + PathIn("x.pdf") + "\"");
            Open(Pages);
            Run("PrintLayerStatesPNG No \"" + PathIn("x") + "\"");
            Open(States + Sections);
            Assert.Contains("layer \"Section Far Clipping\" not found", Run("PrintSections \"" + PathIn("x.pdf") + "\""));
            Assert.Empty(Directory.GetFiles(Dir, "x*"));
        }
    }
}
