/*
 * Selects every object whose user text has the key "Name" with the value "Arrow". It gathers their
 * ids into one array, selects them in a single call and then redraws.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;

namespace Corgi
{
    public class SelArrow : Command
    {
        public SelArrow()
        {
            Instance = this;
        }

        public static SelArrow Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "SelArrow"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            //***** Find Objects
            string key = "Name";
            string value = "Arrow";

            // The final true makes the match case-sensitive, so "arrow" or "name" do not match.
            RhinoObject[] foundObjs = doc.Objects.FindByUserString(key, value, true);

            //***** Select Objects

            Guid[] toSelect = new Guid[foundObjs.Length];

            for (int i = 0; i < foundObjs.Length; i++)
            {
                toSelect[i] = foundObjs[i].Id;
            }

            doc.Objects.Select(toSelect);

            // Redraw is switched back on before redrawing so the new selection shows even if
            // drawing was disabled beforehand.
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
