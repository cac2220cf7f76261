// Stand-in for the Revit API (not Autodesk's code): electrical circuits, the devices on them and the panel that feeds them.
using System.Collections.Generic;
// Stand-in for the Revit API (not Autodesk's code): an electrical circuit knows its panel and its elements.
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType, Data, PowerCircuit, PowerBalanced, PowerUnBalanced, Telephone, Security, FireAlarm, NurseCall, Controls, Communication }
    public enum CircuitType { Circuit, Spare, Space }

    public partial class ElectricalSystem : MEPSystem
    {
        private readonly List<ElementId> members = new List<ElementId>();

        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.FireAlarm;
        public CircuitType CircuitType { get; set; } = CircuitType.Circuit;
        public int StartSlot { get; set; }
        public string CircuitNumber { get; set; } = "";
        public string LoadName { get; set; } = "";
        public string PanelName => BaseEquipment?.Name ?? "";

        /// <summary>The devices on the circuit.</summary>
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var id in members) { var e = Document?.GetElement(id); if (e != null) set.Insert(e); }
                return set;
            }
        }

        /// <summary>Makes a circuit of the devices (stand-in: numbered after the circuits its panel already has).</summary>
        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType systemType)
        {
            document.CheckModifiable();
            var es = document.AddElement(new ElectricalSystem { SystemType = systemType });
            es.members.AddRange(electricalComponents);
            return es;
        }

        public void SelectPanel(FamilyInstance panel)
        {
            Document?.CheckModifiable();
            var old = baseEquipment;
            Document?.RecordUndo(() => baseEquipment = old);
            baseEquipment = panel;
            if (panel != null && string.IsNullOrEmpty(CircuitNumber))
            {
                StartSlot = (panel.MEPModel?.GetAssignedElectricalSystems().Count ?? 1);
                CircuitNumber = StartSlot.ToString();
            }
        }
        public void DisconnectPanel() => SelectPanel(null);

        public bool AddToCircuit(ElementSet components)
        {
            Document?.CheckModifiable();
            var before = members.ToList();
            Document?.RecordUndo(() => { members.Clear(); members.AddRange(before); });
            foreach (Element e in components) if (!members.Contains(e.Id)) members.Add(e.Id);
            return true;
        }
        public void RemoveFromCircuit(ElementSet components)
        {
            Document?.CheckModifiable();
            var before = members.ToList();
            Document?.RecordUndo(() => { members.Clear(); members.AddRange(before); });
            foreach (Element e in components) members.Remove(e.Id);
        }

        internal bool HasMember(ElementId id) => members.Contains(id);

        /// <summary>Makes a circuit of the connector's owner.</summary>
        public static ElectricalSystem Create(Connector connector, ElectricalSystemType systemType) =>
            Create(connector.Owner.Document, new List<ElementId> { connector.Owner.Id }, systemType);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class MEPSystem : Element
    {
        internal FamilyInstance baseEquipment;
        /// <summary>The equipment (panel) the system starts from.</summary>
        public FamilyInstance BaseEquipment => baseEquipment;
    }

    /// <summary>The MEP side of a family instance: the circuits it is on, and for a panel those it feeds.</summary>
    public partial class MEPModel
    {
        internal FamilyInstance Owner;

        /// <summary>Every circuit the instance is on: those it is a device of (for a panel, its feeders) and those it feeds.</summary>
        public ISet<Electrical.ElectricalSystem> GetElectricalSystems() =>
            new HashSet<Electrical.ElectricalSystem>(Circuits().Where(es => es.HasMember(Owner.Id) || es.BaseEquipment == Owner));

        /// <summary>Circuits whose base equipment (panel) is this instance.</summary>
        public ISet<Electrical.ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<Electrical.ElectricalSystem>(Circuits().Where(es => es.BaseEquipment == Owner));

        private IEnumerable<Electrical.ElectricalSystem> Circuits() =>
            Owner?.Document?.AllElements.OfType<Electrical.ElectricalSystem>() ?? Enumerable.Empty<Electrical.ElectricalSystem>();
    }

    public partial class FamilyInstance
    {
        private MEPModel mepModel;
        /// <summary>Every family instance here carries an MEP model (stand-in: electrical families only are modelled).</summary>
        public MEPModel MEPModel => mepModel ??= new MEPModel { Owner = this };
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
