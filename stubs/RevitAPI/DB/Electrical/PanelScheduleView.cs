// Stand-in for the Revit API (not Autodesk's code): a panel schedule view shows one panel's circuits.
namespace Autodesk.Revit.DB
{
    public partial class TableView : View
    {
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class PanelScheduleView : TableView
    {
        private ElementId panelId = ElementId.InvalidElementId;

        public ElementId GetPanel() => panelId;
        /// <summary>the element the schedule is of: its panel</summary>
        public ElementId TargetId => panelId;
    }
}
