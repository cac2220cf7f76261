// Stand-in for the Revit API (not Autodesk's code): a room of the architectural model.
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : Element
    {
    }
}
