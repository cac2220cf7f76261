using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// The project's own data storage when more than one DataStorage element carries the add-in's
    /// project data (the plugins that share the storage key, or copies left by older versions).
    /// Resolve picks the copy to keep before a project is configured; MarkSuperseded, inside the
    /// configuring transaction group, takes the data off the other copies so only the kept one is
    /// found again.
    /// </summary>
    public static class ProjectDataStorage
    {
        private static readonly Dictionary<Document, ElementId> kept = new Dictionary<Document, ElementId>();

        /// <summary>
        /// True when the document's project data is single, or the duplicates are resolved: the
        /// copy holding the most data is kept (the oldest of equals). Duplicates are only resolved
        /// with the user's consent, so without bAllowPrompt they give false and nothing changes.
        /// </summary>
        public static bool Resolve(Document doc, bool bAllowPrompt)
        {
            if (doc == null || !doc.IsValidObject) return false;
            List<DataStorage> copies = Copies(doc);
            if (copies.Count < 2)
            {
                kept.Remove(doc);
                return true;
            }
            if (!bAllowPrompt) return false;

            DataStorage keep = copies.OrderByDescending(Entries).ThenBy(d => d.Id.Value).First();
            int iChoice = DMUtil.DoTaskDialog("This project holds " + copies.Count + " copies of the add-in's project data."
                , "Older versions or other plugins sharing the same storage left them. The copy holding the most data is kept and the others are set aside."
                , "Keep the fullest copy and continue", false);
            if (iChoice != 1) return false;
            kept[doc] = keep.Id;
            return true;
        }

        /// <summary>Takes the project data off every copy other than the one Resolve kept (in the caller's transaction).</summary>
        public static void MarkSuperseded(Document doc)
        {
            if (!kept.TryGetValue(doc, out ElementId idKeep)) return;
            kept.Remove(doc);
            Schema[] schemas = { ElectricalSchemas.GetDataListsSchema(), ElectricalSchemas.GetDataIdListsSchema() };
            foreach (DataStorage copy in Copies(doc).Where(d => d.Id != idKeep))
            {
                foreach (Schema schema in schemas) copy.DeleteEntity(schema);
            }
            // The storage and info found before belong to a copy that may now be empty.
            ElementInfo.ClearDocumentDataStorage(doc);
        }

        private static List<DataStorage> Copies(Document doc)
        {
            Schema schema = ElectricalSchemas.GetDataListsSchema();
            return new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .Where(d => d.GetEntity(schema).IsValid()).ToList();
        }

        private static int Entries(DataStorage storage)
        {
            Entity entity = storage.GetEntity(ElectricalSchemas.GetDataListsSchema());
            return entity.Get<IDictionary<string, string>>("strings").Count
                + entity.Get<IDictionary<string, int>>("ints").Count
                + entity.Get<IDictionary<string, double>>("doubles").Count
                + entity.Get<IDictionary<string, bool>>("bools").Count;
        }
    }
}
