/*
 * Reads fire alarm load settings for device connectors from two places: the family's stored info,
 * per family type and numbered connector, and the instance's stored info, per connector
 * description. GetFireFamilyDataFromInfoFamily builds the family rows and caches them per family
 * and type in a static dictionary shared by all callers until ClearFireFamilyCache runs.
 * GetFireFamilyLoadsFromInfoFamily turns those rows into CustomConnectorLoad objects.
 * GetFireLoadFromInstance reads standby and alarm through ReadSetting, which replaces the stored
 * value by the instance parameter's value when the mode asks for a shared parameter.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    public static partial class CustomConnectorLoadHelper
    {
        /// <summary>
        /// Keyed by the family's element id value and the type index, so each type of a family gets
        /// its own entry. Entries never expire on their own, so later family edits stay unseen
        /// until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<(long, int), List<FireFamilyConnectorData>> fireFamilyCache = new Dictionary<(long, int), List<FireFamilyConnectorData>>();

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
            // A hit returns the same list object handed out before, so a caller that changes it
            // changes what later callers get.
            if (fireFamilyCache.TryGetValue(key, out var cached)) return cached;

            DMElementInfo info = ElementInfo.GetFamilyInfo(family);
            var list = new List<FireFamilyConnectorData>();
            foreach (var pair in info.GetStringDictionary("FamilyConnector:"))
            {
                // Connectors with an empty description are skipped. The text after the prefix must
                // parse as an integer: "FamilyConnector:3" gives index 3, and any other suffix is
                // skipped.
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
            // Sorted by connector index so the result does not depend on the order in which the
            // dictionary hands out its keys.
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
            // Null rather than an empty list when there are no described connectors, which
            // includes a null instance or a null family.
            return loads.Count > 0 ? loads : null;
        }

        /// <summary>
        /// The load settings the instance keeps for one of its connectors. A mode that is not set
        /// reads -1 (family default); in mode 3 the value is the instance's shared parameter.
        /// </summary>
        public static CustomConnectorLoad GetFireLoadFromInstance(FamilyInstance fi, DMElementInfo infoInstance, string connectorDescription)
        {
            if (fi == null || infoInstance == null || connectorDescription == null) return null;
            // Index 0 because instance settings are found by connector description, not by
            // connector number.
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
            // A connector whose mode was never stored reads FamilyFields.Values.iDefault.
            int mode = info.GetInt(DMInstanceLoad.GetFireKey(description, iKey), FamilyFields.Values.iDefault);
            string shared = info.GetString(DMInstanceLoad.GetFireKey(description, sKey));
            double? value = info.GetDouble(DMInstanceLoad.GetFireKey(description, dKey));
            if (mode == FamilyFields.Values.iUseSharedParameter)
            {
                // In shared-parameter mode the stored value is discarded. The value becomes the
                // instance parameter's number when the named parameter exists and holds a double,
                // and null otherwise. The parameter name is returned in every mode.
                Parameter p = string.IsNullOrEmpty(shared) ? null : fi.LookupParameter(shared);
                value = p != null && p.StorageType == StorageType.Double ? p.AsDouble() : (double?)null;
            }
            return new CustomConnectorLoad.LoadSetting { Setting = mode, Value = value, SharedParameter = shared };
        }
    }
}
