using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Code shared by get_downstream_panels and get_upstream_panels: the start panel, a panel's
    /// name, and the feeder circuit that joins a panel to the panel feeding it.
    /// </summary>
    internal static class PanelConnectivityShared
    {
        /// <summary>Resolve a panel ElementId -> the panel FamilyInstance (same contract as the
        /// riser tools: -32002 with kind NotFound / NotAPanel).</summary>
        public static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            return RiserInsertToolsShared.ResolvePanel(doc, panelId);
        }

        /// <summary>The panel's name (its Panel Name parameter; an instance's Name is its type's), or
        /// null when there is no panel or its name can't be read.</summary>
        public static JToken PanelName(FamilyInstance panel)
        {
            try { return panel?.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString(); } catch { return null; }
        }

        /// <summary>
        /// The feeder circuit of <paramref name="panel"/> whose base equipment is
        /// <paramref name="sourcePanel"/>, or null when none joins them.
        /// </summary>
        public static ElectricalSystem ConnectingFeeder(FamilyInstance panel, FamilyInstance sourcePanel)
        {
            if (panel == null || sourcePanel == null) return null;
            return DistributionEquipment.FindFeeders(panel)
                .FirstOrDefault(es => es?.BaseEquipment != null && es.BaseEquipment.Id == sourcePanel.Id);
        }

        /// <summary>The circuit's number, or JSON null when there is no circuit.</summary>
        public static JToken CircuitNumber(ElectricalSystem circuit)
        {
            return circuit == null ? JValue.CreateNull() : (JToken)circuit.CircuitNumber;
        }
    }
}
