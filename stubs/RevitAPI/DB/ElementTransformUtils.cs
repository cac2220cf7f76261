// Stand-in for the Revit API (not Autodesk's code): moves elements by a vector.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var e = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            e.MoveBy(translation);
        }
    }
}
