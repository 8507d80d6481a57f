/*
 * Cuts holes in surfaces by adding each picked curve as an inner loop on the first face of a
 * surface, then replacing that surface in the document with the result. Every picked surface
 * receives every picked curve.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;

namespace Corgi
{
    public class Perforations : Command
    {
        public Perforations()
        {
            Instance = this;
        }
        ///<summary>The only instance of the Perfs command.</summary>
        public static Perforations Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "Perforations";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Result rc;
            ObjRef[] srfObjRefs;
            // The return value is ignored, so a null array is the only cancel check for this
            // prompt.
            RhinoGet.GetMultipleObjects("select base surface (must be planar)", false, ObjectType.Brep, out srfObjRefs);
            if (srfObjRefs == null)
            {
                return Result.Nothing;
            }

            ObjRef[] crvObjRefs;
            rc = RhinoGet.GetMultipleObjects("select curves for perforations", false, ObjectType.Curve, out crvObjRefs);
            if (rc != Result.Success || crvObjRefs == null)
            {
                return Result.Cancel;
            }

            // Redraw stays off for the loop and is turned back on after it.
            doc.Views.RedrawEnabled = false;
            for (int i = 0; i < srfObjRefs.Length; i++)
            {
                // The picked Brep is appended into a new Brep, which is edited here and then
                // swapped in through Replace.
                Brep brep = new Brep();
                brep.Append(srfObjRefs[i].Brep());
                for (int j = 0; j < crvObjRefs.Length; j++)
                {
                    List<Curve> curves = new List<Curve>();
                    curves.Add(crvObjRefs[j].Curve());
                    // Each curve goes onto face 0 only and is used exactly as picked.
                    brep.Loops.AddPlanarFaceLoop(0, BrepLoopType.Inner, curves);
                }
                brep.Faces[0].RebuildEdges(doc.ModelAbsoluteTolerance, true, true);
                brep.Compact();
                // An invalid result is dropped without a message, and the original surface stays.
                if (brep.IsValid)
                {
                    doc.Objects.Replace(srfObjRefs[i], brep);
                }
            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
