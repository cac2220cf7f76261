using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;


namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// The fire load settings of one connector, by its description: for standby and for alarm
    /// the stored mode (Setting: FamilyFields.Values codes, -1 family default), the value in
    /// amperes and the shared parameter the value comes from in mode 3.
    /// </summary>
    public class CustomConnectorLoad
    {
        public class LoadSetting
        {
            public int? Setting { get; set; }
            public double? Value { get; set; }
            public string SharedParameter { get; set; }
        }

        public CustomConnectorLoad(string description, int id)
        {
            Description = description ?? "";
            Id = id;
        }

        public string Description { get; set; }

        /// <summary>The connector's number on its family or instance.</summary>
        public int Id { get; }

        /// <summary>The connector in the family document, for a connector read from a family.</summary>
        public ConnectorElement ConnectorElement { get; set; }

        public LoadSetting StandByLoad { get; set; } = new LoadSetting();
        public LoadSetting AlarmLoad { get; set; } = new LoadSetting();

        public int StandByLoadType => StandByLoad?.Setting ?? -1;
        public int AlarmLoadType => AlarmLoad?.Setting ?? -1;

        /// <summary>Neither load is set on the instance: the family's values apply.</summary>
        public bool UseFamilyDefaultsOnly => StandByLoadType == -1 && AlarmLoadType == -1;

        public override string ToString() => Description;
    }

    /// <summary>
    /// Finds the fire alarm connectors of a family, an instance or a circuit, and the loads their
    /// family and instance data set for them.
    /// </summary>
    public static partial class CustomConnectorLoadHelper
    {
        /// <summary>the parameter that holds a connector element's description</summary>
        private const BuiltInParameter ConnectorDescription = (BuiltInParameter)(-1140000);

        private static bool IsFireConnector(Domain domain, ElectricalSystemType systemType) =>
            domain == Domain.DomainElectrical && systemType == ElectricalSystemType.FireAlarm;

        /// <summary>
        /// The fire alarm connectors of the family being edited, numbered from 1. bSuccess is
        /// false (and the list empty) when the document is not a family document.
        /// </summary>
        public static List<CustomConnectorLoad> GetFamilyConnectors(Document famDoc, out bool bSuccess)
        {
            var list = new List<CustomConnectorLoad>();
            bSuccess = famDoc != null && famDoc.IsFamilyDocument;
            if (!bSuccess) return list;

            foreach (ConnectorElement ce in new FilteredElementCollector(famDoc).OfClass(typeof(ConnectorElement)).Cast<ConnectorElement>()
                         .Where(c => IsFireConnector(c.Domain, c.ElectricalSystemType)).OrderBy(c => c.Id.Value))
            {
                string description = ce.get_Parameter(ConnectorDescription)?.AsString() ?? "";
                list.Add(new CustomConnectorLoad(description, list.Count + 1) { ConnectorElement = ce });
            }
            return list;
        }

        /// <summary>Sets a family connector's description; false when it has no description parameter.</summary>
        public static bool RenameDescription(ConnectorElement connector, string newName)
        {
            Parameter p = connector?.get_Parameter(ConnectorDescription);
            if (p == null || p.IsReadOnly) return false;
            Document doc = connector.Document;
            if (doc.IsModifiable) return p.Set(newName);
            using (Transaction t = new Transaction(doc, "Rename connector"))
            {
                t.Start();
                bool ok = p.Set(newName);
                if (ok) t.Commit(); else t.RollBack();
                return ok;
            }
        }

        /// <summary>The fire alarm connectors of the instance (empty without any).</summary>
        public static List<CustomConnectorLoad> GetInstanceConnectors(FamilyInstance fi)
        {
            var list = new List<CustomConnectorLoad>();
            ConnectorManager cm = fi?.MEPModel?.ConnectorManager;
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors)
            {
                if (IsFireConnector(c.Domain, c.ElectricalSystemType)) list.Add(new CustomConnectorLoad(c.Description, c.Id));
            }
            return list;
        }

        /// <summary>The devices on the circuit and their connectors that join it (the panel left out).</summary>
        public static List<(FamilyInstance, Connector)> GetDeviceConnectorsViaSystemRefs(ElectricalSystem es)
        {
            var list = new List<(FamilyInstance, Connector)>();
            ConnectorManager cm = es?.ConnectorManager;
            if (cm == null) return list;
            ElementId panelId = es.BaseEquipment?.Id;
            foreach (Connector systemConnector in cm.Connectors)
            {
                foreach (Connector c in systemConnector.AllRefs)
                {
                    if (c.Owner is FamilyInstance fi && fi.Id != panelId && !list.Contains((fi, c))) list.Add((fi, c));
                }
            }
            return list;
        }

        /// <summary>The connectors that join each device to the circuit, by the device's id.</summary>
        public static Dictionary<int, List<Connector>> GetDeviceConnectorLookup(ElectricalSystem es)
        {
            var lookup = new Dictionary<int, List<Connector>>();
            foreach (var (fi, c) in GetDeviceConnectorsViaSystemRefs(es))
            {
                int id = (int)fi.Id.Value;
                if (!lookup.TryGetValue(id, out var list)) lookup[id] = list = new List<Connector>();
                list.Add(c);
            }
            return lookup;
        }
    }
}
