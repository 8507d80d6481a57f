/*
 * Switches view redrawing back on and redraws all views. This brings the display back when redraw
 * has been left off, as other commands here turn it off while they work.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Corgi
{
    public class Regen : Command
    {
        public Regen()
        {
            Instance = this;
        }

        public static Regen Instance { get; private set; }

        public override string EnglishName => "Regen";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
