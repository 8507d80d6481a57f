// Stand-in for RhinoCommon's EarthAnchorPoint (Rhino.DocObjects): where the model sits on the earth. A document
// hands out a copy of its anchor point and keeps a copy of one assigned to it, as Rhino does. Its text record:
// "earthanchor <latitude> <longitude> <elevation> <model base point> <model north> <model east> name=<name>".
using System;
using System.Collections.Generic;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class EarthAnchorPoint
    {
        double _latitude, _longitude;
        bool _set;

        public double EarthBasepointLatitude { get { return _latitude; } set { _latitude = value; _set = true; } }
        public double EarthBasepointLongitude { get { return _longitude; } set { _longitude = value; _set = true; } }
        public double EarthBasepointElevation { get; set; }
        public Point3d ModelBasePoint { get; set; } = Point3d.Origin;
        public Vector3d ModelNorth { get; set; } = Vector3d.YAxis;
        public Vector3d ModelEast { get; set; } = Vector3d.XAxis;
        public string Name { get; set; } = "";

        /// <summary>True once a latitude or longitude has been given.</summary>
        public bool EarthLocationIsSet() => _set;

        /// <summary>Model point (in the given units) to earth: x longitude and y latitude in degrees, z elevation in
        /// metres. The linear map at the anchor point on the WGS84 ellipsoid: metres along the model's east and north
        /// over the length of a degree of longitude and latitude there.</summary>
        public Transform GetModelToEarthTransform(UnitSystem modelUnitSystem)
        {
            const double a = 6378137.0, e2 = 0.00669437999014;
            double s = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters), phi = RhinoMath.ToRadians(_latitude);
            double w = 1 - e2 * Math.Sin(phi) * Math.Sin(phi);
            double metersPerDegreeLatitude = Math.PI / 180 * a * (1 - e2) / Math.Pow(w, 1.5);
            double metersPerDegreeLongitude = Math.PI / 180 * a * Math.Cos(phi) / Math.Sqrt(w);
            var east = ModelEast; east.Unitize();
            var north = ModelNorth; north.Unitize();
            var up = Vector3d.CrossProduct(east, north); up.Unitize();
            var rows = new[] { east * (s / metersPerDegreeLongitude), north * (s / metersPerDegreeLatitude), up * s };
            var origin = new[] { _longitude, _latitude, EarthBasepointElevation };
            var xform = Transform.Identity;
            for (int r = 0; r < 3; r++)
            {
                xform[r, 0] = rows[r].X; xform[r, 1] = rows[r].Y; xform[r, 2] = rows[r].Z;
                xform[r, 3] = origin[r] - rows[r] * new Vector3d(ModelBasePoint);
            }
            return xform;
        }

        internal EarthAnchorPoint Copy() => (EarthAnchorPoint)MemberwiseClone();

        internal IEnumerable<string> Record()
        {
            if (!_set) yield break;
            yield return string.Join(" ", "earthanchor", ModelText.Num(_latitude), ModelText.Num(_longitude), ModelText.Num(EarthBasepointElevation),
                ModelBasePoint.ToString(), ModelNorth.ToString(), ModelEast.ToString(), ModelText.Pair("name", Name ?? ""));
        }

        internal static EarthAnchorPoint Parse(RecordArgs a) => new EarthAnchorPoint
        {
            EarthBasepointLatitude = a.Double(), EarthBasepointLongitude = a.Double(), EarthBasepointElevation = a.Double(),
            ModelBasePoint = a.Point(), ModelNorth = a.Vector(), ModelEast = a.Vector(), Name = a.Get("name") ?? "",
        };
    }
}
