using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.FamilyEdit;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// set_family_type — edit parameter values on one or more Family TYPES of a FireBIM
    /// device family (a sprinkler, panel, FACP/panel, …). Several types or several fields
    /// are applied in one call through FamilyEditService.SetMany.
    /// </summary>
    internal static class SetFamilyTypeTool
    {
        /// <summary>
        /// Entry point for set_family_type. Argument errors surface before the Revit dispatch, and
        /// the model write runs only on the dispatcher inside one write scope.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "request is required.");

            // Parsed up front so a malformed `edits` / `fields` fails with -32602 BEFORE
            // anything expensive.
            List<KeyValuePair<string, JObject>> edits = ReadTypeEdits(args);

            // Passed through to SetMany unchanged; this file neither requires nor checks it.
            string responseTok = args.Value<string>("response");
            // Defaults to false when absent or null, so one failing type does not stop the rest
            // unless the caller opts in.
            bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The scope wraps the whole SetMany call so warnings raised during the edits can
                // be attached to the result before it returns.
                using var scope = new McpWriteScope(uiapp);
                JObject r = FamilyEditService.SetMany(
                    DocumentTarget.ResolveFamilyDocument(uiapp, args), edits, responseTok, stopOnError);
                scope.AttachWarnings(r);
                return (JToken)r;
            });
        }

        /// <summary>Which types to change and to what. `edits` (per‑type) OR `familyType(s)` +
        /// `fields` (same values on each) — never both, since that combination is ambiguous.</summary>
        private static List<KeyValuePair<string, JObject>> ReadTypeEdits(JObject args)
        {
            var list = new List<KeyValuePair<string, JObject>>();
            var edits = args["edits"] as JArray;
            string one = args.Value<string>("familyType");

            // A name must be a non-blank string — a stray number or null is rejected, not
            // quietly dropped.
            var many = new List<string>();
            if (args["familyTypes"] is JArray names)
                foreach (JToken t in names)
                {
                    // Only JSON strings count as names; a number or bool maps to null and is
                    // rejected, and whitespace-only names trim to empty and are rejected too.
                    string name = t is { Type: JTokenType.String } ? ((string)t)?.Trim() : null;
                    if (string.IsNullOrEmpty(name))
                        throw new McpException(JsonRpcErrors.InvalidParams,
                            "familyTypes entries must be family type NAMES (strings).");
                    many.Add(name);
                }

            var fields = args["fields"] as JObject;

            // Specifying BOTH an `edits` block AND a familyType(s)/fields form is ambiguous.
            if (edits != null && ((!string.IsNullOrEmpty(one) || many.Count > 0) || fields != null))
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "Pass `edits` (per-type values) OR familyType/familyTypes + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (edits != null)
            {
                int n = 0;
                foreach (JToken e in edits)
                {
                    // The counter is bumped first, so error messages use n - 1 to report the
                    // zero-based index of the bad entry.
                    n++;
                    if (e is not JObject entry)
                        throw new McpException(JsonRpcErrors.InvalidParams, $"edits[{n - 1}] must be an object {{ familyType, fields }}.");
                    string tname = entry.Value<string>("familyType");
                    // A whitespace-only name fails here, and valid names are trimmed before use.
                    if (string.IsNullOrWhiteSpace(tname))
                        throw new McpException(JsonRpcErrors.InvalidParams, $"edits[{n - 1}] needs a familyType name.");
                    var f = entry["fields"] as JObject
                        ?? throw new McpException(JsonRpcErrors.InvalidParams, $"edits[{n - 1}] (familyType '{tname}') needs a fields object.");
                    list.Add(new KeyValuePair<string, JObject>(tname.Trim(), f));
                }
                // An empty `edits` array is non-null, so it reaches this check and fails instead
                // of running a write that changes nothing.
                if (list.Count == 0)
                    throw new McpException(JsonRpcErrors.InvalidParams, "`edits` is empty.");
            }
            else
            {
                // `one` is not trimmed, so a whitespace-only familyType counts as given here.
                if (!string.IsNullOrEmpty(one) && many.Count > 0)
                    throw new McpException(JsonRpcErrors.InvalidParams, "Pass familyType (one name) or familyTypes (several), not both.",
                        new JObject { ["kind"] = "ConflictingSelectors" });
                if (string.IsNullOrEmpty(one) && many.Count == 0)
                    throw new McpException(JsonRpcErrors.InvalidParams,
                        "familyType, familyTypes or edits is required — a write has to name the type(s) it changes.");
                if (fields == null)
                    throw new McpException(JsonRpcErrors.InvalidParams,
                        "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each type its own values.)");
                // Every type in this form shares the same `fields` object instance, not a copy.
                var wanted = string.IsNullOrEmpty(one) ? many : new List<string> { one };
                foreach (string tn in wanted)
                    list.Add(new KeyValuePair<string, JObject>(tn, fields));
            }
            return list;
        }
    }
}
