using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// What the customization-table services (cable types, circuit types, their graphics) share:
    /// arguments, refusals, the project's data-storage entity, and the group tables stored in it
    /// (a name-to-index map field and an index-to-name "sName" map).
    /// </summary>
    internal static class CustomizationCommon
    {
        private const string NameField = "sName";

        /// <summary>The configured project the call acts on.</summary>
        public static Document ResolveDmDocument(UIApplication uiapp, JObject args)
        {
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            return uidoc.Document;
        }

        /// <summary>A refusal of the request as it stands, with its kind and any extra data.</summary>
        public static Exception Refuse(string kind, string message, JObject data = null)
        {
            var d = new JObject { ["kind"] = kind };
            if (data != null) foreach (var p in data.Properties()) d[p.Name] = p.Value;
            return new McpException(JsonRpcErrors.InvalidParams, message, d);
        }

        /// <summary>A malformed argument.</summary>
        public static Exception BadArg(string message, JObject data = null)
            => new McpException(JsonRpcErrors.InvalidParams, message, data);

        public static string RequiredName(JObject args, string key)
        {
            string s = args?.Value<string>(key)?.Trim();
            if (string.IsNullOrEmpty(s)) throw BadArg($"{key} is required.");
            return s;
        }

        public static int RequiredInt(JObject args, string key)
        {
            JToken t = args?[key];
            if (t == null || t.Type != JTokenType.Integer) throw BadArg($"{key} is required (an integer).");
            return (int)t;
        }

        /// <summary>Refuses to remove <paramref name="name"/> while anything uses it.</summary>
        public static void RefuseIfUsed(string what, string name, List<string> users, string kind)
        {
            if (users == null || users.Count == 0) return;
            throw Refuse(kind, $"{what} '{name}' is in use by {string.Join(", ", users)}; change those first.",
                new JObject { ["usedBy"] = new JArray(users) });
        }

        /// <summary>The project's entity of the schema on its data storage (a new one when there is none yet).</summary>
        public static Entity GetEntity(Document doc, Schema schema)
        {
            Entity e = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);
            return e != null && e.IsValid() ? e : new Entity(schema);
        }

        /// <summary>The group names, in index order.</summary>
        public static List<string> GroupNames(Document doc, Schema schema)
            => Names(GetEntity(doc, schema)).OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();

        public static bool GroupExists(Document doc, Schema schema, string name) => CanonicalGroupName(doc, schema, name) != null;

        /// <summary>The stored spelling of a group name (any case), or null.</summary>
        public static string CanonicalGroupName(Document doc, Schema schema, string name)
            => GroupNames(doc, schema).FirstOrDefault(n => string.Equals(n, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a group under the next index; the caller saves <paramref name="updated"/> in its transaction.</summary>
        public static int AddGroup(Document doc, Schema schema, string keyField, string name, out Entity updated)
        {
            updated = GetEntity(doc, schema);
            var names = Names(updated);
            var keys = Keys(updated, keyField);
            int index = names.Count == 0 ? 0 : names.Keys.Max() + 1;
            names[index] = name;
            keys[name] = index;
            Store(updated, schema, keyField, names, keys);
            return index;
        }

        public static void RenameGroup(Document doc, Schema schema, string keyField, string oldName, string newName, out Entity updated)
        {
            updated = GetEntity(doc, schema);
            var names = Names(updated);
            var keys = Keys(updated, keyField);
            if (!keys.TryGetValue(oldName, out int index)) throw Refuse("GroupNotFound", $"No group named '{oldName}'.");
            keys.Remove(oldName);
            keys[newName] = index;
            names[index] = newName;
            Store(updated, schema, keyField, names, keys);
        }

        public static void RemoveGroup(Document doc, Schema schema, string keyField, string name, out Entity updated)
        {
            updated = GetEntity(doc, schema);
            var names = Names(updated);
            var keys = Keys(updated, keyField);
            if (!keys.TryGetValue(name, out int index)) throw Refuse("GroupNotFound", $"No group named '{name}'.");
            keys.Remove(name);
            names.Remove(index);
            Store(updated, schema, keyField, names, keys);
        }

        /// <summary>The panels whose stored string fields name one of <paramref name="names"/>.</summary>
        public static IEnumerable<string> PanelsUsing(Document doc, HashSet<string> names, string[] fields)
        {
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (!DistributionEquipment.IsPanel(fi)) continue;
                DMElementInfo info = ElementInfo.GetPanelInfo(fi);
                if (fields.Any(f => names.Contains(info.GetString(f) ?? ""))) yield return fi.Name;
            }
        }

        private static Dictionary<int, string> Names(Entity e)
        {
            var d = e.Schema?.GetField(NameField) == null ? null : e.Get<IDictionary<int, string>>(NameField);
            return d == null ? new Dictionary<int, string>() : new Dictionary<int, string>(d);
        }

        private static Dictionary<string, int> Keys(Entity e, string keyField)
        {
            var d = e.Schema?.GetField(keyField) == null ? null : e.Get<IDictionary<string, int>>(keyField);
            return d == null ? new Dictionary<string, int>() : new Dictionary<string, int>(d);
        }

        private static void Store(Entity e, Schema schema, string keyField, Dictionary<int, string> names, Dictionary<string, int> keys)
        {
            e.Set<IDictionary<int, string>>(NameField, names);
            e.Set<IDictionary<string, int>>(keyField, keys);
        }
    }
}
