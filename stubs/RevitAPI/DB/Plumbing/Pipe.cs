// Stand-in for the Revit API (not Autodesk's code): a pipe of the plumbing model.
namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : Element
    {
    }
}
