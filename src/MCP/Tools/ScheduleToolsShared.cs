using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared arg handling for the FireBIM schedule tools (insert/edit battery &amp; voltage-drop
    /// schedules): panel-list resolution and schedule resolution.
    /// </summary>
    internal static class ScheduleToolsShared
    {
        /// <summary>panelIds (array) + optional panelId -> the panel/FACP FamilyInstances they
        /// name; null when none are given and they are not required.</summary>
        public static List<FamilyInstance> ResolvePanels(Document doc, JObject args, bool required)
        {
            var ids = new List<long>();
            // `args` is null-tolerant here, unlike the riser helper, because callers may pass
            // none.
            if (args?["panelIds"] is JArray arr)
                foreach (JToken t in arr)
                {
                    if (!long.TryParse(t?.ToString(), out long id))
                        throw new McpException(JsonRpcErrors.InvalidParams,
                            $"panelIds entry '{t}' is not a panel ElementId (Int64).");
                    ids.Add(id);
                }
            long? single = args?.Value<long?>("panelId");
            if (single.HasValue) ids.Add(single.Value);
            ids = ids.Distinct().ToList();
            if (ids.Count == 0)
            {
                // Returning null rather than an empty list is what lets edit callers tell "leave
                // panels as they are" apart from a change.
                if (!required) return null;
                throw new McpException(JsonRpcErrors.InvalidParams, "panelIds is required (at least one FireBIM panel / FACP).");
            }
            // Panels go through the riser resolver, so the error kinds NotFound and NotAPanel
            // match the riser tools.
            return ids.Select(id => RiserInsertToolsShared.ResolvePanel(doc, id)).ToList();
        }

        /// <summary>scheduleId -> the schedule element (contract -32002 NotFound on a miss).</summary>
        public static Element ResolveSchedule(Document doc, JObject args)
        {
            long? id = args?.Value<long?>("scheduleId");
            if (!id.HasValue)
                throw new McpException(JsonRpcErrors.InvalidParams, "scheduleId is required.");
            // Any element type is accepted; this method does not check that it is a schedule.
            Element elem = doc.GetElement(id.Value.MakeElementId());
            if (elem is null)
                throw new McpException(JsonRpcErrors.NotFound, $"scheduleId {id.Value} not found.",
                    new JObject { ["kind"] = "NotFound" });
            return elem;
        }
    }
}
