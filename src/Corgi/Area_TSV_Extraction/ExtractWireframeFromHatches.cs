/*
 * Adds the boundary curves of hatches to the document as separate curve objects and leaves the
 * hatches in place. The hatches come from the user's pick or, when none is returned, from every
 * hatch in the document, including hidden, locked and reference ones. For each hatch, the outer
 * and inner boundary loops are added with the hatch's attributes.
 */
using System;
using Rhino;
using Eto.Drawing;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects.Tables;

namespace Corgi
{
    public class ExtractWireframeFromHatches : Command
    {
        public ExtractWireframeFromHatches()
        {
            Instance = this;
        }
        public static ExtractWireframeFromHatches Instance { get; private set; }

        public override string EnglishName => "ExtractWireframeFromHatches";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] objRefs = null;
            Rhino.DocObjects.RhinoObject[] rhobjs = null;
            // The true flag allows finishing with no selection, which leaves objRefs null.
            if (mode == RunMode.Interactive)
            {
                var getRc = RhinoGet.GetMultipleObjects("select hatches", true, ObjectType.Hatch, out objRefs);
                if (getRc == Result.Cancel)
                    return Result.Cancel;
                else if (getRc == Result.Failure)
                    return Result.Failure;
            }

            // A null objRefs (a scripted run or an empty pick) falls back to all hatches, whatever
            // their visibility, lock state or reference status.
            if (objRefs == null)
            {
                var findsettings = new ObjectEnumeratorSettings
                {
                    ObjectTypeFilter = ObjectType.Hatch,
                    ReferenceObjects = true,
                    HiddenObjects = true,
                    VisibleFilter = false,
                    LockedObjects = true
                };
                rhobjs = doc.Objects.FindByFilter(findsettings);
            } else
            {
                rhobjs = new Rhino.DocObjects.RhinoObject[objRefs.Length];
                for(int i = 0; i < objRefs.Length; i++)
                {
                    rhobjs[i] = objRefs[i].Object();
                }
            }

            for(int i = 0; i < rhobjs.Length; i++)
            {
                var hatch = rhobjs[i].Geometry as Hatch;
                // Get3dCurves(true) returns the outer boundary loops and Get3dCurves(false)
                // returns the inner hole loops, so the two calls together add every boundary.
                var crvs = hatch.Get3dCurves(true);
                // Passing the hatch's attributes gives each new curve the same layer and other
                // attribute settings as its hatch.
                var attrs = rhobjs[i].Attributes;
                for(int j = 0; j < crvs.Length; j++)
                {
                    doc.Objects.AddCurve(crvs[j], attrs);
                }
                var outerCrvs = hatch.Get3dCurves(false);
                for (int j = 0; j < outerCrvs.Length; j++)
                {
                    doc.Objects.AddCurve(outerCrvs[j], attrs);
                }
            }
            return Result.Success;
        }
    }
}
