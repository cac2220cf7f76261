// Stand-in for the Revit API (not Autodesk's code): spec and unit identifiers that the callers name.
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Custom { get; } = new ForgeTypeId("autodesk.spec:custom-1.0.0");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec.aec:yesNo-1.0.0");
        }
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId ApparentPower { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:apparentPower-2.0.0");
        public static ForgeTypeId ElectricalPotential { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:electricalPotential-2.0.0");
        public static ForgeTypeId ElectricalPower { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:electricalPower-2.0.0");
        public static ForgeTypeId DemandFactor { get; } = new ForgeTypeId("autodesk.spec.aec.electrical:demandFactor-2.0.0");
        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");
        }
        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Custom { get; } = new ForgeTypeId("autodesk.unit.unit:custom-1.0.0");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId SquareInches { get; } = new ForgeTypeId("autodesk.unit.unit:squareInches-1.0.1");
        public static ForgeTypeId Watts { get; } = new ForgeTypeId("autodesk.unit.unit:watts-1.0.1");
    }
}
