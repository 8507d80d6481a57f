// Stand-in for RhinoCommon's Plane, Transform and BoundingBox (Rhino.Geometry): real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal; z.Unitize();
            var x = Math.Abs(z.Z) >= 0.9 ? Vector3d.CrossProduct(Vector3d.YAxis, z) : Vector3d.CrossProduct(Vector3d.ZAxis, z);
            x.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d planePoint) : this(origin, xPoint - origin, planePoint - origin) { }
        public Point3d Origin { get; set; }
        public double OriginZ => Origin.Z;
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public bool IsValid => Origin.IsValid && XAxis.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6 && Math.Abs(XAxis * ZAxis) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - Origin; s = d * XAxis; t = d * YAxis; return true;
        }
        public Point3d ClosestPoint(Point3d p) => p - ZAxis * ((p - Origin) * ZAxis);
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local)
        {
            var d = p - Origin; local = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true;
        }
        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var x = xform * (Origin + XAxis) - o;
            var y = xform * (Origin + YAxis) - o;
            this = new Plane(o, x, y);
            return IsValid;
        }
        public void Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));
        /// <summary>
        /// RhinoCommon returns a PlaneFitResult from a least-squares fit. This stub returns bool
        /// and takes the normal from Newell's sum over consecutive points, so the result depends on
        /// the order of the points. Points whose sum is zero, such as collinear ones, give false
        /// and Plane.Unset.
        /// </summary>
        public static bool FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var pts = points.ToArray();
            plane = Unset;
            if (pts.Length < 3) return false;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            // Newell's normal
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Length; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Length];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            if (!n.Unitize()) return false;
            plane = new Plane(c, n);
            return true;
        }
    }

    public struct Transform
    {
        /// <summary>
        /// The matrix is kept in an array rather than in sixteen double fields as in RhinoCommon's
        /// Transform. Copying this struct therefore copies the array reference, so writing through
        /// the indexer of one copy changes every copy. A default(Transform) has no array until any
        /// indexer access allocates a zero matrix.
        /// </summary>
        double[,] _m;
        double[,] M => _m ?? (_m = new double[4, 4]);
        public Transform(double diagonal) { _m = new double[4, 4]; for (int i = 0; i < 4; i++) _m[i, i] = diagonal; _m[3, 3] = 1; }
        public double this[int row, int column] { get { return M[row, column]; } set { M[row, column] = value; } }
        public double M00 { get => this[0, 0]; set => this[0, 0] = value; }
        public double M01 { get => this[0, 1]; set => this[0, 1] = value; }
        public double M02 { get => this[0, 2]; set => this[0, 2] = value; }
        public double M03 { get => this[0, 3]; set => this[0, 3] = value; }
        public double M10 { get => this[1, 0]; set => this[1, 0] = value; }
        public double M11 { get => this[1, 1]; set => this[1, 1] = value; }
        public double M12 { get => this[1, 2]; set => this[1, 2] = value; }
        public double M13 { get => this[1, 3]; set => this[1, 3] = value; }
        public double M20 { get => this[2, 0]; set => this[2, 0] = value; }
        public double M21 { get => this[2, 1]; set => this[2, 1] = value; }
        public double M22 { get => this[2, 2]; set => this[2, 2] = value; }
        public double M23 { get => this[2, 3]; set => this[2, 3] = value; }
        public double M30 { get => this[3, 0]; set => this[3, 0] = value; }
        public double M31 { get => this[3, 1]; set => this[3, 1] = value; }
        public double M32 { get => this[3, 2]; set => this[3, 2] = value; }
        public double M33 { get => this[3, 3]; set => this[3, 3] = value; }
        public static Transform Identity => new Transform(1);
        /// <summary>
        /// RhinoCommon's IsValid tests that the matrix values are finite. This stub only tests that
        /// the array exists, so a default(Transform) is invalid here and a matrix holding NaN is
        /// valid.
        /// </summary>
        public bool IsValid => _m != null;
        public static bool operator ==(Transform a, Transform b)
        {
            if (!a.IsValid || !b.IsValid) return a.IsValid == b.IsValid;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity; t[0, 3] = motion.X; t[1, 3] = motion.Y; t[2, 3] = motion.Z; return t;
        }
        public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));
        public static Transform Scale(Point3d anchor, double factor)
        {
            var s = Identity; s[0, 0] = s[1, 1] = s[2, 2] = factor;
            return Translation(new Vector3d(anchor)) * s * Translation(-new Vector3d(anchor));
        }
        public static Transform Scale(Plane plane, double x, double y, double z)
        {
            var s = Identity; s[0, 0] = x; s[1, 1] = y; s[2, 2] = z;
            return ChangeBasis(plane, Plane.WorldXY) * s * ChangeBasis(Plane.WorldXY, plane);
        }
        public static Transform Rotation(double angleRadians, Point3d center) => Rotation(angleRadians, Vector3d.ZAxis, center);
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = Identity;
            r[0, 0] = t * a.X * a.X + c; r[0, 1] = t * a.X * a.Y - s * a.Z; r[0, 2] = t * a.X * a.Z + s * a.Y;
            r[1, 0] = t * a.X * a.Y + s * a.Z; r[1, 1] = t * a.Y * a.Y + c; r[1, 2] = t * a.Y * a.Z - s * a.X;
            r[2, 0] = t * a.X * a.Z - s * a.Y; r[2, 1] = t * a.Y * a.Z + s * a.X; r[2, 2] = t * a.Z * a.Z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            var a = startDirection; var b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(a, b);
            var angle = Vector3d.VectorAngle(a, b);
            if (!axis.Unitize())
            {
                if (a * b > 0) return Identity;
                axis = Math.Abs(a.Z) < 0.9 ? Vector3d.CrossProduct(a, Vector3d.ZAxis) : Vector3d.CrossProduct(a, Vector3d.XAxis);
                axis.Unitize();
            }
            return Rotation(angle, axis, center);
        }
        /// <summary>Maps world coordinates in plane0 to coordinates in plane1 (a change of basis).</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // point p = plane0.Origin + a*X0 + b*Y0 + c*Z0 ; result = coordinates of p in plane1's frame
            var f0 = FrameToWorld(plane0);
            var toLocal1 = WorldToFrame(plane1);
            return toLocal1 * f0;
        }
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => FrameToWorld(plane1) * WorldToFrame(plane0);
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var p = Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) p[i, j] = (i == j ? 1 : 0) - Get(n, i) * Get(n, j);
            var d = new Vector3d(plane.Origin) * n;
            p[0, 3] = d * n.X; p[1, 3] = d * n.Y; p[2, 3] = d * n.Z;
            return p;
        }
        static double Get(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
        static Transform FrameToWorld(Plane p)
        {
            var t = Identity;
            t[0, 0] = p.XAxis.X; t[0, 1] = p.YAxis.X; t[0, 2] = p.ZAxis.X; t[0, 3] = p.Origin.X;
            t[1, 0] = p.XAxis.Y; t[1, 1] = p.YAxis.Y; t[1, 2] = p.ZAxis.Y; t[1, 3] = p.Origin.Y;
            t[2, 0] = p.XAxis.Z; t[2, 1] = p.YAxis.Z; t[2, 2] = p.ZAxis.Z; t[2, 3] = p.Origin.Z;
            return t;
        }
        static Transform WorldToFrame(Plane p)
        {
            var t = Identity;
            var o = new Vector3d(p.Origin);
            t[0, 0] = p.XAxis.X; t[0, 1] = p.XAxis.Y; t[0, 2] = p.XAxis.Z; t[0, 3] = -(p.XAxis * o);
            t[1, 0] = p.YAxis.X; t[1, 1] = p.YAxis.Y; t[1, 2] = p.YAxis.Z; t[1, 3] = -(p.YAxis * o);
            t[2, 0] = p.ZAxis.X; t[2, 1] = p.ZAxis.Y; t[2, 2] = p.ZAxis.Z; t[2, 3] = -(p.ZAxis * o);
            return t;
        }
        public bool TryGetInverse(out Transform inverse)
        {
            inverse = Identity;
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, 4 + i] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) return false;
                for (int j = 0; j < 8; j++) { var tmp = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = tmp; }
                var d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                    if (r != c) { var f = a[r, c]; for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
            }
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = a[i, 4 + j];
            return true;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform(0); r[3, 3] = 0;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i, j] = s; }
            return r;
        }
        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3];
            double y = t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3];
            double z = t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3];
            double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform t, Vector3d v) =>
            new Vector3d(t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z, t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z, t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d(0.5 * (Min.X + Max.X), 0.5 * (Min.Y + Max.Y), 0.5 * (Min.Z + Max.Z));
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min); Union(other.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public bool Contains(Point3d p) => IsValid && p.X >= Min.X && p.Y >= Min.Y && p.Z >= Min.Z && p.X <= Max.X && p.Y <= Max.Y && p.Z <= Max.Z;
        public Point3d Corner(bool minX, bool minY, bool minZ) => new Point3d(minX ? Min.X : Max.X, minY ? Min.Y : Max.Y, minZ ? Min.Z : Max.Z);
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return new[] { Corner(true, true, true), Corner(false, true, true), Corner(false, false, true), Corner(true, false, true),
                           Corner(true, true, false), Corner(false, true, false), Corner(false, false, false), Corner(true, false, false) };
        }
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var corners = GetCorners();
            this = Empty;
            foreach (var c in corners) Union(xform * c);
            return true;
        }
        public Point3d ClosestPoint(Point3d p) =>
            new Point3d(Math.Max(Min.X, Math.Min(Max.X, p.X)), Math.Max(Min.Y, Math.Min(Max.Y, p.Y)), Math.Max(Min.Z, Math.Min(Max.Z, p.Z)));
    }
}
