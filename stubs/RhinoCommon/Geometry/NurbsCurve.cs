// Stand-in for RhinoCommon's NurbsCurve (Rhino.Geometry): rational B-spline evaluation (de Boor), knots in
// Rhino's form (no end superfluous knots), global interpolation through points; Greville (edit) points, end
// conditions, degree raising (exact, by interpolating the curve in the raised knot space) and joining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public struct ControlPoint
    {
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public ControlPoint(Point3d location) : this(location, 1) { }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        internal readonly List<ControlPoint> Items;
        internal NurbsCurvePointList(IEnumerable<ControlPoint> points) { Items = points.ToList(); }
        public int Count => Items.Count;
        public ControlPoint this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        /// <summary>
        /// The control point keeps its old weight here. Rhino documents this overload as setting
        /// the 4-D point (x, y, z, 1), which gives weight 1.
        /// </summary>
        public bool SetPoint(int index, Point3d point) { Items[index] = new ControlPoint(point, Items[index].Weight); return true; }
        public IEnumerator<ControlPoint> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        internal readonly List<double> Items;
        internal NurbsCurveKnotList(IEnumerable<double> knots) { Items = knots.ToList(); }
        public int Count => Items.Count;
        public double this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public IEnumerator<double> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(int degree, IEnumerable<ControlPoint> points, IEnumerable<double> knots)
        {
            Degree = degree;
            Points = new NurbsCurvePointList(points);
            Knots = new NurbsCurveKnotList(knots);
        }
        public int Degree { get; private set; }
        public NurbsCurvePointList Points { get; private set; }
        public NurbsCurveKnotList Knots { get; private set; }
        /// <summary>
        /// Here this is derived from the weights and is true only when some weight differs from 1.
        /// Rhino reports the curve's own rational flag, which can be set even when every weight is
        /// 1.
        /// </summary>
        public bool IsRational => Points.Any(p => Math.Abs(p.Weight - 1) > 1e-12);

        /// <summary>Clamped curve through the control points with uniform knots.</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points.ToArray();
            if (pts.Length < degree + 1) return null;
            // The periodic argument is ignored, so the result is always clamped and open. Rhino
            // builds a periodic curve when it is true.
            return new NurbsCurve(degree, pts.Select(p => new ControlPoint(p)), ClampedUniformKnots(pts.Length, degree));
        }
        static List<double> ClampedUniformKnots(int count, int degree)
        {
            var knots = new List<double>();
            int spans = count - degree;
            for (int i = 0; i < degree; i++) knots.Add(0);
            for (int i = 1; i < spans; i++) knots.Add(i);
            for (int i = 0; i < degree; i++) knots.Add(spans);
            return knots;
        }

        // Full knot vector (with the two superfluous end knots) for evaluation.
        double[] FullKnots() => new[] { Knots[0] }.Concat(Knots).Concat(new[] { Knots[Knots.Count - 1] }).ToArray();

        public override Interval Domain
        {
            get { return new Interval(Knots[Degree - 1], Knots[Points.Count - 1]); }
            set
            {
                var d = Domain;
                for (int i = 0; i < Knots.Count; i++) Knots[i] = value.ParameterAt(d.NormalizedParameterAt(Knots[i]));
            }
        }
        internal override double[] SpanBreaks()
        {
            var d = Domain;
            return Knots.Where(k => k >= d.T0 && k <= d.T1).Distinct().ToArray();
        }
        public override Point3d PointAt(double t)
        {
            var u = FullKnots(); int p = Degree, n = Points.Count;
            var d = Domain; t = Math.Max(d.T0, Math.Min(d.T1, t));
            int k = p;
            while (k < n - 1 && t >= u[k + 1]) k++;
            var x = new double[p + 1]; var y = new double[p + 1]; var z = new double[p + 1]; var w = new double[p + 1];
            for (int j = 0; j <= p; j++)
            {
                var cp = Points[k - p + j]; w[j] = cp.Weight;
                x[j] = cp.Location.X * w[j]; y[j] = cp.Location.Y * w[j]; z[j] = cp.Location.Z * w[j];
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = k - p + j;
                    double den = u[i + p - r + 1] - u[i];
                    double a = den == 0 ? 0 : (t - u[i]) / den;
                    x[j] = (1 - a) * x[j - 1] + a * x[j]; y[j] = (1 - a) * y[j - 1] + a * y[j];
                    z[j] = (1 - a) * z[j - 1] + a * z[j]; w[j] = (1 - a) * w[j - 1] + a * w[j];
                }
            return new Point3d(x[p] / w[p], y[p] / w[p], z[p] / w[p]);
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = new ControlPoint(xform * Points[i].Location, Points[i].Weight);
            return true;
        }
        public override GeometryBase Duplicate() => new NurbsCurve(Degree, Points, Knots);
        public override bool Reverse()
        {
            var d = Domain;
            Points = new NurbsCurvePointList(Points.Reverse());
            // Each knot k maps to T0 + T1 - k, so the reversed curve keeps its domain. Rhino's
            // Reverse changes a domain [a,b] to [-b,-a].
            Knots = new NurbsCurveKnotList(Knots.Reverse().Select(k => d.T0 + d.T1 - k));
            return true;
        }
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
        internal override Point3d[] StraightPoints() => Degree == 1 ? Points.Select(p => p.Location).ToArray() : base.StraightPoints();
        public override bool SetStartPoint(Point3d point) => Points.SetPoint(0, point);
        public override bool SetEndPoint(Point3d point) => Points.SetPoint(Points.Count - 1, point);

        /// <summary>
        /// Only Tangency exists in this stub. Rhino's enum also has Position and Curvature.
        /// </summary>
        public enum NurbsCurveEndConditionType { Tangency }

        /// <summary>Greville abscissa of a control point: the average of the degree knots it spans.</summary>
        public double GrevilleParameter(int index)
        {
            double sum = 0;
            for (int i = index; i < index + Degree; i++) sum += Knots[i];
            return sum / Degree;
        }
        public Point3dList GrevillePoints() => new Point3dList(Enumerable.Range(0, Points.Count).Select(i => PointAt(GrevilleParameter(i))));
        /// <summary>Moves the control points so that the curve passes through the points at the Greville abscissae.</summary>
        public bool SetGrevillePoints(IEnumerable<Point3d> points)
        {
            var q = points.ToArray();
            int n = Points.Count;
            if (q.Length != n) return false;
            var u = FullKnots();
            var a = new double[n, n];
            var sums = new double[n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) { a[i, j] = Basis(u, j, Degree, GrevilleParameter(i), n) * Points[j].Weight; sums[i] += a[i, j]; }
            var x = Solve(a, q.Select((p, i) => p.X * sums[i]).ToArray());
            var y = Solve(a, q.Select((p, i) => p.Y * sums[i]).ToArray());
            var z = Solve(a, q.Select((p, i) => p.Z * sums[i]).ToArray());
            if (x == null) return false;
            for (int j = 0; j < n; j++) Points.SetPoint(j, new Point3d(x[j], y[j], z[j]));
            return true;
        }
        /// <summary>Tangency: puts the end control point on the point and the next one on the tangent line, as far off as before.</summary>
        public bool SetEndCondition(bool bSetEnd, NurbsCurveEndConditionType continuity, Point3d point, Vector3d tangent)
        {
            // The continuity argument is never read. Every call applies the tangency rule whatever
            // value is passed.
            int n = Points.Count, end = bSetEnd ? n - 1 : 0, next = bSetEnd ? n - 2 : 1;
            if (n < 3 || !tangent.Unitize()) return false;
            var reach = Points[end].Location.DistanceTo(Points[next].Location);
            Points.SetPoint(end, point);
            Points.SetPoint(next, bSetEnd ? point - tangent * reach : point + tangent * reach);
            return true;
        }
        /// <summary>Raises the degree keeping the shape: every distinct knot gains the added multiplicity, and the new
        /// control points interpolate the (homogeneous) curve at the new Greville abscissae.</summary>
        public bool IncreaseDegree(int desiredDegree)
        {
            int p = Degree, n = Points.Count, d = desiredDegree;
            if (d <= p) return d == p;
            var rational = IsRational;
            var u = FullKnots();
            var knots = Knots.GroupBy(k => k).SelectMany(g => Enumerable.Repeat(g.Key, g.Count() + d - p)).ToList();
            var raised = new NurbsCurve(d, new ControlPoint[knots.Count - d + 1], knots);
            int m = raised.Points.Count;
            var v = raised.FullKnots();
            var a = new double[m, m];
            var h = new double[4][];
            for (int c = 0; c < 4; c++) h[c] = new double[m];
            for (int i = 0; i < m; i++)
            {
                var g = raised.GrevilleParameter(i);
                for (int j = 0; j < m; j++) a[i, j] = Basis(v, j, d, g, m);
                for (int j = 0; j < n; j++)
                {
                    var b = Basis(u, j, p, g, n) * Points[j].Weight; var loc = Points[j].Location;
                    h[0][i] += b * loc.X; h[1][i] += b * loc.Y; h[2][i] += b * loc.Z; h[3][i] += b;
                }
            }
            var s = h.Select(col => Solve(a, col)).ToArray();
            if (s[0] == null) return false;
            Degree = d;
            Knots = raised.Knots;
            var w = rational ? s[3] : Enumerable.Repeat(1.0, m).ToArray();
            Points = new NurbsCurvePointList(Enumerable.Range(0, m).Select(j => new ControlPoint(new Point3d(s[0][j] / w[j], s[1][j] / w[j], s[2][j] / w[j]), w[j])));
            return true;
        }
        /// <summary>Joins clamped curves end to start into one of the highest degree (weights scaled to meet).</summary>
        internal static NurbsCurve Concatenate(IEnumerable<NurbsCurve> curves)
        {
            NurbsCurve joined = null;
            var list = curves.ToList();
            int d = list.Max(c => c.Degree);
            foreach (var c in list)
            {
                c.IncreaseDegree(d);
                if (joined == null) { joined = c; continue; }
                var t = joined.Domain.T1;
                c.Domain = new Interval(t, t + c.Domain.Length);
                var scale = joined.Points[joined.Points.Count - 1].Weight / c.Points[0].Weight;
                joined = new NurbsCurve(d, joined.Points.Concat(c.Points.Skip(1).Select(cp => new ControlPoint(cp.Location, cp.Weight * scale))),
                    joined.Knots.Concat(c.Knots.Skip(d)));
            }
            return joined;
        }

        /// <summary>The exact piece over a sub-domain: both ends are inserted as knots of full multiplicity (Boehm).</summary>
        public override Curve Trim(Interval domain)
        {
            var d = Domain; int p = Degree;
            double t0 = domain.T0, t1 = domain.T1, eps = 1e-9 * Math.Max(1, d.Length);
            if (!(t0 < t1) || t0 < d.T0 - eps || t1 > d.T1 + eps) return null;
            var u = FullKnots().ToList();
            var h = Points.Select(cp => new[] { cp.Location.X * cp.Weight, cp.Location.Y * cp.Weight, cp.Location.Z * cp.Weight, cp.Weight }).ToList();
            double Snap(double t) { foreach (var k in u) if (Math.Abs(k - t) <= eps) return k; return t; }
            t0 = Snap(Math.Max(d.T0, t0)); t1 = Snap(Math.Min(d.T1, t1));
            foreach (var t in new[] { t0, t1 })
                while (u.Count(k => k == t) < p)
                {
                    int span = u.FindLastIndex(k => k <= t);
                    var q = new List<double[]>();
                    for (int i = 0; i <= h.Count; i++)
                    {
                        if (i <= span - p) q.Add(h[i]);
                        else if (i > span) q.Add(h[i - 1]);
                        else { double a = (t - u[i]) / (u[i + p] - u[i]); q.Add(Enumerable.Range(0, 4).Select(j => a * h[i][j] + (1 - a) * h[i - 1][j]).ToArray()); }
                    }
                    h = q; u.Insert(span + 1, t);
                }
            int s0 = u.LastIndexOf(t0) - p + 1, s1 = u.IndexOf(t1);
            var cps = h.GetRange(s0 - 1, s1 - s0 + 1).Select(v => new ControlPoint(new Point3d(v[0] / v[3], v[1] / v[3], v[2] / v[3]), v[3]));
            var knots = Enumerable.Repeat(t0, p).Concat(u.GetRange(s0 + p, s1 - s0 - p)).Concat(Enumerable.Repeat(t1, p));
            return new NurbsCurve(p, cps, knots);
        }

        internal static NurbsCurve FromArc(Arc arc, Interval domain)
        {
            // rational quadratic with up to four 90-degree pieces
            int segs = Math.Max(1, (int)Math.Ceiling(arc.Angle / (Math.PI / 2) - 1e-9));
            double step = arc.Angle / segs, w = Math.Cos(step / 2);
            var pts = new List<ControlPoint>();
            var knots = new List<double> { 0, 0 };
            for (int s = 0; s < segs; s++)
            {
                double a0 = arc.StartAngle + s * step, a1 = a0 + step;
                if (s == 0) pts.Add(new ControlPoint(arc.PointAt(a0), 1));
                var mid = arc.Plane.PointAt(arc.Radius * Math.Cos((a0 + a1) / 2) / w, arc.Radius * Math.Sin((a0 + a1) / 2) / w);
                pts.Add(new ControlPoint(mid, w));
                pts.Add(new ControlPoint(arc.PointAt(a1), 1));
                if (s < segs - 1) { knots.Add(s + 1); knots.Add(s + 1); }
            }
            knots.Add(segs); knots.Add(segs);
            var n = new NurbsCurve(2, pts, knots);
            n.Domain = domain;
            return n;
        }

        /// <summary>Global interpolation through the points (Piegl and Tiller, A9.1).</summary>
        internal static NurbsCurve Interpolate(Point3d[] q, int degree, CurveKnotStyle style)
        {
            int n = q.Length;
            if (n < 2) return null;
            int p = Math.Min(degree, n - 1);
            var prm = new double[n];
            for (int i = 1; i < n; i++)
            {
                double d = style == CurveKnotStyle.Uniform || style == CurveKnotStyle.UniformPeriodic ? 1 : q[i].DistanceTo(q[i - 1]);
                if (style == CurveKnotStyle.ChordSquareRoot || style == CurveKnotStyle.ChordSquareRootPeriodic) d = Math.Sqrt(d);
                prm[i] = prm[i - 1] + d;
            }
            if (prm[n - 1] == 0) return null;
            var full = new double[n + p + 1];
            for (int i = 0; i <= p; i++) { full[i] = prm[0]; full[n + i] = prm[n - 1]; }
            for (int j = 1; j < n - p; j++) { double s = 0; for (int i = j; i < j + p; i++) s += prm[i]; full[j + p] = s / p; }
            var a = new double[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) a[i, j] = Basis(full, j, p, prm[i], n);
            var cx = Solve(a, q.Select(v => v.X).ToArray()); var cy = Solve(a, q.Select(v => v.Y).ToArray()); var cz = Solve(a, q.Select(v => v.Z).ToArray());
            if (cx == null) return null;
            var cps = Enumerable.Range(0, n).Select(i => new ControlPoint(new Point3d(cx[i], cy[i], cz[i])));
            return new NurbsCurve(p, cps, full.Skip(1).Take(full.Length - 2));
        }
        static double Basis(double[] u, int i, int p, double t, int n)
        {
            if (p == 0)
            {
                if (t >= u[i] && t < u[i + 1]) return 1;
                return (t == u[u.Length - 1] && i == n - 1) ? 1 : 0;
            }
            double l = 0, r = 0;
            if (u[i + p] != u[i]) l = (t - u[i]) / (u[i + p] - u[i]) * Basis(u, i, p - 1, t, n);
            if (u[i + p + 1] != u[i + 1]) r = (u[i + p + 1] - t) / (u[i + p + 1] - u[i + 1]) * Basis(u, i + 1, p - 1, t, n);
            return l + r;
        }
        static double[] Solve(double[,] m, double[] b)
        {
            int n = b.Length; var a = (double[,])m.Clone(); var x = (double[])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) return null;
                for (int j = 0; j < n; j++) { var t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; }
                var tb = x[c]; x[c] = x[piv]; x[piv] = tb;
                for (int r = c + 1; r < n; r++)
                {
                    var f = a[r, c] / a[c, c];
                    for (int j = c; j < n; j++) a[r, j] -= f * a[c, j];
                    x[r] -= f * x[c];
                }
            }
            for (int r = n - 1; r >= 0; r--) { var s = x[r]; for (int j = r + 1; j < n; j++) s -= a[r, j] * x[j]; x[r] = s / a[r, r]; }
            return x;
        }

        internal override string TextKind => "nurbs";
        internal override IEnumerable<string> TextArgs() =>
            new[] { Degree.ToString(), string.Join(",", Knots.Select(ModelText.Num)) }
            .Concat(Points.Select(cp => cp.Weight == 1 ? cp.Location.ToString() : cp.Location + "," + ModelText.Num(cp.Weight)));
    }

    /// <summary>A Bezier curve: its control points, as a clamped NURBS of one span (domain 0 to 1).</summary>
    public class BezierCurve
    {
        readonly Point3d[] _points;
        public BezierCurve(IEnumerable<Point3d> controlPoints) { _points = controlPoints.ToArray(); }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, _points.Length - 1, _points);
    }
}
