// Stand-in for the Revit API (not Autodesk's code): views are elements with a scale.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Report, DraftingView, Legend, Section, Detail, PanelSchedule }

    public partial class View : Element
    {
        /// <summary>
        /// Both ViewType and IsTemplate can be set here, while in Revit both are read-only
        /// properties of a view.
        /// </summary>
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 12;
        public bool IsTemplate { get; set; }
        private readonly System.Collections.Generic.HashSet<ElementId> hidden = new System.Collections.Generic.HashSet<ElementId>();
        internal readonly System.Collections.Generic.List<ElementId> DrawOrder = new System.Collections.Generic.List<ElementId>();
        public void HideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => ChangeHidden(elementIdSet, true);
        public void UnhideElements(System.Collections.Generic.ICollection<ElementId> elementIdSet) => ChangeHidden(elementIdSet, false);
        private void ChangeHidden(System.Collections.Generic.ICollection<ElementId> ids, bool hide)
        {
            Document?.CheckModifiable();
            var before = new System.Collections.Generic.HashSet<ElementId>(hidden);
            Document?.RecordUndo(() => { hidden.Clear(); hidden.UnionWith(before); }, this);
            foreach (var id in ids) { if (hide) hidden.Add(id); else hidden.Remove(id); }
        }
    }

    public partial class ViewDrafting : View
    {
        public ViewDrafting() { ViewType = ViewType.DraftingView; }
    }
}
