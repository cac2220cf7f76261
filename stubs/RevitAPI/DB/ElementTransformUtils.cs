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

        /// <summary>Turns the element about the axis (stand-in: a vertical axis, as on a drafting view).</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var e = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            e.RotateBy(axis, angle);
        }
    }
}
