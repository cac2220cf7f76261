/*
 * Validates that exactly one of scheduleId or panelId is given, then, through the Revit
 * dispatcher, resolves the target document, checks its DM setup and refreshes either that one
 * schedule or every schedule holding the panel. Argument errors are thrown before dispatching, so
 * bad input never reaches Revit.
 */
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.MCP.ScheduleGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// MCP tool weldevia_redraw_schedule. Updates the existing DM schedule(s): either the one
    /// schedule given by scheduleId, or every schedule that includes the panel given by panelId.
    /// </summary>
    internal static class RedrawScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "Provide scheduleId or panelId.");
            long? scheduleId = args.Value<long?>("scheduleId");
            long? panelId = args.Value<long?>("panelId");
            // Comparing the two HasValue flags rejects both "neither" and "both"; for example,
            // scheduleId=5 with panelId=7 gives true==true and fails with -32602.
            if ((scheduleId.HasValue) == (panelId.HasValue))
                throw new McpException(-32602,
                    "Provide exactly one of scheduleId (update that one schedule) or panelId (update every schedule that includes the panel).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Autodesk.Revit.DB.Document doc = uidoc.Document;

                if (scheduleId.HasValue)
                {
                    // The schedule is resolved from args again rather than from the scheduleId
                    // read above.
                    Autodesk.Revit.DB.Element scheduleElement = ScheduleToolsShared.ResolveSchedule(doc, args);
                    return (JToken)ScheduleService.UpdateOne(uidoc, scheduleElement);
                }
                else
                {
                    Autodesk.Revit.DB.FamilyInstance panel = RiserInsertToolsShared.ResolvePanel(doc, panelId.Value);
                    return (JToken)ScheduleService.UpdateForPanel(uidoc, panel);
                }
            });
        }
    }
}
