// Stand-in for RhinoCommon's clipping planes (Rhino.Geometry.ClippingPlaneSurface, Rhino.DocObjects.ClippingPlaneObject):
// a plane surface that lists the viewports it clips. Its text form is a plane surface's followed by those viewport ids.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    public class ClippingPlaneSurface : PlaneSurface
    {
        internal readonly List<Guid> Viewports = new List<Guid>();
        public ClippingPlaneSurface(Plane plane, Interval xExtents, Interval yExtents) : base(plane, xExtents, yExtents) { }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.ClipPlane;
        /// <summary>
        /// Read-only in this stub; in RhinoCommon, ClippingPlaneSurface.Plane can also be set.
        /// </summary>
        public Plane Plane { get { TryGetPlane(out var plane); return plane; } }
        public Guid[] ViewportIds() => Viewports.ToArray();
        public override GeometryBase Duplicate()
        {
            var copy = new ClippingPlaneSurface(Plane, Domain(0), Domain(1));
            copy.Viewports.AddRange(Viewports);
            return copy;
        }
        internal override string TextKind => "clippingplane";
        internal override IEnumerable<string> TextArgs() => base.TextArgs().Concat(Viewports.Select(v => v.ToString()));
    }
}

namespace Rhino.DocObjects
{
    public class ClippingPlaneObject : RhinoObject
    {
        internal ClippingPlaneObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
        public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)Geometry;

        /// <summary>Lets this plane clip the viewport too.</summary>
        public bool AddClipViewport(RhinoViewport viewport, bool commit)
        {
            if (viewport == null || ClippingPlaneGeometry.Viewports.Contains(viewport.Id)) return false;
            ClippingPlaneGeometry.Viewports.Add(viewport.Id);
            if (commit && Document != null) Document.Modified = true;
            return true;
        }

        /// <summary>Stops this plane clipping the viewport.</summary>
        public bool RemoveClipViewport(RhinoViewport viewport, bool commit)
        {
            if (viewport == null || !ClippingPlaneGeometry.Viewports.Remove(viewport.Id)) return false;
            if (commit && Document != null) Document.Modified = true;
            return true;
        }
    }
}
