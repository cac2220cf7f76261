/*
 * Creates a voltage-drop schedule for one or more panels at a given point. Inside
 * RevitDispatcher.RunAsync it resolves and checks the target document, and requires at least one
 * panel and a location. The view comes from viewId or falls back to the active drafting view. The
 * optional title, subtitle and note go to ScheduleService.Insert with the VoltageDrop kind.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.ScheduleGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class InsertVoltageDropScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "panelIds and location are required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                var panels = ScheduleToolsShared.ResolvePanels(doc, args, required: true);
                ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(doc, args, required: false);
                XYZ location = ArgParse.ReadPoint(args["location"], "location", required: true);

                return ScheduleService.Insert(uidoc, ScheduleService.ScheduleKind.VoltageDrop,
                    panels, view, location,
                    args.Value<string>("title"), args.Value<string>("subtitle"), args.Value<string>("note"));
            });
        }
    }
}
