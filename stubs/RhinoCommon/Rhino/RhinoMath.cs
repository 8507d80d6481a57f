// Stand-in for RhinoCommon's RhinoMath and UnitSystem (namespace Rhino): real unit conversion and constants.
using System;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6,
        Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13,
        Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, Unset = 255
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        /// <summary>
        /// Two equal infinities give false here, since their difference is NaN; RhinoCommon counts
        /// them equal.
        /// </summary>
        public static bool EpsilonEquals(double x, double y, double epsilon) => Math.Abs(x - y) <= epsilon;

        /// <summary>Length in metres of one unit.</summary>
        internal static double MetersPerUnit(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Meters: return 1;
                case UnitSystem.Dekameters: return 10;
                case UnitSystem.Hectometers: return 100;
                case UnitSystem.Kilometers: return 1000;
                case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9;
                case UnitSystem.Microinches: return 2.54e-8;
                case UnitSystem.Mils: return 2.54e-5;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9;
                default: return 1;
            }
        }

        /// <summary>Scale factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);
    }
}
