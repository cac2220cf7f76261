using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;                  // EditFamilyFireDeviceDataModel / EditFamilyFirePanelDataModel
using ZallaNix.Utilities.Shared;       // ElementInfo
using JsonRpc = ZallaNix.MCP.JsonRpcErrors;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>
    /// Reads and sets the graphics of a fire family type: the "riser" slot (the one-line
    /// riser graphic) and, for a Fire Device family, the "segment" slot (the feeder segment
    /// graphic). A Fire Panel family has only the "riser" slot.
    /// <para>
    /// Each slot is a {Mode, Family, Type} triple of parameters
    /// (<see cref="ZallaNix.UIForm.FamilyFields"/>): Mode 1 applies the named
    /// Family with its Type; any other Mode means the default graphic.
    /// </para>
    /// <para><b>Transaction handling:</b> <see cref="Set"/> opens its own transaction.</para>
    /// </summary>
    internal static class FamilyGraphicsService
    {
        private const string RISER = "riser";
        private const string SEGMENT = "segment";

        /// <summary>Context for one family type (every method below works from it).</summary>
        private sealed class Ctx
        {
            public DMElementInfo Info;
            public int Ix;
            public string TypeName;
            public bool IsDevice;

            /// <summary>Riser graphic groups.</summary>
            public List<OneLineDiagram.EquipmentGraphics.Group> RiserGroups;
            /// <summary>Riser graphics across groups: .Name (display) / .File (file name) / .GroupId.</summary>
            public List<OneLineDiagram.EquipmentGraphics.OneLine> OneLines;
            /// <summary>Feeder-segment graphic label → file name.</summary>
            public Dictionary<string, string> SegLabelToFamily;
            /// <summary>Segment file name → label.</summary>
            public Dictionary<string, string> SegFamilyToLabel;

            /// <summary>Slots available on this type: Fire Panel → "riser";
            /// Fire Device → "riser" and "segment".</summary>
            public List<string> Slots => IsDevice ? new List<string> { RISER, SEGMENT } : new List<string> { RISER };
        }

        /// <summary>
        /// READ the current state of every slot of a family type. Returns one entry per slot
        /// (panel → riser only; device → riser + segment); a read failure yields the default
        /// entry for that slot, not a throw.
        /// </summary>
        public static JArray DescribeAll(Document famDoc, string typeName)
        {
            var ctx = Build(famDoc, typeName);
            var r = new JArray();
            foreach (var s in ctx.Slots)
            {
                // A failure on one slot is reported as that slot's default entry, so the other
                // slot is still returned.
                try { r.Add(Current(ctx, s)); }
                catch { r.Add(DefaultJson(s)); }
            }
            return r;
        }

        /// <summary>Graphics available for a slot of a family type.</summary>
        public static JObject ListGraphics(Document famDoc, string typeName, string slotKey)
        {
            var ctx = Build(famDoc, typeName);
            slotKey = ResolveSlot(ctx, slotKey);
            var graphics = new JArray();
            if (slotKey == RISER)
            {
                // One entry per RISER graphic (.File = the settable key).
                var riserGroups = ctx.RiserGroups.GroupBy(g => g.Id)
                    .ToDictionary(g => g.Key, g => g.First().Name);
                var planIds = new HashSet<int>(ctx.RiserGroups.Select(g => g.Id));
                // Only graphics whose GroupId belongs to this family's riser groups are listed, so
                // graphics of other groups never appear as choices.
                foreach (var o in ctx.OneLines.Where(o => planIds.Contains(o.GroupId)))
                    graphics.Add(new JObject { ["group"] = riserGroups.TryGetValue(o.GroupId, out var gn) ? gn : "Unknown", ["graphic"] = o.Name, ["file"] = o.File });
            }
            else
            {
                // One entry per feeder-segment graphic.
                foreach (var kv in ctx.SegLabelToFamily)
                    graphics.Add(new JObject { ["graphic"] = kv.Key, ["file"] = kv.Value });
            }
            return new JObject
            {
                ["slot"] = slotKey,
                ["label"] = Label(slotKey),
                ["graphics"] = graphics,
            };
        }

        /// <summary>Type names valid for a graphic of a slot.</summary>
        public static JObject ListTypes(Document famDoc, string typeName, string slotKey, string graphic)
        {
            // Checked before Build so a missing graphic is rejected without loading the family
            // data.
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(JsonRpc.InvalidParams,
                    "graphic is required (a graphic name or file — see list_riser_graphics).",
                    null);
            var ctx = Build(famDoc, typeName);
            slotKey = ResolveSlot(ctx, slotKey);
            var (graphicName, file, _) = Resolve(ctx, slotKey, graphic);
            var types = new JArray();
            foreach (var t in TypeList(slotKey, file, famDoc)) types.Add(t);
            return new JObject
            {
                ["slot"] = slotKey,
                ["graphic"] = graphicName,
                ["file"] = file,
                ["types"] = types,
            };
        }

        /// <summary>SET a slot's graphic (and optional type). Runs in its own transaction.
        /// Returns {familyDocument, familyType, applied, current}.</summary>
        public static JObject Set(Document famDoc, string typeName, string slotKey, string graphic, string type)
        {
            // Checked before the caches and Build so a missing graphic is rejected without loading
            // the family data.
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(JsonRpc.InvalidParams,
                    "graphic is required (see list_riser_graphics).",
                    null);
            // These caches span the whole set operation, so the build, the type lookup and the
            // write all read from the same cached state and are released together on exit.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                var ctx = Build(famDoc, typeName);
                slotKey = ResolveSlot(ctx, slotKey);
                var (graphicName, file, group) = Resolve(ctx, slotKey, graphic);

                // The applicable TYPE NAMES of the chosen graphic's family
                var validTypes = TypeList(slotKey, file, famDoc);

                // TYPE: omitted → the source family's default type (else the first valid one);
                //       given → must be one of the valid type names.
                if (string.IsNullOrWhiteSpace(type))
                {
                    var def = SafeStr(() => OneLineDiagram.GetDefaultTypeFromFamily(file, famDoc));
                    // Fall back from the source family's default type to the first valid type,
                    // then to an empty string; an empty type is reported as "Default" in the
                    // result.
                    type = validTypes.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase))
                        ?? validTypes.FirstOrDefault()
                        ?? "";
                }
                else
                {
                    // The stored type takes the casing from the valid list, so "type a" is saved
                    // as "Type A" when that is the listed name.
                    var canon = validTypes.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                    if (canon == null)
                        throw new McpException(JsonRpc.InvalidParams,
                            $"'{type}' is not a valid type for graphic '{graphicName}'.",
                            new JObject { ["kind"] = "BadType", ["types"] = new JArray(validTypes.ToArray()) });
                    type = canon;
                }

                // Riser writes go to the slot-0 riser parameters; segment writes go to the segment
                // parameters.
                var (modeKey, fileKey, typeKey) = Keys(slotKey);
                using (var tx = new Transaction(famDoc, "Set family riser graphics (MCP)"))
                {
                    tx.Start();
                    try
                    {
                        // Mode 1 + the {Family, Type}.
                        ctx.Info.SetInt(ctx.Ix, modeKey, 1);
                        ctx.Info.SetString(ctx.Ix, fileKey, file);
                        // Written as an empty string when no valid type exists, so the type
                        // parameter is never left null.
                        ctx.Info.SetString(ctx.Ix, typeKey, type ?? "");
                        ctx.Info.SaveDuringTransaction();
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Roll back only a transaction that started and has not ended; a failure
                        // in Commit itself may leave it ended, and a second rollback would throw
                        // and hide the first error.
                        if (tx.HasStarted() && !tx.HasEnded()) { try { tx.RollBack(); } catch { } }
                        // Validation errors keep their own code and data; any other failure is
                        // wrapped as -32000 with kind RevitApiFailed.
                        if (ex is McpException) throw;
                        throw new McpException(-32000, "Set family riser graphics failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // The values written above are read back from a fresh family info, so "current"
                // shows what the committed transaction stored rather than the copy built before
                // the write.
                ctx.Info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);   // re-read so Current() reflects the committed write
                var current = Current(ctx, slotKey);
                return new JObject
                {
                    ["familyDocument"] = famDoc.Title,
                    ["familyType"] = ctx.TypeName,
                    ["applied"] = new JObject
                    {
                        ["slot"] = slotKey,
                        ["group"] = slotKey == RISER ? (JToken)(group ?? "Default") : null,
                        ["graphic"] = graphicName,
                        ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
                    },
                    ["current"] = current,
                };
            }
        }

        private static Ctx Build(Document famDoc, string typeName)
        {
            // Every public entry point passes through Build, so this gate runs before any read or
            // write.
            FamilyEditGate.GateCommon(famDoc);

            var info = ElementInfo.GetFamilyInfo(famDoc.OwnerFamily);
            var ix = ResolveTypeIndex(famDoc, info, typeName, out var resolvedName);
            bool device;
            // A classifier failure treats the family as a Fire Panel, which offers only the riser
            // slot.
            try { device = new Utilities.Shared.FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; }
            catch { device = false; }
            var ctx = new Ctx
            {
                Info = info,
                Ix = ix,
                TypeName = resolvedName,
                IsDevice = device,
            };
            if (device)
            {
                var d = new EditFamilyFireDeviceDataModel(famDoc);
                ctx.RiserGroups = d.oneLineGroupsDevice;
                ctx.OneLines = d.oneLineOneLines;
                ctx.SegLabelToFamily = d.FeederSegmentLabelToFamily;
                ctx.SegFamilyToLabel = d.FeederSegmentFamilyToLabel;
            }
            else
            {
                var p = new EditFamilyFirePanelDataModel(famDoc);
                ctx.RiserGroups = p.oneLineGroupsPanel;
                ctx.OneLines = p.oneLineOneLines;
                // Panels have no segment slot; empty maps keep segment lookups from touching null.
                ctx.SegLabelToFamily = new Dictionary<string, string>();
                ctx.SegFamilyToLabel = new Dictionary<string, string>();
            }
            return ctx;
        }

        /// <summary>(ModeKey, FamilyKey, TypeKey) for a slot.</summary>
        private static (string, string, string) Keys(string slot)
            => slot == SEGMENT
                ? (ZallaNix.UIForm.FamilyFields.iSegmentFamily,
                   ZallaNix.UIForm.FamilyFields.sSegmentFamily,
                   ZallaNix.UIForm.FamilyFields.sSegmentType)
                : (ZallaNix.UIForm.FamilyFields.iRiserFamily0,
                   ZallaNix.UIForm.FamilyFields.sRiserFamily0,
                   ZallaNix.UIForm.FamilyFields.sRiserType0);

        /// <summary>The applicable type names of a resolved graphic's source family.</summary>
        private static List<string> TypeList(string slot, string file, Document doc)
        {
            var list = slot == SEGMENT
                ? OneLineDiagram.FeederGraphics.TypeList(file, doc)
                : OneLineDiagram.EquipmentGraphics.TypeList(file, doc);
            // A null type list becomes an empty one, so callers can iterate and call
            // FirstOrDefault without checks.
            return list ?? new List<string>();
        }

        private static string Label(string slot) => slot == SEGMENT ? "Feeder Segment Graphic" : "Riser Graphic";

        /// <summary>CURRENT state of a slot: Mode != 1 ⇒ the default graphic; else the Family
        /// resolved back to the graphic name (unknown file → the file itself).</summary>
        private static JObject Current(Ctx ctx, string slot)
        {
            var (modeKey, fileKey, typeKey) = Keys(slot);
            int mode;
            // An unreadable Mode is treated like a non-1 Mode: the slot reports the default
            // graphic.
            try { mode = ctx.Info.GetInt(ctx.Ix, modeKey); } catch { return DefaultJson(slot); }
            if (mode != 1) return DefaultJson(slot);

            var file = SafeStr(() => ctx.Info.GetString(ctx.Ix, fileKey));
            var type = SafeStr(() => ctx.Info.GetString(ctx.Ix, typeKey));
            string graphic;
            string group = null;
            if (slot == RISER)
            {
                var m = ctx.OneLines.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                // A file not among the known graphics is reported by its own file name, with group
                // "Unknown".
                graphic = m?.Name ?? file;
                group = m == null ? "Unknown"
                    : ctx.RiserGroups.FirstOrDefault(g => g.Id == m.GroupId)?.Name ?? "Unknown";
            }
            else
            {
                // Same rule for segments: an unknown file is shown as the file itself.
                graphic = ctx.SegFamilyToLabel.TryGetValue(file, out var label) ? label : file;
            }
            return new JObject
            {
                ["slot"] = slot,
                ["label"] = Label(slot),
                ["group"] = slot == RISER ? group ?? "Unknown" : (JToken)null, // always both keys
                ["graphic"] = string.IsNullOrEmpty(graphic) ? "Default" : graphic,
                ["file"] = file,
                ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
            };
        }

        /// <summary>
        /// Has the same keys as Current, with file empty, so callers see one shape whether or not a
        /// graphic is set.
        /// </summary>
        private static JObject DefaultJson(string slot) => new JObject
        {
            ["slot"] = slot,
            ["label"] = Label(slot),
            ["group"] = slot == RISER ? (JToken)"Default" : null,       // always both keys
            ["graphic"] = "Default",
            ["file"] = "",
            ["type"] = "Default",
        };

        /// <summary>Resolve a graphic ref (name or file) for a slot → (display name, file,
        /// group name|null).</summary>
        private static (string graphicName, string file, string group) Resolve(Ctx ctx, string slot, string gref)
        {
            if (slot == RISER)
            {
                var riserGroups = ctx.RiserGroups.GroupBy(g => g.Id)
                    .ToDictionary(g => g.Key, g => g.First().Name);
                // (a) by FILE (canonical unique key — always accepted)
                var byFile = ctx.OneLines.Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                // A file match wins even if its display name also matches other entries, so
                // passing the file is always unambiguous; when several entries share a file, the
                // first one decides the name and group.
                if (byFile.Count >= 1)
                    return (byFile[0].Name, byFile[0].File, riserGroups.TryGetValue(byFile[0].GroupId, out var gn1) ? gn1 : "Unknown");
                // (b) by DISPLAY NAME (unique → resolve; several → ambiguous)
                var byName = ctx.OneLines.Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
                // Display names repeat across groups, so a name is accepted only when exactly one
                // graphic carries it; two matches mean the caller must pass the file instead.
                if (byName.Count == 1)
                    return (byName[0].Name, byName[0].File, riserGroups.TryGetValue(byName[0].GroupId, out var gn2) ? gn2 : "Unknown");
                if (byName.Count > 1)
                    throw new McpException(JsonRpc.InvalidParams,
                        $"graphic name '{gref}' exists in {byName.Count} groups; pass the graphic's file to disambiguate.",
                        new JObject { ["kind"] = "GraphicAmbiguous" });
            }
            else
            {
                // Labels match case-insensitively; the segment file lookup below uses the
                // dictionary's own comparer.
                var label = ctx.SegLabelToFamily.Keys.FirstOrDefault(l => string.Equals(l, gref, StringComparison.OrdinalIgnoreCase));
                if (label != null) return (label, ctx.SegLabelToFamily[label], null);
                if (ctx.SegFamilyToLabel.TryGetValue(gref, out var lab))
                    return (lab, gref, null);
            }
            // Reached when neither file nor name matched for the riser, or neither label nor file
            // matched for the segment.
            throw new McpException(JsonRpc.InvalidParams,
                $"no graphic '{gref}' for slot '{slot}'. Call list_riser_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        private static string ResolveSlot(Ctx ctx, string slotKey)
        {
            // An empty slot selects the riser, which every family type has.
            if (string.IsNullOrWhiteSpace(slotKey)) return RISER; // default: the riser
            var found = ctx.Slots.FirstOrDefault(s => string.Equals(s, slotKey, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new McpException(JsonRpc.InvalidParams,
                    $"Unknown/inapplicable slot '{slotKey}'. Valid slots for this family type: {string.Join(", ", ctx.Slots)}.",
                    new JObject { ["kind"] = "BadSlot", ["slots"] = new JArray(ctx.Slots.ToArray()) });
            return found;
        }

        /// <summary>Type resolution: the named type, or the first named type when none is given.</summary>
        private static int ResolveTypeIndex(Document famDoc, DMElementInfo info, string typeName, out string resolvedName)
        {
            FamilyType chosen = null;
            // Types with an empty name are skipped, both for the default choice and for a named
            // match.
            foreach (FamilyType t in famDoc.FamilyManager.Types)
            {
                if (string.IsNullOrEmpty(t.Name)) continue;
                // With no type name given, the first named type is taken.
                if (string.IsNullOrWhiteSpace(typeName))
                {
                    chosen = t;
                    break;
                }
                if (string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = t;
                    break;
                }
            }
            if (chosen == null)
                throw new McpException(JsonRpc.InvalidParams,
                    "Family type '" + typeName + "' not found. Omit familyType to use the first type.",
                    new JObject { ["kind"] = "FamilyTypeNotFound" });
            resolvedName = chosen.Name;
            // The type must have an index stored in the family info; a missing or negative index
            // means the type was never set up and nothing can be read or written for it.
            if (!info.TryGetInt(ElementInfo.DMFamily.TypeName(chosen.Name), out var ix) || ix < 0)
                throw new McpException(-32000,
                    $"Family type '{chosen.Name}' is not initialized for {McpServerHost.Product}.",
                    new JObject { ["kind"] = "DorleRaNotInitialized" });
            return ix;
        }

        /// <summary>
        /// Any exception or null becomes an empty string, which Current reports as "Default".
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// A failure returns int.MinValue, which is never equal to Mode 1.
        /// </summary>
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return int.MinValue; } }
    }
}
