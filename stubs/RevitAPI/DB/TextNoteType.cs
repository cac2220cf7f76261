// Stand-in for the Revit API (not Autodesk's code): a type of text notes (its size and leader offset are parameters).
namespace Autodesk.Revit.DB
{
    public partial class TextNoteType : ElementType
    {
    }
}
