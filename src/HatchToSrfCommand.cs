/*
 * Turns selected hatches into separate geometry objects. Each hatch is switched to the document's
 * SolidProfile pattern and exploded. Its pieces are then added to the document and the hatch
 * itself is deleted. The command fails without changing anything if that pattern does not exist.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace Corgi
{
    public class HatchToSrf : Command
    {
        public HatchToSrf()
        {
            Instance = this;
        }

        ///<summary>The only instance of the HatchToSrf command.</summary>
        public static HatchToSrf Instance { get; private set; }

        public override string EnglishName => "HatchToSrf";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select hatches to explode");
            go.GeometryFilter = ObjectType.Hatch;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            // Hatches selected before the command started stay in the selection, and
            // post-selection does not clear them.
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            // At least one hatch is required, and there is no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();

            Rhino.DocObjects.HatchPattern hp = doc.HatchPatterns.FindName("SolidProfile");
            if (hp == null)
            {
                RhinoApp.WriteLine("hatch pattern \"SolidProfile\" not found");
                return Rhino.Commands.Result.Failure;
            }

            int index = hp.Index;

            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                RhinoObject rhObj = objRef.Object();
                // Selected objects that are not hatch objects are passed over.
                HatchObject ho = rhObj as HatchObject;
                if (ho != null)
                {
                    // The pattern is set before exploding, so the pieces follow SolidProfile
                    // rather than the hatch's own pattern.
                    ho.HatchGeometry.PatternIndex = index;
                    GeometryBase[] geometries = ho.HatchGeometry.Explode();
                    foreach (GeometryBase geometry in geometries)
                    {
                        _ = doc.Objects.Add(geometry);
                    }
                    // The source hatch is removed only after its pieces have been added; the
                    // results of Add and Delete are discarded.
                    _ = doc.Objects.Delete(ho, true);
                }
            }
            doc.Views.Redraw();
            return Rhino.Commands.Result.Success;
        }
    }
}
