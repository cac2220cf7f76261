using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using ZallaNix.UIForm;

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
    public static class CustomConnectorLoadHelper
    {
        /// <summary>the parameter that holds a connector element's description</summary>
        private const BuiltInParameter ConnectorDescription = (BuiltInParameter)(-1140000);

        private static readonly Dictionary<(long, int), List<FireFamilyConnectorData>> fireFamilyCache = new Dictionary<(long, int), List<FireFamilyConnectorData>>();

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

        public static void ClearFireFamilyCache()
        {
            fireFamilyCache.Clear();
        }

        /// <summary>
        /// The connector load settings the device's family keeps for a family type: one entry per
        /// connector the family numbered ("FamilyConnector:ix"). Kept until ClearFireFamilyCache.
        /// </summary>
        public static List<FireFamilyConnectorData> GetFireFamilyDataFromInfoFamily(FamilyInstance fi, int ixFamilyType)
        {
            Family family = fi?.Symbol?.Family;
            if (family == null) return new List<FireFamilyConnectorData>();
            var key = (family.Id.Value, ixFamilyType);
            if (fireFamilyCache.TryGetValue(key, out var cached)) return cached;

            DMElementInfo info = ElementInfo.GetFamilyInfo(family);
            var list = new List<FireFamilyConnectorData>();
            foreach (var pair in info.GetStringDictionary("FamilyConnector:"))
            {
                if (string.IsNullOrEmpty(pair.Value) || !int.TryParse(pair.Key.Substring("FamilyConnector:".Length), out int ix)) continue;
                list.Add(new FireFamilyConnectorData
                {
                    Description = pair.Value,
                    IxFamilyConnector = ix,
                    IxFamilyType = ixFamilyType,
                    iStandbyLoadMode = info.GetInt(ixFamilyType, ix, FamilyFields.iStandbyLoad),
                    sStandbyLoad_SharedParameter = info.GetString(ixFamilyType, ix, FamilyFields.sStandbyLoad_SharedParameter),
                    dStandbyLoadDefault = info.GetDouble(ixFamilyType, ix, FamilyFields.dStandbyLoad),
                    iAlarmLoadMode = info.GetInt(ixFamilyType, ix, FamilyFields.iAlarmLoad),
                    sAlarmLoad_SharedParameter = info.GetString(ixFamilyType, ix, FamilyFields.sAlarmLoad_SharedParameter),
                    dAlarmLoadDefault = info.GetDouble(ixFamilyType, ix, FamilyFields.dAlarmLoad),
                });
            }
            list = list.OrderBy(d => d.IxFamilyConnector).ToList();
            fireFamilyCache[key] = list;
            return list;
        }

        /// <summary>The family's connector loads for a family type, or null when it has none.</summary>
        public static List<CustomConnectorLoad> GetFireFamilyLoadsFromInfoFamily(FamilyInstance fi, int ixFamilyType)
        {
            var loads = GetFireFamilyDataFromInfoFamily(fi, ixFamilyType).Select(d => new CustomConnectorLoad(d.Description, d.IxFamilyConnector)
            {
                StandByLoad = new CustomConnectorLoad.LoadSetting { Setting = d.iStandbyLoadMode, Value = d.dStandbyLoadDefault, SharedParameter = d.sStandbyLoad_SharedParameter },
                AlarmLoad = new CustomConnectorLoad.LoadSetting { Setting = d.iAlarmLoadMode, Value = d.dAlarmLoadDefault, SharedParameter = d.sAlarmLoad_SharedParameter },
            }).ToList();
            return loads.Count > 0 ? loads : null;
        }

        /// <summary>
        /// The load settings the instance keeps for one of its connectors. A mode that is not set
        /// reads -1 (family default); in mode 3 the value is the instance's shared parameter.
        /// </summary>
        public static CustomConnectorLoad GetFireLoadFromInstance(FamilyInstance fi, DMElementInfo infoInstance, string connectorDescription)
        {
            if (fi == null || infoInstance == null || connectorDescription == null) return null;
            var load = new CustomConnectorLoad(connectorDescription, 0)
            {
                StandByLoad = ReadSetting(fi, infoInstance, connectorDescription,
                    SharedInstanceFields.iStandbyLoad, SharedInstanceFields.dStandbyLoad, SharedInstanceFields.sStandbyLoad_SharedParameter),
                AlarmLoad = ReadSetting(fi, infoInstance, connectorDescription,
                    SharedInstanceFields.iAlarmLoad, SharedInstanceFields.dAlarmLoad, SharedInstanceFields.sAlarmLoad_SharedParameter),
            };
            return load;
        }

        private static CustomConnectorLoad.LoadSetting ReadSetting(FamilyInstance fi, DMElementInfo info, string description, string iKey, string dKey, string sKey)
        {
            int mode = info.GetInt(DMInstanceLoad.GetFireKey(description, iKey), FamilyFields.Values.iDefault);
            string shared = info.GetString(DMInstanceLoad.GetFireKey(description, sKey));
            double? value = info.GetDouble(DMInstanceLoad.GetFireKey(description, dKey));
            if (mode == FamilyFields.Values.iUseSharedParameter)
            {
                Parameter p = string.IsNullOrEmpty(shared) ? null : fi.LookupParameter(shared);
                value = p != null && p.StorageType == StorageType.Double ? p.AsDouble() : (double?)null;
            }
            return new CustomConnectorLoad.LoadSetting { Setting = mode, Value = value, SharedParameter = shared };
        }
    }
}
