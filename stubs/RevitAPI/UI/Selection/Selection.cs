// Stand-in for the Revit API (not Autodesk's code): the user's selection and picks, answered from plain state (no windows).
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public partial class Selection
    {
        private List<ElementId> selected = new List<ElementId>();
        /// <summary>Stand-in: what the next picks answer, in order; an empty queue answers as the user pressing ESC.</summary>
        public Queue<Reference> PendingObjectPicks { get; } = new Queue<Reference>();
        public Queue<XYZ> PendingPointPicks { get; } = new Queue<XYZ>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(selected);
        public void SetElementIds(ICollection<ElementId> ids) => selected = new List<ElementId>(ids);

        public Reference PickObject(ObjectType objectType, string statusPrompt) =>
            PendingObjectPicks.Count > 0 ? PendingObjectPicks.Dequeue() : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        public XYZ PickPoint(string statusPrompt) =>
            PendingPointPicks.Count > 0 ? PendingPointPicks.Dequeue() : throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private Selection.Selection selection;
        public Selection.Selection Selection => selection ??= new Selection.Selection();
    }
}
