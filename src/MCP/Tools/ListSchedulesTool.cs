using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.MCP.ScheduleGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// MCP tool weldevia_list_schedules. Enumerates the DM schedules in a project,
    /// optionally narrowed to one panel and/or one kind (scheduleType).
    /// </summary>
    internal static class ListSchedulesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Both filters are optional; a missing panelId stays null and is passed on unchanged
            // to List.
            long? panelId = (args as JToken)?.Value<long?>("panelId");
            // The kind is parsed before dispatching, so a bad scheduleType is handled without
            // touching Revit.
            var kind = ScheduleService.ParseKind(args?.Value<string>("scheduleType"));
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return (JToken)ScheduleService.List(uidoc.Document, panelId, kind);
            });
        }
    }
}
