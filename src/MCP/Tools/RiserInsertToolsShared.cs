/*
 * Turns JSON arguments into checked Revit objects for the riser tools. Each resolver fetches an
 * element by id. When the element is missing or of the wrong type, it throws McpException with the
 * NotFound code and a kind tag. List resolvers merge an array with a single id, drop duplicates
 * and resolve each one. Malformed or missing inputs raise InvalidParams instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.RiserGeneration;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Code shared by the FireBIM riser-graphics write tools (insert_panel, insert_circuit,
    /// modify_circuit) and the edit_riser mode: element resolution with the -32002
    /// NotFound / NotAPanel / NotACircuit / NotADraftingView contract, draft-view
    /// resolution, and the wrapDirection enum.
    /// </summary>
    internal static class RiserInsertToolsShared
    {
        /// <summary>
        /// Used only in the not-a-panel error message.
        /// </summary>
        private const string PanelNoun = "FireBIM panel / FACP";

        /// <summary>Resolve a panel ElementId -> the FireBIM panel / FACP FamilyInstance.</summary>
        public static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            Element elem = doc.GetElement(panelId.MakeElementId());
            if (elem is null)
                throw new McpException(JsonRpcErrors.NotFound, $"panelId {panelId} not found.",
                    new JObject { ["kind"] = "NotFound" });
            // The helper may yield null, and null is then treated as not a panel.
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(elem);
            // A missing element and a non-panel share the NotFound code; the kind field tells them
            // apart. An instance passes if either IsPanel or IsFirePanel accepts it.
            if (fi is null || (!DistributionEquipment.IsPanel(fi) && !DistributionEquipment.IsFirePanel(fi)))
                throw new McpException(JsonRpcErrors.NotFound,
                    $"panelId {panelId} ('{elem.Name}') is not a {PanelNoun}.",
                    new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        /// <summary>Resolve a circuit ElementId -> the ElectricalSystem.</summary>
        public static ElectricalSystem ResolveCircuit(Document doc, long circuitId)
        {
            Element elem = doc.GetElement(circuitId.MakeElementId());
            if (elem is null)
                throw new McpException(JsonRpcErrors.NotFound, $"circuitId {circuitId} not found.",
                    new JObject { ["kind"] = "NotFound" });
            // Only ElectricalSystem elements pass. Any other element type is reported as
            // NotACircuit.
            if (elem is not ElectricalSystem es)
                throw new McpException(JsonRpcErrors.NotFound,
                    $"circuitId {circuitId} ('{elem.Name}') is not a circuit (ElectricalSystem).",
                    new JObject { ["kind"] = "NotACircuit" });
            return es;
        }

        /// <summary>circuitIds (array) + optional circuitId -> resolved ElectricalSystems.</summary>
        public static List<ElectricalSystem> ResolveCircuits(Document doc, JObject args)
        {
            var ids = new List<long>();
            if (args["circuitIds"] is JArray arr)
                foreach (JToken t in arr)
                {
                    // Each entry is parsed from its text form, so both 12 and "12" are accepted. A
                    // JSON null or a non-numeric entry aborts the whole call.
                    if (!long.TryParse(t?.ToString(), out long id))
                        throw new McpException(JsonRpcErrors.InvalidParams,
                            $"circuitIds entry '{t}' is not a circuit ElementId (Int64).");
                    ids.Add(id);
                }
            // The single id is added after the array entries. With circuitIds [12, 15] and
            // circuitId 12 the list becomes 12, 15, 12, and Distinct leaves 12 and 15.
            long? single = args.Value<long?>("circuitId");
            if (single.HasValue) ids.Add(single.Value);
            ids = ids.Distinct().ToList();
            if (ids.Count == 0)
                throw new McpException(JsonRpcErrors.InvalidParams, "Provide circuitId or circuitIds (at least one circuit).");
            // Resolution stops at the first id that is missing or is not a circuit, so a partly
            // bad list returns nothing.
            return ids.Select(id => ResolveCircuit(doc, id)).ToList();
        }

        /// <summary>viewId -> drafting view; optional (required=false) falls back to the
        /// active view when it is a drafting view.</summary>
        public static ViewDrafting ResolveDraftingView(Document doc, JObject args, bool required)
        {
            long? id = args?.Value<long?>("viewId");
            if (!id.HasValue)
            {
                // With no viewId, optional callers get the active view if it is a drafting view,
                // and otherwise an InvalidParams error tagged NotADraftingView. Required callers
                // get InvalidParams with no kind.
                if (!required && doc.ActiveView is ViewDrafting active) return active;
                if (!required)
                    throw new McpException(JsonRpcErrors.InvalidParams,
                        "The active view is not a drafting view; pass viewId (a drafting view — see list_views viewType='DraftingView').",
                        new JObject { ["kind"] = "NotADraftingView" });
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "viewId is required (a drafting view — see list_views viewType='DraftingView').");
            }
            Element elem = doc.GetElement(id.Value.MakeElementId());
            // A viewId that names no element also fails here, because null does not match
            // ViewDrafting. It is reported under NotFound with kind NotADraftingView.
            if (elem is not ViewDrafting vd)
                throw new McpException(JsonRpcErrors.NotFound,
                    $"viewId {id.Value} is not a drafting view. Riser diagrams are drawn on drafting views only.",
                    new JObject { ["kind"] = "NotADraftingView" });
            return vd;
        }

        /// <summary>"up"/"down" -> true/false; required=false allows absence (null).</summary>
        public static bool? ReadWrapDirection(JObject args, bool required)
        {
            string d = args.Value<string>("wrapDirection");
            // Blank or whitespace-only values count as absent, so an optional call returns null
            // for them.
            if (string.IsNullOrWhiteSpace(d))
            {
                if (required) throw new McpException(JsonRpcErrors.InvalidParams, "wrapDirection is required ('up' or 'down').");
                return null;
            }
            // Matching trims the value and ignores case: " UP " gives true and "Down" gives false.
            switch (d.Trim().ToLowerInvariant())
            {
                case "up":   return true;
                case "down": return false;
                default: throw new McpException(JsonRpcErrors.InvalidParams, "wrapDirection must be 'up' or 'down'.");
            }
        }
    }
}
