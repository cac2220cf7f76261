// Stand-in for the Revit API (not Autodesk's code): the user's selection and picks; a pick answers from a queue that a test or the host fills.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public partial class Selection
    {
        private readonly List<ElementId> selected = new List<ElementId>();

        /// <summary>What the next picks answer, in order: an ElementId or Element for an object pick, an XYZ for a
        /// point pick (stand-in state). A pick with nothing queued is cancelled, as Esc does.</summary>
        public Queue<object> Picks { get; } = new Queue<object>();

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids)
        {
            selected.Clear();
            selected.AddRange(ids);
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, "");
        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            if (Picks.Count == 0 || Picks.Peek() is XYZ)
                throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            object o = Picks.Dequeue();
            return new Reference(o is Element e ? e.Id : (ElementId)o);
        }

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, "");
        /// <summary>Takes every element queued ahead of the next point (stand-in); none queued is a cancel.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
        {
            var picked = new List<Reference>();
            while (Picks.Count > 0 && Picks.Peek() is not XYZ)
                picked.Add(PickObject(objectType, statusPrompt));
            if (picked.Count == 0)
                throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return picked;
        }

        public XYZ PickPoint() => PickPoint("");
        public XYZ PickPoint(string statusPrompt)
        {
            if (Picks.Count == 0 || Picks.Peek() is not XYZ)
                throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return (XYZ)Picks.Dequeue();
        }
    }
}
