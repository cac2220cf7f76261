/*
 * Validates a request for one family type or several, then on the Revit dispatcher resolves a
 * family document and builds one item per chosen type. Each item combines that type's Design
 * Master fields, with header keys stripped, and its Revit parameter table. All argument checks run
 * before RunAsync, so caller errors are reported before any document is touched. Items go into an
 * McpDescribeCollection, which records unmatched names as rejections and is checked against
 * maxResults before each type. The envelope then gets the document header, the type inventory and
 * any dialog warnings.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Threading.Tasks; using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.MCP.InstanceEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.MCP.CircuitEdit;

namespace ZallaNix.MCP.Tools {
    /// <summary>Composite read of a loaded family: Design Master's per-type design parameters merged with the Revit parameter table.</summary>
    internal static class DescribeFamilyTypeTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            if (args == null) throw new McpException(-32602, "request is required.");
            string single = args.Value<string>("familyType");
            List<string> manyTypes = new List<string>();
            JArray arr = args["familyTypes"] as JArray;
            // Every familyTypes entry must be a non-blank string after trimming. A number, null or
            // object throws instead of being skipped, so a bad entry cannot quietly shrink the
            // target list. A familyTypes value that is not an array fails the `as JArray` cast and
            // is ignored.
            if (arr != null) foreach (JToken t in arr) { string n = (t != null && t.Type == JTokenType.String) ? ((string)t)?.Trim() : null; if (string.IsNullOrEmpty(n)) throw new McpException(-32602, "familyTypes entries must be family type NAMES (strings)."); manyTypes.Add(n); }
            // Exclusive selectors (see DescribeInstanceTool).
            if (!string.IsNullOrEmpty(single) && manyTypes.Count > 0) throw new McpException(-32602,
                "Pass familyType (one name) or familyTypes (several), not both.",
                new JObject { ["kind"] = "ConflictingSelectors" });
            // The spec and the result budget are parsed here, outside the dispatcher, so a
            // malformed value fails before any Revit work is queued. The budget defaults to 50.
            McpDescribeSpec spec = McpDescribeSpec.Parse(args);
            int maxResults = ArgParse.ReadMaxResults(args, 50);
            // Both sections default to true when the key is absent or null, so an empty request
            // returns Design Master fields and Revit parameters together.
            bool wantDm = args.Value<bool?>("includeDesignMaster") ?? true;
            bool wantParams = args.Value<bool?>("includeParameters") ?? true;
            // Nothing to return at all is an error, never a {} envelope.
            if (!wantDm && !wantParams) throw new McpException(-32602, "includeDesignMaster and includeParameters are both false, which asks for nothing. Leave one on.");
            // requestedParameters entries are validated before any document is touched.
            if (wantParams) FamilyParameterTable.Validate(args);
            return RevitDispatcher.RunAsync(uiapp => {
                // Revit dialogs stay suppressed for the whole callback. The scope is disposed only
                // when the lambda returns, which is after AttachWarnings has run.
                using var fdd = new SuppressRevitDialogs(uiapp, 1);
                Document doc = FamilyManagerCommon.Resolve(uiapp, args);
                McpDescribeCollection found = new McpDescribeCollection();
                List<FamilyType> targets = new List<FamilyType>();
                // With no familyTypes list, TargetType resolves the single "familyType" argument.
                // That call decides what happens when the argument is absent.
                if (manyTypes.Count == 0) targets.Add(FamilyManagerCommon.TargetType(doc, args, "familyType"));
                else {
                    // Lookup ignores case, so "Type A" and "type a" match the same entry. If the
                    // family has two types whose names differ only by case, the one later in
                    // FamilyManager.Types overwrites the earlier one.
                    Dictionary<string, FamilyType> byName = new Dictionary<string, FamilyType>(StringComparer.OrdinalIgnoreCase);
                    foreach (FamilyType ft in doc.FamilyManager.Types) if (ft != null) byName[FamilyManagerCommon.NameOf(ft)] = ft;
                    foreach (string name in manyTypes) {
                        FamilyType hit;
                        // Names are not de-duplicated. A name listed twice adds the same
                        // FamilyType twice and is described twice.
                        if (byName.TryGetValue(name, out hit)) targets.Add(hit);
                        else found.Reject("notFoundFamilyTypes", (JToken)name, "This family has no type of that name — `availableFamilyTypes` lists the ones it has.");
                    }
                }
                // ResolvedCount counts every matched type, even those the maxResults check later
                // leaves out. For example, 5 names with 4 matches and a budget of 2 still report
                // 4.
                found.ResolvedCount = targets.Count;
                foreach (FamilyType target in targets) {
                    if (found.IsFull(maxResults)) break;
                    string typeName = FamilyManagerCommon.NameOf(target);
                    // Each type gets its own copy of the spec from CloneForNextTarget. That same
                    // copy is passed to Describe and to found.Add.
                    McpDescribeSpec itemSpec = spec.CloneForNextTarget();
                    JObject item = new JObject { ["familyType"] = typeName };
                    if (wantDm) {
                        try {
                            // Design Master is looked up by the type's name string, not by the
                            // FamilyType object.
                            JObject dm = FamilyEditService.Describe(doc, typeName, itemSpec);
                            item["designMaster"] = StripHeader(dm);
                        } catch (McpException ex) when (ex.Code == -32602) {
                            // A caller error is passed on, not reported as "Design Master could not be read".
                            throw;
                        } catch (McpException ex) {
                            // Design Master could not be read: reported per type, while revitParameters and the
                            // header remain valid.
                            JToken kind = (ex.ErrorData as JObject)?["kind"]?.DeepClone();
                            // The failure kind is copied from the exception's ErrorData when that
                            // is a JObject holding "kind". Otherwise it falls back to
                            // "DesignMasterUnavailable".
                            item["designMasterUnavailable"] = new JObject { ["kind"] = kind ?? (JToken)"DesignMasterUnavailable", ["message"] = ex.Message,
                                ["note"] = "Design Master's per-type fields could not be read for this family, so only `revitParameters` is populated. The Revit parameter table is unaffected — it needs no Design Master setup." };
                        }
                    }
                    // The parameter table receives the whole args object, so the
                    // requestedParameters already checked by Validate shape what it returns.
                    if (wantParams) item["revitParameters"] = FamilyParameterTable.Build(doc, target, args);
                    found.Add(item, itemSpec);
                }
                // Items are listed under "types", and the last argument is the hint text passed to
                // ToJson.
                JObject env = found.ToJson("types", spec, "Pass fewer familyTypes, or add fieldKeys so each type costs less.");
                // Header entries are written after ToJson, so they overwrite any top-level keys of
                // the same name.
                foreach (var kv in FamilyManagerCommon.Header(doc)) env[kv.Key] = kv.Value;
                // The type inventory is listed once, at the top level.
                env["availableFamilyTypes"] = FamilyManagerCommon.TypesJson(doc);
                fdd.AttachWarnings(env);
                return env;
            });
        }

        /// <summary>Removes keys already carried by the composite's own header/selection fields, keeping the per-type fields.</summary>
        private static JObject StripHeader(JObject dm) {
            // A null Design Master result becomes an empty object, so the item still gets a
            // "designMaster" key.
            if (dm == null) return new JObject();
            // The keys are removed from dm in place, and the same object is returned. They are the
            // ones the item or the envelope already carries once.
            foreach (string k in new[] { "familyDocument", "ownerFamilyName", "familyType", "familyTypes", "availableFamilyTypes", "detail", "count", "totalCount" }) dm.Remove(k);
            return dm;
        }
    }
}
