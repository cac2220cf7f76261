/*
 * Edits an existing schedule's title, subtitle, note, panel list or location. Before dispatch, the
 * arguments must ask for at least one change. Inside RevitDispatcher.RunAsync, the target document
 * is resolved and checked. The schedule, the optional panels and the optional point are then read
 * and handed to ScheduleService.Edit.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.ScheduleGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class EditScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "scheduleId is required.");
            string title = args.Value<string>("title");
            string subtitle = args.Value<string>("subtitle");
            string note = args.Value<string>("note");
            // A panelIds value that is not an array does not count as a panel change.
            bool panelsTouched = args["panelIds"] is JArray || args["panelId"] != null;
            bool locationTouched = args["location"] is JObject;
            if (title == null && subtitle == null && note == null && !panelsTouched && !locationTouched)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "Provide at least one change: title, subtitle, note, panelIds, or location.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                // Any element with this id is accepted. Only a missing scheduleId or a missing
                // element is rejected.
                Element schedule = ScheduleToolsShared.ResolveSchedule(doc, args);
                var panels = ScheduleToolsShared.ResolvePanels(doc, args, required: false);   // null when not touched
                XYZ location = ArgParse.ReadPoint(args["location"], "location", required: false);

                return ScheduleService.Edit(uidoc, schedule, title, subtitle, note, panels, location);
            });
        }
    }
}
