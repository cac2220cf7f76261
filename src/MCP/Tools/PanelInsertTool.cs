/*
 * Places a panel graphic on a riser drafting view at a given point. The panelId and the flags are
 * read before dispatch. Inside RevitDispatcher.RunAsync the document is resolved and checked, the
 * id must name a panel, and viewId is mandatory. The values then go to
 * RiserInsertService.PanelInsert.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.RiserGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class PanelInsertTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "panelId, viewId and location are required.");
            long? panelId = args.Value<long?>("panelId");
            if (!panelId.HasValue) throw new McpException(JsonRpcErrors.InvalidParams, "panelId is required.");
            string graphic = args.Value<string>("graphic");
            string graphicType = args.Value<string>("graphicType");
            // Feeders are drawn unless drawFeeders is explicitly false. graphic and graphicType
            // stay null when they are absent.
            bool drawFeeders = args.Value<bool?>("drawFeeders") ?? true;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                FamilyInstance panel = RiserInsertToolsShared.ResolvePanel(doc, panelId.Value);
                ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(doc, args, required: true);
                XYZ location = ArgParse.ReadPoint(args["location"], "location", required: true);

                return RiserInsertService.PanelInsert(uidoc, panel, view, location, graphic, graphicType, drawFeeders);
            });
        }
    }
}
