// Stand-in for the Revit API (not Autodesk's code): square inches and watts.
namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        public static ForgeTypeId SquareInches { get; } = new ForgeTypeId("autodesk.unit.unit:squareInches-1.0.1");
        public static ForgeTypeId Watts { get; } = new ForgeTypeId("autodesk.unit.unit:watts-1.0.1");
    }
}
