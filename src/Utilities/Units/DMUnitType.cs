namespace ZallaNix.Utilities.Units
{
    /// <summary>
    /// The display units the add-in labels and converts: the project's current (load) units and its
    /// length units. A Revit unit the add-in does not know is CUSTOM.
    /// </summary>
    public enum DMUnitType
    {
        CUSTOM,
        AMPERES,
        MILLIAMPERES,
        KILOAMPERES,
        FEET,
        FEET_AND_FRACTIONAL_INCHES,
        INCHES,
        FRACTIONAL_INCHES,
        METERS,
        CENTIMETERS,
        MILLIMETERS,
    }
}
