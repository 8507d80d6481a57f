// Stand-in for RhinoCommon's Curve family (Rhino.Geometry): real evaluation, length, division, closest point
// and frames for line, polyline, arc and NURBS curves. Every curve defines PointAt over its Domain and its
// span breaks; the rest is computed from those.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveKnotStyle { Uniform, Chord, ChordSquareRoot, UniformPeriodic, ChordPeriodic, ChordSquareRootPeriodic }

    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;
        public abstract Interval Domain { get; set; }
        public abstract Point3d PointAt(double t);
        /// <summary>Parameters where the curve's pieces meet, domain ends included.</summary>
        internal virtual double[] SpanBreaks() => new[] { Domain.T0, Domain.T1 };
        public virtual int SpanCount => SpanBreaks().Length - 1;

        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance && GetLength() > 0;

        /// <summary>First derivative; one-sided at span breaks (from above, from below at the end).</summary>
        public virtual Vector3d DerivativeAt(double t)
        {
            var d = Domain; var h = 1e-7 * Math.Max(1, Math.Abs(d.Length));
            double a = t, b = t + h;
            if (b > d.T1) { a = t - h; b = t; }
            return (PointAt(b) - PointAt(a)) / (b - a);
        }
        public Vector3d TangentAt(double t) { var v = DerivativeAt(t); v.Unitize(); return v; }
        public Vector3d CurvatureAt(double t)
        {
            var d = Domain; var h = 1e-4 * Math.Max(1e-3, d.Length);
            double a = Math.Max(d.T0, t - h), b = Math.Min(d.T1, t + h);
            var d1 = DerivativeAt(t);
            var d2 = (DerivativeAt(b) - DerivativeAt(a)) / (b - a);
            var l2 = d1.SquareLength;
            if (l2 == 0) return Vector3d.Zero;
            return (d2 - d1 * ((d1 * d2) / l2)) / l2;
        }

        public double GetLength() => GetLength(Domain);
        public double GetLength(Interval subdomain)
        {
            double t0 = subdomain.Min, t1 = subdomain.Max, len = 0;
            var breaks = SpanBreaks();
            for (int i = 0; i + 1 < breaks.Length; i++)
            {
                double a = Math.Max(t0, breaks[i]), b = Math.Min(t1, breaks[i + 1]);
                if (b > a) len += SpanLength(a, b);
            }
            return len;
        }
        /// <summary>Eight-point Gauss-Legendre nodes and weights on [-1, 1].</summary>
        internal static readonly double[] GaussNodes = { -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498, 0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363 };
        internal static readonly double[] GaussWeights = { 0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620, 0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763 };

        /// <summary>Arc length of a piece inside one span (Gauss-Legendre).</summary>
        internal virtual double SpanLength(double a, double b)
        {
            var x = GaussNodes; var w = GaussWeights;
            const int pieces = 8;
            double sum = 0, step = (b - a) / pieces;
            for (int p = 0; p < pieces; p++)
            {
                double lo = a + p * step, mid = lo + step / 2;
                for (int i = 0; i < 8; i++) sum += w[i] * DerivativeAt(mid + x[i] * step / 2).Length * step / 2;
            }
            return sum;
        }
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = Domain.T0;
            if (segmentLength < 0) return false;
            var breaks = SpanBreaks();
            double acc = 0;
            for (int i = 0; i + 1 < breaks.Length; i++)
            {
                var l = SpanLength(breaks[i], breaks[i + 1]);
                if (acc + l >= segmentLength || i + 2 == breaks.Length)
                {
                    double lo = breaks[i], hi = breaks[i + 1], need = segmentLength - acc;
                    if (need >= l) { t = hi; return need - l <= RhinoMath.ZeroTolerance * 10 + 1e-9 * l; }
                    for (int k = 0; k < 60; k++)
                    {
                        var mid = 0.5 * (lo + hi);
                        if (SpanLength(breaks[i], mid) < need) lo = mid; else hi = mid;
                    }
                    t = 0.5 * (lo + hi);
                    return true;
                }
                acc += l;
            }
            return false;
        }
        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);

        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            points = null;
            var total = GetLength();
            if (segmentLength <= 0 || total < segmentLength) return null;
            var ts = new List<double>();
            if (includeEnds) ts.Add(Domain.T0);
            int n = (int)Math.Floor(total / segmentLength + 1e-9);
            for (int k = 1; k <= n; k++)
            {
                if (k * segmentLength >= total - 1e-9 * total && !includeEnds) break;
                if (!LengthParameter(Math.Min(k * segmentLength, total), out var t)) break;
                ts.Add(t);
            }
            if (includeEnds && ts.Last() < Domain.T1 && IsClosed == false && Math.Abs(n * segmentLength - total) <= 1e-9 * total) ts[ts.Count - 1] = Domain.T1;
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds) => DivideByLength(segmentLength, includeEnds, out _);
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (segmentCount < 1) return null;
            var total = GetLength();
            var ts = new List<double>();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int k = includeEnds ? 0 : 1; k <= (includeEnds ? last : segmentCount - 1); k++)
            {
                if (k == 0) { ts.Add(Domain.T0); continue; }
                if (k == segmentCount) { ts.Add(Domain.T1); continue; }
                LengthParameter(total * k / segmentCount, out var t);
                ts.Add(t);
            }
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);

        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            var breaks = SpanBreaks();
            double best = double.MaxValue; t = Domain.T0;
            for (int i = 0; i + 1 < breaks.Length; i++)
            {
                double a = breaks[i], b = breaks[i + 1];
                const int n = 32;
                int bi = 0; double bd = double.MaxValue;
                for (int k = 0; k <= n; k++)
                {
                    var d = PointAt(a + (b - a) * k / n).DistanceToSquared(testPoint);
                    if (d < bd) { bd = d; bi = k; }
                }
                double lo = a + (b - a) * Math.Max(0, bi - 1) / n, hi = a + (b - a) * Math.Min(n, bi + 1) / n;
                for (int k = 0; k < 80; k++)
                {
                    double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (PointAt(m1).DistanceToSquared(testPoint) < PointAt(m2).DistanceToSquared(testPoint)) hi = m2; else lo = m1;
                }
                var tt = 0.5 * (lo + hi);
                var dd = PointAt(tt).DistanceToSquared(testPoint);
                if (dd < best) { best = dd; t = tt; }
            }
            return true;
        }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            ClosestPoint(testPoint, out t);
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        /// <summary>Frenet frame: X the tangent, Y toward the centre of curvature, Z the binormal.</summary>
        public bool FrameAt(double t, out Plane plane)
        {
            plane = Plane.Unset;
            var x = TangentAt(t);
            if (!x.IsValid || x.IsZero) return false;
            var k = CurvatureAt(t);
            Vector3d y;
            if (k.Length > 1e-9) { y = k; y.Unitize(); }
            else
            {
                y = Vector3d.CrossProduct(Vector3d.ZAxis, x);
                if (!y.Unitize()) y = Vector3d.CrossProduct(Vector3d.YAxis, x);
                y.Unitize();
            }
            plane = new Plane(PointAt(t), x, y);
            return true;
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public virtual bool IsLinear(double tolerance)
        {
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            var breaks = SpanBreaks();
            for (int i = 0; i + 1 < breaks.Length; i++)
                for (int k = 0; k <= 8; k++)
                    if (line.DistanceTo(PointAt(breaks[i] + (breaks[i + 1] - breaks[i]) * k / 8), false) > tolerance) return false;
            return true;
        }

        /// <summary>True when the curve lies on the circle through three of its points, within tolerance.</summary>
        public bool IsArc() => IsArc(RhinoMath.ZeroTolerance);
        public virtual bool IsArc(double tolerance)
        {
            var d = Domain;
            var arc = new Arc(PointAt(d.T0), PointAt(d.ParameterAt(1.0 / 3)), PointAt(d.ParameterAt(2.0 / 3)));
            if (!arc.IsValid) return false;
            var breaks = SpanBreaks();
            for (int i = 0; i + 1 < breaks.Length; i++)
                for (int k = 0; k <= 8; k++)
                {
                    var p = PointAt(breaks[i] + (breaks[i + 1] - breaks[i]) * k / 8);
                    if (Math.Abs(p.DistanceTo(arc.Center) - arc.Radius) > tolerance || Math.Abs(arc.Plane.DistanceTo(p)) > tolerance) return false;
                }
            return true;
        }

        public override bool IsValid => Domain.IsIncreasing && GetLength() > 0;
        /// <summary>
        /// The accurate flag is ignored, and the box is built from 33 samples per span, so it can
        /// fall short of a bulge between samples; RhinoCommon's accurate box encloses the whole
        /// curve.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            var breaks = SpanBreaks();
            for (int i = 0; i + 1 < breaks.Length; i++)
                for (int k = 0; k <= 32; k++) box.Union(PointAt(breaks[i] + (breaks[i + 1] - breaks[i]) * k / 32));
            return box;
        }
        public abstract bool Reverse();
        public abstract NurbsCurve ToNurbsCurve();
        /// <summary>Moves the curve's start (end) to the point; false where the curve's kind cannot do that.</summary>
        public virtual bool SetStartPoint(Point3d point) => false;
        public virtual bool SetEndPoint(Point3d point) => false;
        public Curve DuplicateCurve() => (Curve)Duplicate();
        /// <summary>The piece over a sub-domain (increasing, inside the domain), or null.</summary>
        public virtual Curve Trim(Interval domain) => ToNurbsCurve()?.Trim(domain);

        /// <summary>The plane of a planar curve: fitted to its samples, all within the tolerance of it.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = Brep.SamplePoints(this);
            if (!IsClosed) pts.Add(PointAtEnd);
            if (!Plane.FitPlaneToPoints(pts, out plane)) return false;
            var fitted = plane;
            if (pts.All(p => Math.Abs(fitted.DistanceTo(p)) <= tolerance)) return true;
            plane = Plane.Unset;
            return false;
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) =>
            NurbsCurve.Interpolate(points.ToArray(), degree, knots);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) =>
            CreateInterpolatedCurve(points, degree, CurveKnotStyle.Chord);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 2 * RhinoMath.ZeroTolerance);
        /// <summary>Chains copies of the curves whose ends meet within the tolerance (reversing where needed): lines and
        /// polylines into one polyline, other chains into a polycurve; a curve that meets none comes back alone.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var left = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            var joined = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] };
                left.RemoveAt(0);
                for (bool grown = true; grown;)
                {
                    grown = false;
                    Point3d head = chain[0].PointAtStart, tail = chain[chain.Count - 1].PointAtEnd;
                    if (head.DistanceTo(tail) <= joinTolerance) break;
                    for (int i = 0; i < left.Count && !grown; i++)
                    {
                        var c = left[i];
                        grown = true;
                        if (tail.DistanceTo(c.PointAtStart) <= joinTolerance) chain.Add(c);
                        else if (tail.DistanceTo(c.PointAtEnd) <= joinTolerance) { c.Reverse(); chain.Add(c); }
                        else if (head.DistanceTo(c.PointAtEnd) <= joinTolerance) chain.Insert(0, c);
                        else if (head.DistanceTo(c.PointAtStart) <= joinTolerance) { c.Reverse(); chain.Insert(0, c); }
                        else grown = false;
                        if (grown) left.RemoveAt(i);
                    }
                }
                if (chain.Count == 1) joined.Add(chain[0]);
                else if (chain.All(c => c is LineCurve || c is PolylineCurve))
                {
                    var points = new List<Point3d> { chain[0].PointAtStart };
                    foreach (var c in chain) points.AddRange((c as PolylineCurve)?.ToPolyline().Skip(1) ?? new[] { c.PointAtEnd });
                    joined.Add(new PolylineCurve(points));
                }
                else
                {
                    var polycurve = new PolyCurve();
                    foreach (var c in chain) polycurve.Append(c);
                    joined.Add(polycurve);
                }
            }
            return joined.ToArray();
        }

        /// <summary>Rounds each corner of a polyline (or line) with a tangent arc of the radius, as a polycurve of lines
        /// and arcs; null (Rhino's failure answer) for other curves or when the arcs do not fit on the segments.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            var pl = curve is PolylineCurve pc ? pc.ToPolyline() : curve is LineCurve lc ? new Polyline(new[] { lc.Line.From, lc.Line.To }) : null;
            if (pl == null || pl.Count < 2 || radius < 0) return null;
            bool closed = pl.IsClosed;
            int n = pl.Count, corners = closed ? n - 1 : n;
            var cut = new double[n];
            var arcs = new Arc?[n];
            for (int i = closed ? 0 : 1; i < n - 1; i++)
            {
                Vector3d u1 = pl[i == 0 ? n - 2 : i - 1] - pl[i], u2 = pl[i + 1] - pl[i];
                if (!u1.Unitize() || !u2.Unitize()) return null;
                double angle = Vector3d.VectorAngle(u1, u2);
                if (radius == 0 || Math.PI - angle <= angleTolerance) continue;
                var bisector = u1 + u2; bisector.Unitize();
                cut[i] = radius / Math.Tan(angle / 2);
                var center = pl[i] + bisector * (radius / Math.Sin(angle / 2));
                arcs[i] = new Arc(pl[i] + u1 * cut[i], center - bisector * radius, pl[i] + u2 * cut[i]);
            }
            var result = new PolyCurve();
            for (int i = 0; i < n - 1; i++)
            {
                int j = (i + 1) % corners;
                var span = pl[i + 1] - pl[i];
                double length = span.Length;
                if (cut[i] + cut[j] > length + tolerance) return null;
                span.Unitize();
                Point3d a = pl[i] + span * cut[i], b = pl[i + 1] - span * cut[j];
                if (a.DistanceTo(b) > tolerance) result.Append(new LineCurve(a, b));
                if (arcs[j].HasValue) result.Append(new ArcCurve(arcs[j].Value));
            }
            return result;
        }

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points.ToArray();
            if (pts.Length < 2) return null;
            if (degree == 1 || pts.Length == 2) return new PolylineCurve(pts);
            return NurbsCurve.Create(false, Math.Min(degree, pts.Length - 1), pts);
        }

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points) => CreateControlPointCurve(points, 3);

        public Point3d PointAtNormalizedLength(double length) => NormalizedLengthParameter(length, out var t) ? PointAt(t) : Point3d.Unset;
        /// <summary>A frame with Z the tangent: X and Y are FrameAt's Y and Z.</summary>
        public bool PerpendicularFrameAt(double t, out Plane plane)
        {
            if (!FrameAt(t, out var f)) { plane = Plane.Unset; return false; }
            plane = new Plane(f.Origin, f.YAxis, f.ZAxis);
            return true;
        }
        /// <summary>The curve's plane; for a closed curve its normal follows the curve's turn (right-hand rule).</summary>
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);
        /// <summary>
        /// The tolerance is ignored and only an ArcCurve that is a complete circle succeeds,
        /// whereas RhinoCommon also recognizes other curves, such as a NURBS circle, that match a
        /// circle within the tolerance.
        /// </summary>
        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle();
            if (!(this is ArcCurve a) || !a.IsCompleteCircle) return false;
            circle = new Circle(a.Arc.Plane, a.Arc.Radius);
            return true;
        }
        /// <summary>Closest points between this curve and another (closed form for two straight curves).</summary>
        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            if (IsLinear() && otherCurve.IsLinear())
            {
                var l0 = new Line(PointAtStart, PointAtEnd); var l1 = new Line(otherCurve.PointAtStart, otherCurve.PointAtEnd);
                Vector3d d0 = l0.Direction, d1 = l1.Direction, r = l0.From - l1.From;
                double a = d0 * d0, b = d0 * d1, c = d1 * d1, d = d0 * r, e = d1 * r, den = a * c - b * b;
                double s = den > 1e-14 * a * c ? Math.Max(0, Math.Min(1, (b * e - c * d) / den)) : 0;
                double u = Math.Max(0, Math.Min(1, (b * s + e) / c));
                s = Math.Max(0, Math.Min(1, (b * u - d) / a));
                pointOnThisCurve = l0.PointAt(s); pointOnOtherCurve = l1.PointAt(u);
                return true;
            }
            var t0 = Domain.T0; double best = double.MaxValue;
            for (int k = 0; k <= 64; k++)
            {
                var t = Domain.ParameterAt(k / 64.0);
                otherCurve.ClosestPoint(PointAt(t), out var u);
                var dd = PointAt(t).DistanceTo(otherCurve.PointAt(u));
                if (dd < best) { best = dd; t0 = t; }
            }
            double tu = 0;
            for (int k = 0; k < 50; k++) { otherCurve.ClosestPoint(PointAt(t0), out tu); ClosestPoint(otherCurve.PointAt(tu), out t0); }
            pointOnThisCurve = PointAt(t0); pointOnOtherCurve = otherCurve.PointAt(tu);
            return true;
        }

        /// <summary>The corner points of a curve made of straight pieces, or null.</summary>
        internal virtual Point3d[] StraightPoints() => IsLinear() ? new[] { PointAtStart, PointAtEnd } : null;

        /// <summary>Offset in a plane, positive to the right of the tangent (a straight-piece curve with sharp corners, or an arc); else null.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var n = plane.ZAxis;
            if (this is ArcCurve arc)
            {
                var side = Vector3d.CrossProduct(arc.TangentAtStart, n) * (arc.PointAtStart - arc.Arc.Center) > 0 ? 1 : -1;
                var r = arc.Radius + side * distance;
                if (r <= tolerance) return null;
                var c = arc.Arc; c.Radius = r;
                return new Curve[] { new ArcCurve(c) };
            }
            var pts = StraightPoints();
            // Anything that is not an arc or made of straight pieces gives null here, as does any
            // corner style other than Sharp; RhinoCommon offsets NURBS curves too and honours
            // every corner style.
            if (pts == null || cornerStyle != CurveOffsetCornerStyle.Sharp) return null;
            pts = pts.Where((p, i) => i == 0 || p.DistanceTo(pts[i - 1]) > tolerance).ToArray();
            bool closed = IsClosed;
            int segs = pts.Length - 1;
            Vector3d Shift(int i) { var v = Vector3d.CrossProduct(pts[i + 1] - pts[i], n); v.Unitize(); return v * distance; }
            Point3d Corner(int i, int j)
            {
                Point3d a = pts[i] + Shift(i), b = pts[j] + Shift(j);
                Vector3d da = pts[i + 1] - pts[i], db = pts[j + 1] - pts[j];
                var cr = Vector3d.CrossProduct(da, db) * n;
                if (Math.Abs(cr) < 1e-12 * da.Length * db.Length) return b;
                return a + da * (Vector3d.CrossProduct(b - a, db) * n / cr);
            }
            var result = new List<Point3d>();
            for (int i = 0; i <= segs; i++)
            {
                if (i == 0 || i == segs) result.Add(closed && segs > 1 ? Corner(segs - 1, 0) : i == 0 ? pts[0] + Shift(0) : pts[segs] + Shift(segs - 1));
                else result.Add(Corner(i - 1, i));
            }
            return new Curve[] { segs == 1 ? (Curve)new LineCurve(result[0], result[1]) : new PolylineCurve(result) };
        }

    }

    public class LineCurve : Curve
    {
        Line _line; Interval _domain;
        public LineCurve(Line line) { _line = line; _domain = new Interval(0, line.Length); }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public Line Line { get { return _line; } set { _line = value; } }
        public override Interval Domain { get { return _domain; } set { _domain = value; } }
        public override Point3d PointAt(double t) => _line.PointAt(_domain.NormalizedParameterAt(t));
        public override Vector3d DerivativeAt(double t) => _line.Direction / _domain.Length;
        internal override double SpanLength(double a, double b) => _line.Length * (b - a) / _domain.Length;
        public override bool Transform(Transform xform) { _line.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new LineCurve(_line) { Domain = _domain };
        /// <summary>
        /// The domain is left as it was here, while in Rhino reversing a curve changes its domain
        /// from [a, b] to [-b, -a].
        /// </summary>
        public override bool Reverse() { _line.Flip(); return true; }
        public override NurbsCurve ToNurbsCurve() { var n = NurbsCurve.Create(false, 1, new[] { _line.From, _line.To }); n.Domain = _domain; return n; }
        public override bool SetStartPoint(Point3d point) { _line.From = point; return true; }
        public override bool SetEndPoint(Point3d point) { _line.To = point; return true; }
        internal override string TextKind => "line";
        internal override IEnumerable<string> TextArgs() => new[] { _line.From.ToString(), _line.To.ToString() };
    }

    public class PolylineCurve : Curve
    {
        Point3d[] _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = points.ToArray(); Domain = new Interval(0, Math.Max(1, _points.Length - 1)); }
        public PolylineCurve(PolylineCurve other) : this(other._points) { Domain = other.Domain; }
        internal override Point3d[] StraightPoints() => (Point3d[])_points.Clone();
        public override Interval Domain { get; set; }
        public int PointCount => _points.Length;
        public Point3d Point(int index) => _points[index];
        public void SetPoint(int index, Point3d point) => _points[index] = point;
        public Polyline ToPolyline() => new Polyline(_points);
        double Local(double t) => Domain.NormalizedParameterAt(t) * (_points.Length - 1);
        double Global(int i) => Domain.ParameterAt((double)i / (_points.Length - 1));
        internal override double[] SpanBreaks() => Enumerable.Range(0, _points.Length).Select(Global).ToArray();
        public override Point3d PointAt(double t) => new Polyline(_points).PointAt(Local(t));
        public override Vector3d DerivativeAt(double t)
        {
            var s = Local(t); int i = (int)Math.Floor(s);
            if (i >= _points.Length - 1) i = _points.Length - 2;
            if (i < 0) i = 0;
            return (_points[i + 1] - _points[i]) * ((_points.Length - 1) / Domain.Length);
        }
        internal override double SpanLength(double a, double b) => DerivativeAt(0.5 * (a + b)).Length * (b - a);
        public override bool Transform(Transform xform) { for (int i = 0; i < _points.Length; i++) _points[i] = xform * _points[i]; return true; }
        public override GeometryBase Duplicate() => new PolylineCurve(_points) { Domain = Domain };
        /// <summary>
        /// The domain is left as it was here, while in Rhino reversing a curve changes its domain
        /// from [a, b] to [-b, -a].
        /// </summary>
        public override bool Reverse() { Array.Reverse(_points); return true; }
        public override NurbsCurve ToNurbsCurve() { var n = NurbsCurve.Create(false, 1, _points); n.Domain = Domain; return n; }
        public override bool SetStartPoint(Point3d point) { _points[0] = point; return true; }
        public override bool SetEndPoint(Point3d point) { _points[_points.Length - 1] = point; return true; }
        internal override string TextKind => "polyline";
        internal override IEnumerable<string> TextArgs() => _points.Select(p => p.ToString());
    }

    public class ArcCurve : Curve
    {
        Arc _arc;
        public ArcCurve(Arc arc) { _arc = arc; Domain = arc.AngleDomain; }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        public Arc Arc => _arc;
        public double Radius => _arc.Radius;
        public bool IsCompleteCircle => _arc.IsCircle;
        public override Interval Domain { get; set; }
        double Angle(double t) => _arc.AngleDomain.ParameterAt(Domain.NormalizedParameterAt(t));
        public override Point3d PointAt(double t) => _arc.PointAt(Angle(t));
        public override Vector3d DerivativeAt(double t)
        {
            var a = Angle(t); var p = _arc.Plane;
            return (p.XAxis * -Math.Sin(a) + p.YAxis * Math.Cos(a)) * (_arc.Radius * _arc.Angle / Domain.Length);
        }
        internal override double SpanLength(double a, double b) => _arc.Radius * _arc.Angle * (b - a) / Domain.Length;
        public override bool IsClosed => _arc.IsCircle;
        public override bool IsArc(double tolerance) => true;
        public override bool Transform(Transform xform) { _arc.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new ArcCurve(_arc) { Domain = Domain };
        /// <summary>
        /// The domain is left as it was here, while in Rhino reversing a curve changes its domain
        /// from [a, b] to [-b, -a].
        /// </summary>
        public override bool Reverse()
        {
            var c = _arc.Center; var x = _arc.EndPoint - c; x.Unitize(); var z = -_arc.Plane.ZAxis;
            _arc = new Arc(new Plane(c, x, Vector3d.CrossProduct(z, x)), _arc.Radius, _arc.Angle);
            return true;
        }
        public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromArc(_arc, Domain);
        /// <summary>The arc between the angles at the sub-domain's ends (increasing, inside the domain), or null.</summary>
        public override Curve Trim(Interval domain)
        {
            double eps = 1e-9 * Math.Max(1, Domain.Length);
            if (!(domain.T0 < domain.T1) || domain.T0 < Domain.T0 - eps || domain.T1 > Domain.T1 + eps) return null;
            return new ArcCurve(new Arc(new Circle(_arc.Plane, _arc.Radius), new Interval(Angle(domain.T0), Angle(domain.T1)))) { Domain = domain };
        }
        internal override string TextKind => _arc.IsCircle ? "circle" : "arc";
        internal override IEnumerable<string> TextArgs() => _arc.IsCircle
            ? new[] { _arc.Center.ToString(), ModelText.Num(_arc.Radius), _arc.Plane.ZAxis.ToString(), _arc.Plane.XAxis.ToString() }
            : new[] { _arc.StartPoint.ToString(), _arc.MidPoint.ToString(), _arc.EndPoint.ToString() };
    }
}

