/*
 * Checks a recalculation request, then runs it in two phases through AsyncToolRunner. The first
 * phase resolves the document, checks its configuration and, for a part run, the panel. The second
 * runs CalculateRunner under an undo name and shapes the reply. The phases share doc and panel
 * through captured locals, so the second relies on the first having set them.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// MCP tool weldevia_recalculate, the one the edit tools' messages send the agent to: runs the
    /// project's calculation through <see cref="CalculateRunner"/>, for the whole project or (with
    /// panelId) for one panel and what it feeds, as Update Whole / Part of Project do.
    /// </summary>
    internal static class RecalculateTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? panelId = args.Value<long?>("panelId");
            // The scope defaults from panelId: given panelId and no scope gives part, neither
            // gives whole. An explicit whole with a panelId is accepted, and the panel is then
            // never resolved, so the run gets a null panel.
            string scope = args.Value<string>("scope") ?? (panelId.HasValue ? CalculateRunner.ScopePart : CalculateRunner.ScopeWhole);
            if (scope != CalculateRunner.ScopeWhole && scope != CalculateRunner.ScopePart)
                throw new McpException(JsonRpcErrors.InvalidParams, $"Unknown scope '{scope}'. Use 'whole' or 'part'.", new JObject { ["kind"] = "UnknownScope" });
            // Both argument checks happen before anything reaches Revit, so bad arguments fail at
            // once.
            if (scope == CalculateRunner.ScopePart && !panelId.HasValue)
                throw new McpException(JsonRpcErrors.InvalidParams, "scope 'part' needs panelId.", new JObject { ["kind"] = "MissingPanelId" });

            Document doc = null;
            FamilyInstance panel = null;
            return AsyncToolRunner.StartAsync("recalculate", null, uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                doc = uidoc.Document;
                if (scope == CalculateRunner.ScopePart)
                {
                    // A null kind means the panel passed. NotFound maps to the not-found error,
                    // and any other kind maps to invalid params, with the kind kept in the error
                    // data.
                    string kind = CalculateRunner.ValidatePanel(doc, panelId.Value, McpServerHost.Product, out panel, out string message);
                    if (kind != null)
                        throw new McpException(kind == "NotFound" ? JsonRpcErrors.NotFound : JsonRpcErrors.InvalidParams, message, new JObject { ["kind"] = kind });
                }
                return doc;
            }, uiapp =>
            {
                string undoName = scope == CalculateRunner.ScopeWhole ? "Update Whole Project" : "Update Part of Project";
                // The undo name matches the scope, so the user sees the same entry that the
                // matching menu command would leave.
                CalculateRunner.Result result = CalculateRunner.Run(uiapp, doc, scope, panel, true, undoName, "mcp");
                // A failed run reports the runner's error kind and warnings; the message falls
                // back to a fixed text when no exception was kept.
                if (!result.Success)
                    throw new McpException(JsonRpcErrors.RevitApiFailed, result.Exception?.Message ?? "The calculation failed.",
                        new JObject { ["kind"] = result.ErrorKind, ["warnings"] = new JArray(result.Warnings) });
                return new JObject
                {
                    ["scope"] = result.Scope,
                    ["panelId"] = result.PanelId,
                    ["durationMs"] = result.DurationMs,
                    ["warnings"] = new JArray(result.Warnings),
                    ["notModifiable"] = new JArray(result.NotModifiable.Select(n => new JObject { ["elementId"] = n.ElementId, ["name"] = n.Name, ["owner"] = n.Owner })),
                };
            }, null);
        }
    }
}
