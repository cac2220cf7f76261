/*
 * Provides two tools for placed devices' Design Master fields: one reads them and one writes them.
 * Both check their arguments on the calling side, throwing McpException -32602 before RunAsync. On
 * the dispatcher they resolve the document, call EnsureDmConfigured and then hand off to
 * InstanceEditService. The read tool takes one instanceId or an instanceIds list. The write tool
 * accepts either per-device `edits` or ids plus one shared `fields` object. Its recompute flag
 * lets a device be listed with no fields at all.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Threading.Tasks; using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.MCP.InstanceEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.MCP.CircuitEdit;

namespace ZallaNix.MCP.Tools {
    /// <summary>Reads a placed device's Design Master custom fields.</summary>
    internal static class DescribeInstanceTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(-32602, "request is required.");
            long? single = args?.Value<long?>("instanceId");
            List<long> manyIds = ArgParse.ReadIdList(args?["instanceIds"]);
            // Conflicting selectors are an error, never a silent "single wins" — resolving one and
            // ignoring the other produces a confident answer about the wrong device.
            if (single.HasValue && manyIds.Count > 0) throw new McpException(-32602,
                "Pass instanceId (one device) or instanceIds (several), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            // Having neither selector is an error as well, so at least one id always reaches the
            // service.
            if (!single.HasValue && manyIds.Count == 0) throw new McpException(-32602, "instanceId or instanceIds is required.");
            // A single id is wrapped into a one-element list, so DescribeMany handles both forms
            // the same way.
            List<long> ids = single.HasValue ? new List<long> { single.Value } : manyIds;
            // The many-target response budget.
            McpDescribeSpec spec = McpDescribeSpec.Parse(args);
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                // Design Master setup is checked after the document is resolved and before any
                // read, in that order.
                DocumentTarget.EnsureDmConfigured(uidoc);
                return InstanceEditService.DescribeMany(uidoc, ids, spec, maxResults);
            });
        }
    }

    /// <summary>Writes a placed device's Design Master custom fields.</summary>
    internal static class SetInstanceTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(-32602, "request is required.");
            // recompute defaults to false. It is read before ReadEdits because it decides whether
            // a missing fields object is accepted.
            bool recompute = args.Value<bool?>("recompute") ?? false;
            List<McpFieldEdit> edits = ReadEdits(args, recompute);
            // response and stopOnError are passed through to SetMany without checks. stopOnError
            // defaults to false.
            string response = args.Value<string>("response"); bool stopOnError = args.Value<bool?>("stopOnError") ?? false;
            return RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return InstanceEditService.SetMany(uidoc, edits, response, stopOnError, recompute);
            });
        }

        /// <summary>
        /// Turns the three accepted argument forms into one list of McpFieldEdit, one per device,
        /// or throws -32602 on any malformed or mixed input.
        /// </summary>
        private static List<McpFieldEdit> ReadEdits(JObject args, bool recompute) {
            List<McpFieldEdit> edits = new List<McpFieldEdit>();
            JArray arr = args["edits"] as JArray;
            long? single = args.Value<long?>("instanceId");
            List<long> manyIds = ArgParse.ReadIdList(args["instanceIds"]);
            JObject sharedFields = args["fields"] as JObject;
            // The three sub-forms are mutually exclusive, so `edits` + `instanceIds` is rejected
            // rather than silently discarding the id list.
            if (arr != null && (single.HasValue || manyIds.Count > 0 || sharedFields != null)) throw new McpException(-32602,
                "Pass `edits` (per-device values) OR instanceId/instanceIds + `fields` (the same values on each), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            if (arr != null) {
                // i is incremented before the checks, so messages report i - 1 as a zero-based
                // index. For example, a bad third item is reported as edits[2].
                int i = 0; foreach (JToken t in arr) { i++; JObject o = t as JObject; if (o == null) throw new McpException(-32602, $"edits[{i - 1}] must be an object {{ instanceId, fields }}.");
                    // A missing or null instanceId on an item throws. Ids are not de-duplicated
                    // across items.
                    long id = o.Value<long?>("instanceId") ?? throw new McpException(-32602, $"edits[{i - 1}] needs a instanceId.");
                    // An item without fields is accepted as a fieldless touch when recompute is on.
                    JObject f = o["fields"] as JObject; if (f == null && !recompute) throw new McpException(-32602, $"edits[{i - 1}] (instanceId {id}) needs a fields object.");
                    // A fieldless item gets an empty JObject, so SetMany never receives null
                    // fields.
                    edits.Add(new McpFieldEdit(id, f ?? new JObject())); }
                // An empty array passes the mixed-form check above but is rejected here, because
                // `edits: []` asks for no change.
                if (edits.Count == 0) throw new McpException(-32602, "`edits` is empty.");
            } else {
                // Only this branch can still see both id selectors, because the `edits` branch
                // already rejected any id.
                if (single.HasValue && manyIds.Count > 0) throw new McpException(-32602, "Pass instanceId (one device) or instanceIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
                if (!single.HasValue && manyIds.Count == 0) throw new McpException(-32602, "instanceId, instanceIds or edits is required.");
                // Missing fields with recompute:true is a fieldless touch, not an error.
                if (sharedFields == null && recompute) sharedFields = new JObject();
                if (sharedFields == null) throw new McpException(-32602, "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each device its own values, or recompute:true to refresh without changing a field.)");
                // Every id shares the same fields JObject instance. For example, instanceIds [10,
                // 11] with fields { a: 1 } produce two edits that reference one object.
                foreach (long id in (single.HasValue ? new List<long> { single.Value } : manyIds)) edits.Add(new McpFieldEdit(id, sharedFields));
            }
            return edits;
        }

    }
}
