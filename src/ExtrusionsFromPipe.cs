/*
 * Replaces selected polysurfaces that look like simple pipes with capped cylinder extrusions. A
 * brep qualifies only with exactly three faces and two vertices. A circle must also be recoverable
 * from the outer loop of its face at index 1. The distance between its two vertices gives the
 * cylinder's length, and breps that fail any test are left in place.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using System;

namespace Corgi
{
    /// <summary>
    /// if the pipe has only 2 vertices then make an extrusion, otherwise nothing
    /// </summary>
    public class ExtrusionsFromPipe : Command
    {
        public ExtrusionsFromPipe()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ExtrusionsFromPipe command.</summary>
        public static ExtrusionsFromPipe Instance
        {
            get; private set;
        }

        public override string EnglishName => "ExtrusionsFromPipe";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] objRefs;
            // The false argument means an empty selection is not accepted. Any result other than
            // Success ends the command as Cancel.
            Result rc = RhinoGet.GetMultipleObjects("select pipes", false, Rhino.DocObjects.ObjectType.PolysrfFilter, out objRefs);

            if (rc != Result.Success || objRefs == null)
                return Result.Cancel;

            // Drawing is suspended while objects are replaced and turned back on after the loop,
            // so a run that gets this far ends with one redraw.
            doc.Views.RedrawEnabled = false;

            for (int i = 0; i < objRefs.Length; i++)
            {
                Rhino.Geometry.Brep b = objRefs[i].Brep();

                if (b.Faces.Count == 3)
                {
                    if (b.Vertices.Count == 2)
                    {
                        var curve = b.Faces[1].OuterLoop.To3dCurve();
                        Rhino.Geometry.Circle c;

                        // A loop that is not a circle within tolerance is skipped, leaving that
                        // object unchanged.
                        if (!curve.TryGetCircle(out c))
                            continue;

                        double height = b.Vertices[0].Location.DistanceTo(b.Vertices[1].Location);

                        // The negative height builds the cylinder from the circle in the direction
                        // opposite the circle plane's normal.
                        Rhino.Geometry.Cylinder cylinder = new Rhino.Geometry.Cylinder(c, -height);

                        // Both caps are requested, so the replacement is a closed solid.
                        doc.Objects.Replace(objRefs[i].ObjectId, Rhino.Geometry.Extrusion.CreateCylinderExtrusion(cylinder, true, true));
                    }
                }
            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
