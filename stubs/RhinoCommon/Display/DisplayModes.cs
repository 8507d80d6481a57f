// Stand-in for RhinoCommon's display modes (Rhino.Display.DisplayModeDescription): Rhino's built-in modes, found
// by their English names ignoring case. Display is plain: a mode is its name; it changes nothing drawn.
using System;
using System.Linq;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] BuiltIn = new[]
            { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced", "Monochrome", "Ambient Occlusion" }
            .Select(name => new DisplayModeDescription(name)).ToArray();
        DisplayModeDescription(string englishName) { EnglishName = englishName; }
        public string EnglishName { get; }
        /// <summary>A mode's id is made from its name.</summary>
        public Guid Id => new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(EnglishName)));
        public static Guid AmbientOcclusionId => FindByName("Ambient Occlusion").Id;
        public static DisplayModeDescription GetDisplayMode(Guid id) => BuiltIn.FirstOrDefault(m => m.Id == id);
        public static DisplayModeDescription FindByName(string englishName) =>
            BuiltIn.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }
}
