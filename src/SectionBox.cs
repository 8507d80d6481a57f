/*
 * Encloses the selected objects in six clipping planes that clip only the active viewport. The
 * objects' combined bounding box is measured in the active construction plane and its corners are
 * mapped back to world space. Each box face gets a plane centred on it, pushed two metres outward
 * in model units and sized to a quarter of the box's smallest dimension. All six planes share one
 * new group, the name SectionBox and a matching user string.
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
    public class SectionBox : Rhino.Commands.Command
    {
        public SectionBox()
        {
            Instance = this;
        }

        ///<summary>The only instance of the SectionBox command.</summary>
        public static SectionBox Instance { get; private set; }

        public override string EnglishName => "SectionBox";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.Display.RhinoView view = doc.Views.ActiveView;
            Plane cPlane = view.MainViewport.ConstructionPlane();
            
                ObjRef[] rhObjects;
            var rc = RhinoGet.GetMultipleObjects("select geometry", false, ObjectType.AnyObject, out rhObjects);
            if (rc != Result.Success || rhObjects == null || rhObjects.Length < 1)
                return Result.Cancel;
            // Redrawing is suspended while the six planes are added and restored before returning;
            // the cancel path above returns before it is touched.
            doc.Views.RedrawEnabled = false;

            // Two metres expressed in model units; in a millimetre model r is 2000.
            double r = 2.0 * RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem);

            // The unioned box is in construction-plane coordinates, so PlaneToPlane below moves
            // its corners into world space.
            var bbox = rhObjects[0].Geometry().GetBoundingBox(cPlane);

            for (int i = 1; i < rhObjects.Length; i++)
            {
                BoundingBox bb = rhObjects[i].Geometry().GetBoundingBox(cPlane);
                bbox.Union(bb);
            }

            var xform = Transform.PlaneToPlane(Plane.WorldXY, cPlane);
            var corners = bbox.GetCorners();
            for (int i = 0; i < corners.Length; i++)
            {
                corners[i].Transform(xform);
            }

            // Corners 1, 3 and 4 each differ from corner 0 along a single box axis, giving the
            // three edge lengths.
            var width = corners[0].DistanceTo(corners[1]);
            var depth = corners[0].DistanceTo(corners[3]);
            var height = corners[0].DistanceTo(corners[4]);

            // The clipping plane size is a quarter of the smallest extent: a 10 × 8 × 4 box gives
            // 1.
            var minDimension = Math.Min(height, Math.Min(width, depth));
            minDimension = minDimension * 0.25;

            Guid[] ids = new Guid[6];
            // Each plane is built from three corners of one face, so it lies in that face and its
            // normal points into the box.
            Plane top = new Plane(corners[1], corners[0], corners[5]);
            Plane front = new Plane(corners[2], corners[1], corners[6]);
            Plane right = new Plane(corners[3], corners[2], corners[7]);
            Plane back = new Plane(corners[0], corners[3], corners[4]);
            Plane left = new Plane(corners[0], corners[1], corners[3]);
            Plane bottom = new Plane(corners[7], corners[6], corners[4]);

            // Origins are moved from a face corner to the face centre.
            top.Origin = (corners[0] + corners[1] + corners[4] + corners[5]) / 4;
            front.Origin = (corners[1] + corners[2] + corners[5] + corners[6]) / 4;
            right.Origin = (corners[2] + corners[3] + corners[6] + corners[7]) / 4;
            back.Origin = (corners[0] + corners[3] + corners[7] + corners[4]) / 4;
            left.Origin = (corners[0] + corners[1] + corners[2] + corners[3]) / 4;
            bottom.Origin = (corners[4] + corners[5] + corners[6] + corners[7]) / 4;

            // Each vector runs along an edge pointing into the box, away from the face it is
            // paired with below. Scaling by -r reverses it, so every plane origin moves r outward
            // from its face.
            Vector3d vx = corners[2] - corners[1];
            Vector3d vy = corners[3] - corners[2];
            Vector3d vMx = corners[0] - corners[3];
            Vector3d vMy = corners[1] - corners[0];
            Vector3d vz = corners[4] - corners[0];
            Vector3d vMz = corners[3] - corners[7];
            vx.Unitize();
            vy.Unitize();
            vMx.Unitize();
            vMy.Unitize();
            vz.Unitize();
            vMz.Unitize();
            vx *= -r;
            vy *= -r;
            vMx *= -r;
            vMy *= -r;
            vz *= -r;
            vMz *= -r;

            top.Origin += vx;
            front.Origin += vy;
            right.Origin += vMx;
            back.Origin += vMy;
            left.Origin += vz;
            bottom.Origin += vMz;

            // One shared attribute set puts all six planes in the same new group with the same
            // name and user string.
            int groupId = doc.Groups.Add();
            var objectAttributes = new ObjectAttributes();
            objectAttributes.AddToGroup(groupId);
            objectAttributes.Name = "SectionBox";
            string key = "Name";
            string value = "SectionBox";
            objectAttributes.SetUserString(key, value);

            // Listing only the active viewport's id limits each plane's clipping to that viewport.
            ids[0] = doc.Objects.AddClippingPlane(top, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);
            ids[1] = doc.Objects.AddClippingPlane(front, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);
            ids[2] = doc.Objects.AddClippingPlane(right, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);
            ids[3] = doc.Objects.AddClippingPlane(back, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);
            ids[4] = doc.Objects.AddClippingPlane(left, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);
            ids[5] = doc.Objects.AddClippingPlane(bottom, minDimension, minDimension, new Guid[] { view.ActiveViewportID }, objectAttributes);

            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
