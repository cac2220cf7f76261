/*
 * Reads and changes the riser graphic, group and type that a circuit uses in three slots: a feeder
 * segment and Class A and Class B end-of-line markers. It returns the results as JSON. A fixed
 * table of slot descriptors maps each slot key to the circuit fields it reads, the model lists its
 * graphics and groups come from, its type lookup and its view-model setters. The describe and list
 * calls only read from a fresh EditCircuitsModel. Set resolves the slot, graphic, group and type
 * first, then drives an EditCircuitsViewModel inside one transaction group and reads the slot back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.CircuitEdit
{
    internal static class RiserGraphicsService
    {
        /// <summary>
        /// One row of the slot table; its delegates let each public method treat every slot alike,
        /// whatever graphic classes back it.
        /// </summary>
        private sealed class Slot
        {
            /// <summary>
            /// Matched ignoring case against the caller's slotKey, and echoed as "slot" in every
            /// reply.
            /// </summary>
            public string Key;
            public string Label;
            /// <summary>
            /// Circuit fields read by CurrentForSlot; an empty file field means the slot shows the
            /// default graphic.
            /// </summary>
            public string FileField;
            public string TypeField;
            /// <summary>
            /// Projects the model's graphics to name, file and group id; a null list in the model
            /// yields an empty list.
            /// </summary>
            public Func<EditCircuitsModel, List<(string Name, string File, int GroupId)>> Graphics;
            public Func<EditCircuitsModel, List<(string Name, int Id)>> Groups;
            /// <summary>
            /// Given a graphic file and the document, lists its type names; callers replace a null
            /// result with an empty list.
            /// </summary>
            public Func<string, Document, List<string>> Types;
            /// <summary>
            /// Write the chosen group, graphic and type into the view model; Set calls them in that
            /// order.
            /// </summary>
            public Action<EditCircuitsViewModel, string> SetGroup;
            public Action<EditCircuitsViewModel, string> SetGraphic;
            public Action<EditCircuitsViewModel, string> SetType;
        }

        /// <summary>
        /// Both end-of-line slots draw from the same equipment graphics and groups but read and
        /// write separate fields; DescribeAll reports the slots in this order.
        /// </summary>
        private static readonly List<Slot> Slots = new List<Slot>
        {
            new Slot
            {
                Key = "feederSegment",
                Label = "Feeder Segment",
                FileField = CircuitFields.sFeederSegmentFamily,
                TypeField = CircuitFields.sFeederSegmentType,
                Graphics = (m) => (m.segmentOneLines ?? new List<OneLineDiagram.FeederGraphics.OneLine>())
                    .Select(x => (x.Name, x.File, x.GroupId)).ToList(),
                Groups = (m) => (m.segmentOneLineGroups ?? new List<OneLineDiagram.FeederGraphics.Group>())
                    .Select(g => (g.Name, g.Id)).ToList(),
                Types = (file, doc) => OneLineDiagram.FeederGraphics.TypeList(file, doc),
                SetGroup = (vm, v) => vm.FeederSegmentGroupSelectedItem = v,
                SetGraphic = (vm, v) => vm.FeederSegmentGraphicSelectedItem = v,
                SetType = (vm, v) => vm.FeederSegmentTypeSelectedItem = v,
            },
            new Slot
            {
                Key = "classAEol",
                Label = "Class A End-of-Line",
                FileField = CircuitFields.sClassAEndOfLineGraphic,
                TypeField = CircuitFields.sClassAEndOfLineType,
                Graphics = (m) => (m.oneLineEndOfLineOneLines ?? new List<OneLineDiagram.EquipmentGraphics.OneLine>())
                    .Select(x => (x.Name, x.File, x.GroupId)).ToList(),
                Groups = (m) => (m.oneLineEndOfLineGroups ?? new List<OneLineDiagram.EquipmentGraphics.Group>())
                    .Select(g => (g.Name, g.Id)).ToList(),
                Types = (file, doc) => OneLineDiagram.EquipmentGraphics.TypeList(file, doc),
                SetGroup = (vm, v) => vm.ClassAEndOfLineGroupSelectedItem = v,
                SetGraphic = (vm, v) => vm.ClassAEndOfLineGraphicSelectedItem = v,
                SetType = (vm, v) => vm.ClassAEndOfLineTypeSelectedItem = v,
            },
            new Slot
            {
                Key = "classBEol",
                Label = "Class B End-of-Line",
                FileField = CircuitFields.sClassBEndOfLineGraphic,
                TypeField = CircuitFields.sClassBEndOfLineType,
                Graphics = (m) => (m.oneLineEndOfLineOneLines ?? new List<OneLineDiagram.EquipmentGraphics.OneLine>())
                    .Select(x => (x.Name, x.File, x.GroupId)).ToList(),
                Groups = (m) => (m.oneLineEndOfLineGroups ?? new List<OneLineDiagram.EquipmentGraphics.Group>())
                    .Select(g => (g.Name, g.Id)).ToList(),
                Types = (file, doc) => OneLineDiagram.EquipmentGraphics.TypeList(file, doc),
                SetGroup = (vm, v) => vm.ClassBEndOfLineGroupSelectedItem = v,
                SetGraphic = (vm, v) => vm.ClassBEndOfLineGraphicSelectedItem = v,
                SetType = (vm, v) => vm.ClassBEndOfLineTypeSelectedItem = v,
            },
        };

        /// <summary>
        /// Keys in table order, listed in BadSlot errors.
        /// </summary>
        public static readonly IReadOnlyList<string> SlotKeys = Slots.Select(s => s.Key).ToList();

        /// <summary>all three slots, current graphic/type included</summary>
        public static JArray DescribeAll(Document doc, ElectricalSystem es)
        {
            var model = new EditCircuitsModel(doc);
            var facts = ElementInfo.GetCircuitInfo(es);
            var arr = new JArray();
            // One entry per slot, in table order.
            foreach (var slot in Slots) arr.Add(CurrentForSlot(slot, model, facts));
            return arr;
        }

        private static JObject CurrentForSlot(Slot slot, EditCircuitsModel model, DMElementInfo info)
        {
            // SafeStr turns a failed or null read into an empty string, so an unreadable field
            // reports as Default instead of throwing.
            string file = SafeStr(() => info.GetString(slot.FileField));
            string type = SafeStr(() => info.GetString(slot.TypeField));
            // With no graphic file stored, every part reads Default and the reply has no file key.
            if (string.IsNullOrEmpty(file))
                return new JObject { ["slot"] = slot.Key, ["label"] = slot.Label, ["group"] = "Default", ["graphic"] = "Default", ["type"] = "Default" };

            var graphics = slot.Graphics(model);
            // With no match, the default tuple has a null Name.
            var match = graphics.FirstOrDefault(g => string.Equals(g.File, file, StringComparison.OrdinalIgnoreCase));
            // A stored file that matches no graphic is still reported, by its file name, with the
            // group Unknown.
            string graphicRef = match.Name ?? file;
            string groupName;
            if (match.Name != null)
                groupName = slot.Groups(model).FirstOrDefault(gr => gr.Id == match.GroupId).Name ?? "Unknown";
            else
                groupName = "Unknown";

            return new JObject
            {
                ["slot"] = slot.Key,
                ["label"] = slot.Label,
                ["group"] = groupName,
                ["graphic"] = graphicRef,
                ["file"] = file,
                ["type"] = string.IsNullOrEmpty(type) ? "Default" : type
            };
        }

        public static JObject ListGraphics(Document doc, ElectricalSystem es, string slotKey)
        {
            // Throws BadSlot for an unknown key before any model is built.
            var slot = ResolveSlot(slotKey);
            var model = new EditCircuitsModel(doc);
            // ToDictionary throws if two groups share an id.
            var groupById = slot.Groups(model).ToDictionary(g => g.Id, g => g.Name);
            var groups = new JArray();
            // One entry per graphic, in model order; a graphic whose group id is not in the
            // dictionary is listed under Unknown.
            foreach (var g in slot.Graphics(model))
            {
                groups.Add(new JObject
                {
                    ["group"] = groupById.TryGetValue(g.GroupId, out var gn) ? gn : "Unknown",
                    ["graphic"] = g.Name,
                    ["file"] = g.File
                });
            }
            return new JObject { ["slot"] = slot.Key, ["label"] = slot.Label, ["graphics"] = groups };
        }

        public static JObject ListTypes(Document doc, ElectricalSystem es, string slotKey, string graphic)
        {
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(-32602, "graphic is required (a graphic name or file — see list_riser_graphics).", null);

            var model = new EditCircuitsModel(doc);
            // Accepts either a file or a display name, resolved by ResolveGraphic.
            var (name, file) = ResolveGraphic(slot, model, graphic);
            var types = new JArray();
            // Types are looked up by the resolved file, not by the name.
            foreach (var t in slot.Types(file, doc) ?? new List<string>()) types.Add(t);
            return new JObject { ["slot"] = slot.Key, ["graphic"] = name, ["file"] = file, ["types"] = types };
        }

        public static JObject Set(UIDocument uidoc, ElectricalSystem es, string slotKey, string graphic, string type)
        {
            var slot = ResolveSlot(slotKey);
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(-32602, "graphic is required (see list_riser_graphics).", null);

            var doc = uidoc.Document;
            // The view model is opened on this panel, so a circuit without one is rejected before
            // any model is built.
            var panel = es.BaseEquipment;
            if (panel == null)
                throw new McpException(-32602,
                    $"circuit {es.Id.GetIdValue()} is not connected to a panel.",
                    new JObject { ["kind"] = "Unassigned" });

            var model = new EditCircuitsModel(doc);
            var (name, file) = ResolveGraphic(slot, model, graphic);
            // First finds a match here, because ResolveGraphic returned a file taken from this
            // same list.
            int groupId = slot.Graphics(model)
                .First(g => string.Equals(g.File, file, StringComparison.OrdinalIgnoreCase)).GroupId;
            // If no group carries this id, the default tuple gives a null name.
            string groupName = slot.Groups(model).FirstOrDefault(g => g.Id == groupId).Name;
            if (groupName == null)
                throw new McpException(-32000, $"could not resolve the group for graphic '{name}'.",
                    new JObject { ["kind"] = "CannotResolveGroup" });

            // The type is optional; when given, it must appear in the graphic's type list,
            // compared ignoring case.
            if (!string.IsNullOrWhiteSpace(type))
            {
                var types = slot.Types(file, doc) ?? new List<string>();
                var exact = types.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                if (exact == null)
                    throw new McpException(-32602,
                        $"'{type}' is not a valid type for graphic '{name}'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                type = exact;  // canonical, for the grid
            }

            EditCircuitsModel model2;
            EditCircuitsViewModel vm;
            // The cache scopes open before the transaction group and are disposed after it closes,
            // in reverse order.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            using (var tg = new TransactionGroup(doc, "Set riser graphics (MCP)"))
            {
                tg.Start();
                try
                {
                    // A second model is built inside the group; the first one served only to
                    // resolve names and, afterwards, to describe the slot.
                    model2 = new EditCircuitsModel(doc);
                    // The view model is set up for this one panel and this one circuit before any
                    // slot setter runs.
                    vm = new EditCircuitsViewModel(model2, panel.Id);
                    vm.SelectPanels(new List<ElementId> { panel.Id });
                    vm.circuitsToLoadOnInit = new List<ElectricalSystem> { es };
                    vm.SelectDefaultFirstCircuit = false;
                    vm.IsOneLineDialog = true;
                    vm.isAfterDeferred = true;
                    vm.RaisePropertyChanged_all();
                    vm.UpdateCircuitInformation();

                    // The group is set before the graphic, and the graphic before the type; the
                    // type setter is skipped when no type was given.
                    slot.SetGroup(vm, groupName);
                    slot.SetGraphic(vm, name);
                    if (!string.IsNullOrWhiteSpace(type))
                        slot.SetType(vm, type);

                    // Assimilate merges the group's transactions into one undo step, and runs only
                    // if every setter returned.
                    tg.Assimilate();
                }
                catch (McpException)
                {
                    try { tg.RollBack(); } catch { }
                    throw;
                }
                catch (Exception ex)
                {
                    try { tg.RollBack(); } catch { }
                    throw new McpException(-32000, $"Set riser graphics failed: {ex.Message}",
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }

            // Read again from the circuit after the group closes, so "current" shows the values
            // now stored.
            var current = CurrentForSlot(slot, model, ElementInfo.GetCircuitInfo(es));
            return new JObject
            {
                ["circuitId"] = es.Id.GetIdValue(),
                ["applied"] = new JObject
                {
                    ["slot"] = slot.Key,
                    ["group"] = groupName,
                    ["graphic"] = name,
                    ["type"] = string.IsNullOrEmpty(type) ? ((string)current["type"] ?? "Default") : type
                },
                ["current"] = current
            };
        }

        private static Slot ResolveSlot(string slotKey)
        {
            var slot = Slots.FirstOrDefault(s => string.Equals(s.Key, slotKey, StringComparison.OrdinalIgnoreCase));
            if (slot == null)
                throw new McpException(-32602,
                    $"Unknown slot '{slotKey}'. Valid slots: {string.Join(", ", SlotKeys)}.",
                    new JObject { ["kind"] = "BadSlot", ["slots"] = new JArray(SlotKeys.ToArray()) });
            return slot;
        }

        /// <summary>matches the file first, then the display name — names repeat across groups, files do not</summary>
        private static (string Name, string File) ResolveGraphic(Slot slot, EditCircuitsModel model, string graphicRef)
        {
            var graphics = slot.Graphics(model);
            var byFile = graphics.Where(g => string.Equals(g.File, graphicRef, StringComparison.OrdinalIgnoreCase)).ToList();
            // A file match wins at once, even if the same text also names another graphic.
            if (byFile.Count >= 1) return (byFile[0].Name, byFile[0].File);
            var byName = graphics.Where(g => string.Equals(g.Name, graphicRef, StringComparison.OrdinalIgnoreCase)).ToList();
            // A name is used only when exactly one graphic has it; two or more matches throw
            // GraphicAmbiguous, and none throws GraphicNotFound.
            if (byName.Count == 1) return (byName[0].Name, byName[0].File);
            if (byName.Count > 1)
                throw new McpException(-32602,
                    $"graphic name '{graphicRef}' exists in {byName.Count} groups; pass the graphic's file to disambiguate (see list_riser_graphics).",
                    new JObject { ["kind"] = "GraphicAmbiguous" });
            throw new McpException(-32602,
                $"no graphic '{graphicRef}' for slot '{slot.Key}'. Call list_riser_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        /// <summary>
        /// Any null result or exception becomes an empty string.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    }
}
