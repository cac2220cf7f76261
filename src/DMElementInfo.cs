using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    /// <summary>
    /// The add-in's data on one element: typed values by key, kept in extensible storage on the
    /// element. Strings, ints, doubles and bools live in the "FireBIM_DataLists" entity (one map
    /// per value type, the entity that ElectricalSchemas' viewers list); element ids live in the
    /// "FireBIM_DataIdLists" entity. Setters change the values held here; Save or
    /// SaveDuringTransaction writes them to the element.
    /// <para>
    /// Per family type values use IndexKey(ixType, key); per type and connector values use
    /// IndexKey(ixType, IndexKey(ixConnector, key)). An id list keeps its ids under "key#0",
    /// "key#1", ...
    /// </para>
    /// </summary>
    public class DMElementInfo
    {

        private readonly Element element;
        private readonly Document document;
        private readonly bool bReadOnly;

        /// <summary>The data lists schema and the element's entity of it (read and written in place by EditFamilyShared).</summary>
        public Schema schema;
        public Entity table;
        private readonly Schema schemaIds;
        private readonly Entity tableIds;

        public DMElementInfo(Element e, bool readOnly = false)
        {
            element = e;
            document = e != null && e.IsValidObject ? e.Document : null;
            bReadOnly = readOnly;
            schema = ElectricalSchemas.GetDataListsSchema();
            schemaIds = ElectricalSchemas.GetDataIdListsSchema();
            table = Read(e, schema);
            tableIds = Read(e, schemaIds);
        }

        /// <summary>The element whose data this is.</summary>
        public Element Element => element;

        /// <summary>The document's data (ElementInfo.GetDocumentInfo).</summary>
        public bool IsDocument { get; init; }

        private static Entity Read(Element e, Schema s)
        {
            if (e != null && e.IsValidObject)
            {
                Entity entity = e.GetEntity(s);
                if (entity.IsValid()) return entity;
            }
            return new Entity(s);
        }

        #region Maps
        private IDictionary<string, T> Map<T>(string field) =>
            typeof(T) == typeof(double)
                ? table.Get<IDictionary<string, T>>(schema.GetField(field), UnitTypeId.Custom)
                : table.Get<IDictionary<string, T>>(schema.GetField(field));

        private void Put<T>(string field, IDictionary<string, T> map)
        {
            if (typeof(T) == typeof(double)) table.Set(schema.GetField(field), map, UnitTypeId.Custom);
            else table.Set(schema.GetField(field), map);
        }

        private T Get<T>(string field, string key, T defaultValue) =>
            Map<T>(field).TryGetValue(key, out T v) ? v : defaultValue;

        /// <summary>
        /// The Options.Defaults values by key: the key of the Options constant of the same name
        /// (as the field's own name where there is none).
        /// </summary>
        private static Dictionary<string, object> optionDefaults;
        private static Dictionary<string, object> OptionDefaults => optionDefaults ??= typeof(Options.Defaults).GetFields()
            .ToDictionary(f => typeof(Options).GetField(f.Name)?.GetValue(null) as string ?? f.Name, f => f.GetValue(null));

        /// <summary>
        /// A key never stored reads unset; the document's data reads its Options.Defaults value,
        /// where there is one of that type.
        /// </summary>
        private T GetOrUnset<T>(string field, string key, T unset) =>
            Map<T>(field).TryGetValue(key, out T v) ? v
            : IsDocument && OptionDefaults.TryGetValue(key, out object d) && d is T t ? t : unset;

        private void Set<T>(string field, string key, T value)
        {
            var map = Map<T>(field);
            map[key] = value;
            Put(field, map);
        }

        private void Remove<T>(string field, string key)
        {
            var map = Map<T>(field);
            if (map.Remove(key)) Put(field, map);
        }

        private IDictionary<string, ElementId> Ids => tableIds.Get<IDictionary<string, ElementId>>(schemaIds.GetField("ids"));

        private void PutIds(IDictionary<string, ElementId> map)
        {
            tableIds.Set(schemaIds.GetField("ids"), map);
        }
        #endregion

        #region Keys
        /// <summary>The key of a value kept per family type (or other index): "ix::key".</summary>
        public static string IndexKey(int ix, string key) => ix.ToString() + "::" + key;

        private static string IndexKey(int ix, int ix2, string key) => IndexKey(ix, IndexKey(ix2, key));

        private static string ListKey(string key, int ix) => key + "#" + ix.ToString();

        /// <summary>The index under which a family connector's values are kept (-1 when it has none).</summary>
        public int GetIxFamilyConnector(string connectorDescription) => GetInt(ElementInfo.DMFamily.ConnectorName(connectorDescription));
        #endregion

        #region Ints
        public int GetInt(string key) => GetOrUnset("ints", key, -1);
        public int GetInt(string key, int defaultValue) => Get("ints", key, defaultValue);
        public int GetInt(int ix, string key) => GetInt(IndexKey(ix, key));
        public int GetInt(int ix, string key, int defaultValue) => GetInt(IndexKey(ix, key), defaultValue);
        public int GetInt(int ix, int ix2, string key) => GetInt(IndexKey(ix, ix2, key));
        public bool TryGetInt(string key, out int value) => Map<int>("ints").TryGetValue(key, out value);
        public void SetInt(string key, int value) => Set("ints", key, value);
        public void SetInt(int ix, string key, int value) => SetInt(IndexKey(ix, key), value);
        public void SetInt(int ix, int ix2, string key, int value) => SetInt(IndexKey(ix, ix2, key), value);
        public void RemoveInt(string key) => Remove<int>("ints", key);

        /// <summary>The int values whose keys start with the prefix, by their whole key.</summary>
        public Dictionary<string, int> GetIntDictionary(string prefix) =>
            Map<int>("ints").Where(p => p.Key.StartsWith(prefix)).ToDictionary(p => p.Key, p => p.Value);
        #endregion

        #region Strings
        public string GetString(string key) => GetOrUnset("strings", key, "");
        public string GetString(string key, string defaultValue) => Get("strings", key, defaultValue);
        public bool TryGetString(string key, out string value) => Map<string>("strings").TryGetValue(key, out value);
        public string GetString(int ix, string key) => GetString(IndexKey(ix, key));
        public string GetString(int ix, int ix2, string key) => GetString(IndexKey(ix, ix2, key));
        public void SetString(string key, string value) => Set("strings", key, value ?? "");
        public void SetString(int ix, string key, string value) => SetString(IndexKey(ix, key), value);
        public void SetString(int ix, int ix2, string key, string value) => SetString(IndexKey(ix, ix2, key), value);
        public void RemoveString(string key) => Remove<string>("strings", key);

        /// <summary>The string values whose keys start with the prefix, by their whole key.</summary>
        public Dictionary<string, string> GetStringDictionary(string prefix) =>
            Map<string>("strings").Where(p => p.Key.StartsWith(prefix)).ToDictionary(p => p.Key, p => p.Value);

        /// <summary>Renames a value: the key gets newValue where it holds oldValue.</summary>
        public void UpdateString(string key, string oldValue, string newValue)
        {
            if (Map<string>("strings").TryGetValue(key, out string value) && value == oldValue) SetString(key, newValue);
        }
        #endregion

        #region Doubles
        public double GetDouble(string key) => GetOrUnset("doubles", key, 0.0);
        public double GetDouble(string key, double defaultValue) => Get("doubles", key, defaultValue);
        public double GetDouble(int ix, string key) => GetDouble(IndexKey(ix, key));
        public double GetDouble(int ix, int ix2, string key) => GetDouble(IndexKey(ix, ix2, key));
        public void SetDouble(string key, double value) => Set("doubles", key, value);
        public void SetDouble(int ix, string key, double value) => SetDouble(IndexKey(ix, key), value);
        public void SetDouble(int ix, int ix2, string key, double value) => SetDouble(IndexKey(ix, ix2, key), value);
        public void RemoveDouble(string key) => Remove<double>("doubles", key);
        #endregion

        #region Bools
        public bool GetBool(string key) => GetOrUnset("bools", key, false);
        public bool GetBool(string key, bool defaultValue) => Get("bools", key, defaultValue);
        public void SetBool(string key, bool value) => Set("bools", key, value);
        #endregion

        #region Ids
        public ElementId GetId(string key) => Ids.TryGetValue(key, out ElementId id) ? id : ElementId.InvalidElementId;
        public bool TryGetId(string key, out ElementId id)
        {
            if (Ids.TryGetValue(key, out id)) return true;
            id = ElementId.InvalidElementId;
            return false;
        }
        public void SetId(string key, ElementId id)
        {
            var map = Ids;
            map[key] = id ?? ElementId.InvalidElementId;
            PutIds(map);
        }
        public void RemoveId(string key)
        {
            var map = Ids;
            if (map.Remove(key)) PutIds(map);
        }

        private List<KeyValuePair<int, ElementId>> IdListEntries(string key)
        {
            string prefix = key + "#";
            var list = new List<KeyValuePair<int, ElementId>>();
            foreach (var pair in Ids)
            {
                if (pair.Key.StartsWith(prefix) && int.TryParse(pair.Key.Substring(prefix.Length), out int ix))
                    list.Add(new KeyValuePair<int, ElementId>(ix, pair.Value));
            }
            return list.OrderBy(p => p.Key).ToList();
        }

        /// <summary>The ids of the list that still stand in the element's document, in the order they were added.</summary>
        public List<ElementId> GetIdList(string key) => IdListEntries(key).Select(p => p.Value).Where(id => document?.GetElement(id) != null).ToList();

        /// <summary>The index under which the id stands in the list, or -1.</summary>
        public int GetIdKey(string key, ElementId id)
        {
            foreach (var p in IdListEntries(key))
                if (p.Value == id) return p.Key;
            return -1;
        }

        /// <summary>Adds the id to the list (once) and returns the index it stands under.</summary>
        public int SetIdList(string key, ElementId id)
        {
            var entries = IdListEntries(key);
            foreach (var p in entries)
                if (p.Value == id) return p.Key;
            int ix = entries.Count == 0 ? 0 : entries.Max(p => p.Key) + 1;
            var map = Ids;
            map[ListKey(key, ix)] = id;
            PutIds(map);
            return ix;
        }

        public void RemoveIdList(string key, ElementId id)
        {
            var map = Ids;
            bool bChanged = false;
            foreach (var p in IdListEntries(key))
                if (p.Value == id) bChanged |= map.Remove(ListKey(key, p.Key));
            if (bChanged) PutIds(map);
        }

        public void ClearIdList(string key)
        {
            var map = Ids;
            bool bChanged = false;
            foreach (var p in IdListEntries(key))
                bChanged |= map.Remove(ListKey(key, p.Key));
            if (bChanged) PutIds(map);
        }
        #endregion

        /// <summary>Drops every value.</summary>
        public void Clear()
        {
            Put("strings", new Dictionary<string, string>());
            Put("ints", new Dictionary<string, int>());
            Put("doubles", new Dictionary<string, double>());
            Put("bools", new Dictionary<string, bool>());
            PutIds(new Dictionary<string, ElementId>());
        }

        #region Save
        /// <summary>Writes the values to the element inside the transaction the caller has open.</summary>
        public void SaveDuringTransaction()
        {
            if (bReadOnly || element == null || !element.IsValidObject) return;
            element.SetEntity(table);
            element.SetEntity(tableIds);
        }

        /// <summary>Writes the values to the element, in a transaction of its own when none is open.</summary>
        public void Save() => Save("Saved FireBIM information");

        public void Save(string transactionName)
        {
            if (bReadOnly || element == null || !element.IsValidObject) return;
            Document doc = element.Document;
            if (doc.IsModifiable)
            {
                SaveDuringTransaction();
                return;
            }
            using (Transaction t = new Transaction(doc, transactionName))
            {
                t.Start();
                SaveDuringTransaction();
                t.Commit();
            }
        }
        #endregion
    }
}
