// Stand-in for RhinoCommon's display modes (Rhino.Display.DisplayModeDescription): Rhino's built-in modes, found
// by their English names ignoring case. Display is plain: a mode is its name; it changes nothing drawn.
using System;
using System.Linq;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] BuiltIn = new[]
            { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced", "Monochrome" }
            .Select(name => new DisplayModeDescription(name)).ToArray();
        DisplayModeDescription(string englishName) { EnglishName = englishName; }
        public string EnglishName { get; }
        public static DisplayModeDescription FindByName(string englishName) =>
            BuiltIn.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }
}
