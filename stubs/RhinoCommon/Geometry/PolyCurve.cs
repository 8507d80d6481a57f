// Stand-in for RhinoCommon's PolyCurve (Rhino.Geometry): segments end to end over contiguous sub-domains;
// evaluation, length and frames come from the segments.
using System.Collections.Generic;
using System.Linq;
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public class PolyCurve : Curve
    {
        readonly List<Curve> _segments = new List<Curve>();
        public PolyCurve() { }

        /// <summary>Adds a copy of the curve, its domain moved to follow the last segment's.</summary>
        public bool Append(Curve curve)
        {
            // Rhino's Append fails when the polycurve is already closed, or when a closed curve is
            // added to a polycurve that already has segments. This stub only rejects null. Any
            // other curve is copied and has its domain shifted to start at the current Domain.T1.
            if (curve == null) return false;
            var c = curve.DuplicateCurve();
            var start = _segments.Count == 0 ? c.Domain.T0 : Domain.T1;
            c.Domain = new Interval(start, start + c.Domain.Length);
            _segments.Add(c);
            return true;
        }
        public override Interval Domain
        {
            get { return _segments.Count == 0 ? new Interval(0, 0) : new Interval(_segments[0].Domain.T0, _segments[_segments.Count - 1].Domain.T1); }
            set
            {
                var d = Domain;
                foreach (var s in _segments) s.Domain = new Interval(value.ParameterAt(d.NormalizedParameterAt(s.Domain.T0)), value.ParameterAt(d.NormalizedParameterAt(s.Domain.T1)));
            }
        }
        Curve Segment(double t) => _segments.FirstOrDefault(s => t < s.Domain.T1) ?? _segments[_segments.Count - 1];
        internal override double[] SpanBreaks() => _segments.SelectMany(s => s.SpanBreaks()).Distinct().ToArray();
        public override Point3d PointAt(double t) => Segment(t).PointAt(t);
        public override Vector3d DerivativeAt(double t) => Segment(t).DerivativeAt(t);
        internal override double SpanLength(double a, double b) => Segment(0.5 * (a + b)).SpanLength(a, b);
        public override bool Transform(Transform xform) { foreach (var s in _segments) s.Transform(xform); return true; }
        public override GeometryBase Duplicate()
        {
            var copy = new PolyCurve();
            foreach (var s in _segments) copy.Append(s);
            return copy;
        }
        public override bool Reverse()
        {
            var d = Domain;
            var segments = _segments.AsEnumerable().Reverse().ToList();
            _segments.Clear();
            foreach (var s in segments) { s.Reverse(); Append(s); }
            Domain = d;
            return true;
        }
        public Curve[] Explode() => _segments.Select(c => c.DuplicateCurve()).ToArray();
        internal override Point3d[] StraightPoints() => _segments.All(c => c.StraightPoints() != null) ? _segments.SelectMany((c, i) => c.StraightPoints().Skip(i == 0 ? 0 : 1)).ToArray() : null;
        public override NurbsCurve ToNurbsCurve() => _segments.Count == 0 ? null : NurbsCurve.Concatenate(_segments.Select(s => s.ToNurbsCurve()));
        public override bool SetStartPoint(Point3d point) => _segments.Count > 0 && _segments[0].SetStartPoint(point);
        public override bool SetEndPoint(Point3d point) => _segments.Count > 0 && _segments[_segments.Count - 1].SetEndPoint(point);
        internal override string TextKind => "polycurve";
        internal override IEnumerable<string> TextArgs() => _segments.Select(ModelText.GeometryText);
    }
}
