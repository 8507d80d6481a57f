/*
 * Builds 3D truss geometry in a Rhino document from curves the user picks as the top line of the
 * truss. RunCommand first runs an option loop (GetTrussSettingsFromUser and its Get* helpers) that
 * loads, edits and saves a TrussSettings object. For each picked curve it works out a depth,
 * builds top and bottom chord curves and a web polyline, and trims the web lines to the inner
 * chord faces with TrimWeb. It then turns the chords into I-shaped or rectangular solids
 * (WideFlange, SquarePipe) and the web lines into mitered rectangular extrusions. All objects made
 * from one curve go into one new group.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using Rhino.UI;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

namespace RhinoCommands
{
    /// <summary>
    /// Rhino command whose constructor stores the new object in the static field, so Instance
    /// returns the most recently constructed Truss.
    /// </summary>
    public class Truss :
 Rhino.Commands.Command
    {
        /// <summary>
        /// Written only by the constructor and read by Instance. It stays null until a Truss has
        /// been constructed.
        /// </summary>
        static Truss _instance;

        public Truss()
        {
            _instance = this;
        }

        ///<summary>The only instance of the RhinoCommands.Truss command.</summary>
        public static Truss Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Command name the user types to run the truss generator.
        /// </summary>
        public override string EnglishName
        {
            get { return "Truss"; }
        }

        /// <summary>
        /// Chooses how RunCommand gets the depth: SpanRatio divides the straight start-to-end
        /// distance by SpanRatio, and FixedDepth uses FixedDepth directly.
        /// </summary>
        public enum DepthMode
        {
            SpanRatio,
            FixedDepth
        }

        /// <summary>
        /// Holds the user's choices between runs. FixedDepth is kept in model units in memory but
        /// stored in meters, so saved values still hold after the model's units change.
        /// </summary>
        public class TrussSettings
        {
            public TrussType TrussType { get; set; } = TrussType.WarrenTruss;
            public ProfileType Profile { get; set; } = ProfileType.WideFlangeProfile;
            public double SpanRatio { get; set; } = 19.0;
            public DepthMode Mode { get; set; } = DepthMode.SpanRatio;
            public double FixedDepth { get; set; } = 1.0;

            /// <summary>
            /// Each key that is missing or unreadable leaves its property at the default above. A
            /// missing FixedDepthMeters key therefore leaves FixedDepth at 1.0 in model units, with
            /// no conversion.
            /// </summary>
            public void LoadFromSettings(PersistentSettings settings, UnitSystem modelUnits)
            {
                if (settings.TryGetEnumValue("TrussType", out TrussType t)) this.TrussType = t;
                if (settings.TryGetEnumValue("Profile", out ProfileType p)) this.Profile = p;
                if (settings.TryGetDouble("SpanRatio", out double sr)) this.SpanRatio = sr;
                if (settings.TryGetEnumValue("DepthMode", out DepthMode dm)) this.Mode = dm;
                if (settings.TryGetDouble("FixedDepthMeters", out double fd))
                {
                    // Converts the stored meters to model units. For example, 1.0 stored with a
                    // millimeter model becomes 1000.
                    this.FixedDepth = fd * RhinoMath.UnitScale(UnitSystem.Meters, modelUnits);
                }
            }
            /// <summary>
            /// Called only after the user accepts the options. Canceling the option loop saves
            /// nothing.
            /// </summary>
            public void SaveToSettings(PersistentSettings settings, UnitSystem modelUnits)
            {
                settings.SetEnumValue("TrussType", this.TrussType);
                settings.SetEnumValue("Profile", this.Profile);
                settings.SetDouble("SpanRatio", this.SpanRatio);
                settings.SetEnumValue("DepthMode", this.Mode);
                // Reverses the load conversion, so 1000 in a millimeter model is written as 1.0
                // meters.
                settings.SetDouble("FixedDepthMeters", this.FixedDepth * RhinoMath.UnitScale(modelUnits, UnitSystem.Meters));
            }
        }
        /// <summary>
        /// Only PrattTruss gets its own web pattern. Warren, Arch and Lens all use the zig-zag web,
        /// and Arch and Lens differ only in their curved chords.
        /// </summary>
        public enum TrussType
        {
            WarrenTruss,
            PrattTruss,
            ArchTruss,
            LensTruss
        }
        /// <summary>
        /// RunCommand gives WideFlangeProfile an I-shaped section. Every other value, whether
        /// solid, tube or angle, gets the same rectangular section from SquarePipe.
        /// </summary>
        public enum ProfileType
        {
            SolidProfile,
            WideFlangeProfile,
            TubeProfile,
            AngleProfile
        }
        /// <summary>
        /// Caps the web panel pairs, which keeps the Warren division at no more than 800 segments
        /// per chord.
        /// </summary>
        private const int MaxPanels = 400;

        /////<returns>The command result.</returns>
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A null result means the user canceled the option loop, so nothing is selected or
            // built.
            TrussSettings settings = GetTrussSettingsFromUser(Settings, doc.ModelUnitSystem);
            if (settings == null)
                return Rhino.Commands.Result.Cancel;
            Rhino.RhinoApp.WriteLine("Creating truss with settings:");
            Rhino.RhinoApp.WriteLine($"  Truss Type: {settings.TrussType}");
            Rhino.RhinoApp.WriteLine($"  Profile: {settings.Profile}");
            if (settings.Mode == DepthMode.FixedDepth)
                Rhino.RhinoApp.WriteLine($"  Depth: {settings.FixedDepth} {doc.GetUnitSystemName(true, true, true, true)} (fixed)");
            else
                Rhino.RhinoApp.WriteLine($"  Span Ratio: {settings.SpanRatio:F1}");
            // Collect curve
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select line for top of truss");
            go.ReferenceObjectSelect = true;
            go.SubObjectSelect = true;
            go.GroupSelect = false;
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            // Requires at least one curve and sets no upper limit. Each picked curve becomes a
            // separate truss.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();
            if (go.ObjectCount < 1)
            {
                return go.CommandResult();
            }

            // The loaded ratio is not range-checked, so a zero or negative value is replaced here
            // to avoid dividing by zero or getting a negative depth.
            double spanRatio = settings.SpanRatio;
            if (spanRatio <= 0.0)
            {
                spanRatio = 1.0; // minimum depth factor
            }
            // Everything inside this loop is per curve. A skipped curve still leaves behind its
            // newly added empty group.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                // One new group per curve holds that truss's centerlines and solids together.
                int grpIndex = doc.Groups.Add();
                ObjectAttributes att = new ObjectAttributes();
                att.AddToGroup(grpIndex);
                att.WireDensity = -1;

                var chord = go.Object(i).Curve();
                // Span is the straight distance between the ends, not the arc length. It drives
                // the ratio depth and all member sizes.
                var span = chord.PointAtStart.DistanceTo(chord.PointAtEnd);
                // With a span of 19 and a ratio of 19 the depth is 1. In fixed mode the span does
                // not affect depth.
                var depth = settings.Mode == DepthMode.FixedDepth ? settings.FixedDepth : span / spanRatio;
                // A closed curve has a span of 0, so ratio mode gives it depth 0 and it lands
                // here. In fixed mode a non-positive stored depth also lands here.
                if (depth <= 0.0)
                {
                    Rhino.RhinoApp.WriteLine("skipped curve with non-positive depth");
                    continue;
                }
                var heightVector = Rhino.Geometry.Vector3d.ZAxis * depth;
                // Panel pairs are arc length divided by depth, so panels stay roughly as wide as
                // the truss is deep. A length of 19 and depth of 1 gives 19.
                double pairs = chord.GetLength() / depth;
                // A curve shorter than its depth yields fewer than one pair and is skipped.
                if ((int)pairs < 1)
                {
                    Rhino.RhinoApp.WriteLine("skipped degenerate or short curve");
                    continue;
                }
                // The value is clamped as a double. Later code truncates it with (int) wherever a
                // count is needed.
                if (pairs > MaxPanels)
                {
                    Rhino.RhinoApp.WriteLine($"clamping web panels to {MaxPanels} (depth {depth} is small for this span)");
                    pairs = MaxPanels;
                }


                // Member sizes scale with span even in fixed-depth mode. A span of 19 gives chords
                // about 0.165 wide and 0.161 high, and webs about 0.068 by 0.034.
                double top_chordWidth = 0.008692857 * span;
                double top_chordHeight = 0.00845 * span;
                double bottom_chordWidth = 0.008692857 * span;
                double bottom_chordHeight = 0.00845 * span;

                double web_width = 0.003571429 * span;
                double web_height = 0.001785714 * span;

                Rhino.Geometry.Polyline web = new Rhino.Geometry.Polyline();

                Rhino.Geometry.Curve top_chord;
                Rhino.Geometry.Curve bottom_chord;

                // Lens: both chords pass through the curve's ends and bulge one depth above and
                // below its midpoint, so the depth at midspan is twice the depth value. These
                // chords are centered on the curve, not shifted by half a chord height.
                if (settings.TrussType == TrussType.LensTruss)
                {
                    Rhino.Geometry.Point3d middle = chord.PointAtNormalizedLength(0.5);
                    List<Rhino.Geometry.Point3d> topControlPoints = new List<Rhino.Geometry.Point3d> {
                        chord.PointAtStart,
                        middle + heightVector,
                        chord.PointAtEnd
                    };
                    List<Rhino.Geometry.Point3d> bottomControlPoints = new List<Rhino.Geometry.Point3d> {
                        chord.PointAtStart,
                        middle + heightVector * -1.0,
                        chord.PointAtEnd
                    };
                    top_chord = Rhino.Geometry.Curve.CreateInterpolatedCurve(topControlPoints, 3);
                    bottom_chord = Rhino.Geometry.Curve.CreateInterpolatedCurve(bottomControlPoints, 3);
                }
                else if (settings.TrussType == TrussType.ArchTruss)
                {
                    // Arch: the top chord rises one depth above the midpoint, and the bottom chord
                    // is a copy of the selected curve.
                    Rhino.Geometry.Point3d middle = chord.PointAtNormalizedLength(0.5);
                    List<Rhino.Geometry.Point3d> topControlPoints = new List<Rhino.Geometry.Point3d> {
                        chord.PointAtStart,
                        middle + heightVector,
                        chord.PointAtEnd
                    };
                    top_chord = Rhino.Geometry.Curve.CreateInterpolatedCurve(topControlPoints, 3);
                    bottom_chord = go.Object(i).Curve().DuplicateCurve();
                }
                else
                {
                    // Warren and Pratt keep the selected curve's shape and move it straight down
                    // in Z.
                    top_chord = go.Object(i).Curve().DuplicateCurve();
                    bottom_chord = go.Object(i).Curve().DuplicateCurve();
                    // Treats the selected curve as the top face of the top chord, so the chord's
                    // centerline sits half a chord height lower.
                    top_chord.Translate(0.0, 0.0, top_chordHeight * -0.5);
                    // Puts the bottom face of the bottom chord one depth below the selected curve.
                    // With depth 1 and height 0.16, the centerline ends up at -0.92.
                    bottom_chord.Translate(0.0, 0.0, depth * -1.0 + bottom_chordHeight * 0.5);
                }

                // These copies mark the inner steel faces, the underside of the top chord and the
                // topside of the bottom chord. TrimWeb cuts the web lines back to them. The shift
                // is purely vertical, so on curved chords they are not true offsets.
                Rhino.Geometry.Curve top_chordBottomOfSteel = top_chord.DuplicateCurve();
                Rhino.Geometry.Curve bottom_chordTopOfSteel = bottom_chord.DuplicateCurve();

                top_chordBottomOfSteel.Translate(0.0, 0.0, top_chordHeight * -0.5);
                bottom_chordTopOfSteel.Translate(0.0, 0.0, bottom_chordHeight * 0.5);

                top_chord.DivideByCount(((int)pairs * 2 - 1), true, out Point3d[] topPoints);
                bottom_chord.DivideByCount(((int)pairs * 2 - 1), true, out Point3d[] bottomPoints);

                if (settings.TrussType == TrussType.PrattTruss)
                {
                    // Makes the pair count even when it is above 1, so the middle vertical falls
                    // on a division point. For example, 5.7 truncates to 5, which is odd, so it
                    // becomes 4.7 and then 4.
                    if ((int)pairs % 2 == 1 && (int)pairs > 1)
                        pairs--;
                    // DivideByCount with ends included returns count+1 points on an open curve,
                    // for example 5 points for 4 pairs.
                    top_chord.DivideByCount(((int)pairs), true, out topPoints);
                    bottom_chord.DivideByCount(((int)pairs), true, out bottomPoints);
                    // Index of the middle division point. With 5 points it is 2, so diagonals on
                    // each side slope down toward it.
                    int TrueWarrenTrussCount = topPoints.Length / 2;
                    // For 4 pairs the web runs b0,t0,b1,t1,b2,t2,b2,t3,b3,t4,b4. Every point gets
                    // a vertical, and the middle vertical is drawn up and back down, which gives
                    // two coincident web members there.
                    for (int j = 0; j < topPoints.Length; j++)
                    {
                        if (j < TrueWarrenTrussCount)
                        {
                            web.Add(bottomPoints[j]);                 // bottom on the left
                            web.Add(topPoints[j]);                    // top on the right
                        }
                        else if (j == TrueWarrenTrussCount)
                        {
                            web.Add(bottomPoints[j]);                 // both points on the bottom for the middle (double web)
                            web.Add(topPoints[j]);
                            web.Add(bottomPoints[j]);
                        }
                        else
                        {
                            web.Add(topPoints[j]);                    // top on the left
                            web.Add(bottomPoints[j]);                 // bottom on the right
                        }
                    }
                }
                else // Warren
                {
                    // Warren, Arch and Lens divide each chord into twice the pair count. Top and
                    // bottom are divided separately by arc length, so on curved chords the points
                    // are not vertically aligned.
                    top_chord.DivideByCount(((int)pairs * 2), true, out topPoints);
                    bottom_chord.DivideByCount(((int)pairs * 2), true, out bottomPoints);

                    // For 3 pairs (7 points) this adds t0,b1,t2,b3,t4,b5. Appending the last top
                    // point below then closes the zig-zag at t6.
                    for (int j = 0; j < topPoints.Length - 2; j += 2)
                    {
                        web.Add(topPoints[j]);                    // top on the left
                        web.Add(bottomPoints[j + 1]);             // bottom on the right
                    }
                    web.Add(topPoints.Last());
                }

                // Each web segment becomes a line cut back to the inner chord faces. The miter
                // arrays line up index for index with the returned lines.
                var trimmedWeb = TrimWeb(doc, web, top_chordBottomOfSteel, bottom_chordTopOfSteel, out var miterStarts, out var miterEnds);

                var bottomDivisions = bottom_chord.DivideByCount(((int)pairs*2), true);

                // The untrimmed centerlines are added too, in the same group as the solids.
                doc.Objects.AddCurve(top_chord, att);
                doc.Objects.AddCurve(bottom_chord, att);
                doc.Objects.AddPolyline(web, att);

                Rhino.Geometry.GeometryBase[] topChordGeo;
                Rhino.Geometry.GeometryBase[] bottomChordGeo;

                // The chord profile is picked once per curve and applies to both chords.
                if (settings.Profile == ProfileType.WideFlangeProfile)
                {
                    topChordGeo = WideFlange(doc, top_chord, top_chordWidth, top_chordHeight);
                    bottomChordGeo = WideFlange(doc, bottom_chord, bottom_chordWidth, bottom_chordHeight);
                }
                else
                {
                    topChordGeo = SquarePipe(doc, top_chord, top_chordWidth, top_chordHeight);
                    bottomChordGeo = SquarePipe(doc, bottom_chord, bottom_chordWidth, bottom_chordHeight);
                }

                // The top chord is passed as the reference direction, which is used only for web
                // lines that are exactly vertical.
                Rhino.Geometry.GeometryBase[] circs = SquarePipe(doc, trimmedWeb, web_width, web_height, top_chord, miterStarts, miterEnds);

                for (int j=0; j<topChordGeo.Length; j++)
                {
                    doc.Objects.Add(topChordGeo[j], att);
                }
                for (int j=0; j<bottomChordGeo.Length; j++)
                {
                    doc.Objects.Add(bottomChordGeo[j], att);
                }
                for (int j=0; j<circs.Length; j++)
                {
                    doc.Objects.Add(circs[j], att);
                }

            }
            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Loops until the user presses Enter, which saves and returns the settings, or cancels,
        /// which returns null. Each option pick opens a sub-prompt and then the loop runs again.
        /// </summary>
        public static TrussSettings GetTrussSettingsFromUser(PersistentSettings commandSettings, UnitSystem modelUnits)
        {
            TrussSettings settings = new TrussSettings();
            settings.LoadFromSettings(commandSettings, modelUnits);

            while (true)
            {
                GetOption go = new GetOption();
                // The prompt is rebuilt on every pass so option labels show the current values and
                // only the depth input for the active mode is listed.
                int trussTypeIdx = go.AddOption("TrussType", settings.TrussType.ToString());
                int profileIdx = go.AddOption("Profile", settings.Profile.ToString());
                int modeIdx = go.AddOption("DepthMode", settings.Mode.ToString());
                // The option that is not shown keeps -1 so it cannot match the chosen option's
                // index.
                int spanIdx = -1;
                int fixedIdx = -1;
                if (settings.Mode == DepthMode.SpanRatio)
                    spanIdx = go.AddOption("SpanRatio", settings.SpanRatio.ToString());
                else
                    fixedIdx = go.AddOption("FixedDepth", settings.FixedDepth.ToString());
                // Pressing Enter with no option returns GetResult.Nothing, which counts as
                // accepting the settings.
                go.AcceptEnterWhenDone(true);
                go.AcceptNothing(true);
                GetResult res = go.Get();

                if (res == GetResult.Cancel)
                    return null;
                if (res == GetResult.Nothing)
                {
                    settings.SaveToSettings(commandSettings, modelUnits);
                    return settings;
                }
                if (res == GetResult.Option)
                {
                    var opt = go.Option();
                    if (opt.Index == trussTypeIdx)
                    {
                        settings.TrussType = GetTrussType(settings.TrussType);
                    }
                    else if (opt.Index == profileIdx)
                    {
                        settings.Profile = GetProfileType(settings.Profile);
                    }
                    else if (opt.Index == modeIdx)
                    {
                        settings.Mode = GetDepthMode(settings.Mode);
                    }
                    else if (opt.Index == spanIdx)
                    {
                        settings.SpanRatio = GetSpanRatio(settings.SpanRatio);
                    }
                    else if (opt.Index == fixedIdx)
                    {
                        settings.FixedDepth = GetFixedDepth(settings.FixedDepth);
                    }
                }
            }
        }
        /// <summary>
        /// Any result other than picking one of the four options, including Enter on the default
        /// string, keeps the current type.
        /// </summary>
        private static TrussType GetTrussType(TrussType current)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("Select truss type");
            int warren = go.AddOption("WarrenTruss");
            int pratt = go.AddOption("PrattTruss");
            int arch = go.AddOption("ArchTruss");
            int circ = go.AddOption("LensTruss");
            go.SetDefaultString(current.ToString());
            var res = go.Get();
            if (res == GetResult.Option)
            {
                var opt = go.Option();
                if (opt.Index == warren) return TrussType.WarrenTruss;
                if (opt.Index == pratt) return TrussType.PrattTruss;
                if (opt.Index == arch) return TrussType.ArchTruss;
                if (opt.Index == circ) return TrussType.LensTruss;
            }
            return current;
        }
        /// <summary>
        /// Same pattern as GetTrussType: anything but an option pick returns the current profile.
        /// </summary>
        private static ProfileType GetProfileType(ProfileType current)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("Select profile type");
            int solid = go.AddOption("SolidProfile");
            int wide = go.AddOption("WideFlangeProfile");
            int tube = go.AddOption("TubeProfile");
            int angle = go.AddOption("AngleProfile");
            go.SetDefaultString(current.ToString());
            var res = go.Get();
            if (res == GetResult.Option)
            {
                var opt = go.Option();
                if (opt.Index == solid) return ProfileType.SolidProfile;
                if (opt.Index == wide) return ProfileType.WideFlangeProfile;
                if (opt.Index == tube) return ProfileType.TubeProfile;
                if (opt.Index == angle) return ProfileType.AngleProfile;
            }
            return current;
        }
        /// <summary>
        /// The lower limit of 1.0 is inclusive, so the ratio must be at least 1. Any non-number
        /// result keeps the current value.
        /// </summary>
        private static double GetSpanRatio(double current)
        {
            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt("Enter span ratio");
            gn.SetDefaultNumber(current);
            gn.SetLowerLimit(1.0, false);
            var res = gn.Get();
            if (res == GetResult.Number)
            {
                return gn.Number();
            }
            return current;
        }
        /// <summary>
        /// Anything but an option pick keeps the current mode.
        /// </summary>
        private static DepthMode GetDepthMode(DepthMode current)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("Select depth mode");
            int span = go.AddOption("SpanRatio");
            int fixedOpt = go.AddOption("FixedDepth");
            go.SetDefaultString(current.ToString());
            var res = go.Get();
            if (res == GetResult.Option)
            {
                var opt = go.Option();
                if (opt.Index == span) return DepthMode.SpanRatio;
                if (opt.Index == fixedOpt) return DepthMode.FixedDepth;
            }
            return current;
        }
        /// <summary>
        /// The limit is strictly greater than 0, so zero depth cannot be entered here. The value is
        /// in model units, matching how TrussSettings keeps it in memory.
        /// </summary>
        private static double GetFixedDepth(double current)
        {
            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt("Enter truss depth (model units)");
            gn.SetDefaultNumber(current);
            gn.SetLowerLimit(0.0, true);
            var res = gn.Get();
            if (res == GetResult.Number)
            {
                return gn.Number();
            }
            return current;
        }
        /// <summary>
        /// Turns each web polyline segment into a line between the points where it meets the two
        /// steel-face curves. It also returns, for each line, a miter-plane normal at the top end
        /// and at the bottom end.
        /// </summary>
        private Rhino.Geometry.Line[] TrimWeb(RhinoDoc doc, Rhino.Geometry.Polyline webCenterline, Rhino.Geometry.Curve topChordBottomofSteel, Rhino.Geometry.Curve bottomChordTopOfSteel, out Rhino.Geometry.Vector3d[] miterStarts, out Rhino.Geometry.Vector3d[] miterEnds)
        {
            Rhino.Geometry.Line[] webs = new Rhino.Geometry.Line[webCenterline.SegmentCount];
            miterStarts = new Rhino.Geometry.Vector3d[webCenterline.SegmentCount];
            miterEnds = new Rhino.Geometry.Vector3d[webCenterline.SegmentCount];
            for (int i = 0; i < webCenterline.SegmentCount; i++)
            {
                Rhino.Geometry.LineCurve web = new Rhino.Geometry.LineCurve(webCenterline.SegmentAt(i));
                miterStarts[i] = new Rhino.Geometry.Vector3d(0.0, 0.0, 1.0);
                miterEnds[i] = new Rhino.Geometry.Vector3d(0.0, 0.0, 1.0);
                // For a segment that crosses the face curve, the closest points are the crossing
                // point. The point on each chord curve is used, not the one on the segment.
                topChordBottomofSteel.ClosestPoints(web, out Rhino.Geometry.Point3d p0, out Rhino.Geometry.Point3d p1);
                bottomChordTopOfSteel.ClosestPoints(web, out Rhino.Geometry.Point3d p2, out Rhino.Geometry.Point3d p3);
                // Every returned line runs from the top face to the bottom face, whatever
                // direction the polyline segment ran.
                webs[i] = new Rhino.Geometry.Line(p0, p2);

                topChordBottomofSteel.ClosestPoint(p0, out double p0t);
                bottomChordTopOfSteel.ClosestPoint(p2, out double p2t);
                Rhino.Geometry.Vector3d t0 = topChordBottomofSteel.TangentAt(p0t);
                Rhino.Geometry.Vector3d t2 = bottomChordTopOfSteel.TangentAt(p2t);
                // The normal is perpendicular to the chord tangent within the vertical plane
                // through it. For a tangent of (1,0,0) it comes out as (0,0,-1), a horizontal cut
                // against a level chord.
                miterStarts[i] = Rhino.Geometry.Vector3d.CrossProduct(t0, Rhino.Geometry.Vector3d.CrossProduct(t0, Rhino.Geometry.Vector3d.ZAxis));
                miterEnds[i] = Rhino.Geometry.Vector3d.CrossProduct(t2, Rhino.Geometry.Vector3d.CrossProduct(t2, Rhino.Geometry.Vector3d.ZAxis));
            }
            return webs;
        }

        /// <summary>
        /// Builds an I-section solid along a chord curve. Straight curves are extruded, and others
        /// are swept along the curve and capped.
        /// </summary>
        private Rhino.Geometry.GeometryBase[] WideFlange(RhinoDoc doc, Rhino.Geometry.Curve curve, double width, double height)
        {
            // Plate thicknesses scale with the curve's length, not its span. A length of 19 gives
            // about 0.0088 and 0.0054.
            double wallThickness = curve.GetLength() * 0.00046403700;
            double flangeThickness = curve.GetLength() * 0.00028556100;

            // The second thickness sets the central web width and the first sets the top and
            // bottom plate thickness, following the parameter order of Flange.
            Rhino.Geometry.Polyline profile = Flange(width, height, flangeThickness, wallThickness);

            curve.PerpendicularFrameAt(curve.Domain.Min, out var frame);

            Rhino.Geometry.PolylineCurve transformedCrv = new Rhino.Geometry.PolylineCurve(profile.Duplicate());
            var tan = curve.TangentAtStart;
            tan.Unitize();
            var result = tan * Rhino.Geometry.Vector3d.ZAxis;
            // Exact comparison: only a unit tangent exactly parallel to Z counts as vertical, and
            // only then is the curve's own perpendicular frame used.
            var isVertical = Math.Abs(result) == 1.0;

            Rhino.Geometry.Transform xform;
            if (!isVertical)
            {
                // For a tangent of (1,0,0), atVec is (0,-1,0) and dir is (0,0,1). The profile's
                // width then lies along -Y, its height along -Z, and the plane normal along the
                // tangent.
                Rhino.Geometry.Vector3d atVec = Rhino.Geometry.Vector3d.CrossProduct(curve.TangentAtStart, Rhino.Geometry.Vector3d.ZAxis);
                Rhino.Geometry.Vector3d dir = Rhino.Geometry.Vector3d.CrossProduct(atVec, curve.TangentAtStart);
                var newPlane = new Rhino.Geometry.Plane(curve.PointAtStart, atVec, -dir );
                xform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, newPlane);
            }
            else
            {
                xform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, frame);
            }

            transformedCrv.Transform(xform);
            
            // A straight curve is extruded by its full length from the placed profile, as one
            // capped extrusion.
            if (curve.IsLinear())
            {
                var extrusion = Rhino.Geometry.Extrusion.Create(transformedCrv, curve.GetLength(), true);
                return new Rhino.Geometry.GeometryBase[]
                {
                    extrusion
                };
            }
            else
            {
                // Curved chords use a one-rail sweep with the document's tolerances. A closed rail
                // makes a closed sweep that is left uncapped.
                var sweep = new Rhino.Geometry.SweepOneRail();
                sweep.AngleToleranceRadians = doc.ModelAngleToleranceRadians;
                sweep.ClosedSweep = curve.IsClosed;
                sweep.SweepTolerance = doc.ModelAbsoluteTolerance;
                sweep.MiterType = 1;
                
                var breps = sweep.PerformSweep(curve, transformedCrv);

                if (!sweep.ClosedSweep)
                {
                    for (int i = 0; i < breps.Length; ++i)
                    {
                        breps[i] = breps[i].CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    }
                }
                return breps;
            }
        }

        /// <summary>
        /// Chord overload: builds a one-unit X-direction reference line at the curve start and
        /// passes unit Z for both miter normals.
        /// </summary>
        private Rhino.Geometry.GeometryBase[] SquarePipe(RhinoDoc doc, Rhino.Geometry.Curve curve, double width, double height)
        {
            Rhino.Geometry.Point3d[] ptarray = new Rhino.Geometry.Point3d[2];
            ptarray[0] = curve.PointAtStart;
            ptarray[1] = curve.PointAtStart + Rhino.Geometry.Vector3d.XAxis;
            var refCurve = Rhino.Geometry.Curve.CreateControlPointCurve(ptarray);
            return SquarePipe(doc, curve, width, height, refCurve, new Rhino.Geometry.Vector3d(0, 0, 1), new Rhino.Geometry.Vector3d(0, 0, 1));
        }
        /// <summary>
        /// Web overload: builds one extrusion per line, using the miter normals at the same index.
        /// It keeps only the first result, since a line always takes the single-extrusion path.
        /// </summary>
        private Rhino.Geometry.GeometryBase[] SquarePipe(RhinoDoc doc, Rhino.Geometry.Line[] lines, double width, double height, Rhino.Geometry.Curve refCurve, Rhino.Geometry.Vector3d[] miterStarts, Rhino.Geometry.Vector3d[] miterEnds)
        {
            Rhino.Geometry.GeometryBase[] geos = new Rhino.Geometry.GeometryBase[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                var result = SquarePipe(doc, new Rhino.Geometry.LineCurve(lines[i]), width, height, refCurve, miterStarts[i], miterEnds[i]);
                geos[i] = result[0];
            }
            return geos;
        }

        /// <summary>
        /// Places a centered rectangle at the curve start across the curve and either extrudes it
        /// with mitered ends (straight curve) or sweeps and caps it (curved curve).
        /// </summary>
        private Rhino.Geometry.GeometryBase[] SquarePipe(RhinoDoc doc, Rhino.Geometry.Curve curve, double width, double height, Rhino.Geometry.Curve refCurve, Rhino.Geometry.Vector3d miterStart, Rhino.Geometry.Vector3d miterEnd)
        {
            Rhino.Geometry.Polyline profile = Square(width, height);

            curve.PerpendicularFrameAt(curve.Domain.Min, out var newPlane);

            Rhino.Geometry.PolylineCurve transformedCrv = new Rhino.Geometry.PolylineCurve(profile.Duplicate());
            var tan = curve.TangentAtStart;
            tan.Unitize();
            var result = tan * Rhino.Geometry.Vector3d.ZAxis;
            var isVertical = Math.Abs(result) == 1.0;

            Rhino.Geometry.Transform xform;
            if (!isVertical)
            {
                Rhino.Geometry.Vector3d atVec = Rhino.Geometry.Vector3d.CrossProduct(curve.TangentAtStart, Rhino.Geometry.Vector3d.ZAxis);
                Rhino.Geometry.Vector3d dir = Rhino.Geometry.Vector3d.CrossProduct(atVec, curve.TangentAtStart);
                newPlane = new Rhino.Geometry.Plane(curve.PointAtStart, atVec, -dir);
                xform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, newPlane);
            }
            else
            {
                curve.ClosestPoints(refCurve, out var p0, out var p1);
                curve.ClosestPoint(p0, out var p0t);
                refCurve.ClosestPoint(p1, out var p1t);
                // For a vertical web running top to bottom (0,0,-1) with a reference tangent of
                // (1,0,0), dir1 is (0,-1,0) and dir2 is (-1,0,0). Width then lies across the chord
                // and height along it.
                var dir1 = Rhino.Geometry.Vector3d.CrossProduct(curve.TangentAtStart, refCurve.TangentAt(p1t));
                var dir2 = Rhino.Geometry.Vector3d.CrossProduct(curve.TangentAtStart, dir1);
                newPlane = new Rhino.Geometry.Plane(curve.PointAtStart, dir1, dir2);

                xform = Rhino.Geometry.Transform.PlaneToPlane(Rhino.Geometry.Plane.WorldXY, newPlane);
            }

            transformedCrv.Transform(xform);

            if (curve.IsLinear())
            {
                // The plane overload is passed the same plane the profile was moved onto, so the
                // profile and the path share one frame.
                var extrusion = Rhino.Geometry.Extrusion.Create(transformedCrv, newPlane, curve.GetLength(), true);

                Rhino.Geometry.Plane p0 = extrusion.GetProfilePlane(0);
                Rhino.Geometry.Plane p1 = extrusion.GetProfilePlane(1);
                // Clearing the origins leaves pure rotations, so the world-space miter normals are
                // re-expressed in each profile plane's local axes, which is the frame the miter
                // properties take.
                p0.Origin = Rhino.Geometry.Point3d.Origin;
                p1.Origin = Rhino.Geometry.Point3d.Origin;

                var x0 = Rhino.Geometry.Transform.PlaneToPlane(p0, Rhino.Geometry.Plane.WorldXY);
                var x1 = Rhino.Geometry.Transform.PlaneToPlane(p1, Rhino.Geometry.Plane.WorldXY);

                miterStart.Transform(x0);
                miterEnd.Transform(x1);
                
                extrusion.MiterPlaneNormalAtStart = miterStart;
                extrusion.MiterPlaneNormalAtEnd = miterEnd;
                var mitered = extrusion.IsMiteredAtStart;
                return new Rhino.Geometry.GeometryBase[]
                {
                    extrusion
                };
            }
            else
            {
                // The sweep branch does not apply the miter normals.
                var sweep = new Rhino.Geometry.SweepOneRail();
                sweep.AngleToleranceRadians = doc.ModelAngleToleranceRadians;
                sweep.ClosedSweep = curve.IsClosed;
                sweep.SweepTolerance = doc.ModelAbsoluteTolerance;

                sweep.MiterType = 1;

                var breps = sweep.PerformSweep(curve, transformedCrv);

                if (!sweep.ClosedSweep)
                {
                    for (int i = 0; i < breps.Length; ++i)
                    {
                        breps[i] = breps[i].CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    }
                }
                return breps;
            }
        }

        /// <summary>
        /// Closed rectangle of x by y centered on the origin in the XY plane. The first point is
        /// repeated at the end to close it.
        /// </summary>
        private Rhino.Geometry.Polyline Square(double x, double y)
        {
            x *= 0.5;
            y *= 0.5;

            Rhino.Geometry.Point3d[] pts = new Rhino.Geometry.Point3d[]
            {
                new Rhino.Geometry.Point3d(-x, -y, 0.0),
                new Rhino.Geometry.Point3d(x, -y, 0.0),
                new Rhino.Geometry.Point3d(x, y, 0.0),
                new Rhino.Geometry.Point3d(-x, y, 0.0),
                new Rhino.Geometry.Point3d(-x, -y, 0.0),
            };
            return new Rhino.Geometry.Polyline(pts);
        }

        /// <summary>
        /// Closed I-shaped outline of x by y centered on the origin. Top and bottom plates are
        /// plateDepth thick, joined by a central web webDepth wide, in 13 points with the first
        /// repeated last.
        /// </summary>
        private Rhino.Geometry.Polyline Flange(double x, double y, double webDepth, double plateDepth)
        {
            x *= 0.5;
            y *= 0.5;
            Rhino.Geometry.Point3d[] pts = new Rhino.Geometry.Point3d[]
            {
                new Rhino.Geometry.Point3d(-x, -y, 0.0),
                new Rhino.Geometry.Point3d(x, -y, 0.0),
                new Rhino.Geometry.Point3d(x, -y+plateDepth, 0.0),
                new Rhino.Geometry.Point3d(+webDepth * 0.5, -y+plateDepth, 0.0),
                new Rhino.Geometry.Point3d(+webDepth * 0.5, y-plateDepth, 0.0),
                new Rhino.Geometry.Point3d(x, y-plateDepth, 0.0),
                new Rhino.Geometry.Point3d(x, y, 0.0),
                new Rhino.Geometry.Point3d(-x, y, 0.0),
                new Rhino.Geometry.Point3d(-x, y-plateDepth, 0.0),
                new Rhino.Geometry.Point3d(-webDepth * 0.5, y-plateDepth, 0.0),
                new Rhino.Geometry.Point3d(-webDepth * 0.5, -y+plateDepth, 0.0),
                new Rhino.Geometry.Point3d(-x, -y+plateDepth, 0.0),
                new Rhino.Geometry.Point3d(-x, -y, 0.0),
            };
            return new Rhino.Geometry.Polyline(pts);
        }
    }
}
