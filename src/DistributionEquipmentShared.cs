using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    /// <summary>
    /// Panels and their circuits as every app sees them: the circuits a panel feeds, the panels
    /// it feeds through them, and its panel schedule.
    /// </summary>
    public static class DistributionEquipmentShared
    {
        /// <summary>The circuits the panel feeds.</summary>
        public static List<ElectricalSystem> GetAllCircuits(FamilyInstance panel)
        {
            if (panel?.MEPModel == null) return new List<ElectricalSystem>();
            return panel.MEPModel.GetAssignedElectricalSystems().ToList();
        }

        private static bool IsPanel(Element e) =>
            e is FamilyInstance fi && fi.Category?.BuiltInCategory == BuiltInCategory.OST_ElectricalEquipment;

        /// <summary>The panels the panel feeds directly.</summary>
        private static IEnumerable<FamilyInstance> DownstreamPanels(FamilyInstance panel) =>
            GetAllCircuits(panel).SelectMany(es => es.Elements.Cast<Element>()).Where(IsPanel).Cast<FamilyInstance>().Distinct();

        /// <summary>
        /// The panel and every panel it feeds, directly or further down, each panel after all the
        /// panels it feeds: the order in which loads add up from the ends to the source.
        /// </summary>
        public static List<FamilyInstance> OrderPanels(FamilyInstance panel)
        {
            var ordered = new List<FamilyInstance>();
            if (panel != null) AddDownstreamFirst(panel, ordered, new HashSet<ElementId>());
            return ordered;
        }

        /// <summary>Every panel of the document, each after all the panels it feeds.</summary>
        public static List<FamilyInstance> OrderPanels(Document doc)
        {
            var ordered = new List<FamilyInstance>();
            var seen = new HashSet<ElementId>();
            List<FamilyInstance> panels = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment).Cast<FamilyInstance>().ToList();
            var fed = new HashSet<ElementId>(panels.SelectMany(DownstreamPanels).Select(p => p.Id));
            // sources first (panels nothing feeds), then whatever a loop left over
            foreach (FamilyInstance panel in panels.Where(p => !fed.Contains(p.Id)).Concat(panels))
                AddDownstreamFirst(panel, ordered, seen);
            return ordered;
        }

        private static void AddDownstreamFirst(FamilyInstance panel, List<FamilyInstance> ordered, HashSet<ElementId> seen)
        {
            if (!seen.Add(panel.Id)) return;
            foreach (FamilyInstance downstream in DownstreamPanels(panel))
                AddDownstreamFirst(downstream, ordered, seen);
            ordered.Add(panel);
        }

        /// <summary>The panel's schedule view, or null.</summary>
        public static PanelScheduleView FindPanelSchedule(FamilyInstance panel)
        {
            if (panel?.Document == null) return null;
            return new FilteredElementCollector(panel.Document).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                .FirstOrDefault(v => !v.IsTemplate && v.GetPanel() == panel.Id);
        }
    }
}
