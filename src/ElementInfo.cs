using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    /// <summary>
    /// Finds the add-in's data (a <see cref="DMElementInfo"/>) of a document, circuit, panel,
    /// family, family instance, one-line graphic, schedule, level or tag. Each keeps its data on
    /// its own element; the document keeps its data on a DataStorage element of its own.
    /// </summary>
    public static class ElementInfo
    {
        private static readonly Dictionary<Document, DataStorage> documentStorages = new Dictionary<Document, DataStorage>();
        private static readonly Dictionary<Document, DMElementInfo> documentInfoCache = new Dictionary<Document, DMElementInfo>();

        #region Document
        /// <summary>The document's data storage, created (in a transaction of its own when none is open) if it has none.</summary>
        public static DataStorage GetDocumentDataStorage(Document doc) => GetDocumentDataStorage(doc, false, true, out _);

        public static DataStorage GetDocumentDataStorage(Document doc, bool bSilent, bool bCreate) => GetDocumentDataStorage(doc, bSilent, bCreate, out _);

        /// <summary>
        /// The document's data storage: the DataStorage element that holds the data lists. With
        /// bCreate false a document without one gives null. A failure to create it gives null
        /// and its reason in sError when bSilent, and throws otherwise.
        /// </summary>
        public static DataStorage GetDocumentDataStorage(Document doc, bool bSilent, bool bCreate, out string sError)
        {
            sError = "";
            if (doc == null) return null;
            if (documentStorages.TryGetValue(doc, out DataStorage storage) && storage.IsValidObject) return storage;

            Schema schema = ElectricalSchemas.GetDataListsSchema();
            storage = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .FirstOrDefault(d => d.GetEntity(schema).IsValid());

            if (storage == null && bCreate)
            {
                try
                {
                    if (doc.IsModifiable)
                    {
                        storage = CreateDocumentDataStorage(doc, schema);
                    }
                    else
                    {
                        using (Transaction t = new Transaction(doc, "Create FireBIM data storage"))
                        {
                            t.Start();
                            storage = CreateDocumentDataStorage(doc, schema);
                            t.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!bSilent) throw;
                    sError = ex.Message;
                    storage = null;
                }
            }

            if (storage != null) documentStorages[doc] = storage;
            return storage;
        }

        private static DataStorage CreateDocumentDataStorage(Document doc, Schema schema)
        {
            DataStorage storage = DataStorage.Create(doc);
            // The (empty) data lists entity marks the storage as the document's.
            storage.SetEntity(new Entity(schema));
            return storage;
        }

        /// <summary>Forgets the document's data storage and cached info, so both are found again.</summary>
        public static void ClearDocumentDataStorage(Document doc)
        {
            documentStorages.Remove(doc);
            documentInfoCache.Remove(doc);
        }

        /// <summary>Deletes the document's data storage with all the document's data.</summary>
        public static void DeleteDocumentDataStorage(Document doc)
        {
            DataStorage storage = GetDocumentDataStorage(doc, true, false);
            ClearDocumentDataStorage(doc);
            if (storage == null) return;
            if (doc.IsModifiable)
            {
                doc.Delete(storage.Id);
                return;
            }
            using (Transaction t = new Transaction(doc, "Delete FireBIM data storage"))
            {
                t.Start();
                doc.Delete(storage.Id);
                t.Commit();
            }
        }

        public static DMElementInfo GetDocumentInfo(this Document doc)
        {
            if (documentInfoCache.TryGetValue(doc, out DMElementInfo info)) return info;
            return new DMElementInfo(GetDocumentDataStorage(doc)) { IsDocument = true };
        }

        /// <summary>The data of the element's document.</summary>
        public static DMElementInfo GetDocumentInfo(this Element e) => GetDocumentInfo(e?.Document);

        /// <summary>Keeps one document info for the document until ClearDocumentInfoCache.</summary>
        public static void CacheDocumentInfo(Document doc)
        {
            documentInfoCache[doc] = new DMElementInfo(GetDocumentDataStorage(doc)) { IsDocument = true };
        }

        public static void ClearDocumentInfoCache()
        {
            documentInfoCache.Clear();
        }
        #endregion

        #region Elements
        public static DMElementInfo GetCircuitInfo(this ElectricalSystem es) => es == null ? null : new DMElementInfo(es);

        public static DMElementInfo GetPanelInfo(this FamilyInstance fi) => fi == null ? null : new DMElementInfo(fi);

        public static DMElementInfo GetFamilyInstanceInfo(this FamilyInstance fi) => fi == null ? null : new DMElementInfo(fi);

        public static DMElementInfo GetPanelOrFamilyInstanceInfo(this FamilyInstance fi) => fi == null ? null : new DMElementInfo(fi);

        /// <summary>The element's data, to read only: saving it writes nothing.</summary>
        public static DMElementInfo GetElementInfoReadOnly(this Element e) => e == null ? null : new DMElementInfo(e, true);

        public static DMElementInfo GetOneLineInstanceDeviceInfo(this FamilyInstance fi) => fi == null ? null : new DMElementInfo(fi);

        public static DMElementInfo GetOneLineInstanceElectricalSystemInfo(this FamilyInstance fi) => fi == null ? null : new DMElementInfo(fi);

        public static DMElementInfo GetOneLineLabelInfo(this IndependentTag tag) => tag == null ? null : new DMElementInfo(tag);

        public static DMElementInfo GetBatteryScheduleInfo(this Element schedule) => schedule == null ? null : new DMElementInfo(schedule);

        public static DMElementInfo GetVoltageDropScheduleInfo(this Element schedule) => schedule == null ? null : new DMElementInfo(schedule);

        public static DMElementInfo GetLevelInfo(this Level level) => level == null ? null : new DMElementInfo(level);

        /// <summary>Copies the stored data of one instance onto another (inside the caller's transaction).</summary>
        public static void Copy(FamilyInstance from, FamilyInstance to)
        {
            foreach (Schema schema in new[] { ElectricalSchemas.GetDataListsSchema(), ElectricalSchemas.GetDataIdListsSchema() })
            {
                Entity entity = from.GetEntity(schema);
                if (entity.IsValid()) to.SetEntity(entity);
            }
        }
        #endregion

        #region Families
        /// <summary>The data of the instance's family.</summary>
        public static DMElementInfo GetFamilyInfo(this FamilyInstance fi) => GetFamilyInfo(fi?.Symbol?.Family);

        /// <summary>The family's data; while a FamilyInfoCache is open, one info per family.</summary>
        public static DMElementInfo GetFamilyInfo(this Family family)
        {
            if (family == null) return null;
            if (FamilyInfoCache.depth == 0) return new DMElementInfo(family);
            if (!FamilyInfoCache.infos.TryGetValue(family, out DMElementInfo info))
            {
                info = new DMElementInfo(family);
                FamilyInfoCache.infos[family] = info;
            }
            return info;
        }

        public static DMElementInfo GetOneLineFamilyInfo(this Family family) => GetFamilyInfo(family);

        /// <summary>
        /// Gives every family type (the "FT:" entries) its own copy of the values that older
        /// families kept for the whole family, where the type has none yet.
        /// </summary>
        public static void InitFamilyInfoPerType(Family family, DMElementInfo infoFamily)
        {
            List<int> types = infoFamily.GetIntDictionary(DMFamily.TypeName("")).Values.Distinct().ToList();
            CopyPerType<string>(infoFamily, "strings", types);
            CopyPerType<int>(infoFamily, "ints", types);
            CopyPerType<double>(infoFamily, "doubles", types);
        }

        private static void CopyPerType<T>(DMElementInfo info, string fieldName, List<int> types)
        {
            Field field = info.schema.GetField(fieldName);
            IDictionary<string, T> map = typeof(T) == typeof(double)
                ? info.table.Get<IDictionary<string, T>>(field, UnitTypeId.Custom)
                : info.table.Get<IDictionary<string, T>>(field);
            bool bChanged = false;
            foreach (var pair in map.ToList())
            {
                string key = pair.Key;
                // type and connector bookkeeping, and values already kept per index, stay as they are
                if (key.Contains("::") || key.StartsWith(DMFamily.TypeName("")) || key.StartsWith("FamilyType:")
                    || key.StartsWith(DMFamily.ConnectorName("")) || key.StartsWith("FamilyConnector:"))
                    continue;
                foreach (int ix in types)
                {
                    string typeKey = DMElementInfo.IndexKey(ix, key);
                    if (!map.ContainsKey(typeKey)) { map[typeKey] = pair.Value; bChanged = true; }
                }
            }
            if (!bChanged) return;
            if (typeof(T) == typeof(double)) info.table.Set(field, map, UnitTypeId.Custom);
            else info.table.Set(field, map);
        }

        /// <summary>Key and value forms of the family data.</summary>
        public static class DMFamily
        {
            /// <summary>The int key holding a family type's index.</summary>
            public static string TypeName(string typeName) => "FT:" + typeName;

            /// <summary>The int key holding a family connector's index.</summary>
            public static string ConnectorName(string connectorDescription) => "C:" + connectorDescription;

            /// <summary>How a pulldown shows the family's own value.</summary>
            public static string FamilyDefault(string value) => "Family default (" + value + ")";

            public static bool IsFamilyDefault(string value) => value != null && value.StartsWith("Family default (");
        }

        /// <summary>While open (nested or not), GetFamilyInfo gives one shared info per family.</summary>
        public class FamilyInfoCache : IDisposable
        {
            internal static int depth;
            internal static readonly Dictionary<Family, DMElementInfo> infos = new Dictionary<Family, DMElementInfo>();
            private bool disposed;

            public FamilyInfoCache() { depth++; }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                if (--depth == 0) infos.Clear();
            }
        }

        /// <summary>Loads a family over the one in the project, with its parameter values (as ReloadFamilyOptions does).</summary>
        public class DMFamilyLoadOptions : ReloadFamilyOptions { }
        #endregion
    }
}
