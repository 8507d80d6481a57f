// Stand-in for RhinoCommon's point and vector structs (Rhino.Geometry): real vector math.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public double DistanceToSquared(Point3d other) => (this - other).SquareLength;
        public void Transform(Transform xform) { this = xform * this; }
        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(double s, Point3d p) => p * s;
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        public string ToString(string format, IFormatProvider provider) =>
            string.Join(",", X.ToString(format, provider), Y.ToString(format, provider), Z.ToString(format, provider));
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Vector3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
        public Vector3d(Vector3f v) : this(v.X, v.Y, v.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(SquareLength);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tolerance = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;
        public bool Unitize()
        {
            var len = Length;
            if (!IsValid || len <= 0 || double.IsNaN(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }
        public void Reverse() { X = -X; Y = -Y; Z = -Z; }
        public void Transform(Transform xform) { this = xform * this; }
        /// <summary>
        /// Unlike RhinoCommon, where IsParallelTo returns an int (1 for parallel, -1 for
        /// antiparallel, 0 otherwise), this stub returns a bool that is true in both the parallel
        /// and the antiparallel case, so the direction is lost; a zero or invalid vector gives
        /// false here.
        /// </summary>
        public bool IsParallelTo(Vector3d other, double angleTolerance = RhinoMath.DefaultAngleTolerance)
        {
            var a = this; var b = other;
            if (!a.Unitize() || !b.Unitize()) return false;
            var d = a * b;
            var c = Math.Cos(angleTolerance);
            return d >= c ? true : d <= -c;
        }
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1, Math.Min(1, a * b)));
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d Multiply(Vector3d v, double s) => v * s;
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public override string ToString() => ((Point3d)this).ToString();
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double DistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => 0.5 * (T0 + T1);
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => Length == 0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }
}
