// Stand-in for RhinoCommon's document objects (Rhino.DocObjects): an object is its geometry plus its
// attributes, owned by a document. Edits to Attributes (and to a detail's DetailGeometry) apply on CommitChanges, as in Rhino.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        ObjectAttributes _attributes;
        ObjectAttributes _edited;
        internal int SelectionState;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            _attributes = attributes;
        }

        /// <summary>The document object that holds this geometry (its class follows the geometry, as in Rhino).</summary>
        internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes)
        {
            switch (geometry)
            {
                case Curve _: return new CurveObject(geometry, attributes);
                case Point _: return new PointObject(geometry, attributes);
                case ClippingPlaneSurface _: return new ClippingPlaneObject(geometry, attributes);
                case DetailView _: return new DetailViewObject(geometry, attributes);
                case Brep _: return new BrepObject(geometry, attributes);
                case Extrusion _: return new ExtrusionObject(geometry, attributes);
                case Mesh _: return new MeshObject(geometry, attributes);
                case Hatch _: return new HatchObject(geometry, attributes);
                case TextEntity _: return new TextObject(geometry, attributes);
                case TextDot _: return new TextDotObject(geometry, attributes);
                case PointCloud _: return new PointCloudObject(geometry, attributes);
                case InstanceReferenceGeometry _: return new InstanceObject(geometry, attributes);
                default: return new RhinoObject(geometry, attributes);
            }
        }

        static uint _nextSerialNumber = 1;
        /// <summary>The number the next object added to a document gets.</summary>
        public static uint NextRuntimeSerialNumber => _nextSerialNumber;
        public uint RuntimeSerialNumber { get; private set; }
        internal void TakeRuntimeSerialNumber() => RuntimeSerialNumber = _nextSerialNumber++;

        public RhinoDoc Document { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public Guid Id => _attributes.ObjectId;
        public ObjectType ObjectType => Geometry.ObjectType;
        public bool IsDeleted { get; internal set; }
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden;
        public bool Visible => _attributes.Visible && !IsHidden;
        public bool IsReference => Document?.Layers.FindIndex(_attributes.LayerIndex)?.IsReference ?? false;
        public string Name => _attributes.Name;

        /// <summary>The committed attributes; edits made through this property apply on CommitChanges.</summary>
        public ObjectAttributes Attributes
        {
            get { return _edited ?? (_edited = _attributes.Duplicate()); }
            set { _edited = value?.Duplicate(); }
        }
        internal ObjectAttributes CommittedAttributes
        {
            get { return _attributes; }
            set { _attributes = value; _edited = null; }
        }

        /// <summary>Puts the object's edited geometry in the document, where its class keeps one (a detail).</summary>
        internal virtual bool CommitGeometry() => false;
        public bool CommitChanges()
        {
            if (Document == null) return false;
            var geometryCommitted = CommitGeometry();
            if (_edited == null) return geometryCommitted;
            var edited = _edited;
            _edited = null;
            return Document.Objects.ModifyAttributes(this, edited, true);
        }

        public GeometryBase DuplicateGeometry() => Geometry.Duplicate();
        /// <summary>The object's own material when its attributes say so, else the default (plain) material.</summary>
        public Material GetMaterial(bool frontMaterial) =>
            (_attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject ? Document?.Materials.FindIndex(_attributes.MaterialIndex) : null) ?? new Material();

        public int IsSelected(bool checkSubObjects) => SelectionState;
        public int Select(bool on) => Select(on, true);
        /// <summary>
        /// syncHighlight is ignored in this stub; Rhino uses it to update the object's highlighting
        /// along with its selection.
        /// </summary>
        public int Select(bool on, bool syncHighlight)
        {
            if (on && !IsSelectable()) return 0;
            SelectionState = on ? 2 : 0;
            return on ? 1 : 0;
        }
        /// <summary>Visible and not locked, nor on a hidden or locked layer (or one under a hidden or locked parent), as Rhino requires.</summary>
        public bool IsSelectable() => Visible && !IsLocked && LayerAndParents().All(l => l.IsVisible && !l.IsLocked);

        /// <summary>The object's layer, then each of its parents.</summary>
        internal IEnumerable<Layer> LayerAndParents()
        {
            for (var l = Document?.Layers.FindIndex(_attributes.LayerIndex); l != null; l = l.ParentLayerId == Guid.Empty ? null : Document.Layers.FindId(l.ParentLayerId))
                yield return l;
        }
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class HatchObject : RhinoObject
    {
        internal HatchObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
        public Hatch HatchGeometry => (Hatch)Geometry;
    }

    public class TextObject : RhinoObject
    {
        internal TextObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
        public TextEntity TextGeometry => (TextEntity)Geometry;
    }

    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    public class PointCloudObject : RhinoObject
    {
        internal PointCloudObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    }

    /// <summary>A reference to a document object, as a get returns it.</summary>
    public class ObjRef
    {
        readonly RhinoObject _object;
        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
        public ObjRef(RhinoDoc doc, Guid id) { _object = doc.Objects.FindId(id); }
        public RhinoObject Object() => _object;
        public Guid ObjectId => _object?.Id ?? Guid.Empty;
        public RhinoDoc Document => _object?.Document;
        public GeometryBase Geometry() => _object?.Geometry;
        public Curve Curve() => _object?.Geometry.Duplicate() as Curve; // a copy: changing it leaves the document's curve alone, as in Rhino
        public Point Point() => _object?.Geometry as Point;
        public Brep Brep() => (_object?.Geometry as Brep)?.DuplicateBrep() ?? (_object?.Geometry as Extrusion)?.ToBrep(); // a copy, as Curve()
        public ClippingPlaneSurface ClippingPlaneSurface() => _object?.Geometry as ClippingPlaneSurface;
        public Surface Surface() => _object?.Geometry is Brep b && b.Faces.Count == 1 ? b.Faces[0] : null;
        public Mesh Mesh() => _object?.Geometry as Mesh;
        public Hatch Hatch() => _object?.Geometry as Hatch;
        public SubD SubD() => _object?.Geometry as SubD;
        public PointCloud PointCloud() => _object?.Geometry as PointCloud;
        public TextEntity TextEntity() => _object?.Geometry as TextEntity;
    }
}
