/*
 * Handles the update-schedule tool call. Arguments are checked before any Revit work is queued.
 * Then, on the Revit dispatcher, it resolves the target document, checks its configuration and
 * updates either one schedule or every schedule for a panel. The chosen branch's service result is
 * returned as JSON.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.ScheduleGeneration;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Exactly one of scheduleId or panelId must be supplied:
    /// - scheduleId: update that one exact schedule id.
    /// - panelId: update every schedule that includes that panel.
    /// </summary>
    internal static class UpdateScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "Provide scheduleId or panelId.");
            long? scheduleId = args.Value<long?>("scheduleId");
            long? panelId = args.Value<long?>("panelId");
            // Equal HasValue flags mean both ids or neither were given, and both cases are
            // rejected with -32602, the JSON-RPC invalid-params code, before anything is
            // dispatched to Revit.
            if (scheduleId.HasValue == panelId.HasValue)
                throw new McpException(-32602,
                    "Provide exactly one of scheduleId (update that one schedule) or panelId (update every schedule that includes the panel).");

            return RevitDispatcher.RunAsync((UIApplication uiapp) =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                if (scheduleId.HasValue)
                {
                    // ResolveSchedule reads the schedule id from args itself, so scheduleId here
                    // only selects the branch.
                    Element schedule = ScheduleToolsShared.ResolveSchedule(doc, args);
                    return (JToken)ScheduleService.UpdateOne(uidoc, schedule);
                }

                FamilyInstance panel = RiserInsertToolsShared.ResolvePanel(doc, panelId.Value);
                return (JToken)ScheduleService.UpdateForPanel(uidoc, panel);
            });
        }
    }
}
