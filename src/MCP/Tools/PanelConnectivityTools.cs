/*
 * Answers two tool calls by walking the panel feed graph from one start panel: downward through
 * the panels it feeds, or upward through the panels that feed it. The result comes back as nested
 * JSON. Each ExecuteAsync reads panelId and the optional maxDepth, then hands the walk to
 * RevitDispatcher so every model read runs on Revit's thread. Both walks have the same shape: a
 * recursive Build carries one visited set of element ids and one running count, passed by ref
 * through every level, and labels each node with the feeder circuit that joins it to the panel it
 * was reached from.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Downward traversal from a starting panel, recursing through every
    /// level of connected downstream panels.
    /// </summary>
    internal static class GetDownstreamPanelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? panelIdArg = args.Value<long?>("panelId");
            // A missing or JSON-null panelId is refused with invalid params before any work is
            // queued for Revit.
            if (!panelIdArg.HasValue) throw new McpException(-32602, "panelId is required.");
            long panelId = panelIdArg.Value;
            // Absent, zero or negative means no depth limit. With maxDepth 2, depth 1 lists the
            // direct children, depth 2 their children, and depth 3 returns an empty array.
            int maxDepth = args.Value<int?>("maxDepth") ?? 0;

            return RevitDispatcher.RunAsync<JToken>((UIApplication uiapp) =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                FamilyInstance panel = PanelConnectivityShared.ResolvePanel(doc, panelId);

                // The start panel is seeded into visited, so a loop that leads back to it is
                // flagged alreadyVisited instead of being expanded again.
                var visited = new HashSet<long> { panel.Id.GetIdValue() };
                int total = 0;
                // total is shared by reference across all recursion levels, so downstreamCount
                // covers nodes at every depth, including repeat nodes.
                JArray downstream = Build(panel, visited, maxDepth, 1, ref total);

                return new JObject
                {
                    ["panelId"] = panel.Id.GetIdValue(),
                    ["name"] = PanelConnectivityShared.PanelName(panel),
                    ["downstreamCount"] = total,
                    ["downstream"] = downstream
                };
            });
        }

        private static JArray Build(FamilyInstance panel, HashSet<long> visited, int maxDepth,
            int depth, ref int total)
        {
            var arr = new JArray();
            // Hitting the limit gives an empty array, the same as a panel that feeds nothing, so
            // the reply does not tell the two cases apart.
            if (maxDepth > 0 && depth > maxDepth) return arr;

            List<FamilyInstance> downstream;
            // A failed lookup empties only this branch; the rest of the tree is still returned.
            try { downstream = DistributionEquipment.FindDownstreamPanels(panel); }
            catch { return arr; }
            if (downstream == null) return arr;

            foreach (var d in downstream)
            {
                if (d == null || !d.IsValidObject) continue;
                long id = d.Id.GetIdValue();
                // The feeder is searched on the child and must have the current panel as base
                // equipment. When none matches, viaCircuitId and circuitNumber are both JSON null.
                ElectricalSystem feeder = PanelConnectivityShared.ConnectingFeeder(d, panel);
                var node = new JObject
                {
                    ["panelId"] = id,
                    ["name"] = PanelConnectivityShared.PanelName(d),
                    ["viaCircuitId"] = feeder != null ? (JToken)feeder.Id.GetIdValue() : JValue.CreateNull(),
                    ["circuitNumber"] = PanelConnectivityShared.CircuitNumber(feeder)
                };
                // Counted before the visited check, so a panel reached along two paths counts
                // twice.
                total++;
                if (visited.Contains(id))
                {
                    // Cycle guard: a ring/loop topology could revisit a panel.
                    node["alreadyVisited"] = true;
                }
                else
                {
                    // Marked before recursing, so a panel reachable along several paths is
                    // expanded only under the first path met. Later occurrences carry
                    // alreadyVisited and no children.
                    visited.Add(id);
                    node["downstream"] = Build(d, visited, maxDepth, depth + 1, ref total);
                }
                arr.Add(node);
            }
            return arr;
        }
    }

    /// <summary>
    /// Upward traversal from a starting panel, recursing through every
    /// level of connected upstream panels.
    /// </summary>
    internal static class GetUpstreamPanelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            long? panelIdArg = args.Value<long?>("panelId");
            if (!panelIdArg.HasValue) throw new McpException(-32602, "panelId is required.");
            long panelId = panelIdArg.Value;
            int maxDepth = args.Value<int?>("maxDepth") ?? 0;

            return RevitDispatcher.RunAsync<JToken>((UIApplication uiapp) =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                FamilyInstance panel = PanelConnectivityShared.ResolvePanel(doc, panelId);

                var visited = new HashSet<long> { panel.Id.GetIdValue() };
                int total = 0;
                // Same walk as the downstream tool, with the same depth limit and shared count,
                // mirrored upward.
                JArray upstream = Build(panel, visited, maxDepth, 1, ref total);

                return new JObject
                {
                    ["panelId"] = panel.Id.GetIdValue(),
                    ["name"] = PanelConnectivityShared.PanelName(panel),
                    ["upstreamCount"] = total,
                    ["upstream"] = upstream
                };
            });
        }

        private static JArray Build(FamilyInstance panel, HashSet<long> visited, int maxDepth,
            int depth, ref int total)
        {
            var arr = new JArray();
            if (maxDepth > 0 && depth > maxDepth) return arr;

            List<FamilyInstance> upstream;
            try { upstream = DistributionEquipment.FindUpstreamPanels(panel); }
            catch { return arr; }
            if (upstream == null) return arr;

            foreach (var u in upstream)
            {
                if (u == null || !u.IsValidObject) continue;
                long id = u.Id.GetIdValue();
                // The arguments are reversed from the downstream walk: the feeder belongs to the
                // current panel, and its base equipment must be the upstream panel u.
                ElectricalSystem feeder = PanelConnectivityShared.ConnectingFeeder(panel, u);
                var node = new JObject
                {
                    ["panelId"] = id,
                    ["name"] = PanelConnectivityShared.PanelName(u),
                    ["viaCircuitId"] = feeder != null ? (JToken)feeder.Id.GetIdValue() : JValue.CreateNull(),
                    ["circuitNumber"] = PanelConnectivityShared.CircuitNumber(feeder)
                };
                // As downstream, a panel met again is counted and flagged but not expanded.
                total++;
                if (visited.Contains(id))
                {
                    // Cycle guard: a ring/loop topology could revisit a panel.
                    node["alreadyVisited"] = true;
                }
                else
                {
                    visited.Add(id);
                    node["upstream"] = Build(u, visited, maxDepth, depth + 1, ref total);
                }
                arr.Add(node);
            }
            return arr;
        }
    }
}
