// Stand-in for RhinoCommon's Line, Polyline, Circle and Arc value types (Rhino.Geometry): real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double FromZ => From.Z;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; var l2 = d.SquareLength;
            return l2 == 0 ? 0 : ((p - From) * d) / l2;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            var t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public void Flip() { var f = From; From = To; To = f; }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        /// <summary>
        /// Rhino's Line.ToNurbsCurve returns a NurbsCurve. This stub returns a LineCurve built from
        /// this line's two end points instead.
        /// </summary>
        public LineCurve ToNurbsCurve() => new LineCurve(this);
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        /// <summary>
        /// Rhino's Polyline.IsValid also rejects zero-length segments. Here only two or more points
        /// and a positive total length are needed, so the points A, A, B count as valid as long as
        /// A differs from B.
        /// </summary>
        public bool IsValid => Count >= 2 && Length > 0;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t);
            if (i < 0) i = 0;
            if (i >= Count - 1) i = Math.Max(0, Count - 2);
            if (Count == 1) return this[0];
            return SegmentAt(i).PointAt(t - i);
        }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public void Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; }
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
        public Polyline Duplicate() => new Polyline(this);
    }

    public struct Circle
    {
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) { plane.Origin = center; Plane = plane; Radius = radius; }
        public Circle(Point3d a, Point3d b, Point3d c)
        {
            var arc = new Arc(a, b, c);
            Plane = arc.Plane; Radius = arc.Radius;
        }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center { get { return Plane.Origin; } set { var p = Plane; p.Origin = value; Plane = p; } }
        public Vector3d Normal => Plane.ZAxis;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public bool Transform(Transform xform)
        {
            var p = Plane; var r = xform * (p.Origin + p.XAxis * Radius) - xform * p.Origin;
            p.Transform(xform); Plane = p; Radius = r.Length; return true;
        }
        public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            // circle through three points
            var a = startPoint; var b = pointOnInterior; var c = endPoint;
            var ab = b - a; var ac = c - a;
            var n = Vector3d.CrossProduct(ab, ac);
            var n2 = n.SquareLength;
            if (n2 < 1e-24)
            {
                Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0); return;
            }
            var center = a + (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / (2 * n2);
            var x = a - center; var radius = x.Length;
            var plane = new Plane(center, x, Vector3d.CrossProduct(n, x));
            Plane = plane; Radius = radius;
            double Ang(Point3d p) { plane.ClosestParameter(p, out var u, out var v); var t = Math.Atan2(v, u); return t < 0 ? t + 2 * Math.PI : t; }
            AngleDomain = new Interval(0, Ang(c) == 0 ? 2 * Math.PI : Ang(c));
        }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public double Angle => AngleDomain.Length;
        public double StartAngle => AngleDomain.T0;
        public Point3d Center => Plane.Origin;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public double Length => Radius * Angle;
        /// <summary>
        /// Rhino's Arc.IsValid also rejects an angle larger than a full turn. This stub needs only
        /// a positive angle, so an AngleDomain from 0 to 3π still counts as valid.
        /// </summary>
        public bool IsValid => Radius > 0 && Plane.IsValid && Angle > 0;
        public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-9;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public bool Transform(Transform xform)
        {
            var s = xform * StartPoint; var m = xform * MidPoint; var e = xform * EndPoint;
            if (IsCircle) { var c = new Circle(Plane, Radius); c.Transform(xform); this = new Arc(c, Angle); return true; }
            this = new Arc(s, m, e); return true;
        }
        public BoundingBox BoundingBox() => new ArcCurve(this).GetBoundingBox(true);
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public struct Ellipse
    {
        readonly Plane _plane; readonly double _r1, _r2;
        public Ellipse(Plane plane, double radius1, double radius2) { _plane = plane; _r1 = radius1; _r2 = radius2; }
        public bool IsValid => _plane.IsValid && _r1 > 0 && _r2 > 0;
        /// <summary>The unit circle's rational quadratic NURBS in the plane, scaled along the plane's axes (domain 0 to 2 pi).</summary>
        public NurbsCurve ToNurbsCurve()
        {
            if (!IsValid) return null;
            var n = new Circle(_plane, 1).ToNurbsCurve();
            n.Transform(Transform.Scale(_plane, _r1, _r2, 1));
            return n;
        }
    }

    public struct Rectangle3d
    {
        readonly Plane _plane; readonly Interval _x, _y;
        public Rectangle3d(Plane plane, Interval x, Interval y) { _plane = plane; _x = x; _y = y; }
        public double Height => _y.Length;
        public Point3d Center => _plane.PointAt(_x.Mid, _y.Mid);
        public NurbsCurve ToNurbsCurve() => new Polyline(new[] { _plane.PointAt(_x.T0, _y.T0), _plane.PointAt(_x.T1, _y.T0),
            _plane.PointAt(_x.T1, _y.T1), _plane.PointAt(_x.T0, _y.T1), _plane.PointAt(_x.T0, _y.T0) }).ToNurbsCurve();
    }
}

namespace Rhino.Geometry
{
    /// <summary>A box: a plane and the intervals along its axes. Corners 0-3 at the bottom (counter-clockwise from
    /// the minimum), 4-7 above them.</summary>
    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Box(Plane basePlane, BoundingBox box) : this(basePlane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y), new Interval(box.Min.Z, box.Max.Z)) { }
        public Box(Box other) : this(other.Plane, other.X, other.Y, other.Z) { }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public Point3d[] GetCorners()
        {
            var b = this;
            return new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) }
                .Select(c => b.Plane.PointAt(c.Item1 == 0 ? b.X.T0 : b.X.T1, c.Item2 == 0 ? b.Y.T0 : b.Y.T1, c.Item3 == 0 ? b.Z.T0 : b.Z.T1)).ToArray();
        }
        /// <summary>Transforms the plane; the box becomes the box in that plane around the transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            var corners = GetCorners().Select(c => xform * c).ToArray();
            var plane = Plane;
            if (!plane.Transform(xform)) return false;
            var local = new BoundingBox(corners.Select(c => { plane.RemapToPlaneSpace(c, out var p); return p; }));
            this = new Box(plane, local);
            return true;
        }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }
}
