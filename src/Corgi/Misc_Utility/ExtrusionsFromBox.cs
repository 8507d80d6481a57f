/*
 * Replaces each picked brep with a capped box extrusion that encloses it, oriented to the plane of
 * the brep's first face. The box comes from the brep's bounding box measured in that plane, so a
 * rotated box-like brep yields an extrusion with the same rotation. Objects that fail any step are
 * reported and left unchanged.
 */
using Rhino.Input;
using Rhino.Commands;
using System;
using Rhino.DocObjects;
using Rhino;
using Rhino.Geometry;

namespace Corgi
{
    public class ExtrusionsFromBox : Command
    {
        public ExtrusionsFromBox()
        {
            Instance = this;
        }
        public static ExtrusionsFromBox Instance { get; private set; }

        public override string EnglishName => "ExtrusionsFromBox";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // Any object type can be picked, and non-breps are filtered out later. A failed or
            // cancelled pick ends the command.
            var rc = RhinoGet.GetMultipleObjects("select boxes", false, ObjectType.AnyObject, out ObjRef[] objrefs);
            if (rc != Result.Success || objrefs == null) return Result.Cancel;

            // Redraw is suspended during replacement and restored in finally, so an exception
            // cannot leave the views frozen.
            doc.Views.RedrawEnabled = false;

            try
            {
                for(int i = 0; i < objrefs.Length; i++)
                {
                    var brep = objrefs[i].Brep();
                    if(brep == null)
                    {
                        RhinoApp.WriteLine("skipped object that is not a brep");
                    }
                    else if (brep.Faces.Count < 1)
                    {
                        RhinoApp.WriteLine("skipped brep with no faces");
                    }
                    else
                    {
                        var bFace = brep.Faces[0];
                        // Only a planar first face yields the reference plane; a brep whose first
                        // face is curved is skipped.
                        if((!(bFace.TryGetPlane(out Plane basePlane))))
                        {
                            RhinoApp.WriteLine("skipped brep; could not get base plane");
                        }
                        else
                        {
                            // The box is aligned to the axes of basePlane rather than the world
                            // axes.
                            brep.GetBoundingBox(basePlane, out Box box);

                            // The true argument caps both ends, giving a closed solid.
                            var extr = Extrusion.CreateBoxExtrusion(box, true);
                            if (extr == null)
                            {
                                RhinoApp.WriteLine("skipped brep; could not make a box");
                            }
                            else
                            {
                                // Replace keeps the original object ID, so the extrusion takes the
                                // place of the source object.
                                doc.Objects.Replace(objrefs[i].ObjectId, extr);
                            }
                        }
                    }
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
