// Stand-in for the Revit API (not Autodesk's code): a space of the MEP model.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : Element
    {
    }
}
