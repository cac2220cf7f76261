/*
 * Builds and reads the extensible-storage keys for an instance's fire loads. Panel loads are
 * numbered: a load exists when its Name string key exists, and both GetFirePanelLoads and
 * GetNextAvailableFireIndex enumerate those Name keys. Device loads are keyed by connector
 * description. CleanupInstanceFireLoads compares those keys with the instance's current connectors
 * and deletes the stale ones from the string, int and double maps through RemoveKeys, saving only
 * when something was removed.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Keys of the fire loads an instance keeps: a panel's own loads by index
    /// ("FireInstance:ix:field") and a device's load settings by connector description
    /// ("FireConnector:description:field").
    /// </summary>
    public static class DMInstanceLoad
    {
        private const string sLoadPrefix = "FireInstance:";
        private const string sConnectorPrefix = "FireConnector:";

        /// <summary>
        /// For example, load 2 and field "Name" give "FireInstance:2:Name".
        /// </summary>
        public static string GetFireKey(int ixLoad, string field) => sLoadPrefix + ixLoad.ToString() + ":" + field;

        /// <summary>
        /// For example, description "Horn" and field f give "FireConnector:Horn:f". The description
        /// may itself contain colons, which CleanupInstanceFireLoads allows for.
        /// </summary>
        public static string GetFireKey(string connectorDescription, string field) => sConnectorPrefix + connectorDescription + ":" + field;

        /// <summary>The load indexes that hold a name.</summary>
        private static IEnumerable<int> LoadIndexes(DMElementInfo info)
        {
            foreach (var key in info.GetStringDictionary(sLoadPrefix).Keys)
            {
                string[] parts = key.Substring(sLoadPrefix.Length).Split(':');
                // Only keys of exactly index:Name count. Other string keys under the prefix, and
                // keys with a non-numeric index, are skipped.
                if (parts.Length == 2 && parts[1] == "Name" && int.TryParse(parts[0], out int ix)) yield return ix;
            }
        }

        /// <summary>The panel's own loads, in their order.</summary>
        public static List<LoadModel> GetFirePanelLoads(DMElementInfo info)
        {
            var loads = new List<LoadModel>();
            foreach (int ix in LoadIndexes(info))
            {
                loads.Add(new LoadModel(info.GetString(GetFireKey(ix, "Name")))
                {
                    StandbyLoad = info.GetDouble(GetFireKey(ix, "Standby")),
                    AlarmLoad = info.GetDouble(GetFireKey(ix, "Alarm")),
                    Quantity = info.GetInt(GetFireKey(ix, "Quantity")),
                    Order = info.GetInt(GetFireKey(ix, "Order")),
                    IndexLoad = ix,
                    IndexType = -1,
                });
            }
            // Sorted by Order first and by index as a tiebreak, so loads with equal Order keep a
            // stable sequence.
            return loads.OrderBy(l => l.Order).ThenBy(l => l.IndexLoad).ToList();
        }

        /// <summary>The lowest load index (from 1) that holds no load.</summary>
        public static int GetNextAvailableFireIndex(DMElementInfo info)
        {
            // Gaps are reused: with loads 1, 2 and 4 the next index is 3.
            var used = new HashSet<int>(LoadIndexes(info));
            int ix = 1;
            while (used.Contains(ix)) ix++;
            return ix;
        }

        /// <summary>
        /// Drops the connector load settings the instance keeps for connectors it no longer has.
        /// The instance's family is noted in ensuredFamilies.
        /// </summary>
        public static void CleanupInstanceFireLoads(FamilyInstance fi, HashSet<ElementId> ensuredFamilies)
        {
            if (fi?.Symbol?.Family == null) return;
            // The family is noted before any check of the loads, so it is recorded even when
            // nothing is removed.
            ensuredFamilies?.Add(fi.Symbol.Family.Id);

            // When the connector list is null, the set is empty and every connector key counts as
            // stale.
            var present = new HashSet<string>((CustomConnectorLoadHelper.GetInstanceConnectors(fi) ?? new List<CustomConnectorLoad>())
                .Select(c => c.Description));
            DMElementInfo info = ElementInfo.GetFamilyInstanceInfo(fi);
            bool IsStale(string key)
            {
                if (!key.StartsWith(sConnectorPrefix)) return false;
                string rest = key.Substring(sConnectorPrefix.Length);
                // Splitting at the last colon keeps colons inside the description:
                // "FireConnector:A:B:f" gives description "A:B". A key with no colon after the
                // prefix is kept.
                int colon = rest.LastIndexOf(':');
                return colon >= 0 && !present.Contains(rest.Substring(0, colon));
            }

            int removed = RemoveKeys<string>(info, "strings", IsStale) + RemoveKeys<int>(info, "ints", IsStale)
                + RemoveKeys<double>(info, "doubles", IsStale);
            // Save runs only after a removal, so an unchanged instance causes no write.
            if (removed == 0) return;
            info.Save("Removed loads of missing connectors");
        }

        private static int RemoveKeys<T>(DMElementInfo info, string fieldName, System.Func<string, bool> remove)
        {
            Autodesk.Revit.DB.ExtensibleStorage.Field field = info.schema.GetField(fieldName);
            // Double fields of extensible storage take a unit on Get and Set, here
            // UnitTypeId.Custom; string and int fields take none.
            IDictionary<string, T> map = typeof(T) == typeof(double)
                ? info.table.Get<IDictionary<string, T>>(field, UnitTypeId.Custom)
                : info.table.Get<IDictionary<string, T>>(field);
            // Keys are collected into a list first so the map is not changed while it is being
            // enumerated.
            var keys = map.Keys.Where(remove).ToList();
            if (keys.Count == 0) return 0;
            foreach (string key in keys) map.Remove(key);
            // The shortened map is set back into the table, following the same unit rule as the
            // read.
            if (typeof(T) == typeof(double)) info.table.Set(field, map, UnitTypeId.Custom);
            else info.table.Set(field, map);
            return keys.Count;
        }
    }
}
