/*
 * Moves each selected object straight down until it meets other geometry in the document. A ray is
 * cast along -Z from the bottom centre of the object's bounding box. The ray is tested against all
 * normal objects except the one being moved, and the object is translated by the distance to the
 * first hit. Objects with nothing beneath them stay where they are.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;

using System.Collections.Generic;
using System.Linq;

namespace Corgi
{
    public class Drop : Command
    {
        public Drop()
        {
            Instance = this;
        }

        ///<summary>The only instance of the Drop command.</summary>
        public static Drop Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "Drop"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] rhinoObjects;
            Result rc = RhinoGet.GetMultipleObjects("select geometry", false, ObjectType.AnyObject, out rhinoObjects);
            if (rc != Result.Success || rhinoObjects == null || rhinoObjects.Length < 1)
            {
                return Result.Cancel;
            }

            // Redraw is suspended while the objects move and turned back on at the end, followed
            // by a single redraw.
            doc.Views.RedrawEnabled = false;

            var enumSettings = new ObjectEnumeratorSettings();
            enumSettings.NormalObjects = true;
            enumSettings.ObjectTypeFilter = ObjectType.AnyObject;
            // The targets include the other selected objects, so one selected object can land on
            // another.
            var docObjects = doc.Objects.FindByFilter(enumSettings);
            var tgts = new List<RhinoObject>();
            for (int i = 0; i < docObjects.Length; i++)
            {
                if (docObjects[i].Geometry != null)
                {
                    tgts.Add(docObjects[i]);
                }
            }

            for(int i=0; i< rhinoObjects.Length; i++)
            {
                var _geom = rhinoObjects[i].Geometry();
                if (_geom == null) continue;
                var geom_bb = _geom.GetBoundingBox(false);
                var center = geom_bb.Center;
                // The ray starts at the lowest Z of the bounding box, so the distance is measured
                // from the object's underside.
                center.Z = geom_bb.Min.Z;
                var ray = new Ray3d(center, -Vector3d.ZAxis);
                var points = Intersection.RayShoot(ray, tgts.Where(o => o.Id != rhinoObjects[i].ObjectId).Select(o => o.Geometry), 1);
                if (points.Length > 0)
                {
                    // The offset is the drop height, negated. For example, a bottom at Z 10 and a
                    // hit at Z 4 give a translation of (0, 0, -6).
                    var trans = Rhino.Geometry.Transform.Translation(0, 0, (center.Z - points[0].Z) * -1.0);
                    doc.Objects.Transform(rhinoObjects[i].ObjectId, trans, true);
                }
            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }

    }
}
