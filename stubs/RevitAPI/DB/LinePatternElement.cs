// Stand-in for the Revit API (not Autodesk's code): a named line pattern element of the document.
namespace Autodesk.Revit.DB
{
    public partial class LinePatternElement : Element
    {
    }
}
