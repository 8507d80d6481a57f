/*
 * Sets the application-wide viewport background to near-black RGB(20,20,20) and redraws the active
 * document's views.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;

namespace Corgi
{
    public class DarkMode : Command
    {
        public DarkMode()
        {
            Instance = this;
        }

        public static DarkMode Instance { get; private set; }

        public override string EnglishName
        {
            get { return "DarkMode"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // This is an application setting, so it affects every document's viewports, not only
            // doc.
            Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = Color.FromArgb(20, 20, 20);
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
