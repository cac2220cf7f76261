using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    /// <summary>
    /// A table kept in one extensible-storage entity whose fields are all maps: an index map
    /// (text key to row index, e.g. "sxCircuitType") and one map per column from the row index to
    /// the column's value (e.g. "sName", "bCalculateVoltageDrop"). The entity is read once when the
    /// table is made; changes stay in memory until SaveDuringTransaction writes the whole entity
    /// back, inside the caller's open transaction.
    /// </summary>
    public partial class DMTable
    {
        private readonly Schema schema;
        private readonly Element storage;
        private readonly Entity entity;

        public DMTable(Schema schema, Element storage)
        {
            this.schema = schema;
            this.storage = storage;
            Entity stored = storage.GetEntity(schema);
            entity = stored.IsValid() ? stored : new Entity(schema);
        }

        private IDictionary<TKey, TValue> Map<TKey, TValue>(string field) =>
            entity.Get<IDictionary<TKey, TValue>>(schema.GetField(field)) ?? new Dictionary<TKey, TValue>();

        private TValue Get<TValue>(string field, int index, TValue missing) =>
            Map<int, TValue>(field).TryGetValue(index, out TValue value) ? value : missing;

        private void Set<TKey, TValue>(string field, TKey key, TValue value)
        {
            IDictionary<TKey, TValue> map = Map<TKey, TValue>(field);
            map[key] = value;
            entity.Set(schema.GetField(field), map);
        }

        /// <summary>The row index map: each key with the row it names.</summary>
        public IDictionary<string, int> GetMapIndex(string field) => Map<string, int>(field);

        /// <summary>A text column: each row index with its value.</summary>
        public IDictionary<int, string> GetMapString(string field) => Map<int, string>(field);

        /// <summary>The row's text, or "" when the row has none.</summary>
        public string GetFieldString(string field, int index) => Get(field, index, "");
        public bool GetFieldBool(string field, int index) => Get(field, index, false);
        public int GetFieldInt(string field, int index) => Get(field, index, 0);

        /// <summary>Points the key of the index map at a row.</summary>
        public void SetField(string field, string key, int index) => Set(field, key, index);
        public void SetField(string field, int index, string value) => Set(field, index, value ?? "");
        public void SetField(string field, int index, bool value) => Set(field, index, value);
        public void SetField(string field, int index, int value) => Set(field, index, value);

        /// <summary>
        /// Renames a value that rows cite by name: every row of the text column that holds
        /// oldValue is given newValue.
        /// </summary>
        public void UpdateStringIndex(string field, string oldValue, string newValue)
        {
            IDictionary<int, string> map = Map<int, string>(field);
            foreach (int index in new List<int>(map.Keys))
                if (map[index] == oldValue) map[index] = newValue;
            entity.Set(schema.GetField(field), map);
        }

        /// <summary>Writes the table back to its storage element; a transaction must be open.</summary>
        public void SaveDuringTransaction() => storage.SetEntity(entity);
    }
}
