// Stand-in for the Revit API (not Autodesk's code): spec and unit identifiers that the callers name.
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Custom { get; } = new ForgeTypeId("autodesk.spec:custom-1.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Custom { get; } = new ForgeTypeId("autodesk.unit.unit:custom-1.0.0");
    }
}
