using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Data kept per open document in a file beside the add-in's other user data, for the add-ins
    /// that cannot read extensible storage: the family's types with their stored index, and the
    /// flags that ask the idle handler to bring the family's stored data up to date.
    /// </summary>
    public class PerDocumentData
    {
        private static readonly Dictionary<Document, PerDocumentData> documents = new Dictionary<Document, PerDocumentData>();

        [JsonIgnore]
        private string filePath;

        /// <summary>Each family type's name with its index in the family's stored data.</summary>
        public Dictionary<string, int> FamilyTypes { get; set; } = new Dictionary<string, int>();

        /// <summary>Types were added, renamed or removed; the stored per-type data needs updating.</summary>
        public bool bFamilyTypesChanged { get; set; }

        /// <summary>Connectors were added or changed; their stored loads need updating.</summary>
        public bool bConnectorsChanged { get; set; }

        /// <summary>
        /// The document's data: the one already in use, else new. The file is written, not read back:
        /// one left by a session that never closed the document is of no use to this one.
        /// </summary>
        public static PerDocumentData GetData(Document doc)
        {
            lock (documents)
            {
                if (documents.TryGetValue(doc, out PerDocumentData data)) return data;
                data = new PerDocumentData { filePath = FilePath(doc) };
                documents[doc] = data;
                return data;
            }
        }

        public void SaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>Forgets the closing document's data and deletes its file.</summary>
        public static void RemoveDocument(Document doc)
        {
            lock (documents)
            {
                documents.Remove(doc);
                string path = FilePath(doc);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>The document's file, named after its path (or its title while it has none).</summary>
        private static string FilePath(Document doc)
        {
            string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
            string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""))).Substring(0, 16);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                typeof(PerDocumentData).Assembly.GetName().Name, "PerDocumentData");
            return Path.Combine(folder, name + ".json");
        }
    }
}
