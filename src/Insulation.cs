/*
 * Marks selected curves for an insulation display and turns each marked curve into a display-only
 * zigzag curve. The command stores the width, the spacing ratio and the active construction-plane
 * normal as user strings on the curve's attributes, then invalidates DerivedDisplaySystem.
 * InsulationDisplayProvider later reads those strings back through TryReadSettings and passes them
 * to BuildGeometry. Widths are kept in meters, both in the plugin setting and in the user strings,
 * and are converted to model units on every read, so changing the model units keeps the physical
 * width.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System;
using System.Globalization;

namespace Corgi
{
    public class Insulation : Command
    {
        internal const string TypeName = "Insulation";
        /// <summary>
        /// Every user-string key written by the command begins with this prefix, which the display
        /// provider also reports as its metadata prefix.
        /// </summary>
        internal const string Prefix = "Corgi.Display.Insulation.";
        internal const string VersionKey = Prefix + "Version";
        internal const string WidthKey = Prefix + "WidthMeters";
        internal const string SpacingRatioKey = Prefix + "SpacingRatio";
        internal const string CPlaneNormalKey = Prefix + "CPlaneNormal";
        /// <summary>
        /// Width in meters used when no width has been saved to the plugin settings yet.
        /// </summary>
        internal const double DefaultWidthMeters = 0.1524;
        /// <summary>
        /// Division spacing is Width times this ratio, so a width of 0.2 model units puts division
        /// points every 0.05 along the curve.
        /// </summary>
        internal const double DefaultSpacingRatio = 0.25;
        /// <summary>
        /// Plugin setting that keeps the last width between runs, always in meters.
        /// </summary>
        const string WidthSetting = "InsulationWidthMeters";
        public Insulation()
        {
            Instance = this;
        }

        public static Insulation Instance { get; private set; }

        public override string EnglishName => TypeName;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] refs;
            // Only curve objects can be picked, and a cancelled or empty pick ends the command
            // with Cancel before the width prompt.
            Result rc = RhinoGet.GetMultipleObjects("Select curves", false,
                ObjectType.Curve, out refs);
            if (rc != Result.Success || refs == null || refs.Length == 0)
                return Result.Cancel;

            // The width prompt starts from the last saved width, converted from meters into the
            // current model units.
            double value = LoadWidth(doc);
            // The width is entered in model units and must be at least the model absolute
            // tolerance.
            rc = RhinoGet.GetNumber("Width", true, ref value, doc.ModelAbsoluteTolerance,
                double.MaxValue);
            if (rc != Result.Success)
                return rc;
            SaveWidth(doc, value);

            // Converts the entered model-unit width to meters for storage, so in a millimeter
            // model 150 becomes 0.15.
            double meters = value * RhinoMath.UnitScale(
                doc.ModelUnitSystem, UnitSystem.Meters);
            // With no active view the world XY plane is used. The normal is taken once here, so
            // later construction-plane changes do not alter curves that are already marked.
            Plane cplane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane()
                ?? Plane.WorldXY;
            Vector3d normal = cplane.ZAxis;
            normal.Unitize();
            int toggled = 0;
            foreach (ObjRef item in refs)
            {
                RhinoObject obj = item.Object();
                // Picks whose object or curve cannot be resolved are skipped and not counted.
                if (obj == null || item.Curve() == null)
                {
                    continue;
                }

                // Works on a duplicate of the attributes, which ModifyAttributes then applies to
                // the document object. TryReadSettings accepts only the version string "1".
                ObjectAttributes attributes = obj.Attributes.Duplicate();
                attributes.SetUserString(VersionKey, "1");
                // Numbers are written in round-trip format with the invariant culture, so they
                // parse back exactly under any locale.
                attributes.SetUserString(WidthKey, meters.ToString("R",
                    CultureInfo.InvariantCulture));
                attributes.SetUserString(SpacingRatioKey,
                    DefaultSpacingRatio.ToString("R", CultureInfo.InvariantCulture));
                attributes.SetUserString(CPlaneNormalKey, SerializeVector(normal));
                // Counts only the curves whose attribute change the document accepted.
                if (doc.Objects.ModifyAttributes(obj, attributes, true))
                    toggled++;
            }

            // Called once after all curves are updated, not once per curve.
            DerivedDisplaySystem.Invalidate(doc);
            RhinoApp.WriteLine(
                $"Insulation enabled on {toggled} curve(s). Width: {value:g6} {doc.GetUnitSystemName(true, true, true, true)}.");
            // Returns Nothing when no curve was changed.
            return toggled > 0 ? Result.Success : Result.Nothing;
        }

        double LoadWidth(RhinoDoc doc)
        {
            // The stored value is in meters, so in a millimeter model the default 0.1524 comes
            // back as 152.4.
            double meters = Settings.GetDouble(WidthSetting, DefaultWidthMeters);
            return meters * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        }

        void SaveWidth(RhinoDoc doc, double modelWidth)
        {
            double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            double meters = modelWidth * scale;
            Settings.SetDouble(WidthSetting, meters);
        }

        /// <summary>
        /// Fails when the version string is not "1", when the width is missing, unparsable or not
        /// positive, or when a spacing ratio is present but unparsable or not positive. A missing
        /// spacing ratio falls back to 0.25, and a missing or unusable normal falls back to world
        /// Z.
        /// </summary>
        internal static bool TryReadSettings(RhinoObject source, RhinoDoc doc,
            out InsulationSettings settings)
        {
            settings = null;
            if (source == null || source.Attributes.GetUserString(VersionKey) != "1")
                return false;
            if (!double.TryParse(source.Attributes.GetUserString(WidthKey),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || value <= 0.0)
                return false;
            double spacingRatio = DefaultSpacingRatio;
            string spacingText = source.Attributes.GetUserString(SpacingRatioKey);
            if (!string.IsNullOrWhiteSpace(spacingText) && (!double.TryParse(
                    spacingText, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out spacingRatio) || spacingRatio <= 0.0))
                return false;

            Vector3d normal = Vector3d.ZAxis;
            TryParseVector(source.Attributes.GetUserString(CPlaneNormalKey),
                ref normal);

            // The width in the returned settings is in model units, not meters.
            settings = new InsulationSettings(value * RhinoMath.UnitScale(
                UnitSystem.Meters, doc.ModelUnitSystem), spacingRatio, normal);
            return true;
        }

        /// <summary>
        /// Builds a curve that zigzags across a band Width wide, centred on the source curve.
        /// Returns null on null, invalid or non-positive input, when division yields fewer than two
        /// points, or when no usable side direction can be found.
        /// </summary>
        internal static Curve BuildGeometry(Curve source,
            InsulationSettings settings, Vector3d constructionNormal)
        {
            if (source == null || settings == null || !source.IsValid
                || settings.Width <= 0.0 || settings.SpacingRatio <= 0.0)
                return null;

            Point3d[] divisionPoints;
            // Division includes both curve ends, and each parameter matches the division point at
            // the same index.
            double[] parameters = source.DivideByLength(
                settings.Width * settings.SpacingRatio, true, out divisionPoints);
            if (parameters == null || divisionPoints == null
                || parameters.Length != divisionPoints.Length
                || divisionPoints.Length < 2)
                return null;

            // Each division point contributes three points: one offset to each side by half the
            // width, and the point itself.
            Point3d[] points = new Point3d[divisionPoints.Length * 3];
            bool isLinear = source.IsLinear();
            Vector3d lineSide = Vector3d.Unset;
            // A straight curve uses a single side direction for every point, computed from its
            // start tangent.
            if (isLinear)
            {
                Vector3d tangent = source.TangentAtStart;
                Vector3d normal = constructionNormal;
                if (!tangent.Unitize() || !normal.Unitize())
                    return null;
                // Removes the normal component of the tangent, which leaves the tangent's
                // direction within the construction plane.
                Vector3d side = tangent - normal * (tangent * normal);
                if (!side.Unitize())
                {
                    // When the tangent is parallel to the normal the projection is zero. A
                    // direction perpendicular to the normal is then built from the world X axis,
                    // or from the Y axis if the normal lies along X.
                    side = Vector3d.CrossProduct(normal, Vector3d.XAxis);
                    if (!side.Unitize())
                        side = Vector3d.CrossProduct(normal, Vector3d.YAxis);
                }
                if (!side.Unitize())
                    return null;
                // The final side direction lies in the construction plane at right angles to the
                // projected tangent.
                lineSide = Vector3d.CrossProduct(normal, side);
                if (!lineSide.Unitize())
                    return null;
            }

            for (int index = 0; index < divisionPoints.Length; index++)
            {
                Vector3d side;
                if (isLinear)
                {
                    side = lineSide;
                }
                else
                {
                    // On curved input the side is the normal crossed with the local tangent. Where
                    // the two are parallel, the Y axis of the curve frame is used instead.
                    side = Vector3d.CrossProduct(constructionNormal,
                        source.TangentAt(parameters[index]));
                    if (!side.Unitize())
                    {
                        Plane frame;
                        if (!source.FrameAt(parameters[index], out frame) || !frame.IsValid)
                            return null;
                        side = frame.YAxis;
                    }
                }
                Point3d left = divisionPoints[index]
                    + side * settings.Width * 0.5;
                Point3d right = divisionPoints[index]
                    - side * settings.Width * 0.5;
                // The order alternates per division point, right-centre-left and then
                // left-centre-right, so the interpolated curve sweeps across the band and back to
                // form the zigzag. The points of division point k start at array index 3k.
                if (index % 2 == 0)
                {
                    points[index * 3] = right;
                    points[index * 3 + 1] = divisionPoints[index];
                    points[index * 3 + 2] = left;
                }
                else
                {
                    points[index * 3] = left;
                    points[index * 3 + 1] = divisionPoints[index];
                    points[index * 3 + 2] = right;
                }
            }

            // A degree-3 curve interpolated through all points with uniform knots. A null result
            // is treated as failure by the provider.
            return Curve.CreateInterpolatedCurve(points, 3,
                CurveKnotStyle.Uniform);
        }


        /// <summary>
        /// Writes the vector as three comma-separated round-trip numbers, the format that
        /// TryParseVector reads.
        /// </summary>
        static string SerializeVector(Vector3d vector)
        {
            return string.Join(",",
                vector.X.ToString("R", CultureInfo.InvariantCulture),
                vector.Y.ToString("R", CultureInfo.InvariantCulture),
                vector.Z.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Leaves the passed vector unchanged and returns false on empty text, a part count other
        /// than three, any unparsable part or a zero-length vector. Otherwise it stores the
        /// unitized vector.
        /// </summary>
        static bool TryParseVector(string text, ref Vector3d vector)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string[] parts = text.Split(',');
            if (parts.Length != 3 || !double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(parts[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double z))
                return false;
            Vector3d parsed = new Vector3d(x, y, z);
            if (!parsed.Unitize())
                return false;
            vector = parsed;
            return true;
        }
    }

    /// <summary>
    /// Holds the values read from a curve: the width in model units, the spacing ratio and the
    /// stored construction-plane normal.
    /// </summary>
    internal sealed class InsulationSettings
    {
        internal InsulationSettings(double width, double spacingRatio,
            Vector3d cPlaneNormal)
        {
            Width = width;
            SpacingRatio = spacingRatio;
            CPlaneNormal = cPlaneNormal;
        }
        internal double Width { get; }
        internal double SpacingRatio { get; }
        internal Vector3d CPlaneNormal { get; }
    }

    /// <summary>
    /// Builds the insulation curve for a single source object from its stored user strings.
    /// </summary>
    internal sealed class InsulationDisplayProvider : IDerivedDisplayProvider
    {
        public string TypeName => Insulation.TypeName;
        public string MetadataPrefix => Insulation.Prefix;

        public bool TryBuild(RhinoDoc doc, RhinoObject source,
            out DerivedDisplayResult result)
        {
            result = null;
            Curve original = source?.Geometry as Curve;
            // Non-curve objects, and curves without valid stored settings, produce no result.
            if (original == null || !Insulation.TryReadSettings(source, doc, out InsulationSettings settings))
                return false;
            Curve derived = Insulation.BuildGeometry(
                original, settings, settings.CPlaneNormal);
            if (derived == null || !derived.IsValid)
                return false;
            // The result carries the source object's id, the type name and the single derived
            // curve.
            result = new DerivedDisplayResult(source.Id, TypeName, new GeometryBase[] { derived });
            return true;
        }
    }
}
