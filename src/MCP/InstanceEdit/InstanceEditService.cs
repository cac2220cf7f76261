/*
 * Serves two operations on placed fire-alarm devices: describing them and writing their fields,
 * both through an EditInstanceViewModel primed the way the window primes it. Ids go through
 * Resolve, which sorts missing ids and non-device ids into rejection buckets. DescribeMany
 * describes each device inside a transaction group that is then rolled back, because priming the
 * view model can write. SetMany nests a group for each device inside one group for the call,
 * applies the fields with FieldEngine.ApplyFields and InstanceFieldRegistry.Fields, and at the end
 * either merges everything or rolls everything back. Both operations run inside the same cache
 * scopes and an McpWriteScope whose warnings are attached to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.InstanceEdit
{
    /// <summary>
    /// describe_instance / set_instance: a placed fire-alarm device's fields, read and written
    /// through the Edit Instance window's own view model (InstanceFieldRegistry), with its riser
    /// graphic (DeviceRiserGraphicsService). The same shape as PanelEditFireService.
    /// </summary>
    internal static class InstanceEditService
    {
        /// <summary>
        /// These keys are properties of the description itself, so a field map that echoes them
        /// back is refused with IdentityKey rather than UnknownField.
        /// </summary>
        static readonly FieldEngineOptions Opts = new()
        {
            TargetNoun = "device",
            DescribeToolName = "describe_instance",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "instanceId", "name", "familyName", "typeName", "category" },
        };

        /// <summary>Description of many devices in one call; unknown ids are reported in notFoundInstanceIds.</summary>
        public static JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> instanceIds, McpDescribeSpec spec = null, int maxResults = 50)
        {
            // A null spec means the default spec.
            spec ??= new McpDescribeSpec();
            Document doc = uidoc.Document;
            McpDescribeCollection col = new();
            List<FamilyInstance> resolved = Resolve(doc, instanceIds, (bucket, id, reason) => col.Reject(bucket, id, reason));
            col.ResolvedCount = resolved.Count;

            // Declared outside the using so that its warnings can still be attached after the
            // scopes have closed.
            McpWriteScope report = null;
            using (report = new McpWriteScope(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                foreach (FamilyInstance fi in resolved)
                {
                    // Stops once the collection reports full for maxResults.
                    if (col.IsFull(maxResults)) break;
                    // Each device gets its own copy of the spec.
                    McpDescribeSpec itemSpec = spec.CloneForNextTarget();
                    col.Add(DescribeOne(uidoc, fi, itemSpec), itemSpec);
                }
            }
            JObject result = col.ToJson("instances", spec, "Pass fewer instanceIds, or add fieldKeys so each device costs less.");
            report.AttachWarnings(result);
            return result;
        }

        static JObject DescribeOne(UIDocument uidoc, FamilyInstance fi, McpDescribeSpec spec)
        {
            // Priming the view model can write; the group is always rolled back.
            using TransactionGroup group = new(fi.Document, "Describe device (MCP)");
            group.Start();
            EditInstanceViewModel vm = BuildAndPrimeVm(uidoc, fi);
            JObject prop = BuildDescription(vm, fi, spec);
            // Riser graphics are left out at detail None, and also when reading them throws.
            if (spec.Detail != McpDetailLevel.None)
            {
                try { prop["riserGraphics"] = DeviceRiserGraphicsService.DescribeAll(fi.Document, fi); }
                catch { /* riser graphics are additive */ }
            }
            group.RollBack();
            return prop;
        }

        /// <summary>
        /// Writes each device's fields in its own group inside one group for the call (one undo
        /// entry); with stopOnError the first failure undoes the whole call.
        /// </summary>
        public static JObject SetMany(UIDocument uidoc, IReadOnlyList<McpFieldEdit> edits, string response = "compact",
            bool stopOnError = false, bool recompute = false)
        {
            // The response argument is checked before anything else, so a bad value fails even
            // when the edits are empty.
            bool compact = FieldEngine.ParseCompactResponse(response);
            if (edits == null || edits.Count == 0) throw new McpException(JsonRpcErrors.InvalidParams, "At least one device edit is required.");
            // A full response is only allowed for a single edit.
            if (!compact && edits.Count > 1)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "response='full' re-describes each device in full, which is " + edits.Count + " times that here. "
                    + "Use the default compact response and read the result back with describe_instance.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // With recompute set, an edit may have no fields; without it, every edit must name at
            // least one field.
            foreach (McpFieldEdit e in edits)
                if (!recompute && (e.Fields == null || !e.Fields.Properties().Any()))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"instanceId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry.");

            Document doc = uidoc.Document;
            McpEditCollection col = new();
            // Each distinct id is resolved once, and edits whose id was rejected are dropped;
            // several edits for the same device are still applied one after another, in the order
            // given.
            var byId = Resolve(doc, edits.Select(e => e.Id).Distinct().ToList(), (bucket, id, reason) => col.Reject(bucket, id, reason))
                .ToDictionary(fi => fi.Id.GetIdValue());
            var resolved = edits.Where(e => byId.ContainsKey(e.Id)).ToList();
            col.ResolvedCount = resolved.Count;

            // The write scope is sized by the number of edits that resolved.
            using (McpWriteScope scope = new(uidoc.Application, resolved.Count))
            using (SuppressRevitDialogs dialogScope = new(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                using TransactionGroup group = new(doc, "Set devices (MCP)");
                group.Start();
                bool aborted = false;
                foreach (McpFieldEdit fe in resolved)
                {
                    FamilyInstance fi = byId[fe.Id];
                    JObject one = new() { ["instanceId"] = fe.Id, ["name"] = FieldEngine.SafeStr(() => fi.Name) };
                    // The number of dialog messages before this device is passed to AttachSlice as
                    // its starting point, so messages from earlier devices are kept apart from
                    // this one's.
                    int dialogBase = dialogScope.InterceptedMessages.Count;
                    using TransactionGroup itemGroup = new(doc, "Set device (MCP)");
                    itemGroup.Start();
                    // Becomes true once the device's group has been merged, so the catch below
                    // does not try to roll it back.
                    bool itemOpen = false;
                    try
                    {
                        EditInstanceViewModel vm = BuildAndPrimeVm(uidoc, fi);
                        JArray applied = FieldEngine.ApplyFields(vm, InstanceFieldRegistry.Fields, fe.Fields ?? new JObject(), Opts,
                            v => v.Mcp_ClearUpdatingFieldFlag());
                        // As the window does when it closes: the device's one-line circuits follow the edit.
                        vm.UpdateOneLineCircuitsAndDevices();
                        // A full response replaces the short entry with the device's full
                        // description, which then gets "applied".
                        if (!compact) one = BuildDescription(vm, fi, McpDetailLevel.Edit);
                        one["applied"] = applied;
                        itemGroup.Assimilate();
                        itemOpen = true;
                        McpEditCollection.AttachSlice(one, null, 0, dialogScope.InterceptedMessages, dialogBase);
                        col.Succeeded(one);
                    }
                    catch (Exception ex)
                    {
                        // A failure rolls back only this device's writes, and any error from that
                        // rollback is ignored; without stopOnError the loop goes on to the next
                        // device.
                        if (!itemOpen) { try { itemGroup.RollBack(); } catch { } }
                        McpEditCollection.AttachSlice(one, null, 0, dialogScope.InterceptedMessages, dialogBase);
                        col.Failed(one, ex.Message, (ex as McpException)?.ErrorData);
                        if (stopOnError) { aborted = true; break; }
                    }
                }
                // An abort rolls back the whole call, including devices that had already
                // succeeded, and marks every entry as rolled back.
                if (aborted) { try { group.RollBack(); } catch { } col.MarkAllRolledBack(); }
                else group.Assimilate();

                JObject result = col.ToJson("instances", new JObject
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

        /// <summary>The fire-alarm devices among the ids; the others are rejected by bucket.</summary>
        static List<FamilyInstance> Resolve(Document doc, IEnumerable<long> ids, Action<string, long, string> reject)
        {
            // The devices keep the order of the ids, and every rejected id is reported through the
            // callback.
            var resolved = new List<FamilyInstance>();
            foreach (long id in ids)
            {
                Element e = doc.GetElement(id.MakeElementId());
                if (e == null) { reject("notFoundInstanceIds", id, null); continue; }
                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
                // Elements that yield no family instance, and instances that are not fire devices,
                // both go to the notADeviceIds bucket.
                if (fi == null || !DistributionEquipment.IsFireDevice(fi))
                {
                    reject("notADeviceIds", id, "Not a fire-alarm device. Panels are describe_fire_panel's; circuits are describe_circuit's.");
                    continue;
                }
                resolved.Add(fi);
            }
            return resolved;
        }

        /// <summary>Loads the device into the Edit Instance view model as the window does once it has loaded.</summary>
        static EditInstanceViewModel BuildAndPrimeVm(UIDocument uidoc, FamilyInstance fi)
        {
            // The view model is built for this single device; the loaded flag is set before
            // SelectionChanged is called.
            EditInstanceViewModel vm = new(new List<ElementId> { fi.Id }, new EditInstanceModel(uidoc.Document));
            vm.isWPFLoaded = true;
            vm.SelectionChanged();
            return vm;
        }

        static JObject BuildDescription(EditInstanceViewModel vm, FamilyInstance fi, McpDescribeSpec spec)
        {
            JObject prop = new()
            {
                ["instanceId"] = fi.Id.GetIdValue(),
                ["name"] = FieldEngine.SafeStr(() => fi.Name),
                ["familyName"] = FieldEngine.SafeStr(() => fi.Symbol?.FamilyName),
                ["typeName"] = FieldEngine.SafeStr(() => fi.Symbol?.Name),
                ["category"] = FieldEngine.SafeStr(() => fi.Category?.Name),
                ["fields"] = FieldEngine.DescribeAll(vm, InstanceFieldRegistry.Fields, Opts, spec),
            };
            // Only a standalone description carries its own detail label.
            if (!spec.InCollection) prop["detail"] = spec.DetailLabel;
            return spec.AttachReport(prop);
        }
    }
}
