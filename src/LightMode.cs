using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Drawing;

namespace Corgi
{
    public class LightMode : Command
    {
        public LightMode()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static LightMode Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "LightMode"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // This is an application appearance setting, so it affects every view, not only this
            // document.
            Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = Color.FromArgb(255, 255, 255);
            // Drawing is enabled before redrawing so the new colour shows even if drawing was left
            // disabled.
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
