// Stand-in for RhinoCommon's GeometryBase (Rhino.Geometry): the base of every geometry type. Each type
// writes its plain text form (TextKind + TextArgs) that the host's model files hold; ModelText parses it back.
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
        public virtual bool IsValid => true;
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var dup = Duplicate();
            dup.Transform(xform);
            return dup.GetBoundingBox(true);
        }
        public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
        /// <summary>The box in the plane's coordinates, and the same box placed in the world.</summary>
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var box = GetBoundingBox(plane);
            worldBox = new Box(plane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y), new Interval(box.Min.Z, box.Max.Z));
            return box;
        }
        public abstract GeometryBase Duplicate();
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        Dictionary<string, string> _userStrings;
        /// <summary>User text kept on the geometry itself (keys ignoring case); written with it in model files.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (_userStrings == null) _userStrings = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (value == null) return _userStrings.Remove(key);
            _userStrings[key] = value;
            return true;
        }
        internal IEnumerable<KeyValuePair<string, string>> UserStrings => _userStrings ?? new Dictionary<string, string>();
        internal void CopyUserStrings(GeometryBase from)
        {
            foreach (var kv in from.UserStrings) SetUserString(kv.Key, kv.Value);
        }

        /// <summary>The first word of this geometry's text form in a host model file.</summary>
        internal abstract string TextKind { get; }
        /// <summary>The tokens after the kind in this geometry's text form.</summary>
        internal abstract IEnumerable<string> TextArgs();
    }
}
