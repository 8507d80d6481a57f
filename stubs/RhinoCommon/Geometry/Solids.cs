// Stand-in for RhinoCommon's Extrusion, Cylinder, NurbsSurface and SweepOneRail (Rhino.Geometry).
// An extrusion is profile curves in a profile plane (outer first, plane coordinates) moved along a straight
// path that is the plane's Z axis; ToBrep gives planar strips for straight profile pieces and ruled NURBS
// surfaces for the others. A sweep is done for real on a straight rail, or on a polyline rail in a plane with
// a polyline shape square to it (mitered at the corners); otherwise it answers as Rhino does on failure.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; Height1 = 0; Height2 = height; }
        public Plane BasePlane { get; set; }
        public double Radius { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
    }

    public class Extrusion : Surface
    {
        Plane _plane;
        double _length;
        readonly List<Curve> _profiles = new List<Curve>();
        bool _capBottom, _capTop;

        public override ObjectType ObjectType => ObjectType.Extrusion;
        Vector3d _miterStart = Vector3d.ZAxis, _miterEnd = Vector3d.ZAxis;
        /// <summary>Miter plane normals in the profile plane's coordinates; Z (no miter) by default. As in Rhino, a normal
        /// too close to the profile plane (unit z at most 1/64) is not taken.</summary>
        public Vector3d MiterPlaneNormalAtStart { get { return _miterStart; } set { _miterStart = Miter(value, _miterStart); } }
        public Vector3d MiterPlaneNormalAtEnd { get { return _miterEnd; } set { _miterEnd = Miter(value, _miterEnd); } }
        static Vector3d Miter(Vector3d n, Vector3d old) => n.Unitize() && n.Z > 1.0 / 64 ? n : old;
        public bool IsMiteredAtStart => Vector3d.VectorAngle(MiterPlaneNormalAtStart, Vector3d.ZAxis) > 1e-9;
        public bool IsMiteredAtEnd => Vector3d.VectorAngle(MiterPlaneNormalAtEnd, Vector3d.ZAxis) > 1e-9;
        public Point3d PathStart => _plane.Origin;
        public Point3d PathEnd => _plane.Origin + _plane.ZAxis * _length;
        public int ProfileCount => _profiles.Count;
        public Plane GetProfilePlane(double s) { var p = _plane; p.Origin = _plane.Origin + _plane.ZAxis * (_length * s); return p; }

        public static Extrusion Create(Curve planarCurve, double height, bool cap) =>
            planarCurve != null && planarCurve.TryGetPlane(out var plane) ? Create(planarCurve, plane, height, cap) : null;
        /// <summary>The curve (in the plane) moved along the plane's normal: up from the plane for a positive height, up to it for a negative one.</summary>
        public static Extrusion Create(Curve planarCurve, Plane plane, double height, bool cap)
        {
            if (planarCurve == null || height == 0 || !plane.IsValid) return null;
            var local = planarCurve.DuplicateCurve();
            local.Transform(Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
            if (Brep.LoopPolygon(local).Any(p => Math.Abs(p.Z) > 1e-6 * Math.Max(1, local.GetBoundingBox(true).Diagonal.Length))) return null;
            if (height < 0) plane.Origin = plane.Origin + plane.ZAxis * height;
            var e = new Extrusion { _plane = plane, _length = Math.Abs(height) };
            e._profiles.Add(Turned(local, true));
            e._capBottom = e._capTop = cap && planarCurve.IsClosed;
            return e;
        }
        public static Extrusion CreateBoxExtrusion(Box box, bool cap)
        {
            if (box.Z.Length == 0 || box.X.Length == 0 || box.Y.Length == 0) return null;
            var plane = box.Plane; plane.Origin = plane.PointAt(0, 0, box.Z.Min);
            double x0 = box.X.Min, x1 = box.X.Max, y0 = box.Y.Min, y1 = box.Y.Max;
            var e = new Extrusion { _plane = plane, _length = Math.Abs(box.Z.Length), _capBottom = cap, _capTop = cap };
            e._profiles.Add(new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) }));
            return e;
        }
        public static Extrusion CreateCylinderExtrusion(Cylinder cylinder, bool capBottom, bool capTop)
        {
            if (cylinder.Radius <= 0 || cylinder.Height1 == cylinder.Height2) return null;
            var plane = cylinder.BasePlane;
            plane.Origin = plane.PointAt(0, 0, cylinder.Height1);
            if (cylinder.Height2 < cylinder.Height1) plane.Flip();
            var e = new Extrusion { _plane = plane, _length = Math.Abs(cylinder.Height2 - cylinder.Height1), _capBottom = capBottom, _capTop = capTop };
            e._profiles.Add(new ArcCurve(new Circle(Plane.WorldXY, cylinder.Radius)));
            return e;
        }
        /// <summary>Adds a hole: a closed curve in the profile plane's coordinates.</summary>
        public bool AddInnerProfile(Curve innerProfileCurve)
        {
            if (innerProfileCurve == null || !innerProfileCurve.IsClosed || _profiles.Count == 0 || !_profiles[0].IsClosed) return false;
            _profiles.Add(Turned(innerProfileCurve.DuplicateCurve(), false));
            return true;
        }
        static Curve Turned(Curve c, bool counterClockwise)
        {
            var p = Brep.LoopPolygon(c);
            double a = 0;
            for (int i = 0; i + 1 < p.Count; i++) a += p[i].X * p[i + 1].Y - p[i + 1].X * p[i].Y;
            if (c.IsClosed && (a > 0) != counterClockwise) c.Reverse();
            return c;
        }

        /// <summary>A profile in world coordinates at the start (0) or end (1) of the path, cut by the miter plane there; null for a mitered curved profile.</summary>
        Curve Section(Curve profile, int end)
        {
            var n = end == 0 ? MiterPlaneNormalAtStart : MiterPlaneNormalAtEnd;
            var pts = profile.StraightPoints();
            var lift = Geometry.Transform.PlaneToPlane(Plane.WorldXY, GetProfilePlane(end));
            if (pts == null)
            {
                if (end == 0 ? IsMiteredAtStart : IsMiteredAtEnd) return null;
                var c = profile.DuplicateCurve(); c.Transform(lift); return c;
            }
            return new PolylineCurve(pts.Select(p => lift * new Point3d(p.X, p.Y, -(n.X * p.X + n.Y * p.Y) / n.Z)));
        }
        public override Brep ToBrep() => ToBrep(false);
        /// <summary>
        /// splitKinkyFaces is ignored in this stub; Rhino splits kinked side faces only when it is
        /// true. Here the side faces are always one per piece that Brep.Pieces yields, whatever the
        /// flag.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            var b = new Brep();
            var bottoms = _profiles.Select(p => Section(p, 0)).ToList();
            var tops = _profiles.Select(p => Section(p, 1)).ToList();
            // Rhino builds breps for extrusions whose curved profiles are mitered at an end. Here
            // Section gives null for such a profile, so ToBrep returns null.
            if (bottoms.Contains(null) || tops.Contains(null)) return null;
            for (int k = 0; k < _profiles.Count; k++)
            {
                var lo = Brep.Pieces(bottoms[k]).ToList(); var hi = Brep.Pieces(tops[k]).ToList();
                for (int i = 0; i < lo.Count; i++)
                {
                    if (lo[i].IsLinear()) { b.AddPlanarFace(new[] { new PolylineCurve(new[] { lo[i].PointAtStart, lo[i].PointAtEnd, hi[i].PointAtEnd, hi[i].PointAtStart, lo[i].PointAtStart }) }); continue; }
                    var srf = NurbsSurface.CreateRuledSurface(lo[i], hi[i]);
                    if (srf == null) return null;
                    b.AddFace(srf, new List<Curve> { srf.Boundary() });
                }
            }
            if (_capBottom) { foreach (var c in bottoms) c.Reverse(); b.AddPlanarFace(bottoms); }
            if (_capTop) b.AddPlanarFace(tops);
            return b;
        }

        // ---- as a surface: u along the outer profile, v along the path
        public override Interval Domain(int direction) => direction == 0 ? _profiles[0].Domain : new Interval(0, _length);
        public override Point3d PointAt(double u, double v) { var p = _profiles[0].PointAt(u); return _plane.PointAt(p.X, p.Y, v); }
        public override Vector3d NormalAt(double u, double v)
        {
            var d = _profiles[0].DerivativeAt(u);
            var n = Vector3d.CrossProduct(_plane.XAxis * d.X + _plane.YAxis * d.Y, _plane.ZAxis); n.Unitize(); return n;
        }
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1) return base.IsoCurve(direction, constantParameter);
            var c = _profiles[0].DuplicateCurve();
            c.Transform(Geometry.Transform.PlaneToPlane(Plane.WorldXY, GetProfilePlane(constantParameter / _length)));
            return c;
        }
        internal override double[] SpanBreaks(int direction) => direction == 1 ? new[] { 0, _length }
            : _profiles[0].SpanBreaks().Zip(_profiles[0].SpanBreaks().Skip(1), (a, b) => Enumerable.Range(0, 8).Select(i => a + (b - a) * i / 8)).SelectMany(x => x).Concat(new[] { _profiles[0].Domain.T1 }).ToArray();

        public override bool Transform(Transform xform)
        {
            var o = xform * _plane.Origin;
            var x = xform * (_plane.Origin + _plane.XAxis) - o;
            var z = xform * PathEnd - o;
            var plane = new Plane(o, x, Vector3d.CrossProduct(z, x));
            var toNew = Geometry.Transform.ChangeBasis(Plane.WorldXY, plane) * xform * Geometry.Transform.PlaneToPlane(Plane.WorldXY, _plane);
            foreach (var p in _profiles) p.Transform(toNew);
            Vector3d Miter(Vector3d n) { var w = xform * (_plane.XAxis * n.X + _plane.YAxis * n.Y + _plane.ZAxis * n.Z); return new Vector3d(w * plane.XAxis, w * plane.YAxis, w * plane.ZAxis); }
            MiterPlaneNormalAtStart = Miter(MiterPlaneNormalAtStart);
            MiterPlaneNormalAtEnd = Miter(MiterPlaneNormalAtEnd);
            _plane = plane; _length = z.Length;
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in _profiles) for (int end = 0; end < 2; end++) box.Union((Section(p, end) ?? IsoCurve(0, end * _length)).GetBoundingBox(accurate));
            return box;
        }
        public override GeometryBase Duplicate()
        {
            var e = new Extrusion { _plane = _plane, _length = _length, _capBottom = _capBottom, _capTop = _capTop, MiterPlaneNormalAtStart = MiterPlaneNormalAtStart, MiterPlaneNormalAtEnd = MiterPlaneNormalAtEnd };
            e._profiles.AddRange(_profiles.Select(p => p.DuplicateCurve()));
            return e;
        }

        /// <summary>Text form: path start, profile X axis, path end, caps (none|bottom|top|both), the two miter normals, then each profile as "profile" and a curve's text form in plane coordinates.</summary>
        internal override string TextKind => "extrusion";
        internal override IEnumerable<string> TextArgs() =>
            new[] { PathStart.ToString(), _plane.XAxis.ToString(), PathEnd.ToString(), _capBottom ? (_capTop ? "both" : "bottom") : (_capTop ? "top" : "none"),
                    MiterPlaneNormalAtStart.ToString(), MiterPlaneNormalAtEnd.ToString() }
            .Concat(_profiles.SelectMany(p => new[] { "profile", p.TextKind }.Concat(p.TextArgs())));
        internal static Extrusion Parse(RecordArgs a)
        {
            var start = a.Point(); var x = a.Vector(); var end = a.Point(); var caps = a.Next();
            var e = new Extrusion { _plane = new Plane(start, x, Vector3d.CrossProduct(end - start, x)), _length = start.DistanceTo(end) };
            e._capBottom = caps == "both" || caps == "bottom"; e._capTop = caps == "both" || caps == "top";
            e.MiterPlaneNormalAtStart = a.Vector(); e.MiterPlaneNormalAtEnd = a.Vector();
            var tokens = a.Positional;
            int i = tokens.IndexOf("profile");
            while (i >= 0 && i + 1 < tokens.Count)
            {
                int next = tokens.IndexOf("profile", i + 1);
                int stop = next < 0 ? tokens.Count : next;
                e._profiles.Add((Curve)ModelText.GeometryParsers[tokens[i + 1]](new RecordArgs(tokens[i + 1], tokens.GetRange(i + 2, stop - i - 2), new List<KeyValuePair<string, string>>())));
                i = next;
            }
            return e;
        }
    }

    /// <summary>A tensor-product NURBS surface (knots in Rhino's form); the stand-in makes ruled ones.</summary>
    public class NurbsSurface : Surface
    {
        readonly int[] _degree;
        readonly double[][] _knots;
        readonly ControlPoint[,] _points;
        internal NurbsSurface(int degreeU, int degreeV, double[] knotsU, double[] knotsV, ControlPoint[,] points) { _degree = new[] { degreeU, degreeV }; _knots = new[] { knotsU, knotsV }; _points = points; }

        /// <summary>The ruled surface between two curves of the same NURBS form (degree, knots once on one domain); null otherwise.</summary>
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
        {
            // Rhino's CreateRuledSurface makes two curves compatible first, so their degrees,
            // point counts and knots may differ. This stub only reparametrizes b to a's domain. It
            // returns null unless degree, control point count and knot values already match.
            var a = curveA?.ToNurbsCurve(); var b = curveB?.ToNurbsCurve();
            if (a != null && b != null) b.Domain = a.Domain;
            if (a == null || b == null || a.Degree != b.Degree || a.Points.Count != b.Points.Count || a.Knots.Zip(b.Knots, (x, y) => Math.Abs(x - y)).Any(d => d > 1e-9 * Math.Max(1, a.Domain.Length))) return null;
            var pts = new ControlPoint[a.Points.Count, 2];
            for (int i = 0; i < a.Points.Count; i++) { pts[i, 0] = a.Points[i]; pts[i, 1] = b.Points[i]; }
            return new NurbsSurface(a.Degree, 1, a.Knots.ToArray(), new double[] { 0, 1 }, pts);
        }
        int Count(int direction) => _points.GetLength(direction);
        public override Interval Domain(int direction) => new Interval(_knots[direction][_degree[direction] - 1], _knots[direction][Count(direction) - 1]);
        /// <summary>The exact iso-curve: each row across the direction evaluated (homogeneously) at the constant.</summary>
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            int other = 1 - direction;
            var pts = Enumerable.Range(0, Count(direction)).Select(i =>
            {
                var row = Enumerable.Range(0, Count(other)).Select(j => direction == 0 ? _points[i, j] : _points[j, i]).ToList();
                var weighted = new NurbsCurve(_degree[other], row.Select(c => new ControlPoint(c.Location * c.Weight)), _knots[other]).PointAt(constantParameter);
                var w = new NurbsCurve(_degree[other], row.Select(c => new ControlPoint(new Point3d(c.Weight, 0, 0))), _knots[other]).PointAt(constantParameter).X;
                return new ControlPoint(weighted / w, w);
            });
            return new NurbsCurve(_degree[direction], pts, _knots[direction]);
        }
        public override Point3d PointAt(double u, double v) => IsoCurve(0, v).PointAt(u);
        public override Vector3d NormalAt(double u, double v)
        {
            double hu = 1e-6 * Domain(0).Length, hv = 1e-6 * Domain(1).Length;
            var n = Vector3d.CrossProduct(PointAt(u + hu, v) - PointAt(u - hu, v), PointAt(u, v + hv) - PointAt(u, v - hv));
            n.Unitize(); return n;
        }
        /// <summary>Planar when every control point lies in the plane at the middle of the domain.</summary>
        public override bool TryGetPlane(out Plane plane)
        {
            double u = Domain(0).Mid, v = Domain(1).Mid;
            var candidate = new Plane(PointAt(u, v), NormalAt(u, v));
            plane = Plane.Unset;
            var scale = Math.Max(1, GetBoundingBox(false).Diagonal.Length);
            if (!candidate.IsValid || _points.Cast<ControlPoint>().Any(c => Math.Abs(candidate.DistanceTo(c.Location)) > 1e-9 * scale)) return false;
            plane = candidate; return true;
        }
        internal override double[] SpanBreaks(int direction)
        {
            var d = Domain(direction); var k = _knots[direction].Where(d.IncludesParameter).Distinct().ToArray();
            return k.Zip(k.Skip(1), (a, b) => Enumerable.Range(0, 4).Select(i => a + (b - a) * i / 4)).SelectMany(x => x).Concat(new[] { d.T1 }).ToArray();
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Count(0); i++) for (int j = 0; j < Count(1); j++) _points[i, j] = new ControlPoint(xform * _points[i, j].Location, _points[i, j].Weight);
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (!accurate) return new BoundingBox(_points.Cast<ControlPoint>().Select(c => c.Location));
            var box = BoundingBox.Empty;
            foreach (var u in SpanBreaks(0)) box.Union(IsoCurve(1, u).GetBoundingBox(true));
            foreach (var v in SpanBreaks(1)) box.Union(IsoCurve(0, v).GetBoundingBox(true));
            return box;
        }
        public override GeometryBase Duplicate() => new NurbsSurface(_degree[0], _degree[1], _knots[0], _knots[1], (ControlPoint[,])_points.Clone());

        /// <summary>Text form: the two degrees, the two knot lists, the point counts, then the points (x,y,z[,w]) row by row along u.</summary>
        internal override string TextKind => "nurbssurface";
        internal override IEnumerable<string> TextArgs() =>
            new[] { _degree[0].ToString(), _degree[1].ToString(), string.Join(",", _knots[0].Select(ModelText.Num)), string.Join(",", _knots[1].Select(ModelText.Num)), Count(0).ToString(), Count(1).ToString() }
            .Concat(_points.Cast<ControlPoint>().Select(c => c.Weight == 1 ? c.Location.ToString() : c.Location + "," + ModelText.Num(c.Weight)));
        internal static NurbsSurface Parse(RecordArgs a)
        {
            int du = a.Int(), dv = a.Int();
            var ku = a.Next().Split(',').Select(ModelText.ParseDouble).ToArray(); var kv = a.Next().Split(',').Select(ModelText.ParseDouble).ToArray();
            int nu = a.Int(), nv = a.Int();
            var pts = new ControlPoint[nu, nv];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    var v = a.Next().Split(',').Select(ModelText.ParseDouble).ToArray();
                    pts[i, j] = new ControlPoint(new Point3d(v[0], v[1], v[2]), v.Length > 3 ? v[3] : 1);
                }
            return new NurbsSurface(du, dv, ku, kv, pts);
        }
    }

    public class SweepOneRail
    {
        public double AngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1);
        public double SweepTolerance { get; set; } = 0.001;
        public bool ClosedSweep { get; set; }
        public int MiterType { get; set; }
        /// <summary>
        /// Rhino's sweep uses AngleToleranceRadians, SweepTolerance, MiterType and ClosedSweep.
        /// This stub reads none of them when building the brep. ClosedSweep is passed to Sweep, but
        /// Sweep never reads its closed argument and rejects a closed rail by the rail's own
        /// IsClosed.
        /// </summary>
        public Brep[] PerformSweep(Curve rail, Curve crossSection) => Sweep(rail, crossSection, ClosedSweep);

        /// <summary>The shape moved along a straight rail, or along an open polyline rail in a plane (a polyline shape square to its first segment, mitered at the corners).
        /// A closed rail (where the closed flag would matter) is not done here.</summary>
        internal static Brep[] Sweep(Curve rail, Curve shape, bool closed)
        {
            var none = new Brep[0];
            var all = rail?.StraightPoints();
            var rp = all?.Where((p, i) => i == 0 || p.DistanceTo(all[i - 1]) > 0).ToArray();
            if (rp == null || shape == null || rp.Length < 2 || rail.IsClosed) return none;
            var brep = new Brep();
            if (rp.Length == 2)
            {
                foreach (var piece in Brep.Pieces(shape)) if (!brep.AddSide(piece, rp[1] - rp[0])) return none;
                return new[] { brep };
            }
            var first = rp[1] - rp[0]; first.Unitize();
            // Rhino also sweeps along curved or non-planar rails and with curved shapes. For a
            // rail with more than two distinct points, this stub goes on only when both rail and
            // shape are planar polylines and the shape plane is square to the first rail segment;
            // otherwise it returns an empty array.
            if (!rail.TryGetPlane(out _) || shape.StraightPoints() == null || !shape.TryGetPlane(out var shapePlane) || !shapePlane.ZAxis.IsParallelTo(first, 1e-6)) return none;
            var section = shape.StraightPoints();
            for (int i = 0; i + 1 < rp.Length; i++)
            {
                var d = rp[i + 1] - rp[i];
                var m = d; m.Unitize();
                if (i + 2 < rp.Length) { var n = rp[i + 2] - rp[i + 1]; n.Unitize(); m += n; m.Unitize(); }
                var next = section.Select(p => p + d * ((m * (rp[i + 1] - p)) / (m * d))).ToArray();
                for (int k = 0; k + 1 < section.Length; k++)
                    if (section[k].DistanceTo(section[k + 1]) > 0)
                        brep.AddPlanarFace(new[] { new PolylineCurve(new[] { section[k], section[k + 1], next[k + 1], next[k], section[k] }) });
                section = next;
            }
            return new[] { brep };
        }
    }
}
