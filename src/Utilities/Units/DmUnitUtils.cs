using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Units
{
    /// <summary>
    /// Display units of the project. Loads are stored in amperes and shown in the project's current
    /// unit; lengths are stored in feet (Revit's internal unit) and labelled with the project's
    /// length unit.
    /// </summary>
    public static class DmUnitUtils
    {
        private const double MetersPerFoot = 0.3048;

        public static DMUnitType ForgeTypeIdToDmUnitType(this ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.Amperes) return DMUnitType.AMPERES;
            if (unitTypeId == UnitTypeId.Milliamperes) return DMUnitType.MILLIAMPERES;
            if (unitTypeId == UnitTypeId.Kiloamperes) return DMUnitType.KILOAMPERES;
            if (unitTypeId == UnitTypeId.Feet) return DMUnitType.FEET;
            if (unitTypeId == UnitTypeId.FeetFractionalInches) return DMUnitType.FEET_AND_FRACTIONAL_INCHES;
            if (unitTypeId == UnitTypeId.Inches) return DMUnitType.INCHES;
            if (unitTypeId == UnitTypeId.FractionalInches) return DMUnitType.FRACTIONAL_INCHES;
            if (unitTypeId == UnitTypeId.Meters) return DMUnitType.METERS;
            if (unitTypeId == UnitTypeId.Centimeters) return DMUnitType.CENTIMETERS;
            if (unitTypeId == UnitTypeId.Millimeters) return DMUnitType.MILLIMETERS;
            return DMUnitType.CUSTOM;
        }

        /// <summary>The unit the project shows values of the spec in.</summary>
        public static DMUnitType GetRevitDisplayType(Document doc, ForgeTypeId specTypeId) =>
            doc.GetUnits().GetFormatOptions(specTypeId).GetUnitTypeId().ForgeTypeIdToDmUnitType();

        public static DMUnitType GetRevitDisplayTypeForLength(Document doc) => GetRevitDisplayType(doc, SpecTypeId.Length);

        public static bool AreLengthProjectUnitsMetric(Document doc)
        {
            DMUnitType unit = GetRevitDisplayTypeForLength(doc);
            return unit == DMUnitType.METERS || unit == DMUnitType.CENTIMETERS || unit == DMUnitType.MILLIMETERS;
        }

        /// <summary>The unit's label for column headers and fields; "" for a unit with no single label.</summary>
        public static string GetAbbreviation(this DMUnitType unit)
        {
            switch (unit)
            {
                case DMUnitType.AMPERES: return "A";
                case DMUnitType.MILLIAMPERES: return "mA";
                case DMUnitType.KILOAMPERES: return "kA";
                case DMUnitType.FEET: return "ft";
                case DMUnitType.INCHES: return "in";
                case DMUnitType.FRACTIONAL_INCHES: return "in";
                case DMUnitType.METERS: return "m";
                case DMUnitType.CENTIMETERS: return "cm";
                case DMUnitType.MILLIMETERS: return "mm";
                default: return "";
            }
        }

        /// <summary>A stored load (amperes) in the display unit; any unit but mA and kA shows amperes.</summary>
        public static double GetAmpsDisplayFromSaveValue(DMUnitType unit, double amps)
        {
            switch (unit)
            {
                case DMUnitType.MILLIAMPERES: return amps * 1000.0;
                case DMUnitType.KILOAMPERES: return amps / 1000.0;
                default: return amps;
            }
        }

        /// <summary>A load typed in the display unit, as stored (amperes).</summary>
        public static double GetAmpsSaveValueFromDisplay(DMUnitType unit, double value)
        {
            switch (unit)
            {
                case DMUnitType.MILLIAMPERES: return value / 1000.0;
                case DMUnitType.KILOAMPERES: return value * 1000.0;
                default: return value;
            }
        }

        public static double FeetToMeters(double feet) => feet * MetersPerFoot;

        public static double MetersToFeet(double meters) => meters / MetersPerFoot;
    }
}
