// Stand-in for the Revit API (not Autodesk's code): a tag that labels an element in a view.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag : Element
    {
        private readonly List<ElementId> tagged = new List<ElementId>();
        private XYZ head = XYZ.Zero;

        public XYZ TagHeadPosition
        {
            get => head;
            set { Document?.CheckModifiable(); var old = head; Document?.RecordUndo(() => head = old); head = value; }
        }
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId>(tagged);
        public void ChangeTypeId(ElementId typeId) { Document?.CheckModifiable(); var old = TypeId; Document?.RecordUndo(() => TypeId = old); TypeId = typeId; }
    }
}
