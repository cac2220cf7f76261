/*
 * Reads and writes fire-alarm circuits for MCP calls by loading each circuit into an Edit Circuits
 * view model, set up the way the one-line dialog sets it up for a single circuit. DescribeMany and
 * SetMany both send their ids through Resolve, which sorts unknown ids, non-circuits and circuits
 * without a panel into reject buckets, then work on the remaining circuits inside shared cache
 * scopes. A describe runs in a transaction group that it ends by rolling back. A set nests one
 * group per circuit inside one group for the call, so the call leaves one undo entry.
 * BuildDescription builds the JSON that both paths return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.CircuitEdit
{
    /// <summary>
    /// describe_circuit / set_circuit: a fire-alarm circuit's fields, read and written through the
    /// Edit Circuits window's own view model (CircuitFieldRegistry), with its riser graphics
    /// (RiserGraphicsService). The same shape as PanelEditFireService.
    /// </summary>
    internal static class CircuitEditService
    {
        /// <summary>
        /// The identity keys are the four keys BuildDescription writes beside the fields.
        /// </summary>
        static readonly FieldEngineOptions Opts = new()
        {
            TargetNoun = "circuit",
            DescribeToolName = "describe_circuit",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "circuitId", "circuitNumber", "panelId", "panelName" },
        };

        /// <summary>Description of many circuits in one call; unknown ids are reported in notFoundCircuitIds.</summary>
        public static JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> circuitIds, McpDescribeSpec spec = null, int maxResults = 50)
        {
            // A null spec means a default describe.
            spec ??= new McpDescribeSpec();
            Document doc = uidoc.Document;
            McpDescribeCollection col = new();
            List<ElectricalSystem> resolved = Resolve(doc, circuitIds, (bucket, id, reason) => col.Reject(bucket, id, reason));
            col.ResolvedCount = resolved.Count;

            McpWriteScope report = null;
            // report is declared outside the using so that its warnings can still be attached to
            // the result after the scopes are disposed.
            using (report = new McpWriteScope(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (ElectricalSystem es in resolved)
                {
                    // Once the collection reports it is full for maxResults, the rest of the
                    // resolved circuits are left undescribed.
                    if (col.IsFull(maxResults)) break;
                    // Each circuit gets its own clone of the spec, so state kept for one target
                    // does not carry over to the next.
                    McpDescribeSpec itemSpec = spec.CloneForNextTarget();
                    col.Add(DescribeOne(uidoc, es, itemSpec), itemSpec);
                }
            }
            JObject result = col.ToJson("circuits", spec, "Pass fewer circuitIds, or add fieldKeys so each circuit costs less.");
            report.AttachWarnings(result);
            return result;
        }

        static JObject DescribeOne(UIDocument uidoc, ElectricalSystem es, McpDescribeSpec spec)
        {
            using TransactionGroup group = new(es.Document, "Describe circuit (MCP)");
            // The group is opened only so that it can be rolled back.
            group.Start();
            // A describe only reads: the view model skips its load-time updates.
            EditCircuitsViewModel vm = BuildAndPrimeVm(uidoc, es, loadWithoutUpdate: true);
            JObject prop = BuildDescription(vm, es, spec);
            if (spec.Detail != McpDetailLevel.None)
            {
                // A failure here drops only the riserGraphics key; the field description is still
                // returned.
                try { prop["riserGraphics"] = RiserGraphicsService.DescribeAll(es.Document, es); }
                catch { /* riser graphics are additive */ }
            }
            // Rolling back discards anything that loading the view model or describing the
            // graphics changed in the document.
            group.RollBack();
            return prop;
        }

        /// <summary>
        /// Writes each circuit's fields in its own group inside one group for the call (one undo
        /// entry); recompute recalculates the circuit's lengths and voltage drop afterwards.
        /// </summary>
        public static JObject SetMany(UIDocument uidoc, IReadOnlyList<McpFieldEdit> edits, string response = "compact",
            bool stopOnError = false, bool recompute = false)
        {
            bool compact = FieldEngine.ParseCompactResponse(response);
            // The edit list and the response mode are checked before anything is resolved or
            // opened.
            if (edits == null || edits.Count == 0) throw new McpException(JsonRpcErrors.InvalidParams, "At least one circuit edit is required.");
            if (!compact && edits.Count > 1)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "response='full' re-describes each circuit in full, which is " + edits.Count + " times that here. "
                    + "Use the default compact response and read the result back with describe_circuit.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // With recompute, an edit may have empty fields and then only recalculates its
            // circuit.
            foreach (McpFieldEdit e in edits)
                if (!recompute && (e.Fields == null || !e.Fields.Properties().Any()))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"circuitId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry.");

            Document doc = uidoc.Document;
            McpEditCollection col = new();
            // Ids are deduplicated for resolving, but every edit with a resolved id is kept. Two
            // edits on one circuit are therefore applied in turn, each with a fresh view model.
            var byId = Resolve(doc, edits.Select(e => e.Id).Distinct().ToList(), (bucket, id, reason) => col.Reject(bucket, id, reason))
                .ToDictionary(es => es.Id.GetIdValue());
            var resolved = edits.Where(e => byId.ContainsKey(e.Id)).ToList();
            col.ResolvedCount = resolved.Count;

            using (McpWriteScope scope = new(uidoc.Application, resolved.Count))
            using (SuppressRevitDialogs dialogScope = new(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                using TransactionGroup group = new(doc, "Set circuits (MCP)");
                group.Start();
                bool aborted = false;
                foreach (McpFieldEdit fe in resolved)
                {
                    ElectricalSystem es = byId[fe.Id];
                    JObject one = new() { ["circuitId"] = fe.Id, ["circuitNumber"] = FieldEngine.SafeStr(() => es.CircuitNumber) };
                    // This records how many dialog messages came before this circuit, so that only
                    // the ones caught during its edit are attached to its entry.
                    int dialogBase = dialogScope.InterceptedMessages.Count;
                    using TransactionGroup itemGroup = new(doc, "Set circuit (MCP)");
                    itemGroup.Start();
                    bool itemOpen = false;
                    try
                    {
                        EditCircuitsViewModel vm = BuildAndPrimeVm(uidoc, es, loadWithoutUpdate: false);
                        JArray applied = FieldEngine.ApplyFields(vm, CircuitFieldRegistry.Fields, fe.Fields ?? new JObject(), Opts,
                            v => v.Mcp_ClearUpdatingFieldFlag());
                        if (recompute) vm.Mcp_RecomputeSelectedCircuits();
                        if (!compact) one = BuildDescription(vm, es, McpDetailLevel.Edit);
                        one["applied"] = applied;
                        // After Assimilate, itemOpen turns true. An exception from the later
                        // attach or record steps then skips the rollback of a group that is
                        // already merged into the call's group.
                        itemGroup.Assimilate();
                        itemOpen = true;
                        McpEditCollection.AttachSlice(one, null, 0, dialogScope.InterceptedMessages, dialogBase);
                        col.Succeeded(one);
                    }
                    catch (Exception ex)
                    {
                        // Only the circuit's own group is undone; circuits edited before it stay
                        // applied unless stopOnError aborts the call.
                        if (!itemOpen) { try { itemGroup.RollBack(); } catch { } }
                        McpEditCollection.AttachSlice(one, null, 0, dialogScope.InterceptedMessages, dialogBase);
                        col.Failed(one, ex.Message, (ex as McpException)?.ErrorData);
                        if (stopOnError) { aborted = true; break; }
                    }
                }
                // With stopOnError, one failure rolls back the whole call, including circuits that
                // had succeeded, and the collection marks them all rolled back.
                if (aborted) { try { group.RollBack(); } catch { } col.MarkAllRolledBack(); }
                else group.Assimilate();

                JObject result = col.ToJson("circuits", new JObject
                {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["recompute"] = recompute,
                    ["undo"] = "The whole call is ONE undo entry.",
                });
                scope.AttachWarnings(result);
                return result;
            }
        }

        /// <summary>The circuits among the ids, fed by a panel; the others are rejected by bucket.</summary>
        static List<ElectricalSystem> Resolve(Document doc, IEnumerable<long> ids, Action<string, long, string> reject)
        {
            var resolved = new List<ElectricalSystem>();
            foreach (long id in ids)
            {
                // An id that matches no element goes to notFoundCircuitIds.
                Element e = doc.GetElement(id.MakeElementId());
                if (e == null) { reject("notFoundCircuitIds", id, null); continue; }
                if (e is not ElectricalSystem es)
                {
                    reject("notACircuitIds", id, "Not a circuit. Devices are describe_instance's; panels are describe_fire_panel's.");
                    continue;
                }
                // A circuit with no BaseEquipment is refused because BuildAndPrimeVm needs the
                // panel to build the view model.
                if (es.BaseEquipment == null)
                {
                    reject("notOnAPanelIds", id, "The circuit is not connected to a panel; connect it first.");
                    continue;
                }
                resolved.Add(es);
            }
            return resolved;
        }

        /// <summary>Loads the circuit into the Edit Circuits view model as the one-line dialog opens it for a single circuit.</summary>
        static EditCircuitsViewModel BuildAndPrimeVm(UIDocument uidoc, ElectricalSystem es, bool loadWithoutUpdate)
        {
            FamilyInstance panel = es.BaseEquipment;
            // The view model is built for the circuit's panel and limited to this one circuit. All
            // flags are set before RaisePropertyChanged_all and UpdateCircuitInformation, so those
            // two calls run with them in place.
            EditCircuitsViewModel vm = new(new EditCircuitsModel(uidoc.Document), panel.Id);
            vm.Mcp_LoadWithoutUpdate = loadWithoutUpdate;
            vm.SelectPanels(new List<ElementId> { panel.Id });
            vm.circuitsToLoadOnInit = new List<ElectricalSystem> { es };
            vm.SelectDefaultFirstCircuit = false;
            vm.IsOneLineDialog = true;
            vm.isAfterDeferred = true;
            vm.RaisePropertyChanged_all();
            vm.UpdateCircuitInformation();
            return vm;
        }

        static JObject BuildDescription(EditCircuitsViewModel vm, ElectricalSystem es, McpDescribeSpec spec)
        {
            JObject prop = new()
            {
                ["circuitId"] = es.Id.GetIdValue(),
                ["circuitNumber"] = FieldEngine.SafeStr(() => es.CircuitNumber),
                ["panelId"] = es.BaseEquipment?.Id.GetIdValue(),
                ["panelName"] = FieldEngine.SafeStr(() => es.BaseEquipment?.Name),
                ["fields"] = FieldEngine.DescribeAll(vm, CircuitFieldRegistry.Fields, Opts, spec),
            };
            // The detail label is written only when the circuit is described on its own and not as
            // part of a collection.
            if (!spec.InCollection) prop["detail"] = spec.DetailLabel;
            return spec.AttachReport(prop);
        }
    }
}
