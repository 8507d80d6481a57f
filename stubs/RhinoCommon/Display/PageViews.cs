// Stand-in for RhinoCommon's page views (layouts) and details: Rhino.Display.RhinoPageView and
// DefinedViewportProjection, Rhino.Geometry.DetailView and Rhino.DocObjects.DetailViewObject. A detail is a
// page-space document object (its attributes name the page's viewport) whose geometry holds its rectangle on
// the page and its own viewport; that viewport has the detail's id.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7 }

    public class RhinoPageView : RhinoView
    {
        Guid _activeDetail;
        /// <summary>The page's own viewport looks down at the page, its origin at the page's lower left corner.</summary>
        internal RhinoPageView(RhinoDoc doc, string name, double width, double height) : base(doc, name)
        {
            PageWidth = width;
            PageHeight = height;
            MainViewport.SetToPlanView(new Point3d(width / 2, height / 2, 0), Vector3d.XAxis, Vector3d.YAxis, false);
        }
        public string PageName { get { return MainViewport.Name; } set { MainViewport.Name = value; } }
        public double PageWidth { get; }
        public double PageHeight { get; }

        public DetailViewObject[] GetDetailViews() => Document.Objects.All.OfType<DetailViewObject>()
            .Where(d => d.CommittedAttributes.Space == ActiveSpace.PageSpace && d.CommittedAttributes.ViewportId == MainViewport.Id).ToArray();

        /// <summary>A detail between two corners on the page, looking as the standard view of that projection looks.</summary>
        public DetailViewObject AddDetailView(string title, Point2d corner0, Point2d corner1, DefinedViewportProjection initialProjection)
        {
            if (corner0.X == corner1.X || corner0.Y == corner1.Y) return null;
            var viewport = new RhinoViewport(title);
            switch (initialProjection)
            {
                case DefinedViewportProjection.Top: viewport.SetToPlanView(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, true); break;
                case DefinedViewportProjection.Front: viewport.SetToPlanView(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis, true); break;
                case DefinedViewportProjection.Right: viewport.SetToPlanView(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis, true); break;
                case DefinedViewportProjection.Perspective: break;
                // Bottom, Left, Back and None give null in this stub, unlike RhinoCommon, which
                // also makes details for those projections.
                default: return null;
            }
            var attributes = new ObjectAttributes { LayerIndex = Document.Layers.CurrentLayerIndex, Space = ActiveSpace.PageSpace, ViewportId = MainViewport.Id };
            return Document.Objects.FindId(Document.Objects.Add(new DetailView(corner0, corner1, viewport), attributes)) as DetailViewObject;
        }

        public bool SetActiveDetail(Guid detailId)
        {
            if (GetDetailViews().All(d => d.Id != detailId)) return false;
            _activeDetail = detailId;
            return true;
        }

        /// <summary>The active detail's viewport, or the page's own when no detail is active.</summary>
        public override RhinoViewport ActiveViewport => GetDetailViews().FirstOrDefault(d => d.Id == _activeDetail)?.Viewport ?? MainViewport;
    }
}

namespace Rhino.Geometry
{
    using Rhino.Display;

    public class DetailView : GeometryBase
    {
        internal Point2d Corner0, Corner1;
        internal RhinoViewport Viewport;
        internal DetailView(Point2d corner0, Point2d corner1, RhinoViewport viewport) { Corner0 = corner0; Corner1 = corner1; Viewport = viewport; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Detail;
        public bool IsProjectionLocked { get; set; }
        /// <summary>Page length over the model length it shows, both in metres; 0 until a scale is set.</summary>
        internal double PageToModelRatio { get; private set; }

        /// <summary>Sets the scale at which a parallel view shows the model: modelLength shows as pageLength. False for a perspective view.</summary>
        public bool SetScale(double modelLength, UnitSystem modelUnits, double pageLength, UnitSystem pageUnits)
        {
            if (Viewport.IsPerspectiveProjection || !(modelLength > 0) || !(pageLength > 0)) return false;
            PageToModelRatio = pageLength * RhinoMath.UnitScale(pageUnits, UnitSystem.Meters) / (modelLength * RhinoMath.UnitScale(modelUnits, UnitSystem.Meters));
            return true;
        }

        /// <summary>Moves the rectangle on the page.</summary>
        public override bool Transform(Transform xform)
        {
            Point3d a = xform * new Point3d(Corner0.X, Corner0.Y, 0), b = xform * new Point3d(Corner1.X, Corner1.Y, 0);
            Corner0 = new Point2d(a.X, a.Y);
            Corner1 = new Point2d(b.X, b.Y);
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { new Point3d(Corner0.X, Corner0.Y, 0), new Point3d(Corner1.X, Corner1.Y, 0) });
        public override GeometryBase Duplicate()
        {
            var copy = new DetailView(Corner0, Corner1, Viewport.Copy()) { IsProjectionLocked = IsProjectionLocked, PageToModelRatio = PageToModelRatio };
            copy.CopyUserStrings(this);
            return copy;
        }

        // detail x0,y0 x1,y1 <name> <camera location> <target> <up> parallel|perspective <lens> <cplane origin> <x> <y> <display mode> locked|unlocked <ratio>
        internal override string TextKind => "detail";
        internal override IEnumerable<string> TextArgs()
        {
            var vp = Viewport;
            var plane = vp.ConstructionPlane();
            return new[] { FileIO.ModelText.Num(Corner0.X) + "," + FileIO.ModelText.Num(Corner0.Y), FileIO.ModelText.Num(Corner1.X) + "," + FileIO.ModelText.Num(Corner1.Y), vp.Name ?? "", vp.CameraLocation.ToString(), vp.CameraTarget.ToString(), vp.CameraUp.ToString(),
                vp.IsParallelProjection ? "parallel" : "perspective", FileIO.ModelText.Num(vp.Camera35mmLensLength), plane.Origin.ToString(), plane.XAxis.ToString(), plane.YAxis.ToString(),
                vp.DisplayMode?.EnglishName ?? "", IsProjectionLocked ? "locked" : "unlocked", FileIO.ModelText.Num(PageToModelRatio) };
        }
        internal static DetailView Parse(FileIO.RecordArgs a)
        {
            Point3d c0 = a.Point(), c1 = a.Point();
            var vp = new RhinoViewport(a.Next());
            Point3d location = a.Point(), target = a.Point();
            vp.SetCamera(location, target, target - location, a.Vector(), a.Next() == "parallel");
            vp.Camera35mmLensLength = a.Double();
            vp.SetConstructionPlane(new Plane(a.Point(), a.Vector(), a.Vector()));
            vp.DisplayMode = DisplayModeDescription.FindByName(a.Next());
            return new DetailView(new Point2d(c0.X, c0.Y), new Point2d(c1.X, c1.Y), vp) { IsProjectionLocked = a.Next() == "locked", PageToModelRatio = a.Double() };
        }
    }
}

namespace Rhino.DocObjects
{
    using Rhino.Display;

    public class DetailViewObject : RhinoObject
    {
        internal DetailViewObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
        DetailView _edited;
        /// <summary>A copy of the detail's geometry; edits to it (scale, projection lock, user text) apply on CommitChanges, as in Rhino.</summary>
        public DetailView DetailGeometry => _edited ?? (_edited = (DetailView)Geometry.Duplicate());
        internal override bool CommitGeometry()
        {
            if (_edited == null) return false;
            _edited.Viewport = ((DetailView)Geometry).Viewport;
            Geometry = _edited;
            _edited = null;
            Document.Modified = true;
            return true;
        }
        /// <summary>The detail's viewport; it has the detail's id.</summary>
        public RhinoViewport Viewport { get { var viewport = ((DetailView)Geometry).Viewport; viewport.Id = Id; return viewport; } }
        /// <summary>The viewport is the document's own: changes to it hold at once.</summary>
        public bool CommitViewportChanges()
        {
            if (Document == null) return false;
            Document.Modified = true;
            return true;
        }
    }
}
