// Stand-in for the Revit API (not Autodesk's code): the electrical current spec and its units, and the fractional length units.
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Current { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:current-2.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Amperes { get; } = new ForgeTypeId("autodesk.unit.unit:amperes-1.0.1");
        public static ForgeTypeId Milliamperes { get; } = new ForgeTypeId("autodesk.unit.unit:milliamperes-1.0.1");
        public static ForgeTypeId Kiloamperes { get; } = new ForgeTypeId("autodesk.unit.unit:kiloamperes-1.0.1");
        public static ForgeTypeId FeetFractionalInches { get; } = new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0");
        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("autodesk.unit.unit:fractionalInches-1.0.0");
    }

    public static partial class SymbolTypeId
    {
        public static ForgeTypeId Amp { get; } = new ForgeTypeId("autodesk.unit.symbol:amp-1.0.1");
        public static ForgeTypeId MA { get; } = new ForgeTypeId("autodesk.unit.symbol:mA-1.0.1");
        public static ForgeTypeId KA { get; } = new ForgeTypeId("autodesk.unit.symbol:kA-1.0.1");
    }
}
