/*
 * Replaces each selected brep with a single-face brep built from its largest face and copies over
 * the source attributes. A Keep/Delete toggle, which defaults to true (Delete), decides whether
 * each source object is then deleted.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace RhinoCommands
{
    public class SelTop : Command
    {
        static SelTop _instance;
        public SelTop()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SelTop command.</summary>
        public static SelTop Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "SelTop";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            OptionToggle deleteOption = new OptionToggle(true, "Keep", "Delete");
            GetObject go = new GetObject();
            go.SetCommandPrompt("select top surfaces");
            go.GeometryFilter = ObjectType.Brep;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.EnableClearObjectsOnEntry(false);
            go.DeselectAllBeforePostSelect = false;
            go.AddOptionToggle("DeleteInputSurfaces", ref deleteOption);
            go.SetCommandPrompt("Select Surfaces");
            // Clicking the toggle returns Option, so the loop asks again; with ClearObjectsOnEntry
            // off, the picks already made are kept.
            while (go.GetMultiple(1, 0) == GetResult.Option) { }
            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            for (int i = 0; i < go.ObjectCount; i++)
            {
                var rh_object = go.Object(i).Object();
                var attibs = new ObjectAttributes();
                attibs = rh_object.Attributes;
                // The geometry filter admits only breps, so the cast is expected to hold.
                var brep = (Brep)rh_object.Geometry;

                var maxArea = 0.0;
                BrepFace bface = null;
                // Face areas come from AreaMassProperties, and the strict comparison keeps the
                // first face on a tie; with areas 2, 7 and 7 the face at index 1 wins.
                for (int j = 0;j<brep.Faces.Count;j++)
                {
                    var face = brep.Faces[j];
                    var area = AreaMassProperties.Compute(brep.Faces[j]).Area;
                    if (area>maxArea)
                    {
                        maxArea = area;
                        bface = face;
                    }
                    
                }
                var surface = bface.UnderlyingSurface();
                // Copies the chosen face's trim curves onto its underlying surface to make a new
                // brep trimmed like that face.
                Brep DeBrep = Brep.CopyTrimCurves(bface, surface, doc.ModelAbsoluteTolerance);

                // Adding the new brep with the copied attributes keeps the source object's layer
                // and other properties.
                doc.Objects.AddBrep(DeBrep, attibs);

                if (deleteOption.CurrentValue)
                {
                    doc.Objects.Delete(rh_object, true);
                }
                
            }
            return Result.Success;
        }
    }
}
