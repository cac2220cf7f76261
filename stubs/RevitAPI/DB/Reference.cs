// Stand-in for the Revit API (not Autodesk's code): a reference to a picked element.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }
}
