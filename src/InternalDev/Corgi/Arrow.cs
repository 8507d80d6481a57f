/*
 * Turns each selected curve into an arrow. The curve's corners are filleted, a triangular head is
 * drawn at its end point, and the head and curve are put in a new group. The head size and corner
 * radius default from saved settings scaled to the model units, are confirmed at prompts, and are
 * saved for the next run. Curves in page space get fixed small sizes instead.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Corgi
{
    public class Arrow : Command
    {
        public Arrow()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of the Arrow command.</summary>
        public static Arrow Instance { get; private set; }

        public override string EnglishName { get { return "Arrow"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Add Arrow", EnglishName);

            // Number of model units per metre, for example 1000 in a millimetre model. The
            // first-run defaults are therefore 5 m for the head and 10 m for the radius in any
            // unit system.
            double meterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            double ribbonTotalWidth = Settings.GetDouble("RibbonMultipleTotalWidth", 1.0);
            if (RhinoGet.GetNumber("Total Width", true, ref ribbonTotalWidth, double.MinValue, double.MaxValue) != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Cancel;
            Settings.SetDouble("RibbonMultipleTotalWidth", ribbonTotalWidth);

            double arrowheadtriangleSize = Settings.GetDouble("ArrowScale", 5 * meterScale);
            double filletRadius = Settings.GetDouble("ArrowRadius", 10 * meterScale);

            ObjRef[] inputCurves;
            Result getCurve = RhinoGet.GetMultipleObjects("select curves", false, Rhino.DocObjects.ObjectType.Curve, out inputCurves);

            if (getCurve != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Failure;

            // no curves
            if (inputCurves.Length < 1)
                return Rhino.Commands.Result.Failure;

            var space = inputCurves[0].Object().Attributes.Space; // get space of 1st curve - the other curves are assumed the same
            // The first curve's space decides for all of them. In page space the stored defaults
            // are replaced by fixed sizes, and those values are then saved by the prompts below.
            if (space == ActiveSpace.PageSpace) { // paper space
                arrowheadtriangleSize = 0.003;
                filletRadius = 0.01;
            }

            // The head size must be at least the absolute tolerance of the active document.
            // Cancelling either of these prompts ends the command with Failure rather than Cancel.
            getCurve = RhinoGet.GetNumber("arrow head size", true, ref arrowheadtriangleSize, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, double.MaxValue);
            if (getCurve != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Failure;

            getCurve = RhinoGet.GetNumber("path corner radius", true, ref filletRadius, 0, double.MaxValue);
            if (getCurve != Rhino.Commands.Result.Success)
                return Rhino.Commands.Result.Failure;

            Settings.SetDouble("ArrowScale", arrowheadtriangleSize);
            Settings.SetDouble("ArrowRadius", filletRadius);

            for (int i = 0; i < inputCurves.Length; i++)
            {
                Curve curve = inputCurves[i].Curve();

                // arrowheadtriangle
                Vector3d vector = Vector3d.CrossProduct(curve.TangentAtEnd, doc.Views.ActiveView.ActiveViewport.ConstructionPlane().ZAxis);
                Polyline arrowheadtriangle = null;
                if (vector.Length > RhinoMath.ZeroTolerance)
                {
                    // A unit triangle with its tip at the origin and its two wings set back along
                    // -X. After scaling by 5, for example, the wings sit at (-3.75, ±5).
                    arrowheadtriangle = new Polyline(3);
                    arrowheadtriangle.Add(new Point3d(-0.75, 1, 0));
                    arrowheadtriangle.Add(new Point3d(0, 0, 0));
                    arrowheadtriangle.Add(new Point3d(-0.75, -1, 0));

                    // Maps the scaled triangle so that its tip lands on the curve end and +X
                    // follows the end tangent. The wings then trail back along the curve.
                    Plane plane = new Plane(curve.PointAtEnd, curve.TangentAtEnd, vector);
                    Transform xform = Transform.Scale(Point3d.Origin, arrowheadtriangleSize);
                    Transform xform2 = Transform.PlaneToPlane(Plane.WorldXY, plane);

                    arrowheadtriangle.Transform(xform);
                    arrowheadtriangle.Transform(xform2);
                }

                // path of curve
                Curve path = Curve.CreateFilletCornersCurve(curve, filletRadius, doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians);

                // Change attributes
                int groupIndex = doc.Groups.Add();
                ObjectAttributes attributes = inputCurves[i].Object().Attributes;
                attributes.AddToGroup(groupIndex);
                attributes.Name = "Arrow";

                string key = "Name";
                string val = "Arrow";
                attributes.SetUserString(key, val);

                // add arrowhead
                if (arrowheadtriangle != null)
                {
                    // The head is added with the same name, user string and group as the curve.
                    doc.Objects.AddPolyline(arrowheadtriangle, attributes);
                }
                if (path != null)
                    doc.Objects.Replace(inputCurves[i].ObjectId, path);
                doc.Objects.ModifyAttributes(inputCurves[i].ObjectId, attributes, true);
                doc.Groups.AddToGroup(groupIndex, inputCurves[i].ObjectId);
            }

            return Rhino.Commands.Result.Success;
        }
    }
}
