// Stand-in for the Revit API (not Autodesk's code): wires, as MEP curves.
namespace Autodesk.Revit.DB.Electrical
{
    public partial class Wire : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve : Element
    {
    }
}
