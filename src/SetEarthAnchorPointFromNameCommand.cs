/*
 * Sets the document's Earth anchor point from a place name the user types. The name is matched
 * against the rows of a city table, ignoring case. The first matching row whose latitude and
 * longitude both parse becomes the anchor, with elevation zero. An empty or cancelled prompt
 * cancels the command, and no usable match gives failure.
 */
using System;
using System.Globalization;


using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;


namespace Corgi
{
    public partial class SetEarthAnchorPointFromNameCommand : Command
    {
        public SetEarthAnchorPointFromNameCommand()
        {
            // The static Instance always points to the most recently constructed command object.
            Instance = this;
        }

        public static SetEarthAnchorPointFromNameCommand Instance { get; private set; }

        public override string EnglishName
        {
            get { return "SetEarthAnchorPointFromName"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("set Earth Anchor point Name");
            GetString gsName = new GetString();
            gsName.Get();
            string sName = gsName.StringResult();
            if (gsName.CommandResult() != Result.Success || String.IsNullOrEmpty(sName)) return Result.Cancel;

            // reading cities
            string[,] csCities = cities();
            // Length counts every cell of the two-dimensional array, so this assumes five columns
            // per row; for example, 50 cells give 10 rows.
            int rowCount = csCities.Length / 5;
            for (int row = 0; row < rowCount; row++)
            {
                // The first row whose name matches case-insensitively wins.
                if (csCities[row, 0].ToUpper().Equals(sName.ToUpper()))
                {
                    if (!double.TryParse(csCities[row, 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dLatitude) ||
                        !double.TryParse(csCities[row, 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dLongitude))
                    {
                        RhinoApp.WriteLine("bad coordinates for " + sName +", row skipped");
                        // Continuing lets a later row with the same name still supply valid
                        // coordinates.
                        continue;
                    }
                    var earth_bp = new EarthAnchorPoint();
                    earth_bp.EarthBasepointLatitude = dLatitude;
                    earth_bp.EarthBasepointLongitude = dLongitude;
                    earth_bp.EarthBasepointElevation = 0.0;
                    // The anchor keeps the name as the user typed it, not the table's spelling.
                    earth_bp.Name = sName;
                    doc.EarthAnchorPoint  = earth_bp;
                    RhinoApp.WriteLine("set Earth Anchor point set to " + sName);
                    return Result.Success;
                }
            }
            
            RhinoApp.WriteLine(sName + " is not in the city table");
            return Result.Failure;
        }
    }
}
