/*
 * Lets a caller inspect and change which riser graphic an equipment family instance uses,
 * returning each result as a JSON object. ListGraphics and ListTypes read the graphic catalog held
 * by EditInstanceModel. Set resolves a graphic reference through Resolve, validates or picks a
 * type, then writes mode, file and type onto the instance's element info inside one Revit
 * transaction. CurrentForSlot turns the stored fields back into a description and reports Default
 * unless the mode is custom. Bad input raises McpException with InvalidParams, and other failures
 * during the write become RevitApiFailed after rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;
using Newtonsoft.Json.Linq;
using DmErrorCode = ZallaNix.MCP.JsonRpcErrors;

namespace ZallaNix.MCP.InstanceEdit
{
    /// <summary>
    /// Riser graphics for an equipment family instance. Lists the available graphics and
    /// their types, and writes the chosen graphic as a custom riser graphic: iRiserFamily0 =
    /// iCustom, the graphic's file and the chosen type, set through the instance's
    /// element info and saved within a transaction.
    /// </summary>
    internal static class DeviceRiserGraphicsService
    {
        /// <summary>
        /// Every returned object is tagged with this key and label, and this class handles only the
        /// riser slot.
        /// </summary>
        private const string SlotKey = "riser";
        private const string SlotLabel = "Riser Graphic";
        /// <summary>
        /// Set writes these three fields together and CurrentForSlot reads them back, so they must
        /// name the same slot.
        /// </summary>
        private static string ModeKey => OneLineDiagram.OneLineFieldName.iRiserFamily0;
        private static string FileKey => OneLineDiagram.OneLineFieldName.sRiserFamily0;
        private static string TypeKey => OneLineDiagram.OneLineFieldName.sRiserType0;

        /// <summary>
        /// The "riserGraphics" fragment: one entry with the instance's current riser graphic.
        /// </summary>
        public static JArray DescribeAll(Document doc, FamilyInstance fi)
        {
            var model = new EditInstanceModel(doc);
            var info = ElementInfo.GetFamilyInstanceInfo(fi);
            return new JArray { CurrentForSlot(model, info) };
        }

        public static JObject ListGraphics(UIDocument uidoc, FamilyInstance fi)
        {
            var model = new EditInstanceModel(uidoc.Document);
            // Groups are keyed by Id so each graphic's GroupId can be shown as a name, and a
            // GroupId with no group reports Unknown. ToDictionary throws if two groups share an
            // Id.
            var groupNames = model.oneLineGroups.ToDictionary(g => g.Id, g => g.Name);
            var graphics = new JArray();
            foreach (OneLineDiagram.EquipmentGraphics.OneLine gr in model.oneLineOneLines)
                graphics.Add(new JObject
                {
                    ["group"] = groupNames.TryGetValue(gr.GroupId, out var gn) ? gn : "Unknown",
                    ["graphic"] = gr.Name,
                    ["file"] = gr.File,
                });
            return new JObject { ["slot"] = SlotKey, ["label"] = SlotLabel, ["graphics"] = graphics };
        }

        public static JObject ListTypes(UIDocument uidoc, FamilyInstance fi, string? graphic)
        {
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(DmErrorCode.InvalidParams, "graphic is required (a graphic name or file — see list_riser_graphics).");
            var model = new EditInstanceModel(uidoc.Document);
            // Resolve throws for an unknown or ambiguous reference, so types are listed only for
            // one known graphic. Its group name is not needed here.
            var (graphicName, file, _) = Resolve(model, graphic!);
            var types = new JArray();
            // A null type list is treated as empty, which gives an empty types array rather than
            // an error.
            foreach (var t in OneLineDiagram.FeederGraphics.TypeList(file, uidoc.Document) ?? new List<string>())
                types.Add(t);
            return new JObject { ["slot"] = SlotKey, ["graphic"] = graphicName, ["file"] = file, ["types"] = types };
        }

        public static JObject Set(UIDocument uidoc, FamilyInstance fi, string? graphic, string? type)
        {
            if (string.IsNullOrWhiteSpace(graphic))
                throw new McpException(DmErrorCode.InvalidParams, "graphic is required (see list_riser_graphics).");
            var doc = uidoc.Document;

            // The three cache scopes cover both the model load and the write. They are disposed in
            // reverse order whether Set returns or throws.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                var model = new EditInstanceModel(doc);
                var (graphicName, file, groupName) = Resolve(model, graphic!);
                var available = OneLineDiagram.FeederGraphics.TypeList(file, doc) ?? new List<string>();

                // With no type given, the family's default type is used if the list contains it,
                // else the first listed type, else an empty string. For example, available
                // ["A","B"] with default "b" gives "B", and a failed default lookup falls back to
                // "A".
                if (string.IsNullOrWhiteSpace(type))
                {
                    var def = SafeStr(() => OneLineDiagram.GetDefaultTypeFromFamily(file, doc));
                    type = available.FirstOrDefault(t => string.Equals(t, def, StringComparison.OrdinalIgnoreCase))
                           ?? available.FirstOrDefault() ?? "";
                }
                else
                {
                    // Matching ignores case, but the stored value keeps the list's own spelling,
                    // so input "std" is saved as "Std". On a miss the valid types go back in the
                    // error data.
                    var matched = available.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
                    if (matched == null)
                        throw new McpException(DmErrorCode.InvalidParams, $"'{type}' is not a valid type for graphic '{graphicName}'.",
                            new JObject { ["kind"] = "BadType", ["types"] = new JArray(available.ToArray()) });
                    type = matched;
                }

                // Resolution and type checks run before this point, so invalid input never opens a
                // transaction.
                using var tx = new Transaction(doc, "Set riser graphics (MCP)");
                tx.Start();
                try
                {
                    var info = ElementInfo.GetFamilyInstanceInfo(fi);
                    // CurrentForSlot ignores the file and type fields unless this mode is custom.
                    info.SetInt(ModeKey, OneLineDiagram.OneLineFieldValue.iCustom);
                    info.SetString(FileKey, file);
                    info.SetString(TypeKey, type ?? "");
                    // Saving happens before Commit so the field changes are part of this
                    // transaction.
                    info.SaveDuringTransaction();
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback runs only on a transaction that is still open, and its own failure
                    // is ignored so the original exception is the one reported.
                    if (tx.HasStarted() && !tx.HasEnded()) { try { tx.RollBack(); } catch { } }
                    if (ex is McpException) throw;
                    throw new McpException(DmErrorCode.RevitApiFailed, "Set riser graphics failed: " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }

                // The instance is re-read after commit, so current shows what was actually stored
                // while applied echoes the request. An empty type shows as Default in both.
                var current = CurrentForSlot(model, ElementInfo.GetFamilyInstanceInfo(fi));
                return new JObject
                {
                    ["instanceId"] = fi.Id.GetIdValue(),
                    ["applied"] = new JObject { ["slot"] = SlotKey, ["group"] = groupName ?? "Default", ["graphic"] = graphicName, ["type"] = string.IsNullOrEmpty(type) ? "Default" : type },
                    ["current"] = current,
                };
            }
        }

        // ----- internals -----------------------------------------------------

        private static JObject CurrentForSlot(EditInstanceModel model, DMElementInfo info)
        {
            // A read failure gives int.MinValue instead of throwing. Any value other than the
            // custom mode reports Default for everything, with an empty file.
            int mode = SafeInt(() => info.GetInt(ModeKey));
            if (mode != OneLineDiagram.OneLineFieldValue.iCustom)
                return new JObject { ["slot"] = SlotKey, ["label"] = SlotLabel, ["group"] = "Default", ["graphic"] = "Default", ["file"] = "", ["type"] = "Default" };

            string file = SafeStr(() => info.GetString(FileKey)), type = SafeStr(() => info.GetString(TypeKey));
            // The stored file is looked up ignoring case. If no catalog entry matches, the file
            // itself is reported as the graphic name and the group is Unknown.
            var match = model.oneLineOneLines.FirstOrDefault(g => string.Equals(g.File, file, StringComparison.OrdinalIgnoreCase));
            string graphicName = match?.Name ?? file;
            string groupName = match == null ? "Unknown" : model.oneLineGroups.FirstOrDefault(gr => gr.Id == match.GroupId)?.Name ?? "Unknown";
            return new JObject
            {
                ["slot"] = SlotKey, ["label"] = SlotLabel,
                ["group"] = groupName, ["graphic"] = string.IsNullOrEmpty(graphicName) ? "Default" : graphicName, ["file"] = file,
                ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
            };
        }

        /// <summary>
        /// The reference is tried as a file first, then as a name. A file match takes the first
        /// entry even if several share that file, but a name must be unique. For example, "Panel"
        /// found in two groups throws GraphicAmbiguous, while passing one of their files resolves
        /// it.
        /// </summary>
        private static (string graphicName, string file, string groupName) Resolve(EditInstanceModel model, string gref)
        {
            var groupNames = model.oneLineGroups.ToDictionary(g => g.Id, g => g.Name);
            var byFile = model.oneLineOneLines.Where(x => string.Equals(x.File, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byFile.Count >= 1)
            {
                OneLineDiagram.EquipmentGraphics.OneLine gr = byFile[0];
                return (gr.Name, gr.File, groupNames.TryGetValue(gr.GroupId, out var gn) ? gn : "Unknown");
            }
            var byName = model.oneLineOneLines.Where(x => string.Equals(x.Name, gref, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1)
            {
                OneLineDiagram.EquipmentGraphics.OneLine gr = byName[0];
                return (gr.Name, gr.File, groupNames.TryGetValue(gr.GroupId, out var gn) ? gn : "Unknown");
            }
            if (byName.Count > 1)
                throw new McpException(DmErrorCode.InvalidParams, $"graphic name '{gref}' exists in {byName.Count} groups; pass the graphic's file to disambiguate.",
                    new JObject { ["kind"] = "GraphicAmbiguous" });
            throw new McpException(DmErrorCode.InvalidParams, "no riser graphic '" + gref + "'. Call list_riser_graphics to see valid graphics.",
                new JObject { ["kind"] = "GraphicNotFound" });
        }

        /// <summary>
        /// Both helpers swallow every exception. SafeStr maps null or a failure to an empty string,
        /// and SafeInt maps a failure to int.MinValue.
        /// </summary>
        private static string SafeStr(Func<string?> f) { try { return f() ?? ""; } catch { return ""; } }
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return int.MinValue; } }
    }
}
