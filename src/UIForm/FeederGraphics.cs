/*
 * Turns the feeder one-line graphic data held by FeederGraphics into the group and choice records
 * that the Change Family dialog binds to. A derived class picks the group collection through
 * GroupSource and sets IncludeNone. GraphicsFor then reads either GraphicListWithNone or
 * GraphicList, keyed by group id. Matching an existing instance or a file name works differently:
 * it always searches GraphicList across every group in GroupSource order, whatever IncludeNone
 * says. SetFamily reloads the data before it hands the candidates to ApplyMatch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram;
using GroupVM = ZallaNix.UIForm.GraphicGroupVM;
using OneLineVM = ZallaNix.UIForm.GraphicChoiceVM;
using G = ZallaNix.OneLineDiagram.FeederGraphics.Group;
using GL = ZallaNix.OneLineDiagram.FeederGraphics.OneLine;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Backings for the shared Change Family dialog that switch its card to
    /// the feeder one-line graphics.
    /// </summary>
    public abstract class FeederGraphicsModelBase : ChangeFamilyModelBase
    {
        /// <summary>
        /// When true, GraphicsFor reads GraphicListWithNone instead of GraphicList. It has no
        /// effect on GraphicsForGroupId or ScanCandidates, which always use GraphicList.
        /// </summary>
        protected bool IncludeNone;

        protected abstract ObservableCollection<G> GroupSource { get; }

        protected FeederGraphicsModelBase(Document document) : base(document) { }

        /// <summary>
        /// Returns whatever FeederGraphics.Load reports for this document, unchanged.
        /// </summary>
        public override bool Load()
        {
            return FeederGraphics.Load(doc);
        }

        public override IReadOnlyList<GraphicGroupVM> Groups
        {
            // Every read projects GroupSource again into new GroupVM objects, so two reads never
            // return the same instances.
            get { return GroupSource.Select(ToGroup).ToList(); }
        }

        public override IReadOnlyList<GraphicChoiceVM> GraphicsFor(GraphicGroupVM group)
        {
            // A null group yields an empty array rather than null, so callers can enumerate the
            // result without checking it.
            if (group == null) return new OneLineVM[0];

            var source = IncludeNone ? FeederGraphics.GraphicListWithNone : FeederGraphics.GraphicList;
            List<GL> list;
            // A group id that is not a key in the chosen dictionary gives an empty list rather
            // than an error.
            return source.TryGetValue(group.Id, out list)
                ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<GraphicChoiceVM>)new OneLineVM[0];
        }

        /// <summary>
        /// Same lookup as GraphicsFor, but it takes a raw id and ignores IncludeNone. It is passed
        /// to ApplyMatch as a per-group lookup.
        /// </summary>
        private IReadOnlyList<OneLineVM> GraphicsForGroupId(int groupId)
        {
            List<GL> list;
            return FeederGraphics.GraphicList.TryGetValue(groupId, out list)
                ? list.Select(ToChoice).ToList()
                : (IReadOnlyList<OneLineVM>)new OneLineVM[0];
        }

        /// <summary>The graphics of every group, gathered in group order.</summary>
        private IReadOnlyList<OneLineVM> ScanCandidates()
        {
            // For example, groups 1 and 2 holding [a, b] and [c] give [a, b, c]. A group with no
            // entry in GraphicList contributes nothing.
            return GroupSource
                .SelectMany(g => GraphicsForGroupId(g.Id))
                .ToList();
        }

        /// <summary>
        /// Seed the dialog from an existing family so Modify Family shows its
        /// current graphic.
        /// </summary>
        public void SetFamily(FamilyInstance fi)
        {
            // A null instance leaves the current selection untouched.
            if (fi == null) return;
            // Loads the data first so matching sees the document's current graphics. The Load
            // result is not checked.
            Load();
            ApplyMatch(fi, GraphicsForGroupId, ScanCandidates());
        }

        /// <summary>Locate a graphic by file name, wherever its group puts it.</summary>
        public bool SelectByFile(string file, string type)
        {
            // Searches the graphics of all groups, so a file is found whichever group lists it.
            return SelectByFile(file, type, ScanCandidates());
        }

        /// <summary>
        /// These conversions copy id and name, or name, file and group id, into fresh view-model
        /// objects.
        /// </summary>
        private static GroupVM ToGroup(G g) => new GroupVM { Id = g.Id, Name = g.Name };
        private static OneLineVM ToChoice(GL o) =>
            new OneLineVM { Name = o.Name, File = o.File, GroupId = o.GroupId };
    }

    /// <summary>
    /// Concrete model over FeederGraphics.GroupList with fixed feeder captions.
    /// </summary>
    public sealed class FeederChangeFamilyModel : FeederGraphicsModelBase
    {
        public FeederChangeFamilyModel(Document document) : base(document)
        {
            // Without the none entry, GraphicsFor reads GraphicList.
            IncludeNone = false;
        }

        protected override ObservableCollection<G> GroupSource
        {
            get { return FeederGraphics.GroupList; }
        }

        public override string Title { get { return "Select Feeder Graphic"; } }
        public override string GroupLabel { get { return "Group:"; } }
        public override string GraphicLabel { get { return "Feeder Graphic"; } }
        public override string TypeLabel { get { return "Feeder Type"; } }
        public override string PlacementKey { get { return "Feeder"; } }
    }
}
