/*
 * Converts an SVG elliptical arc, given by endpoints, radii, rotation and two flags, into a Rhino
 * curve in document coordinates. CreateEllipticalArcCurve finds the center and the start and swept
 * angles in path coordinates, maps the center and semi-axis ends through state.MapPoint to get a
 * plane, then trims a circle of the major radius with TrimByAngle and squashes it onto the
 * ellipse. Degenerate input at any stage gives a straight line between the mapped endpoints.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Corgi
{
    internal static class SvgArc
    {
        public static Curve CreateEllipticalArcCurve(SvgImportState state, Point3d p0, Point3d p1, double rx, double ry, double xAxisRotationDeg, bool largeArc, bool sweep)
        {
            rx = Math.Abs(rx);
            ry = Math.Abs(ry);
            if (rx <= RhinoMath.ZeroTolerance || ry <= RhinoMath.ZeroTolerance || p0.DistanceTo(p1) <= RhinoMath.ZeroTolerance)
                return new LineCurve(state.MapPoint(p0), state.MapPoint(p1));

            const double TwoPi = 2 * Math.PI;
            double phi = xAxisRotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (p0.X - p1.X) / 2.0, dy = (p0.Y - p1.Y) / 2.0;
            // Half the chord from p1 to p0, rotated by -phi into the ellipse's own axis frame,
            // where the center is found.
            double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;

            double rx2 = rx * rx, ry2 = ry * ry;
            double x1p2 = x1p * x1p, y1p2 = y1p * y1p;
            double lam = x1p2 / rx2 + y1p2 / ry2;
            // lam > 1 means the radii cannot reach both endpoints, so both are scaled by
            // sqrt(lam), making lam exactly 1. With rx = ry = 1, p0 = (0,0) and p1 = (4,0): x1p =
            // -2, lam = 4, both radii become 2.
            if (lam > 1.0)
            {
                double s = Math.Sqrt(lam);
                rx *= s;
                ry *= s;
                rx2 = rx * rx;
                ry2 = ry * ry;
            }

            // The sign picks one of the two candidate centers. A non-positive num, as after
            // scaling, leaves coef at 0 and puts the center at the chord midpoint, (2,0) in the
            // example above.
            double sgn = (largeArc == sweep) ? -1.0 : 1.0;
            double num = rx2 * ry2 - rx2 * y1p2 - ry2 * x1p2;
            double den = rx2 * y1p2 + ry2 * x1p2;
            double coef = 0.0;
            if (den > RhinoMath.ZeroTolerance && num > 0)
                coef = sgn * Math.Sqrt(num / den);

            double cxp = coef * (rx * y1p) / ry;
            double cyp = coef * (-ry * x1p) / rx;

            double cx = cos * cxp - sin * cyp + (p0.X + p1.X) / 2.0;
            double cy = sin * cxp + cos * cyp + (p0.Y + p1.Y) / 2.0;

            double ux1 = (x1p - cxp) / rx, uy1 = (y1p - cyp) / ry;
            double vx = (-x1p - cxp) / rx, vy = (-y1p - cyp) / ry;
            double startAng = Angle(1, 0, ux1, uy1);
            double deltaAng = Angle(ux1, uy1, vx, vy);

            // Angle returns values in (-pi, pi]; shifting by 2*pi makes the sweep negative when
            // sweep is false and positive when it is true.
            if (!sweep && deltaAng > 0) deltaAng -= TwoPi;
            if (sweep && deltaAng < 0) deltaAng += TwoPi;

            if (Math.Abs(deltaAng) <= 1e-12)
                return new LineCurve(state.MapPoint(p0), state.MapPoint(p1));

            Point3d c0 = new Point3d(cx, cy, 0);
            Point3d cEnd = new Point3d(cx + rx * cos, cy + rx * sin, 0);
            Point3d cMinorEnd = new Point3d(cx + ry * (-sin), cy + ry * cos, 0);
            // Only the center and the semi-axis ends are mapped, so plane and lengths are in
            // document units while the angles come from path coordinates.
            Point3d gc0 = state.MapPoint(c0);
            Point3d gcEnd = state.MapPoint(cEnd);
            Point3d gcMinorEnd = state.MapPoint(cMinorEnd);

            Vector3d majorAxis = gcEnd - gc0;
            Vector3d minorAxis = gcMinorEnd - gc0;
            double aMajor = majorAxis.Length;
            double aMinor = minorAxis.Length;
            if (aMajor <= RhinoMath.ZeroTolerance || aMinor <= RhinoMath.ZeroTolerance)
                return new LineCurve(state.MapPoint(p0), state.MapPoint(p1));

            Plane plane = new Plane(gc0, majorAxis, minorAxis);
            Ellipse ell = new Ellipse(plane, aMajor, aMinor);
            if (!ell.IsValid)
                return new LineCurve(state.MapPoint(p0), state.MapPoint(p1));

            // Trimmed on the circle of the major radius, whose parameter is the angle, then scaled onto the ellipse.
            var circle = new ArcCurve(new Circle(plane, aMajor));
            double sAng = NormalizeAngle(startAng);
            double eAng = sAng + deltaAng;
            var trimmed = TrimByAngle(circle, sAng, eAng)?.ToNurbsCurve();
            if (trimmed == null)
                return new LineCurve(state.MapPoint(p0), state.MapPoint(p1));
            // Scaling the plane's y direction by aMinor/aMajor turns the trimmed circle of radius
            // aMajor into the arc of the aMajor by aMinor ellipse.
            trimmed.Transform(Transform.Scale(plane, 1, aMinor / aMajor, 1));
            return trimmed;
        }

        /// <summary>
        /// Trims a closed curve whose parameter is taken as the angle on 0..2pi, from sAng in [0,
        /// 2pi) to eAng, splitting at the seam when the span passes 2pi or 0. For sAng = 5.5 and
        /// eAng = 7.5 the pieces are [5.5, 2pi] and [0, 1.217]. A backward span is trimmed forward
        /// and then reversed.
        /// </summary>
        private static Curve TrimByAngle(Curve full, double sAng, double eAng)
        {
            const double TwoPi = 2 * Math.PI;
            if (eAng >= sAng)
            {
                if (eAng <= TwoPi)
                    return full.Trim(new Interval(sAng, eAng));
                var a = full.Trim(new Interval(sAng, TwoPi));
                var b = full.Trim(new Interval(0, eAng - TwoPi));
                return JoinOrSingle(a, b);
            }
            if (eAng >= 0)
            {
                var res = full.Trim(new Interval(eAng, sAng));
                if (res != null) res.Reverse();
                return res;
            }
            var top = full.Trim(new Interval(0, sAng));
            var bottom = full.Trim(new Interval(TwoPi + eAng, TwoPi));
            // Bottom then top makes one run from 2pi+eAng across the seam up to sAng; reversing it
            // makes it start at sAng.
            var joined = JoinOrSingle(bottom, top);
            if (joined != null) joined.Reverse();
            return joined;
        }

        /// <summary>
        /// A null piece from a failed trim yields the other piece; if JoinCurves returns nothing,
        /// the two are appended into a PolyCurve, and otherwise the first joined curve is returned.
        /// </summary>
        private static Curve JoinOrSingle(Curve a, Curve b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var list = new List<Curve> { a, b };
            var joined = Curve.JoinCurves(list, RhinoMath.SqrtEpsilon);
            if (joined != null && joined.Length > 0)
                return joined[0];
            var pc = new PolyCurve();
            pc.Append(a);
            pc.Append(b);
            return pc;
        }

        /// <summary>
        /// Wraps into [0, 2pi): -0.5 becomes about 5.783.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            const double TwoPi = 2 * Math.PI;
            while (a < 0) a += TwoPi;
            while (a >= TwoPi) a -= TwoPi;
            return a;
        }

        /// <summary>
        /// Signed angle from u to v in (-pi, pi] via atan2 of cross and dot; u = (1,0), v = (0,1)
        /// gives pi/2.
        /// </summary>
        private static double Angle(double ux, double uy, double vx, double vy)
        {
            double dot = ux * vx + uy * vy;
            double cross = ux * vy - uy * vx;
            return Math.Atan2(cross, dot);
        }
    }
}
