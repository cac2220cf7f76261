// Stand-in for the Revit API (not Autodesk's code): the connectors of a family instance with their domain and system type.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainPiping, DomainElectrical, DomainCableTrayConduit }

    public partial class Connector
    {
        public Domain Domain { get; set; } = Domain.DomainElectrical;
        public Electrical.ElectricalSystemType ElectricalSystemType { get; set; } = Electrical.ElectricalSystemType.FireAlarm;
        public Element Owner { get; internal set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public string Description { get; set; } = "";
        /// <summary>The connectors this one is joined to.</summary>
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        /// <summary>Joins the two connectors (stand-in: how a model is built).</summary>
        public void ConnectTo(Connector other) { AllRefs.Insert(other); other.AllRefs.Insert(this); }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items = new List<Connector>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public void Insert(Connector c) => items.Add(c);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        public Element Owner { get; internal set; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
        /// <summary>Stand-in: adds a connector to the instance (how a model is built).</summary>
        public Connector Add(Connector c) { c.Owner = Owner; Connectors.Insert(c); return c; }
    }

    public partial class MEPModel
    {
        private ConnectorManager connectorManager;
        /// <summary>Stand-in: the connectors are added by whoever builds the model.</summary>
        public ConnectorManager ConnectorManager => connectorManager ??= new ConnectorManager { Owner = Owner };
    }
}
