// Stand-in for the Revit API (not Autodesk's code): a tag that labels an element in a view.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        private readonly List<ElementId> tagged = new List<ElementId>();
        private XYZ head => (Location as LocationPoint)?.Point ?? XYZ.Zero;

        /// <summary>The head is the tag's point location, so moving the tag moves it.</summary>
        public XYZ TagHeadPosition
        {
            get => head;
            set { Document?.CheckModifiable(); var old = head; Document?.RecordUndo(() => SetHead(old), this); SetHead(value); }
        }
        private void SetHead(XYZ p)
        {
            Location = new LocationPoint(p);
            BoundingBox = new BoundingBoxXYZ { Min = p - new XYZ(0.1, 0.05, 0), Max = p + new XYZ(0.1, 0.05, 0) };
        }
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId>(tagged);
        public void ChangeTypeId(ElementId typeId) { Document?.CheckModifiable(); var old = TypeId; Document?.RecordUndo(() => TypeId = old, this); TypeId = typeId; }
    }
}

namespace Autodesk.Revit.DB
{
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached, Free }

    public partial class IndependentTag
    {
        private readonly Dictionary<ElementId, XYZ> leaderEnds = new Dictionary<ElementId, XYZ>();
        private readonly Dictionary<ElementId, XYZ> leaderElbows = new Dictionary<ElementId, XYZ>();

        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        /// <summary>A tag of the referenced element on the view, its head at the point.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            document.CheckModifiable();
            var tagged = document.GetElement(referenceToTag.ElementId) ?? throw new Exceptions.ArgumentException("The reference does not name an element of the document.");
            // The tagMode argument is ignored and no tag type is set, unlike Revit, which tags by
            // category, multicategory or material with a matching loaded tag type.
            var tag = new IndependentTag { OwnerViewId = ownerDBViewId, HasLeader = addLeader, TagOrientation = tagOrientation };
            tag.SetHead(pnt);
            tag.tagged.Add(tagged.Id);
            return document.AddElement(tag);
        }

        public IList<Reference> GetTaggedReferences() => tagged.ConvertAll(id => new Reference(id));
        public void AddReferences(IList<Reference> references) => ChangeTagged(() => { foreach (var r in references) if (!tagged.Contains(r.ElementId)) tagged.Add(r.ElementId); });
        public void RemoveReferences(IList<Reference> references) => ChangeTagged(() => { foreach (var r in references) tagged.Remove(r.ElementId); });
        private void ChangeTagged(System.Action change)
        {
            Document?.CheckModifiable();
            var before = new List<ElementId>(tagged);
            Document?.RecordUndo(() => { tagged.Clear(); tagged.AddRange(before); }, this);
            change();
        }

        public XYZ GetLeaderEnd(Reference referenceTagged) => leaderEnds.TryGetValue(referenceTagged.ElementId, out var p) ? p : head;
        public void SetLeaderEnd(Reference referenceTagged, XYZ pnt)
        {
            // HasLeader is not checked here, unlike Revit, which rejects setting the leader end of
            // a tag that has no leader.
            if (LeaderEndCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end can be set only when its end condition is Free.");
            Document?.CheckModifiable();
            // Leader ends here, and leader elbows below, are not recorded for undo, so a
            // rolled-back transaction keeps them, unlike Revit.
            leaderEnds[referenceTagged.ElementId] = pnt;
        }
        public bool HasLeaderElbow(Reference referenceTagged) => leaderElbows.ContainsKey(referenceTagged.ElementId);
        public XYZ GetLeaderElbow(Reference referenceTagged) => leaderElbows.TryGetValue(referenceTagged.ElementId, out var p) ? p : throw new Exceptions.InvalidOperationException("The leader has no elbow.");
        public void SetLeaderElbow(Reference referenceTagged, XYZ pnt) { Document?.CheckModifiable(); leaderElbows[referenceTagged.ElementId] = pnt; }

    }

    public partial class Reference
    {
        public Reference(Element element) : this(element.Id) { }
    }
}
