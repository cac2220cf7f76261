/*
 * Exposes fire panels and FACPs to tool calls: describing many by id, setting their fields in
 * batches, and reading, listing and writing each panel's riser graphic. The describe and set paths
 * both turn ids into panel family instances first, rejecting missing or non-panel ids, and then
 * work inside nested cache scopes. For each panel they build a primed edit view model and pass it,
 * with the panel field registry and the shared options, to FieldEngine. Describe runs each panel
 * inside a transaction group that is rolled back, while set nests one child group per panel inside
 * an outer group that becomes a single undo entry. The riser graphic methods resolve a caller's
 * graphic reference against the document's riser graphic list, then write the mode, file and type
 * onto the panel's element info in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using MCPErrorCode = ZallaNix.MCP.JsonRpcErrors;

namespace ZallaNix.MCP.PanelEditFire {

    #region Panel / FACP editing
    /// <summary>
    /// Batch describe and set for panels, plus single-panel resolution and view-model priming that
    /// other callers can reuse.
    /// </summary>
    static internal class PanelEditFireService {

        /// <summary>
        /// Shared options for every FieldEngine call here; IdentityKeys matches,
        /// case-insensitively, the five identity properties BuildDescription writes beside
        /// "fields", and StandardHiddenSections names the "circuitLengths" and "riser" sections for
        /// the engine.
        /// </summary>
        static readonly FieldEngineOptions Opts = new() {
            TargetNoun = "panel",
            DescribeToolName = "describe_fire_panel",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "panelId", "name", "familyName", "typeName", "category"
            },
            StandardHiddenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "circuitLengths", "riser"
            }
        };

        // -------------------------------------------------------------------- describe (batch)

        /// <summary>Description of many panels/FACPs in one call; unknown ids reported in notFoundPanelIds.</summary>
        static public JObject DescribeMany(UIDocument uidoc, IReadOnlyList<long> panelIds,
                                           McpDescribeSpec spec = null, int maxResults = 50) {
            // A null spec becomes a fresh default spec, so the clone and ToJson calls below never
            // see null.
            spec ??= new McpDescribeSpec();
            Document doc = uidoc.Document;
            McpDescribeCollection col = new();
            List<FamilyInstance> resolved = new();
            // Ids are resolved in input order and are not de-duplicated, so an id passed twice is
            // described twice; rejected ids never reach the transaction work below.
            foreach (long id in panelIds) {
                Element e = doc.GetElement(id.MakeElementId());
                if (e == null) {
                    col.Reject("notFoundPanelIds", id);
                    continue;
                }
                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
                if (fi == null || !(DistributionEquipment.IsPanel(fi) || DistributionEquipment.IsFirePanel(fi))) {
                    col.Reject("notAPanelIds", id, "Not a FireBIM panel / FACP. Devices are describe_instance's; circuits are describe_circuit's.");
                    continue;
                }
                resolved.Add(fi);
            }
            // This counts every accepted panel before the maxResults cap, so it can exceed the
            // number of panels actually described.
            col.ResolvedCount = resolved.Count;

            // The scope variable is declared outside the using so it is still reachable after
            // disposal, when its warnings are attached to the finished result.
            McpWriteScope report = null;
            using (report = new McpWriteScope(uidoc.Application, 1)) {
            // The caches are opened once around the whole loop so every panel shares them, and
            // they are disposed in reverse order when the loop ends.
            using (new DMUtil.WorkeshareCaches()) {
            using (new OneLineDiagram.Caches()) {
            using (new DistributionEquipment.Caches(true)) {
            using (new ElementInfo.FamilyInfoCache()) {
                foreach (FamilyInstance fi in resolved) {
                    // Once the collection reports itself full for maxResults, the loop stops and
                    // the remaining resolved panels are left undescribed.
                    if (col.IsFull(maxResults)) break;
                    // Each panel gets its own clone of the spec, and the same clone goes to both
                    // DescribeOne and col.Add, so per-target state from one panel never carries
                    // into the next.
                    McpDescribeSpec itemSpec = spec.CloneForNextTarget();
                    col.Add(DescribeOne(uidoc, fi, itemSpec), itemSpec);
                }
            }}}}
            }

            JObject result = col.ToJson("panels", spec, "Pass fewer panelIds, or add fieldKeys so each panel costs less.");
            report.AttachWarnings(result);
            return result;
        }

        /// <summary>
        /// Loads and describes one panel inside a transaction group that is always rolled back, so
        /// whatever loading or describing commits is undone before the result is returned.
        /// </summary>
        static JObject DescribeOne(UIDocument uidoc, FamilyInstance fi, McpDescribeSpec spec) {
            using TransactionGroup describeGroup = new(fi.Document, "Describe panel (MCP)");
            describeGroup.Start();
            EditPanelDeviceViewModel vm = BuildAndPrimeVm(uidoc, fi.Id.GetIdValue());
            JObject prop = BuildDescription(vm, fi, spec);
            // Skipped entirely at detail "none".
            if (spec.Detail != McpDetailLevel.None) {
                // A riser graphics failure is swallowed, which only leaves "riserGraphics" out of
                // this panel's description.
                try { prop["riserGraphics"] = PanelRiserGraphicsService.DescribeAll(uidoc, fi); }
                catch { /* riser graphics are additive — never sink the whole panel description over them */ }
            }
            // The rollback happens before return on the normal path; if anything above throws, the
            // using disposes the still-open group instead.
            describeGroup.RollBack();
            return prop;
        }

        // -------------------------------------------------- batched mutation: panel/FACP fields

        static public JObject SetMany(UIDocument uidoc, IReadOnlyList<McpFieldEdit> edits,
                                      string recalc = null, string response = "compact",
                                      bool stopOnError = false) {
            // Compact is the default; a full response re-describes every edited panel, so it is
            // only accepted for a single edit.
            bool compact = FieldEngine.ParseCompactResponse(response);
            if (edits == null || edits.Count == 0) throw new McpException(MCPErrorCode.InvalidParams, "At least one panel edit is required.");
            if (!compact && edits.Count > 1)
                throw new McpException(MCPErrorCode.InvalidParams,
                    "response='full' re-describes each panel in full, which is " + edits.Count + " times that here. "
                    + "Use the default compact response and read the result back with describe_fire_panel.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // Every edit must carry at least one field, and this check runs before any element
            // lookup, so one empty edit fails the whole call without touching the document.
            foreach (McpFieldEdit e in edits)
                if (e.Fields == null || !e.Fields.Properties().Any())
                    throw new McpException(MCPErrorCode.InvalidParams, $"panelId {e.Id}: fields must contain at least one {{ fieldKey: value }} entry.");
            // Null or empty recalc means "panel", and any other value is lower-cased, so "PANEL"
            // becomes "panel" while "project" is rejected.
            recalc = string.IsNullOrEmpty(recalc) ? "panel" : recalc.ToLowerInvariant();
            if (recalc != "none" && recalc != "panel")
                throw new McpException(MCPErrorCode.InvalidParams,
                    "Unknown recalc '" + recalc + "'. Use 'panel' (default) or 'none'. For project-wide recalculation, run the recalculate tool after your edits.");

            Document doc = uidoc.Document;
            McpEditCollection col = new();
            List<KeyValuePair<McpFieldEdit, FamilyInstance>> resolved = new();
            // Resolution mirrors DescribeMany; rejected edits are recorded and never enter a
            // transaction.
            foreach (McpFieldEdit e in edits) {
                Element el = doc.GetElement(e.Id.MakeElementId());
                if (el == null) { col.Reject("notFoundPanelIds", e.Id); continue; }
                FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(el);
                if (fi == null || !(DistributionEquipment.IsPanel(fi) || DistributionEquipment.IsFirePanel(fi))) {
                    col.Reject("notAPanelIds", e.Id, "Not a FireBIM panel / FACP. Devices are set_instance's, circuits are set_circuit's.");
                    continue;
                }
                resolved.Add(new KeyValuePair<McpFieldEdit, FamilyInstance>(e, fi));
            }
            col.ResolvedCount = resolved.Count;

            // Both scopes collect intercepted warnings and dialogs for the whole call, and
            // per-panel slices are cut from them by position.
            using (SuppressRevitWarnings warningScope = new(uidoc.Document.Application, true))
            using (SuppressRevitDialogs dialogScope = new(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches()) {
            using (new OneLineDiagram.Caches()) {
            using (new DistributionEquipment.Caches(true)) {
            using (new ElementInfo.FamilyInfoCache()) {
                using TransactionGroup group = new(doc, "Set panels (MCP)");
                group.Start();
                bool aborted = false;
                foreach (var pair in resolved) {
                    McpFieldEdit fe = pair.Key;
                    FamilyInstance fi = pair.Value;
                    // These counts mark where this panel's messages begin in each scope's list;
                    // for example, with 3 warnings before and 5 after, the slice covers the last
                    // 2.
                    int warnBase = warningScope.InterceptedMessages.Count, dialogBase = dialogScope.InterceptedMessages.Count;
                    // The entry starts with the id and name, so a failed panel is still identified
                    // in the result.
                    JObject one = new() { ["panelId"] = fi.Id.GetIdValue(), ["name"] = FieldEngine.SafeStr(() => fi.Name) };
                    using TransactionGroup itemGroup = new(doc, "Set panel (MCP)");
                    itemGroup.Start();
                    bool itemOpen = false;
                    try {
                        EditPanelDeviceViewModel vm = BuildAndPrimeVm(uidoc, fe.Id);
                        JArray applied = FieldEngine.ApplyFields(vm, PanelFieldRegistryFire.Fields, fe.Fields, Opts,
                            v => v.Mcp_ClearUpdatingFieldFlag());
                        // With recalc "panel", the panel's parameters are recomputed in their own
                        // transaction inside the item group, so a recalc failure rolls back this
                        // panel's field edits too.
                        if (recalc == "panel") {
                            using Transaction tx = new(doc, "Recalculate panel (MCP)");
                            tx.Start();
                            DistributionEquipment.UpdatePanelParameters(fi);
                            tx.Commit();
                        }
                        // A full response replaces the entry with a fresh Edit-level description;
                        // "applied" is added afterwards so it is not lost.
                        if (!compact) one = BuildDescription(vm, fi, McpDetailLevel.Edit);
                        one["applied"] = applied;
                        // Once assimilated, the item's changes belong to the outer group; itemOpen
                        // is set after this so the catch does not try to roll back a group that
                        // has already ended.
                        itemGroup.Assimilate();
                        itemOpen = true;
                        McpEditCollection.AttachSlice(one, warningScope.InterceptedMessages, warnBase, dialogScope.InterceptedMessages, dialogBase);
                        col.Succeeded(one);
                    } catch (Exception ex) {
                        // Rolling back the item group discards this panel's partial edits; errors
                        // from the rollback itself are swallowed so the failure can still be
                        // recorded.
                        if (!itemOpen) { try { itemGroup.RollBack(); } catch { } }
                        McpEditCollection.AttachSlice(one, warningScope.InterceptedMessages, warnBase, dialogScope.InterceptedMessages, dialogBase);
                        // Structured error data is only forwarded from McpException; other
                        // exceptions contribute just their message.
                        col.Failed(one, ex.Message, (ex as McpException)?.ErrorData);
                        // With stopOnError, the first failure ends the loop and no later panels
                        // are attempted.
                        if (stopOnError) { aborted = true; break; }
                    }
                }
                // An abort rolls back the outer group, undoing the panels that already succeeded,
                // so every entry is marked rolled back.
                if (aborted) { try { group.RollBack(); } catch { } col.MarkAllRolledBack(); }
                else group.Assimilate();

                // recalculateNeeded and the refresh note both follow recalc alone and do not
                // depend on whether the individual panels succeeded.
                JObject result = col.ToJson("panels", new JObject {
                    ["response"] = FieldEngine.ResponseLabel(compact),
                    ["stopOnError"] = stopOnError,
                    ["recalc"] = recalc,
                    ["recalculateNeeded"] = recalc == "none",
                    ["dorleRaDataRefreshed"] = recalc == "panel"
                        ? "Each edited panel's own alarm / standby load was re-summed into its parameters — this edit needs no recalculate. A recalculate is only for project-wide voltage-drop / battery numbers, downstream effects, or a fully synced riser."
                        : "recalc='none' was requested, so nothing was pushed to these panels' parameters yet. Re-set them with recalc='panel', or run recalculate once if the change has downstream / project-wide effects.",
                    ["undo"] = "The whole call is ONE undo entry."
                });
                // Dialog messages are attached first and warnings second, both covering the whole
                // call rather than one panel.
                dialogScope.AttachWarnings(result);
                warningScope.AttachWarnings(result);
                return result;
            }
            }
            }
            }
        }

        // -------------------------------------------------------------------- shared plumbing

        static internal FamilyInstance ResolvePanel(Document doc, long panelId) {
            // Single-panel counterpart of the batch resolution: instead of collecting rejections,
            // it throws -32002 with kind NotFound or NotAPanel.
            Element e = doc.GetElement(panelId.MakeElementId());
            if (e == null) throw new McpException(-32002, $"panelId {panelId} not found.",
                new JObject { ["kind"] = "NotFound" });
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
            if (fi == null || !(DistributionEquipment.IsPanel(fi) || DistributionEquipment.IsFirePanel(fi)))
                throw new McpException(-32002,
                    $"panelId {panelId} ('{e.Name}') is not a FireBIM panel / FACP. Use describe_instance for devices.",
                    new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        /// <summary>
        /// Creates a fresh model and view model per call, selects only this panel, then sets
        /// IsWPFLoaded and raises change notifications for all properties before any field is read.
        /// </summary>
        static internal EditPanelDeviceViewModel BuildAndPrimeVm(UIDocument uidoc, long panelId) {
            EditPanelDeviceModel m = new(uidoc);
            EditPanelDeviceViewModel vm = new(m, panelId.MakeElementId());
            vm.SelectPanels(new List<ElementId>() { panelId.MakeElementId() });
            vm.IsWPFLoaded = true;
            vm.RaisePropertyChanged_all();
            // An empty selection after priming means the panel could not be loaded, and that is
            // reported as -32000 EditLoadFailed.
            if (vm.SelectedPanels.Count == 0)
                throw new McpException(-32000, $"panel {panelId} could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });
            return vm;
        }

        /// <summary>
        /// Identity values are read through SafeStr with null-conditional access, so a missing
        /// symbol or category never stops the description.
        /// </summary>
        static JObject BuildDescription(EditPanelDeviceViewModel vm, FamilyInstance fi, McpDescribeSpec spec) {
            JObject propInfo = new() {
                ["panelId"] = fi.Id.GetIdValue(),
                ["name"] = FieldEngine.SafeStr(() => fi.Name),
                ["familyName"] = FieldEngine.SafeStr(() => fi.Symbol?.FamilyName),
                ["typeName"] = FieldEngine.SafeStr(() => fi.Symbol?.Name),
                ["category"] = FieldEngine.SafeStr(() => fi.Category?.Name),
                ["fields"] = FieldEngine.DescribeAll(vm, PanelFieldRegistryFire.Fields, Opts, spec),
            };
            // The detail label is only written for a standalone description, not for items inside
            // a collection.
            if (!spec.InCollection) propInfo["detail"] = spec.DetailLabel;
            return spec.AttachReport(propInfo);
        }
    }
    #endregion

    #region Riser graphic
    /// <summary>
    /// Per-panel riser graphic override for a panel/FACP: reads, lists and writes the riser graphic
    /// file and type stored on the panel's element info.
    /// </summary>
    internal static class PanelRiserGraphicsService {
        /// <summary>
        /// Fixed slot id and label used in every riser graphic result object.
        /// </summary>
        const string SlotKey = "riser";
        const string SlotLabel = "Riser Graphic";
        /// <summary>
        /// The field names for slot 0's mode, file and type on the panel's element info.
        /// </summary>
        static string ModeKey => OneLineDiagram.OneLineFieldName.iRiserFamily0;
        static string FileKey => OneLineDiagram.OneLineFieldName.sRiserFamily0;
        static string TypeKey => OneLineDiagram.OneLineFieldName.sRiserType0;

        /// <summary>The panel's own current riser group+graphic.</summary>
        static public JArray DescribeAll(UIDocument uidoc, FamilyInstance panel) {
            // The result always holds exactly one entry: the panel's own current slot.
            EditPanelDeviceModel model = new(uidoc);
            DMElementInfo info = ElementInfo.GetPanelInfo(panel);
            return new JArray {
                CurrentForSlot(model, info)
            };
        }

        /// <summary>
        /// Every group name + riser graphic name this document has available to pick from
        /// (EditPanelDeviceModel.oneLineGroups/.oneLineOneLines).
        /// </summary>
        static public JObject ListGraphics(UIDocument uidoc, FamilyInstance panel) {
            EditPanelDeviceModel model = new(uidoc);
            // Groups are indexed by Id for the lookups below; ToDictionary throws if two groups
            // share an Id.
            Dictionary<int, string> groupNameById = model.oneLineGroups.ToDictionary(g => g.Id, g => g.Name);
            JArray arr = new();
            // A graphic whose group id is not in the index is listed with group "Unknown".
            foreach (OneLineDiagram.EquipmentGraphics.OneLine ol in model.oneLineOneLines)
                arr.Add(new JObject {
                    ["group"] = groupNameById.TryGetValue(ol.GroupId, out string g) ? g : "Unknown",
                    ["graphic"] = ol.Name,
                    ["file"] = ol.File
                });
            JObject result = new() {
                ["slot"] = SlotKey,
                ["label"] = SlotLabel,
                ["graphics"] = arr
            };
            return result;
        }

        /// <summary>
        /// The valid type names for one specific riser graphic — call this first to learn what <c>type</c> to pass to <see cref="Set"/>.
        /// </summary>
        static public JObject ListTypes(UIDocument uidoc, FamilyInstance panel, string graphic) {
            // A blank graphic is rejected before any model is built.
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(MCPErrorCode.InvalidParams, "graphic is required (a graphic name or file — see list_riser_graphics).");
            EditPanelDeviceModel model = new(uidoc);
            (string resolvedName, string file, _) = Resolve(model, graphic);

            // A null type list is treated as empty, so the response then carries an empty "types"
            // array.
            List<string> types = OneLineDiagram.EquipmentGraphics.TypeList(file, uidoc.Document) ?? new List<string>();
            JArray arr = new();
            foreach (string t in types) arr.Add(t);

            JObject result = new() {
                ["slot"] = SlotKey,
                ["graphic"] = resolvedName,
                ["file"] = file,
                ["types"] = arr
            };
            return result;
        }

        /// <summary>
        /// Set this panel/FACP's riser graphic. Pass just <paramref name="graphic"/> (a graphic name or file, as reported by
        /// <see cref="ListGraphics"/>) to use its default type, or also pass <paramref name="type"/> (see <see cref="ListTypes"/>)
        /// to pick a specific one. An unknown graphic/type throws.
        /// </summary>
        static public JObject Set(UIDocument uidoc, FamilyInstance panel, string graphic, string type) {
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(MCPErrorCode.InvalidParams, "graphic is required (see list_riser_graphics).");
            Document doc = uidoc.Document;
            using (new DMUtil.WorkeshareCaches()) {
            using (new OneLineDiagram.Caches()) {
            using (new ElementInfo.FamilyInfoCache()) {
                EditPanelDeviceModel model = new(uidoc);
                (string resolvedName, string file, string groupName) = Resolve(model, graphic);

                // Available types for the resolved file, with null treated as empty, as in
                // ListTypes.
                List<string> types = OneLineDiagram.EquipmentGraphics.TypeList(file, doc) ?? new List<string>();
                // With no type given, the family's default type is matched case-insensitively,
                // then the first listed type is used, then ""; for example, with types ["A","B"]
                // and default "b" the result is "B", and a failed default read gives "A".
                if (string.IsNullOrWhiteSpace(type)) {
                    string def = SafeStr(() => OneLineDiagram.GetDefaultTypeFromFamily(file, doc));
                    type = types.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase))
                           ?? types.FirstOrDefault() ?? "";
                } else {
                    // An explicit type must match a listed type ignoring case and is stored with
                    // the list's casing; otherwise BadType is thrown together with the valid
                    // types.
                    string match = types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                    if (match == null) throw new McpException(MCPErrorCode.InvalidParams,
                        $"'{type}' is not a valid type for graphic '{resolvedName}'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                    type = match;
                }

                // The mode is switched to custom and the file and type are written together in one
                // transaction, so the three fields are either all stored or none are.
                using (Transaction t = new(doc, "Set riser graphics (MCP)")) {
                    t.Start();
                    try {
                        DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                        info.SetInt(ModeKey, OneLineDiagram.OneLineFieldValue.iCustom);
                        info.SetString(FileKey, file);
                        info.SetString(TypeKey, type ?? "");
                        info.SaveDuringTransaction();
                        t.Commit();
                    } catch (Exception ex) {
                        // Rollback is only attempted on a transaction that started and has not
                        // ended; McpException is rethrown unchanged, and anything else becomes
                        // -32000 RevitApiFailed.
                        if (t.HasStarted() && !t.HasEnded()) { try { t.RollBack(); } catch { } }
                        if (ex is McpException) throw;
                        throw new McpException(-32000, "Set riser graphics failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // The panel info is read again after commit, so "current" shows the stored values
                // rather than the requested ones.
                JObject current = CurrentForSlot(model, ElementInfo.GetPanelInfo(panel));
                JObject result = new() {
                    ["panelId"] = panel.Id.GetIdValue(),
                    ["applied"] = new JObject {
                        ["slot"] = SlotKey,
                        ["group"] = groupName ?? "Default",
                        ["graphic"] = resolvedName,
                        ["type"] = string.IsNullOrEmpty(type) ? "Default" : type
                    },
                    ["current"] = current
                };
                return result;
            }
            }
            }
        }

        /// <summary>One panel's current riser group+graphic as a flat slot object.</summary>
        static JObject CurrentForSlot(EditPanelDeviceModel model, DMElementInfo info) {
            // A failed read returns int.MinValue; any mode other than iCustom is reported as an
            // all-Default slot with an empty file.
            int modeVal = SafeInt(() => info.GetInt(ModeKey));
            if (modeVal != OneLineDiagram.OneLineFieldValue.iCustom)
                return new JObject {
                    ["slot"] = SlotKey,
                    ["label"] = SlotLabel,
                    ["group"] = "Default",
                    ["graphic"] = "Default",
                    ["file"] = "",
                    ["type"] = "Default"
                };

            string file = SafeStr(() => info.GetString(FileKey));
            string type = SafeStr(() => info.GetString(TypeKey));
            // The stored file is matched ignoring case; without a match the graphic name falls
            // back to the raw file and the group is "Unknown".
            OneLineDiagram.EquipmentGraphics.OneLine match = model.oneLineOneLines
                .FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
            string graphic = match?.Name ?? file;
            string group = match == null
                ? "Unknown"
                : (model.oneLineGroups.FirstOrDefault(g => g.Id == match.GroupId)?.Name ?? "Unknown");

            JObject result = new() {
                ["slot"] = SlotKey,
                ["label"] = SlotLabel,
                ["group"] = group,
                ["graphic"] = string.IsNullOrEmpty(graphic) ? "Default" : graphic,
                ["file"] = file,
                ["type"] = string.IsNullOrEmpty(type) ? "Default" : type
            };
            return result;
        }

        /// <summary>
        /// Resolves a caller-supplied riser graphic by file first, then by display name; a display name shared by
        /// several groups is reported as ambiguous.
        /// </summary>
        static (string graphic, string file, string group) Resolve(EditPanelDeviceModel model, string gref) {
            // Resolution checks files before display names, so a file reference wins even when its
            // text also equals some graphic's display name.
            Dictionary<int, string> groupNameById = model.oneLineGroups.ToDictionary(g => g.Id, g => g.Name);

            List<OneLineDiagram.EquipmentGraphics.OneLine> byFile = model.oneLineOneLines
                .Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            // When several entries share one file, the first in list order is used.
            if (byFile.Count >= 1) {
                OneLineDiagram.EquipmentGraphics.OneLine o = byFile[0];
                string g = groupNameById.TryGetValue(o.GroupId, out string gn2) ? gn2 : "Unknown";
                return (o.Name, o.File, g);
            }

            List<OneLineDiagram.EquipmentGraphics.OneLine> byName = model.oneLineOneLines
                .Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            // A display name is accepted only when exactly one graphic has it; for example, "Panel
            // A" in two groups is ambiguous, while its file resolves directly.
            if (byName.Count == 1) {
                OneLineDiagram.EquipmentGraphics.OneLine o = byName[0];
                string g = groupNameById.TryGetValue(o.GroupId, out string gn2) ? gn2 : "Unknown";
                return (o.Name, o.File, g);
            }
            if (byName.Count > 1)
                throw new McpException(MCPErrorCode.InvalidParams,
                    $"graphic name '{gref}' exists in {byName.Count} groups; pass the graphic's file to disambiguate.",
                    new JObject { ["kind"] = "GraphicAmbiguous" });

            // Reached when neither a file nor a display name matches.
            throw new McpException(MCPErrorCode.InvalidParams,
                $"no riser graphic '{gref}'. Call list_riser_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        // Swallow a failing read instead of aborting the whole tool call.
        static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// Same pattern for integers, returning int.MinValue so callers can tell a failed read from
        /// any real mode.
        /// </summary>
        static int SafeInt(Func<int> f) { try { return f(); } catch { return int.MinValue; } }
    }
    #endregion
}
