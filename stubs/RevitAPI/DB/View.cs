// Stand-in for the Revit API (not Autodesk's code): views are elements with a scale.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Report, DraftingView, Legend, Section, Detail, PanelSchedule }

    public partial class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 12;
        public bool IsTemplate { get; set; }
    }

    public partial class ViewDrafting : View
    {
        public ViewDrafting() { ViewType = ViewType.DraftingView; }
    }
}
