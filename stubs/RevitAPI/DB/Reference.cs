// Stand-in for the Revit API (not Autodesk's code): a reference to a picked element.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        public Reference(ElementId elementId) { ElementId = elementId; }
        public ElementId ElementId { get; }
    }
}
