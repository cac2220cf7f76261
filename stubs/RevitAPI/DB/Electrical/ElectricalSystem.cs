// Stand-in for the Revit API (not Autodesk's code): an electrical circuit knows its panel and its elements.
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType, Data, PowerCircuit, Telephone, Security, FireAlarm, NurseCall, Controls, Communication, PowerBalanced, PowerUnBalanced }

    public partial class ElectricalSystem : MEPSystem
    {
        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.FireAlarm;
        public string LoadName { get; set; } = "";
        public string CircuitNumber { get; set; } = "";
        public string PanelName => BaseEquipment?.Name ?? "";

        /// <summary>Connects the circuit to a panel (needs an open transaction).</summary>
        public void SelectPanel(FamilyInstance panel)
        {
            Document?.CheckModifiable();
            var old = BaseEquipment;
            Document?.RecordUndo(() => BaseEquipment = old);
            BaseEquipment = panel;
        }

        /// <summary>Adds elements to the circuit (needs an open transaction).</summary>
        public bool AddToCircuit(ElementSet components)
        {
            Document?.CheckModifiable();
            foreach (Element e in components)
                if (!members.Contains(e)) { members.Add(e); Document?.RecordUndo(() => members.Remove(e)); JoinConnector(e, SystemType); }
            return true;
        }
    }
}
