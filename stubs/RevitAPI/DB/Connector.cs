// Stand-in for the Revit API (not Autodesk's code): connectors of instances and systems; a device's connector on a circuit refers to the circuit's connector and back.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    public partial class Connector
    {
        /// <summary>A connector of an element (stand-in: how a model gets its connectors; see FamilyInstance.AddConnector).</summary>
        public Connector(Element owner, int id, Domain domain, ElectricalSystemType systemType, string description = "")
        {
            Owner = owner; Id = id; Domain = domain; ElectricalSystemType = systemType; Description = description ?? "";
        }

        public Element Owner { get; }
        public int Id { get; }
        public Domain Domain { get; }
        public ElectricalSystemType ElectricalSystemType { get; }
        public string Description { get; set; }
        /// <summary>the connector's values as its family defines them (stand-in: set by whoever builds the model)</summary>
        public MEPConnectorInfo Info { get; set; }
        public MEPConnectorInfo GetMEPConnectorInfo() => Info;

        /// <summary>A circuit's connector refers to the device connectors on it; a device connector to the circuits' connectors.</summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var set = new ConnectorSet();
                if (Owner is MEPSystem system)
                {
                    foreach (var c in system.memberConnectors.Where(c => c.Owner.IsValidObject)) set.Insert(c);
                }
                else if (Owner?.Document != null)
                {
                    foreach (var s in Owner.Document.AllElements.OfType<MEPSystem>().Where(s => s.memberConnectors.Contains(this)))
                        set.Insert(s.SystemConnector);
                }
                return set;
            }
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items = new List<Connector>();
        public int Size => items.Count;
        public bool Insert(Connector c) { if (items.Contains(c)) return false; items.Add(c); return true; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly IEnumerable<Connector> connectors;
        internal ConnectorManager(IEnumerable<Connector> connectors) { this.connectors = connectors; }
        public ConnectorSet Connectors { get { var set = new ConnectorSet(); foreach (var c in connectors) set.Insert(c); return set; } }
    }

    public partial class MEPConnectorInfo
    {
    }

    public partial class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        /// <summary>the connector's parameter values by parameter id (stand-in: set by whoever builds the model)</summary>
        public Dictionary<ElementId, ParameterValue> Values { get; } = new Dictionary<ElementId, ParameterValue>();
        public ParameterValue GetConnectorParameterValue(ElementId parameterId) => Values.TryGetValue(parameterId, out var v) ? v : null;
    }

    public partial class ParameterValue
    {
    }

    public partial class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue(double value) { Value = value; }
        public double Value { get; set; }
    }

    public partial class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue(int value) { Value = value; }
        public int Value { get; set; }
    }

    public partial class FamilyInstance
    {
        internal readonly List<Connector> connectors = new List<Connector>();

        /// <summary>Gives the instance a connector (stand-in: how a model gets its connectors).</summary>
        public Connector AddConnector(Domain domain, ElectricalSystemType systemType, string description = "")
        {
            var c = new Connector(this, connectors.Count + 1, domain, systemType, description);
            connectors.Add(c);
            return c;
        }
    }

    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager => new ConnectorManager(owner.connectors);
    }

    public partial class MEPSystem
    {
        internal readonly List<Connector> memberConnectors = new List<Connector>();
        private Connector systemConnector;
        internal Connector SystemConnector => systemConnector ??= new Connector(this, 1, Domain.DomainElectrical, ElectricalSystemType.UndefinedSystemType);
        public ConnectorManager ConnectorManager => new ConnectorManager(new[] { SystemConnector });

        /// <summary>Joins an element's first free connector of the system's kind to the system.</summary>
        internal void JoinConnector(Element e, ElectricalSystemType systemType)
        {
            if (e is not FamilyInstance fi || Document == null) return;
            var taken = Document.AllElements.OfType<MEPSystem>().SelectMany(s => s.memberConnectors).ToHashSet();
            var c = fi.connectors.FirstOrDefault(x => x.Domain == Domain.DomainElectrical && x.ElectricalSystemType == systemType && !taken.Contains(x));
            if (c == null) return;
            memberConnectors.Add(c);
            Document.RecordUndo(() => memberConnectors.Remove(c), this);
        }
    }
}
