// Stand-in for RhinoCommon's views and viewports (Rhino.Display) and the document's view table: the four
// standard views of a fixed size, each with a camera and a construction plane. Redraw runs the conduits.
// The camera is a location, a direction, an up vector and a target point; its frustum is perspective (a
// 35 mm lens: the view's width spans 36 mm of film) or parallel (as wide as the perspective one is at the
// target). Client coordinates run from the view's top left corner, in pixels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum CoordinateSystem { World = 0, Screen = 3 }

    public class RhinoViewport
    {
        Plane _cplane = Plane.WorldXY;
        Vector3d _up = Vector3d.ZAxis;
        internal RhinoViewport(string name) { Name = name; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Plane ConstructionPlane() => _cplane;
        public void SetConstructionPlane(Plane plane) => _cplane = plane;

        // ---- the camera
        public Point3d CameraLocation { get; private set; } = new Point3d(60, -80, 50);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public Vector3d CameraDirection { get; private set; } = Unit(Point3d.Origin - new Point3d(60, -80, 50));
        /// <summary>The camera's up direction, square to its direction.</summary>
        public Vector3d CameraUp => Vector3d.CrossProduct(Right, CameraDirection);
        public double Camera35mmLensLength { get; set; } = 50;
        public bool IsParallelProjection { get; private set; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
        public Rectangle Bounds => new Rectangle(0, 0, 800, 600);
        public bool ConstructionGridVisible { get; set; } = true;
        public bool ConstructionAxesVisible { get; set; } = true;
        public bool WorldAxesVisible { get; set; } = true;
        /// <summary>A copy with this viewport's id, camera, construction plane, display mode and shown aids.</summary>
        internal RhinoViewport Copy()
        {
            var copy = CameraCopy();
            copy.Id = Id; copy._cplane = _cplane; copy.DisplayMode = DisplayMode;
            copy.ConstructionGridVisible = ConstructionGridVisible; copy.ConstructionAxesVisible = ConstructionAxesVisible; copy.WorldAxesVisible = WorldAxesVisible;
            return copy;
        }

        static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }
        Vector3d Right
        {
            get
            {
                var r = Vector3d.CrossProduct(CameraDirection, _up);
                if (r.IsTiny()) r = Vector3d.CrossProduct(CameraDirection, Math.Abs(CameraDirection.Y) < 0.9 ? Vector3d.YAxis : Vector3d.XAxis);
                return Unit(r);
            }
        }

        internal void SetCamera(Point3d location, Point3d target, Vector3d direction, Vector3d up, bool parallel)
        {
            CameraLocation = location; CameraTarget = target; CameraDirection = Unit(direction); _up = Unit(up); IsParallelProjection = parallel;
        }

        /// <summary>Places the camera and its target; the camera looks from the one to the other.</summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            if (targetLocation.DistanceTo(cameraLocation) <= RhinoMath.ZeroTolerance) return;
            SetCamera(cameraLocation, targetLocation, targetLocation - cameraLocation, _up, IsParallelProjection);
        }

        /// <summary>Moves the target. With updateCameraLocation the camera keeps its direction: it moves (the least)
        /// onto the line through the target along that direction; otherwise it turns to the target.</summary>
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation)
                SetCamera(targetLocation - CameraDirection * ((targetLocation - CameraLocation) * CameraDirection), targetLocation, CameraDirection, _up, IsParallelProjection);
            else if (targetLocation.DistanceTo(CameraLocation) > RhinoMath.ZeroTolerance)
                SetCamera(CameraLocation, targetLocation, targetLocation - CameraLocation, _up, IsParallelProjection);
        }

        /// <summary>A parallel view looking down onto the plane (its y axis up on screen), as far from it as the
        /// camera was from its target; the plane becomes the construction plane when asked.</summary>
        public bool SetToPlanView(Point3d planeOrigin, Vector3d planeXaxis, Vector3d planeYaxis, bool setConstructionPlane)
        {
            var plane = new Plane(planeOrigin, planeXaxis, planeYaxis);
            if (!plane.IsValid) return false;
            var distance = Math.Max(CameraLocation.DistanceTo(CameraTarget), 1);
            SetCamera(planeOrigin + plane.ZAxis * distance, planeOrigin, -plane.ZAxis, plane.YAxis, true);
            if (setConstructionPlane) _cplane = plane;
            return true;
        }

        // ---- the frustum
        /// <summary>World to client pixels (x right, y down, z the depth from 0 at the near to 1 at the far plane).</summary>
        Transform WorldToScreen()
        {
            double w = Bounds.Width, h = Bounds.Height, dist = Math.Max(CameraLocation.DistanceTo(CameraTarget), 1);
            double near = dist / 1000, far = dist * 1000, k = 18 / Camera35mmLensLength;
            Vector3d x = Right, y = CameraUp, d = CameraDirection;
            // rows of the transform applied to (p - location); the last one is the homogeneous weight
            Vector3d[] rows;
            double[] constants;
            if (IsParallelProjection)
            {
                double halfW = k * dist, halfH = halfW * h / w;
                rows = new[] { x * (w / 2 / halfW), y * (-h / 2 / halfH), d / (far - near), Vector3d.Zero };
                constants = new[] { w / 2, h / 2, -near / (far - near), 1 };
            }
            else
            {
                rows = new[] { d * (w / 2) + x * (w / 2 / k), d * (h / 2) - y * (w / 2 / k), d * (far / (far - near)), d };
                constants = new[] { 0, 0, -far * near / (far - near), 0.0 };
            }
            var t = Transform.Identity;
            var o = new Vector3d(CameraLocation);
            for (int i = 0; i < 4; i++)
            {
                t[i, 0] = rows[i].X; t[i, 1] = rows[i].Y; t[i, 2] = rows[i].Z;
                t[i, 3] = constants[i] - rows[i] * o;
            }
            return t;
        }

        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == destinationSystem) return Transform.Identity;
            var toScreen = WorldToScreen();
            if (sourceSystem == CoordinateSystem.World) return toScreen;
            return toScreen.TryGetInverse(out var toWorld) ? toWorld : Transform.Identity;
        }

        /// <summary>Where a world point shows in the view, in client pixels; null behind a perspective camera.</summary>
        public Point2d? WorldToClient(Point3d worldPoint)
        {
            if (IsPerspectiveProjection && (worldPoint - CameraLocation) * CameraDirection <= 0) return null;
            var p = WorldToScreen() * worldPoint;
            return new Point2d(p.X, p.Y);
        }

        /// <summary>The line of world points that show at a client pixel, from the near to the far plane.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            worldLine = default(Line);
            if (!WorldToScreen().TryGetInverse(out var toWorld)) return false;
            worldLine = new Line(toWorld * new Point3d(screenX, screenY, 0), toWorld * new Point3d(screenX, screenY, 1));
            return true;
        }

        /// <summary>Display is plain: the camera stays where it is.</summary>
        public bool ZoomExtentsSelected() => true;

        // ---- the display mode, and cameras kept and set back (named views, pushed projections)
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
        readonly Stack<RhinoViewport> _pushed = new Stack<RhinoViewport>();
        /// <summary>Takes another viewport's camera: location, target, direction, up, projection and lens.</summary>
        internal void CopyCamera(RhinoViewport from)
        {
            SetCamera(from.CameraLocation, from.CameraTarget, from.CameraDirection, from._up, from.IsParallelProjection);
            Camera35mmLensLength = from.Camera35mmLensLength;
        }
        internal RhinoViewport CameraCopy()
        {
            var copy = new RhinoViewport(Name);
            copy.CopyCamera(this);
            return copy;
        }
        public void PushViewProjection() => _pushed.Push(CameraCopy());
        public bool PopViewProjection()
        {
            if (_pushed.Count == 0) return false;
            CopyCamera(_pushed.Pop());
            return true;
        }

        /// <summary>The pixels a unit length square to the camera covers at a point in the view.</summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = 0;
            var a = WorldToClient(pointInFrustum); var b = WorldToClient(pointInFrustum + CameraUp);
            if (a == null || b == null) return false;
            pixelsPerUnit = a.Value.DistanceTo(b.Value);
            return pixelsPerUnit > 0;
        }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name)
        {
            Document = doc;
            MainViewport = new RhinoViewport(name);
        }
        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public virtual RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public Size Size { get; } = new Size(800, 600);
        /// <summary>The view's client area sits at the screen's top left corner.</summary>
        public Point2d ScreenToClient(Point2d screenPoint) => screenPoint;
        public Rectangle ScreenRectangle => new Rectangle(0, 0, Size.Width, Size.Height);
        /// <summary>A blank capture: the view's size in its background color.</summary>
        public Bitmap CaptureToBitmap(DisplayModeDescription mode) => CaptureToBitmap();
        public Bitmap CaptureToBitmap()
        {
            var bitmap = new Bitmap(Size.Width, Size.Height);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
            return bitmap;
        }
        /// <summary>What the last frame drew (the stand-in's display pipeline keeps it).</summary>
        public DisplayPipeline Display { get; } = new DisplayPipeline();
        public void Redraw()
        {
            if (Document.Views.RedrawEnabled) DisplayConduit.DrawFrame(this);
        }
        /// <summary>Removes the view from the document's views.</summary>
        public bool Close() => Document.Views.Remove(this);
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public class ViewTable
    {
        readonly List<RhinoView> _views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc)
        {
            foreach (var name in new[] { "Top", "Front", "Right", "Perspective" }) _views.Add(new RhinoView(doc, name));
            // Top, Front and Right look square at their construction planes, as far off as the perspective camera
            var planes = new[] { Plane.WorldXY, new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis), new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis) };
            for (int i = 0; i < 3; i++) _views[i].MainViewport.SetToPlanView(planes[i].Origin, planes[i].XAxis, planes[i].YAxis, true);
            ActiveView = _views[3];
        }
        public bool RedrawEnabled { get; set; } = true;
        public RhinoView ActiveView { get; set; }
        public void Redraw()
        {
            // Only the standard views redraw here, so layouts added by AddPageView are skipped;
            // RhinoCommon's Redraw redraws every view, layouts included.
            foreach (var v in _views) v.Redraw();
        }
        public RhinoView[] GetStandardRhinoViews() => _views.ToArray();

        // ---- page views (layouts)
        readonly List<RhinoPageView> _pages = new List<RhinoPageView>();
        /// <summary>A new layout of the page size (in the document's page units); it becomes the active view, as in Rhino.</summary>
        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            if (!(pageWidth > 0 && pageHeight > 0)) return null;
            var doc = _views[0].Document;
            var page = new RhinoPageView(doc, string.IsNullOrEmpty(title) ? "Page " + (_pages.Count + 1) : title, pageWidth, pageHeight);
            _pages.Add(page);
            doc.Modified = true;
            ActiveView = page;
            return page;
        }
        public RhinoPageView[] GetPageViews() => _pages.ToArray();
        internal bool Remove(RhinoView view)
        {
            if (!(_pages.Remove(view as RhinoPageView) || _views.Remove(view))) return false;
            if (ActiveView == view) ActiveView = _views.LastOrDefault();
            return true;
        }
    }
}
