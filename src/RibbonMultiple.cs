/*
 * Builds a flat ribbon surface along each selected curve. Each curve is offset to both sides in
 * the world XY plane and a loft is made between the two offsets. The total width is asked once,
 * remembered between runs, and split evenly, so a width of 1.0 gives offsets of 0.5 and -0.5.
 * Curves whose offsets fail or whose loft returns nothing are skipped.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Corgi
{
    public class RibbonMultiple : Command
    {
        public RibbonMultiple()
        {
            Instance = this;
        }

        public static RibbonMultiple Instance { get; private set; }

        public override string EnglishName => "RibbonMultiple";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] refs;
            var rc = RhinoGet.GetMultipleObjects("select curves", false, ObjectType.Curve, out refs);
            if (rc != Result.Success || refs == null || refs.Length < 1)
                return Result.Cancel;

            double width = Settings.GetDouble("RibbonMultipleTotalWidth", 1.0);
            // The bounds accept negative widths; a negative width only swaps which offset lies on
            // which side.
            RhinoGet.GetNumber("Total Width", true, ref width, double.MinValue, double.MaxValue);
            Settings.SetDouble("RibbonMultipleTotalWidth", width);

            doc.Views.RedrawEnabled = false;
            double halfWidth = width * 0.5;

            for (int i = 0; i < refs.Length; i++)
            {
                Curve crv = refs[i].Curve();
                var crvOffsets0 = crv.Offset(Plane.WorldXY, halfWidth, doc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);
                var crvOffsets1 = crv.Offset(Plane.WorldXY, -halfWidth, doc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);
                Curve[] pair = new Curve[2];
                // Both offsets must yield at least one curve, or this curve is skipped.
                if(crvOffsets0 == null || crvOffsets1 == null || crvOffsets0.Length == 0 || crvOffsets1.Length == 0) continue;
                // When an offset splits into several curves, only the first piece is lofted.
                pair[0] = crvOffsets0[0];
                pair[1] = crvOffsets1[0];
                // The loft is closed exactly when the curve is closed, so a closed curve gives a
                // closed band.
                Brep[] srf = Brep.CreateFromLoft(pair, Point3d.Unset, Point3d.Unset, LoftType.Loose, crv.IsClosed);
                if (srf.Length == 0)
                    continue;
                // Only the first surface of the first lofted brep is added, without the source
                // curve's attributes.
                doc.Objects.AddSurface(srf[0].Surfaces[0]);
            }
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
