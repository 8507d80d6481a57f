/*
 * Interactively scales selected objects along one axis of their combined bounding box. RunCommand
 * builds the box in the active construction plane and hands it to a display conduit that draws six
 * green face handles and a live preview. A mouse callback feeds it hover and drag positions. On
 * left mouse-up the conduit passes its scale transform back through OnScaleUpdated into
 * commandTransform. OnDragEnd then either transforms the objects or, for an identity transform,
 * runs _Scale1D between the hovered face and its opposite. RunCommand keeps pumping messages until
 * the callback is disabled or Escape is pressed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using System;
using System.Drawing;
using Rhino.Display;
using Transform = Rhino.Geometry.Transform;

namespace Corgi
{
    /// <summary>
    /// ScriptRunner style is what allows RunScale1DCommand to call RhinoApp.RunScript from inside
    /// this command.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ScaleBox : Rhino.Commands.Command
    {
        /// <summary>
        /// Set only by the EscapeKeyPressed handler; it stops the wait loop and blocks applying a
        /// transform in OnDragEnd.
        /// </summary>
        private bool escapeKey;
        /// <summary>
        /// Receives the conduit's scale transform on mouse-up; OnDragEnd reads it to decide between
        /// transforming objects and running _Scale1D.
        /// </summary>
        private Transform commandTransform;
        private BoundingBoxPreviewConduit _conduit;
        public ScaleBox()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ScaleBox command.</summary>
        public static ScaleBox Instance { get; private set; }

        public override string EnglishName => "ScaleBox";

        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            escapeKey = true;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            escapeKey = false;
            // The handler is removed in the finally block, so it stays attached only while this
            // command runs.
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;
            try
            {
                RhinoView view = doc.Views.ActiveView;
                Plane cPlane = view.MainViewport.ConstructionPlane();


                ObjRef[] rhObjects;
                var rc = RhinoGet.GetMultipleObjects("Select geometry", false, ObjectType.AnyObject, out rhObjects);
                if (rc != Result.Success || rhObjects == null || rhObjects.Length == 0)
                    return Result.Cancel;


                // Boxes are measured in construction-plane coordinates and unioned there;
                // Box(cPlane, bbox) then places the combined box back in world space aligned to
                // that plane.
                var bbox = rhObjects[0].Geometry().GetBoundingBox(cPlane);

                for (int i = 1; i < rhObjects.Length; i++)
                {
                    BoundingBox bb = rhObjects[i].Geometry().GetBoundingBox(cPlane);
                    bbox.Union(bb);
                }

                Box box = new Box(cPlane, bbox);
                _conduit = new BoundingBoxPreviewConduit(box, rhObjects);

                // Only valid transforms are stored, so an invalid one leaves commandTransform as
                // it was.
                _conduit.OnScaleUpdated = (Transform xform) =>
                {
                    if (xform.IsValid)
                        commandTransform = xform;
                };
                _conduit.Enabled = true;


                var _dragCallback = new DragMouseCallback(_conduit, doc);
                // An identity transform means the mouse was released without a drag, so the
                // hovered handle is handed to _Scale1D instead. Otherwise every selected object is
                // transformed and its original deleted. Either way both helpers are then disabled,
                // which ends the wait loop below.
                _dragCallback.OnDragEnd = () =>
                {
                    if (!escapeKey)
                    {

                        if (commandTransform.IsValid)
                        {
                            //assign the command transform to selected objects
                            if (commandTransform == Transform.Identity)
                            {
                                RunScale1DCommand();
                            }
                            else
                            {
                                foreach (var objRef in rhObjects)
                                {
                                    doc.Objects.Transform(objRef, commandTransform, true);
                                }
                            }

                        }
                    }

                    //disable conduit and dragCallback
                    _conduit.Enabled = false;
                    _dragCallback.Enabled = false;
                    doc.Views.Redraw();
                };

                _dragCallback.Enabled = true;

                doc.Views.Redraw();

                // RhinoApp.Wait processes pending messages, so mouse callbacks and the Escape
                // event still run while this method blocks.
                while (_dragCallback.Enabled && !escapeKey)
                {
                    RhinoApp.Wait();
                }

                // Escape never reaches OnDragEnd, so the conduit and callback are switched off
                // here instead.
                if (escapeKey)
                {
                    _conduit.Enabled = false;
                    _dragCallback.Enabled = false;
                    doc.Views.Redraw();
                }

                return Result.Success;
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
            }
        }

        private void RunScale1DCommand()
        {
            if (_conduit != null && _conduit._hoveredIndex != -1)
            {
                // Handles for opposite faces are stored three indices apart, so 0 pairs with 3, 1
                // with 4 and 2 with 5.
                int opposingIndex = (_conduit._hoveredIndex + 3) % 6;
                Point3d opposingPoint = _conduit._faceCenters[opposingIndex];
                Point3d hoveredPoint = _conduit._faceCenters[_conduit._hoveredIndex];

                // The w prefix gives both points as world coordinates: the opposite face centre is
                // the fixed base and the hovered face centre is the reference point, and _Pause
                // waits for the user to finish the scale.
                string script = $"_Scale1D w{opposingPoint} w{hoveredPoint} _Pause";

                RhinoApp.RunScript(script, false);

            }
        }


    }


    /// <summary>
    /// Draws the preview for ScaleBox: the selected objects and their box under the current scale
    /// transform, plus six handle boxes. It also tracks which handle is hovered and computes the
    /// one-axis scale while a handle is dragged.
    /// </summary>
    class BoundingBoxPreviewConduit : DisplayConduit
    {
        public Action<Transform> OnScaleUpdated { get; set; }
        private Box _box;
        /// <summary>
        /// Face centres, ordered so each face's opposite sits at (index + 3) % 6.
        /// </summary>
        public Point3d[] _faceCenters = new Point3d[6];
        /// <summary>
        /// Handle boxes centred on the face centres; a hovered or dragged handle is rebuilt at
        /// double size.
        /// </summary>
        private Box[] Boxes = new Box[6];
        /// <summary>
        /// -1 means no handle is within hover range; RunScale1DCommand and UpdateDraggedBox both
        /// check for it.
        /// </summary>
        public int _hoveredIndex = -1;

        private int _draggedIndex = -1;
        private Interval size;
        private Interval upSize;
        /// <summary>
        /// Stays identity until a drag computes a scale, so an undragged preview draws the objects
        /// unchanged.
        /// </summary>
        private Transform scaleTransform = Transform.Identity;
        private double boxAxisParameter = 1;
        private ObjRef[] _rhObjects;

        public BoundingBoxPreviewConduit(Box box, ObjRef[] rhObjects)
        {
            _box = box;
            _rhObjects = rhObjects;
            Point3d[] corners = _box.GetCorners();
            _faceCenters[0] = (corners[4] + corners[5] + corners[6] + corners[7]) / 4; // Top
            _faceCenters[1] = (corners[1] + corners[2] + corners[6] + corners[5]) / 4; // Front
            _faceCenters[2] = (corners[0] + corners[1] + corners[5] + corners[4]) / 4; // Left
            _faceCenters[3] = (corners[0] + corners[1] + corners[2] + corners[3]) / 4; // Bottom
            _faceCenters[4] = (corners[0] + corners[3] + corners[7] + corners[4]) / 4; // Behind
            _faceCenters[5] = (corners[2] + corners[3] + corners[7] + corners[6]) / 4; // Right

            // Handle sizes follow the box diagonal: a 200-unit diagonal gives normal handles
            // spanning ±2 and enlarged ones ±4 on each axis.
            var diagonalVector = _box.GetCorners()[0] - _box.GetCorners()[6];

            var percentage = 1 / 100.0;
            size = new Interval(-diagonalVector.Length * percentage, diagonalVector.Length * percentage);
            upSize = new Interval(-diagonalVector.Length * percentage * 2, diagonalVector.Length * percentage * 2);


            for (int i = 0; i < _faceCenters.Length; i++)
            {
                // Every handle is aligned to the box's own plane axes, whichever face it sits on.
                Plane p = new Plane(_faceCenters[i], _box.Plane.XAxis, _box.Plane.YAxis);
                Boxes[i] = new Box(p, size, size, size);
            }
        }

        public void StartDragging(int index)
        {
            _hoveredIndex = index;
            _draggedIndex = index;
        }

        public void UpdateDraggedBox(RhinoView view, System.Drawing.Point screenPoint)
        {
            var index = _hoveredIndex;

            if (index == -1)
                return;

            // The axis runs from the opposite face centre (parameter 0) to the dragged face centre
            // (parameter 1).
            int opposingIndex = (index + 3) % 6;
            Line boxAxis = new Line(_faceCenters[opposingIndex], _faceCenters[index]);

            view.ActiveViewport.GetFrustumLine(screenPoint.X, screenPoint.Y, out Rhino.Geometry.Line mouseLine);

            // With finite segments off, the closest points between the mouse ray and the infinite
            // axis line are found, and the axis parameter is kept as the scale factor.
            Rhino.Geometry.Intersect.Intersection.LineLine(mouseLine, boxAxis, out var _, out boxAxisParameter, 0, false);

            var intersection = boxAxis.PointAt(boxAxisParameter);
            var projectedPointPlane = new Plane(intersection, _box.Plane.XAxis, _box.Plane.YAxis);
            Boxes[index] = new Box(projectedPointPlane, upSize, upSize, upSize);

            Plane scalePlane = new Plane(Boxes[opposingIndex].Center, boxAxis.To - boxAxis.From);
            // The scale acts only along the axis, about the opposite handle's centre, so that face
            // stays fixed. If the ray passes nearest the axis at parameter 1.5, the objects
            // stretch to 150% along it.
            scaleTransform = Transform.Scale(scalePlane, 1.0, 1.0, boxAxisParameter);
        }

        public void UpdateHoverEffect(RhinoView view, System.Drawing.Point screenPoint)
        {
            if (view == null)
                return;

            int minIndex = -1;
            double minDist = double.MaxValue;

            for (int i = 0; i < Boxes.Length; i++)
            {
                Point2d? screenLocation = view.ActiveViewport.WorldToClient(Boxes[i].Center);

                if (!screenLocation.HasValue)
                {
                    continue;
                }

                // Squared pixel distance is compared with 30², so only handles within 30 pixels
                // count and the closest of them wins.
                double dist = Math.Pow(screenLocation.Value.X - screenPoint.X, 2) + Math.Pow(screenLocation.Value.Y - screenPoint.Y, 2);

                if (dist < minDist && dist < 30 * 30)
                {

                    minIndex = i;
                    minDist = dist;
                }
            }

            if (minIndex == _hoveredIndex)
                return;

            // The previously hovered handle shrinks back and the new one grows; the early return
            // above skips this when the hover has not changed.
            if (_hoveredIndex != -1)
                Boxes[_hoveredIndex] = new Box(Boxes[_hoveredIndex].Plane, size, size, size);

            if (minIndex != -1)
                Boxes[minIndex] = new Box(Boxes[minIndex].Plane, upSize, upSize, upSize);

            _hoveredIndex = minIndex;
        }

        /// <summary>
        /// Drawing in the overlay puts the transformed preview objects, the yellow scaled box and
        /// the green handles over the normal viewport image.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            //draw objects with scaleTransform
            if (_rhObjects != null)
            {
                foreach (var objRef in _rhObjects)
                {
                    if (objRef.Object() != null)
                    {
                        //draw the object with the scale transform
                        e.Display.DrawObject(objRef.Object(), scaleTransform);
                    }
                }
            }

            //Draw yellow box for the selected area
            Box scaledBox = new Box(_box);
            scaledBox.Transform(scaleTransform);
            e.Display.DrawBox(scaledBox, Color.Yellow);

            foreach (var box in Boxes)
            {
                e.Display.DrawBox(box, Color.Green);
            }


        }

        public void ApplyScaleTransform()
        {
            // An invalid transform or a missing callback only prints a message, leaving ScaleBox's
            // commandTransform untouched.
            if (scaleTransform.IsValid && OnScaleUpdated!=null)
            {
                OnScaleUpdated(scaleTransform);
            }
            else
            {
                RhinoApp.WriteLine("Invalid ApplyScaleTransform");
            }
        }

     
    }

    /// <summary>
    /// Turns mouse input into conduit updates: moves without a held left button drive hover
    /// highlighting, and moves after a left press drive the drag. A left release applies the scale
    /// and fires OnDragEnd.
    /// </summary>
    class DragMouseCallback : Rhino.UI.MouseCallback
    {

        public Action OnDragEnd { get; set; }
        private BoundingBoxPreviewConduit _conduit;
        private RhinoDoc _doc;
        private bool _dragging = false;
        public DragMouseCallback(BoundingBoxPreviewConduit conduit,RhinoDoc doc)
        {
            _conduit = conduit;
            _doc = doc;
        }

        protected override void OnMouseDown(Rhino.UI.MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left)
                return;

            // A left press only starts drag mode; which handle is dragged is whatever
            // UpdateHoverEffect last marked as hovered.
            if (!_dragging)
            {
                _dragging = true;
            }
        }

        protected override void OnMouseMove(Rhino.UI.MouseCallbackEventArgs e)
        {
            if (_dragging)
            {
                // While dragging, hover detection is skipped, so the handle chosen before the
                // press stays the dragged one.
                _conduit.UpdateDraggedBox(e.View, e.ViewportPoint);
                _doc.Views.Redraw();
            }
            else if (_conduit.Enabled)
            {
                RhinoView view = e.View;
                if (view == null) return;

                _conduit.UpdateHoverEffect(view, e.ViewportPoint);
                _doc.Views.Redraw();
            }
        }

        protected override void OnMouseUp(Rhino.UI.MouseCallbackEventArgs e)
        {
            if (_dragging)
            {
                // Any left release ends the interaction, even with no handle hovered; the conduit
                // then applies whatever transform it holds.
                if (e.MouseButton == MouseButton.Left)
                {
                    _dragging = false;
                    _conduit.ApplyScaleTransform();
                    OnDragEnd?.Invoke();
                }
            }
        }
    }

}
