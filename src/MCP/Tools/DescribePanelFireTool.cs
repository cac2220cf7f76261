/*
 * Offers the panel counterparts of the device tools: one reads a panel's Design Master fields by
 * panelId or panelIds, and one writes its fire fields. Arguments are checked before RunAsync. Each
 * tool then resolves the document, calls EnsureDmConfigured and calls PanelEditFireService. The
 * write tool accepts per-panel `edits` or ids plus one shared `fields` object. Unlike the device
 * tool, it has no fieldless form: every edit needs a fields object. A `recalc` string is passed
 * straight through to the service.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Threading.Tasks; using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.MCP.InstanceEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.MCP.CircuitEdit;

namespace ZallaNix.MCP.Tools {
    /// <summary>Reads a panel's Design Master custom fields.</summary>
    internal static class DescribePanelFireTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(-32602, "request is required.");
            long? single = args?.Value<long?>("panelId");
            List<long> manyIds = ArgParse.ReadIdList(args?["panelIds"]);
            // Conflicting selectors are an error, never a silent "single wins".
            if (single.HasValue && manyIds.Count > 0) throw new McpException(-32602,
                "Pass panelId (one panel) or panelIds (several), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            // With neither selector there is nothing to read, so the request fails here instead of
            // returning an empty result.
            if (!single.HasValue && manyIds.Count == 0) throw new McpException(-32602, "panelId or panelIds is required.");
            // A single panelId becomes a one-element list, so DescribeMany takes one shape.
            List<long> ids = single.HasValue ? new List<long> { single.Value } : manyIds;
            McpDescribeSpec spec = McpDescribeSpec.Parse(args);
            // The result budget defaults to 50 when maxResults is not given.
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            return RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return PanelEditFireService.DescribeMany(uidoc, ids, spec, maxResults);
            });
        }
    }

    /// <summary>Writes a panel's fire Design Master custom fields.</summary>
    internal static class SetPanelFireTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(-32602, "request is required.");
            List<McpFieldEdit> edits = ReadEdits(args);
            // recalc and response are read as raw strings and passed on unchecked. stopOnError
            // defaults to false.
            string recalc = args.Value<string>("recalc"); string response = args.Value<string>("response"); bool stopOnError = args.Value<bool?>("stopOnError") ?? false;
            return RevitDispatcher.RunAsync(uiapp => {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return PanelEditFireService.SetMany(uidoc, edits, recalc, response, stopOnError);
            });
        }

        private static List<McpFieldEdit> ReadEdits(JObject args) {
            List<McpFieldEdit> edits = new List<McpFieldEdit>();
            // All four inputs are read up front so the mixed-form check below can see every one of
            // them.
            JArray arr = args["edits"] as JArray; long? single = args.Value<long?>("panelId"); List<long> manyIds = ArgParse.ReadIdList(args["panelIds"]); JObject sharedFields = args["fields"] as JObject;
            // Exclusive sub-forms — no silent "single wins" resolution of a mixed input.
            if (arr != null && (single.HasValue || manyIds.Count > 0 || sharedFields != null)) throw new McpException(-32602,
                "Pass `edits` (per-panel values) OR panelId/panelIds + `fields` (the same values on each), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            if (arr != null) {
                // Messages use i - 1 because i is incremented first, so the first item is reported
                // as edits[0].
                int i = 0; foreach (JToken t in arr) { i++; JObject o = t as JObject; if (o == null) throw new McpException(-32602, $"edits[{i - 1}] must be an object {{ panelId, fields }}.");
                    long id = o.Value<long?>("panelId") ?? throw new McpException(-32602, $"edits[{i - 1}] needs a panelId.");
                    // A fields value that is not an object is treated as missing and throws.
                    JObject f = o["fields"] as JObject; if (f == null) throw new McpException(-32602, $"edits[{i - 1}] (panelId {id}) needs a fields object.");
                    edits.Add(new McpFieldEdit(id, f)); }
                // `edits: []` is rejected, because an empty array would write nothing.
                if (edits.Count == 0) throw new McpException(-32602, "`edits` is empty.");
            } else {
                if (single.HasValue && manyIds.Count > 0) throw new McpException(-32602, "Pass panelId (one panel) or panelIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
                if (!single.HasValue && manyIds.Count == 0) throw new McpException(-32602, "panelId, panelIds or edits is required.");
                // No recompute escape exists here, so the shared form always requires fields.
                if (sharedFields == null) throw new McpException(-32602, "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each panel its own values.)");
                // Every listed panel receives the same shared fields object. For example, panelIds
                // [3, 4] give two edits that reference one JObject.
                foreach (long id in (single.HasValue ? new List<long> { single.Value } : manyIds)) edits.Add(new McpFieldEdit(id, sharedFields));
            }
            return edits;
        }

    }
}
