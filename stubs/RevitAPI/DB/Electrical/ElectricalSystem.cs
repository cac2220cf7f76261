// Stand-in for the Revit API (not Autodesk's code): an electrical circuit knows its panel and its elements.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public enum CircuitType { Circuit, Spare, Space }

    public enum ElectricalSystemType { UndefinedSystemType, Data, PowerCircuit, Telephone, Security, FireAlarm, NurseCall, Controls, Communication, PowerBalanced, PowerUnBalanced }

    public partial class ElectricalSystem : MEPSystem
    {
        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.FireAlarm;
        public string LoadName { get; set; } = "";
        public string CircuitNumber { get; set; } = "";
        /// <summary>the panel's name (a panel's Name is its Panel Name)</summary>
        public string PanelName => BaseEquipment?.Name ?? "";

        /// <summary>
        /// Connects the circuit to a panel (needs an open transaction): the circuit takes the panel's first free slot, and
        /// the slot is its number. A panel that the circuit's own elements feed, at any depth, is refused.
        /// </summary>
        public void SelectPanel(FamilyInstance panel)
        {
            Document?.CheckModifiable();
            var upstream = new List<FamilyInstance> { panel };
            for (int i = 0; i < upstream.Count; i++)
            {
                if (members.Contains(upstream[i])) throw new Exceptions.InvalidOperationException("The panel cannot be selected: the connection would be circular.");
                upstream.AddRange(upstream[i].MEPModel.GetElectricalSystems().Select(s => s.BaseEquipment).Where(p => p != null && !upstream.Contains(p)));
            }
            var (old, oldSlot, oldNumber) = (BaseEquipment, StartSlot, CircuitNumber);
            Document?.RecordUndo(() => (BaseEquipment, StartSlot, CircuitNumber) = (old, oldSlot, oldNumber), this);
            var taken = panel.MEPModel.GetAssignedElectricalSystems().Where(s => s != this).Select(s => s.StartSlot).ToHashSet();
            BaseEquipment = panel;
            StartSlot = Enumerable.Range(1, taken.Count + 1).First(n => !taken.Contains(n));
            CircuitNumber = StartSlot.ToString();
        }

        /// <summary>Adds elements to the circuit (needs an open transaction).</summary>
        public bool AddToCircuit(ElementSet components)
        {
            Document?.CheckModifiable();
            foreach (Element e in components)
                if (!members.Contains(e)) { members.Add(e); Document?.RecordUndo(() => members.Remove(e), this); JoinConnector(e, SystemType); }
            return true;
        }

        /// <summary>the circuit's voltage, its kind and its first slot on the panel (stand-in: set by whoever builds the model; SelectPanel gives the slot)</summary>
        public double Voltage { get; set; }
        public CircuitType CircuitType { get; set; } = CircuitType.Circuit;
        public int StartSlot { get; set; }
        /// <summary>Makes a circuit of the elements (needs an open transaction).</summary>
        public static ElectricalSystem Create(Document document, System.Collections.Generic.IList<ElementId> electricalComponents, ElectricalSystemType systemType)
        {
            document.CheckModifiable();
            var es = document.AddElement(new ElectricalSystem { SystemType = systemType, Category = document.Settings.Categories[BuiltInCategory.OST_ElectricalCircuit] });
            foreach (var id in electricalComponents)
            {
                var e = document.GetElement(id);
                if (e != null) { es.members.Add(e); es.JoinConnector(e, systemType); }
            }
            return es;
        }

        /// <summary>Makes a circuit of the connector's element (needs an open transaction).</summary>
        public static ElectricalSystem Create(Connector connector, ElectricalSystemType systemType) =>
            Create(connector.Owner.Document, new System.Collections.Generic.List<ElementId> { connector.Owner.Id }, systemType);
    }
}
