using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Keys of the fire loads a panel family keeps per family type: "FireFamily:ixType:ixLoad:field"
    /// (Name, Standby, Alarm, Order). Data loads of a type use the prefix "DataFamily:ixType:".
    /// </summary>
    public static class DMFamilyLoad
    {
        public static string GetFireKeyPrefix(int ixType) => "FireFamily:" + ixType.ToString() + ":";

        public static string GetDataKeyPrefix(int ixType) => "DataFamily:" + ixType.ToString() + ":";

        public static string GetFireKey(int ixType, int ixLoad, string field) => GetFireKeyPrefix(ixType) + ixLoad.ToString() + ":" + field;

        /// <summary>The load indexes of the type that hold a name.</summary>
        private static IEnumerable<int> LoadIndexes(DMElementInfo info, int ixType)
        {
            string prefix = GetFireKeyPrefix(ixType);
            foreach (var key in info.GetStringDictionary(prefix).Keys)
            {
                string[] parts = key.Substring(prefix.Length).Split(':');
                if (parts.Length == 2 && parts[1] == "Name" && int.TryParse(parts[0], out int ix)) yield return ix;
            }
        }

        /// <summary>The type's loads, in their order.</summary>
        public static List<LoadModel> GetFirePanelLoads(DMElementInfo info, int ixType)
        {
            var loads = new List<LoadModel>();
            foreach (int ix in LoadIndexes(info, ixType))
            {
                loads.Add(new LoadModel(info.GetString(GetFireKey(ixType, ix, "Name")))
                {
                    StandbyLoad = info.GetDouble(GetFireKey(ixType, ix, "Standby")),
                    AlarmLoad = info.GetDouble(GetFireKey(ixType, ix, "Alarm")),
                    Order = info.GetInt(GetFireKey(ixType, ix, "Order")),
                    IndexLoad = ix,
                    IndexType = ixType,
                });
            }
            return loads.OrderBy(l => l.Order).ThenBy(l => l.IndexLoad).ToList();
        }

        /// <summary>The lowest load index (from 1) of the type that holds no load.</summary>
        public static int GetNextAvailableFireIndex(DMElementInfo info, int ixType)
        {
            var used = new HashSet<int>(LoadIndexes(info, ixType));
            int ix = 1;
            while (used.Contains(ix)) ix++;
            return ix;
        }

        /// <summary>Removes every load of the type; returns how many there were.</summary>
        public static int RemoveFireLoads(Document doc, DMElementInfo info, int ixType)
        {
            List<int> indexes = LoadIndexes(info, ixType).ToList();
            foreach (int ix in indexes)
            {
                info.RemoveString(GetFireKey(ixType, ix, "Name"));
                info.RemoveDouble(GetFireKey(ixType, ix, "Standby"));
                info.RemoveDouble(GetFireKey(ixType, ix, "Alarm"));
                info.RemoveInt(GetFireKey(ixType, ix, "Order"));
            }
            return indexes.Count;
        }
    }
}
