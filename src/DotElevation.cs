/*
 * Places a text dot on each picked point showing its height above a chosen base point, formatted
 * according to the model unit system. The base point is kept in an instance field between runs and
 * starts at the world origin. All dots from one run share one new group and the current layer.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;

namespace RhinoCommands
{

	public class DotElevation : Command
	{
		static DotElevation _instance;
		/// <summary>
		/// Remembered across runs of this command instance, so a later run can skip the base-point
		/// prompt and reuse the last one.
		/// </summary>
		Point3d basePt = Point3d.Unset;
		public DotElevation()
		{
			_instance = this;
		}

		public static DotElevation Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "DotElevation"; }
		}

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// Factor from model units to feet; only the inches branch uses it, so dots read in
			// feet for inch models.
			double scaleFactor = RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Feet);
			if (basePt == Point3d.Unset)
			{
				basePt = Point3d.Origin;
			}
			Point3d ptA = Point3d.Unset;
			// Nothing is required here: when no point comes back (ptA stays Unset), the previous
			// base point is kept.
			RhinoGet.GetPoint("Select Base Point", true, out ptA);

			if (ptA != Point3d.Unset)
			{
				basePt = ptA;
			}

			List<Point3d> thePoints = new List<Point3d>();
			Result res = RhinoGet.GetMultipleObjects("Select point", false,
				ObjectType.Point, out ObjRef[] objRefs);
			if (res != Result.Success)
				return res;
			foreach (var oref in objRefs)
			{
				var pt = oref.Point();
				thePoints.Add(pt.Location);
			}
			doc.Objects.UnselectAll();
			// One group is created per run, and the shared attributes put every dot into it and
			// onto the current layer.
			int idx = doc.Groups.Add();
			var attributes = new ObjectAttributes();
			attributes.AddToGroup(idx);
			attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
			for (int x = 0; x < thePoints.Count; x++)
			{
				double elevation = thePoints[x].Z;
				double baseElevation = basePt.Z;
				string text = "";
				// Signed difference in model units, so points below the base give negative labels.
				double diffE = elevation - baseElevation;
				if (doc.ModelUnitSystem == Rhino.UnitSystem.Inches)
				{
					// Example: a point 18 inches above the base gives 18 * (1/12) = 1.5, shown as
					// "1.5".
					diffE = diffE * scaleFactor;
					text = (diffE).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (doc.ModelUnitSystem == Rhino.UnitSystem.Feet)
				{
					text = (diffE).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (doc.ModelUnitSystem == Rhino.UnitSystem.Millimeters)
				{
					// "N" with invariant culture gives two decimals and comma grouping, e.g.
					// 1234.5 becomes "1,234.50".
					text = (diffE).ToString("N", System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (doc.ModelUnitSystem == Rhino.UnitSystem.Meters)
				{
					// Three decimals keep millimetre precision for metre models, e.g. 2.3456 shows
					// as "2.346".
					text = (diffE).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					text = (diffE).ToString("N", System.Globalization.CultureInfo.InvariantCulture);
				}
				TextDot textdot = new TextDot(text, thePoints[x]);
				textdot.FontHeight = 14;
				Guid textcurveid = doc.Objects.AddTextDot(textdot, attributes);
			}
			doc.Views.Redraw();
			return Result.Success;

		}
	}
}
