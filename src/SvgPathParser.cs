/*
 * Turns an SVG path data string into Rhino curves. Tokenize splits the string into command letters
 * and numbers. ParseToCurves walks those tokens with a shared index, keeping the current point and
 * the last control points in path coordinates and mapping points through state.MapPoint only when
 * a segment is built. Segments of the open subpath collect in a list that is joined within the
 * document's absolute tolerance when a moveto, a close or the end of the data ends that subpath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace Corgi
{
    internal static class SvgPathParser
    {
        /// <summary>
        /// Invariant culture, so '.' is the decimal mark whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns an empty list when the data draws nothing, such as a lone moveto. A group cut
        /// short, such as "L 1 2 3", makes nextNumber throw FormatException out of this method, so
        /// the curves gathered so far are not returned.
        /// </summary>
        public static List<Curve> ParseToCurves(string d, SvgImportState state)
        {
            var tokens = Tokenize(d);
            var curves = new List<Curve>();

            int i = 0;
            // Command in force; '\0' means none, and a number met then stops parsing.
            char current = '\0';
            var cur = new Point3d(0, 0, 0);
            var subStart = new Point3d(0, 0, 0);
            Point3d? prevCubicCtrl = null;
            Point3d? prevQuadCtrl = null;
            var segs = new List<Curve>();

            // Ends the open subpath: its segments are joined into as few curves as tolerance
            // allows, or added unjoined if joining returns nothing, and a fresh list starts.
            System.Action close = () =>
            {
                if (segs.Count == 0) return;
                var joined = Curve.JoinCurves(segs, state.Doc.ModelAbsoluteTolerance);
                if (joined != null && joined.Length > 0)
                    curves.AddRange(joined);
                else
                    curves.AddRange(segs);
                segs = new List<Curve>();
            };

            Func<bool> isNumber = () => i < tokens.Count && tokens[i].Type == SvgTokenType.Number;
            Func<double> nextNumber = () =>
            {
                if (i >= tokens.Count || tokens[i].Type != SvgTokenType.Number)
                    throw new FormatException("Unexpected end of path data.");
                double v = tokens[i].Number;
                i++;
                return v;
            };
            // Relative points are offset from cur as it stands at the call, so every point of one
            // segment is relative to that segment's start.
            Func<bool, Point3d> nextPoint = (bool relative) =>
            {
                double px = nextNumber();
                double py = nextNumber();
                if (relative)
                    return new Point3d(cur.X + px, cur.Y + py, 0);
                return new Point3d(px, py, 0);
            };

            // A command letter is consumed here; each command's own loop then takes argument
            // groups for as long as numbers follow.
            while (i < tokens.Count)
            {
                if (tokens[i].Type == SvgTokenType.Command)
                {
                    current = tokens[i].Command;
                    i++;
                }
                else if (current == '\0')
                    break;

                bool isRel = char.IsLower(current);
                char cmd = char.ToUpperInvariant(current);

                if (cmd == 'M')
                {
                    // Read before cur changes, so a relative m is taken from the previous point,
                    // or from the origin at the start of the data.
                    var p = nextPoint(isRel);
                    // Flushes the previous subpath before the new one begins.
                    close();
                    cur = p;
                    subStart = p;
                    prevCubicCtrl = prevQuadCtrl = null;

                    // Further pairs after a moveto become line segments, relative for m.
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        var p2 = nextPoint(isRel);
                        segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(p2)));
                        cur = p2;
                    }
                }
                else if (cmd == 'L')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        var p = nextPoint(isRel);
                        segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(p)));
                        cur = p;
                        prevCubicCtrl = prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'H')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        double x = nextNumber();
                        // H changes only x and V only y; the other coordinate comes from cur.
                        var p = isRel ? new Point3d(cur.X + x, cur.Y, 0) : new Point3d(x, cur.Y, 0);
                        segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(p)));
                        cur = p;
                        prevCubicCtrl = prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'V')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        double y = nextNumber();
                        var p = isRel ? new Point3d(cur.X, cur.Y + y, 0) : new Point3d(cur.X, y, 0);
                        segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(p)));
                        cur = p;
                        prevCubicCtrl = prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'C')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        var c1 = nextPoint(isRel);
                        var c2 = nextPoint(isRel);
                        var end = nextPoint(isRel);
                        var pts = new List<Point3d>
                        {
                            state.MapPoint(cur),
                            state.MapPoint(c1),
                            state.MapPoint(c2),
                            state.MapPoint(end)
                        };
                        var bz = new BezierCurve(pts);
                        segs.Add(bz.ToNurbsCurve());
                        cur = end;
                        // c2 is kept unmapped so a following S can mirror it; the quadratic
                        // control is cleared so a T after a cubic gets no mirrored control.
                        prevCubicCtrl = c2;
                        prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'S')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        Point3d c1;
                        // Mirrors the previous cubic's second control about cur: with cur (10,10)
                        // and that control at (8,6), c1 is (12,14). After any other command c1 is
                        // cur itself.
                        if (prevCubicCtrl.HasValue)
                        {
                            var reflect = cur - prevCubicCtrl.Value;
                            c1 = cur + reflect;
                        }
                        else
                        {
                            c1 = cur;
                        }
                        var c2 = nextPoint(isRel);
                        var end = nextPoint(isRel);
                        var pts = new List<Point3d>
                        {
                            state.MapPoint(cur),
                            state.MapPoint(c1),
                            state.MapPoint(c2),
                            state.MapPoint(end)
                        };
                        var bz = new BezierCurve(pts);
                        segs.Add(bz.ToNurbsCurve());
                        cur = end;
                        prevCubicCtrl = c2;
                        prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'Q')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        var q1 = nextPoint(isRel);
                        var end = nextPoint(isRel);
                        var c0 = cur;
                        // The quadratic becomes an exact cubic by putting each inner control point
                        // two thirds of the way from an endpoint to q1: cur (0,0), q1 (3,3), end
                        // (6,0) give (2,2) and (4,2).
                        var cp1 = new Point3d(c0.X + (2.0 / 3.0) * (q1.X - c0.X), c0.Y + (2.0 / 3.0) * (q1.Y - c0.Y), 0);
                        var cp2 = new Point3d(end.X + (2.0 / 3.0) * (q1.X - end.X), end.Y + (2.0 / 3.0) * (q1.Y - end.Y), 0);
                        var cp3 = end;
                        var pts = new List<Point3d>
                        {
                            state.MapPoint(cur),
                            state.MapPoint(cp1),
                            state.MapPoint(cp2),
                            state.MapPoint(cp3)
                        };
                        var bz = new BezierCurve(pts);
                        segs.Add(bz.ToNurbsCurve());
                        cur = end;
                        prevQuadCtrl = q1;
                        prevCubicCtrl = null;
                    }
                }
                else if (cmd == 'T')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        Point3d q1;
                        // The implied control mirrors the previous quadratic control about cur, or
                        // is cur after any other command; storing q1 below lets a chain of T
                        // segments keep mirroring.
                        if (prevQuadCtrl.HasValue)
                        {
                            var reflect = cur - prevQuadCtrl.Value;
                            q1 = cur + reflect;
                        }
                        else
                        {
                            q1 = cur;
                        }
                        var end = nextPoint(isRel);
                        var c0 = cur;
                        var cp1 = new Point3d(c0.X + (2.0 / 3.0) * (q1.X - c0.X), c0.Y + (2.0 / 3.0) * (q1.Y - c0.Y), 0);
                        var cp2 = new Point3d(end.X + (2.0 / 3.0) * (q1.X - end.X), end.Y + (2.0 / 3.0) * (q1.Y - end.Y), 0);
                        var cp3 = end;
                        var pts = new List<Point3d>
                        {
                            state.MapPoint(cur),
                            state.MapPoint(cp1),
                            state.MapPoint(cp2),
                            state.MapPoint(cp3)
                        };
                        var bz = new BezierCurve(pts);
                        segs.Add(bz.ToNurbsCurve());
                        cur = end;
                        prevQuadCtrl = q1;
                        prevCubicCtrl = null;
                    }
                }
                else if (cmd == 'A')
                {
                    while (i < tokens.Count && tokens[i].Type == SvgTokenType.Number)
                    {
                        double rx = nextNumber();
                        double ry = nextNumber();
                        double xRot = nextNumber();
                        // Flags arrive as numbers; 0.5 or more counts as true.
                        bool largeArc = nextNumber() >= 0.5;
                        bool sweep = nextNumber() >= 0.5;
                        var end = nextPoint(isRel);
                        var c = SvgArc.CreateEllipticalArcCurve(state, cur, end, rx, ry, xRot, largeArc, sweep);
                        // A null arc still leaves a straight segment, so the subpath stays
                        // connected.
                        if (c != null)
                            segs.Add(c);
                        else
                            segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(end)));
                        cur = end;
                        prevCubicCtrl = prevQuadCtrl = null;
                    }
                }
                else if (cmd == 'Z')
                {
                    // A closing line is added only when the pen is away from the subpath start, so
                    // no zero-length segment is made.
                    if (cur.DistanceTo(subStart) > 1e-9)
                        segs.Add(new LineCurve(state.MapPoint(cur), state.MapPoint(subStart)));
                    // cur returns to the start so a relative command after the close is measured
                    // from there.
                    cur = subStart;
                    prevCubicCtrl = prevQuadCtrl = null;
                    close();
                    current = '\0'; // close takes no numbers: one after it ends the path data
                }
                else
                {
                    break;
                }
            }

            // Flushes a subpath still open at the end of the data.
            if (segs.Count > 0)
                close();

            return curves;
        }

        private enum SvgTokenType { Command, Number }

        /// <summary>
        /// A command letter or a number; Command is '\0' on number tokens and Number is 0 on
        /// command tokens.
        /// </summary>
        private struct SvgToken
        {
            public SvgTokenType Type;
            public char Command;
            public double Number;

            public static SvgToken Cmd(char c) => new SvgToken { Type = SvgTokenType.Command, Command = c, Number = 0 };
            public static SvgToken Num(double v) => new SvgToken { Type = SvgTokenType.Number, Command = '\0', Number = v };
        }

        /// <summary>
        /// Splits path data into tokens. Whitespace and commas separate them, a sign or a second
        /// decimal point starts a new number ("10-5" gives 10 and -5, "0.5.5" gives 0.5 and .5),
        /// and any other character is skipped one at a time.
        /// </summary>
        private static List<SvgToken> Tokenize(string d)
        {
            var tokens = new List<SvgToken>();
            int i = 0;
            int arcArg = -1; // index of the next number of an arc command, -1 outside one
            while (i < d.Length)
            {
                char c = d[i];
                if (char.IsWhiteSpace(c) || c == ',')
                {
                    i++;
                    continue;
                }
                if (IsCommand(c))
                {
                    tokens.Add(SvgToken.Cmd(c));
                    // Argument counting restarts at 0 after an arc letter and is switched off by
                    // any other letter.
                    arcArg = c == 'A' || c == 'a' ? 0 : -1;
                    i++;
                    continue;
                }
                // an arc's two flags are single digits, which may be written without separators ("a5 5 0 0110 0")
                if ((arcArg % 7 == 3 || arcArg % 7 == 4) && (c == '0' || c == '1'))
                {
                    // Positions 3 and 4 of each group of seven (rx, ry, rotation, large-arc,
                    // sweep, x, y) are the flags, and counting past seven covers repeated arcs
                    // without a letter. In "a5 5 0 0110 0" the digits 0 and 1 become the flags,
                    // then 10 and 0 are x and y.
                    tokens.Add(SvgToken.Num(c - '0'));
                    arcArg++;
                    i++;
                    continue;
                }
                // number: [sign] digits ["." digits] [ ("e"|"E") [sign] digits ]
                var m = System.Text.RegularExpressions.Regex.Match(
                    d.Substring(i),
                    @"^[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?");
                if (m.Success)
                {
                    double v;
                    // Matched text is consumed even when TryParse rejects it.
                    if (double.TryParse(m.Value, NumberStyles.Float, CI, out v))
                        tokens.Add(SvgToken.Num(v));
                    i += m.Length;
                    // Every number inside an arc advances the count, not just the flags.
                    if (arcArg >= 0) arcArg++;
                    continue;
                }
                i++;
            }
            return tokens;
        }

        /// <summary>
        /// True for the twenty path command letters; 'e' and 'E' are absent, so an exponent is only
        /// read as part of a number.
        /// </summary>
        private static bool IsCommand(char c)
        {
            return "mMlLhHvVcCsSqQtTaAzZ".IndexOf(c) >= 0;
        }
    }
}
