/*
 * Redraws one or more existing circuits on a riser. Inside RevitDispatcher.RunAsync it gathers
 * circuits from circuitIds and circuitId. It takes viewId or the active drafting view, then calls
 * RiserInsertService.UpdateCircuits.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.RiserGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class RedrawRiserCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "circuitId(s) required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                var circuits = RiserInsertToolsShared.ResolveCircuits(uidoc.Document, args);
                ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(uidoc.Document, args, required: false);
                return RiserInsertService.UpdateCircuits(uidoc, circuits, view);
            });
        }
    }
}
