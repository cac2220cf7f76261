// Stand-in for the Revit API (not Autodesk's code): moving and rotating elements, and the drawing order of detail elements.
using System.Collections.Generic;

// Stand-in for the Revit API (not Autodesk's code): moves elements by a vector.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            document.CheckModifiable();
            if (e is IndependentTag tag) tag.TagHeadPosition = tag.TagHeadPosition + translation;
            else e.Location?.Move(translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var e = document.GetElement(elementToRotate) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            document.CheckModifiable();
            if (e is IndependentTag tag)
            {
                tag.TagHeadPosition = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(tag.TagHeadPosition);
                return;
            }
            e.Location?.Rotate(axis, angle);
        }
    }

    public static partial class DetailElementOrderUtils
    {
        /// <summary>Draws the element under the others of its view (stand-in: order kept as a list per view).</summary>
        public static void SendToBack(Document document, View view, ElementId detailId)
        {
            document.CheckModifiable();
            var order = view.DrawOrder;
            var before = new List<ElementId>(order);
            document.RecordUndo(() => { order.Clear(); order.AddRange(before); });
            order.Remove(detailId);
            order.Insert(0, detailId);
        }
    }

    public partial class View
    {
        internal readonly List<ElementId> DrawOrder = new List<ElementId>();
        private readonly HashSet<ElementId> hidden = new HashSet<ElementId>();

        public void HideElements(ICollection<ElementId> elementIdSet) => ChangeHidden(elementIdSet, true);
        public void UnhideElements(ICollection<ElementId> elementIdSet) => ChangeHidden(elementIdSet, false);
        public bool IsElementHidden(ElementId id) => hidden.Contains(id);

        private void ChangeHidden(ICollection<ElementId> ids, bool hide)
        {
            Document?.CheckModifiable();
            var before = new HashSet<ElementId>(hidden);
            Document?.RecordUndo(() => { hidden.Clear(); hidden.UnionWith(before); });
            foreach (var id in ids) { if (hide) hidden.Add(id); else hidden.Remove(id); }
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var e = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            e.MoveBy(translation);
        }
    }
}
