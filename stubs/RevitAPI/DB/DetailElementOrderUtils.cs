// Stand-in for the Revit API (not Autodesk's code): the drawing order of detail elements in a view.
namespace Autodesk.Revit.DB
{
    public static partial class DetailElementOrderUtils
    {
        /// <summary>Draws the element under the others of its view (stand-in: the order is a list per view).</summary>
        public static void SendToBack(Document document, View view, ElementId detailId)
        {
            document.CheckModifiable();
            var order = view.DrawOrder;
            var before = new System.Collections.Generic.List<ElementId>(order);
            document.RecordUndo(() => { order.Clear(); order.AddRange(before); }, view);
            order.Remove(detailId);
            order.Insert(0, detailId);
        }
    }
}
