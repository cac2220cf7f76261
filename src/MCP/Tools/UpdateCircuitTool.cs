/*
 * Handles the update-circuit tool call. It rejects null arguments, then runs on the Revit
 * dispatcher, where it resolves the target document and checks its configuration. It then resolves
 * the requested circuits and an existing drafting view, without creating one. The result of
 * RiserInsertService.UpdateCircuits is returned as JSON.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.RiserGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class UpdateCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "circuitId(s) required.");
            return RevitDispatcher.RunAsync((UIApplication uiapp) =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                var circuits = RiserInsertToolsShared.ResolveCircuits(doc, args);
                ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(doc, args, createIfMissing: false);

                return (JToken)RiserInsertService.UpdateCircuits(uidoc, circuits, view);
            });
        }
    }
}
