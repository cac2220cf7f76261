/*
 * Serves the fire circuit type table to tool calls, both listing it and changing it. List and Edit
 * resolve the target document, and Edit then sends the request to one action (add, copy, rename,
 * edit, delete). Each action loads the whole table, changes it in memory and writes the full list
 * back through CircuitTypeStorageHelper. A rename also rewrites circuit, panel and project-default
 * references by name. Every mutation runs inside one TransactionGroup and ends by returning the
 * same description that List builds, so callers see the result state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using GraphicMode = ZallaNix.CircuitTypeModel.EolGraphicValues;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// The fire circuit type table — one entry per row of CircuitTypes.json.
    ///
    /// `name` everywhere means the circuitType NAME, and circuit data references it by that NAME
    /// (CircuitFields.sCircuitType), so renaming re-points every reference.
    /// </summary>
    internal static class CircuitTypeService
    {
        /// <summary>
        /// Entry point for the read-only listing; a missing or blank `circuitType` argument lists
        /// every type, otherwise only the named one.
        /// </summary>
        public static JToken List(UIApplication uiapp, JObject args)
        {
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            return Describe(doc, args.Value<string>("circuitType"));
        }

        /// <summary>
        /// Builds the response shared by List and Edit: the filtered types sorted by name, each
        /// with its values and graphics, plus document-level counts and the project default.
        /// </summary>
        private static JToken Describe(Document doc, string nameFilter)
        {
            IList<CircuitTypeModel> all = LoadAll(doc);
            IList<CircuitTypeModel> picked = all;
            // The filter is trimmed and matched case-insensitively, so " fire a " finds "Fire A";
            // a filter that matches nothing is refused with the existing names rather than
            // returning an empty list.
            if (!string.IsNullOrWhiteSpace(nameFilter))
            {
                string wanted = nameFilter.Trim();
                picked = all.Where(m => string.Equals(m.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                if (picked.Count == 0)
                    throw CustomizationCommon.Refuse("CircuitTypeNotFound",
                        $"No circuit type named '{wanted}'. Existing: {string.Join(", ", all.Select(m => m.Name).ToArray())}.");
            }

            // Read once outside the loop; each type is then flagged by an exact, case-sensitive
            // comparison against this stored name.
            string projectDefault = ElementInfo.GetDocumentInfo(doc).GetString("sCircuitType");
            JArray types = new JArray();
            foreach (CircuitTypeModel model in McpSort.ByName(picked, m => m.Name))
            {
                // Null strings on the model are emitted as "", so callers never see a JSON null
                // for these fields.
                types.Add(new JObject
                {
                    ["circuitType"]              = model.Name,
                    ["circuitTypeId"]            = model.Ix,
                    ["label"]                    = model.Label ?? "",
                    ["addressPrefix"]            = model.AddressPrefix ?? "",
                    ["addressSuffix"]            = model.AddressSuffix ?? "",
                    ["cableTypeGroup"]           = model.DefaultCableGroup ?? "",
                    ["cableSize"]                = model.DefaultCableSize ?? "",
                    ["upsizeForVoltageDrop"]     = model.UpsizeForVd,
                    ["calculateVoltageDrop"]     = model.CanCalcVd,
                    ["eolDeviceLabel"]           = model.sEolDeviceLabel ?? "",
                    ["isProjectDefault"]         = string.Equals(model.Name, projectDefault, StringComparison.Ordinal),
                    ["graphics"] = new JObject
                    {
                        ["segment"] = CircuitTypeGraphicsService.SegmentJson(doc, model),
                        ["classAEol"] = GraphicJson(model.iEolGraphicClassA, model.sEolGraphicClassA, model.sEolTypeClassA),
                        ["classBEol"] = GraphicJson(model.iEolGraphicClassB, model.sEolGraphicClassB, model.sEolTypeClassB),
                    },
                });
            }
            // circuitTypeCount is the number returned after filtering, so it is 1 when a single
            // type was requested.
            JObject result = new JObject
            {
                ["documentTitle"]             = doc.Title,
                ["projectDefaultCircuitType"] = projectDefault ?? "",
                ["circuitTypeCount"]          = types.Count,
            };
            // When the response is filtered by `circuitType`, also give the unfiltered count,
            // so the caller can tell a name filter from a wipe.
            if (!string.IsNullOrWhiteSpace(nameFilter))
                result["totalCircuitTypeCount"] = all.Count;
            result["circuitTypes"] = types;
            // The graphics blocks are descriptive only; this note steers callers to the separate
            // tool that can change them.
            result["graphicsNote"] = "The segment / classAEol / classBEol blocks are READ-ONLY here. Change them with set_riser_graphics using the " +
                "circuitType target (discover values with list_riser_graphics + list_riser_graphic_types, slot 'feederSegment' | 'classAEol' | 'classBEol').";
            return result;
        }

        /// <summary>
        /// Packs one end-of-line graphic slot as its mode name plus the stored graphic and type
        /// strings, with nulls turned into "".
        /// </summary>
        private static JObject GraphicJson(int mode, string graphic, string type)
        {
            // graphic/type are readable here but NOT accepted by `edit` — see set_riser_graphics.
            return new JObject { ["mode"] = ModeName(mode), ["graphic"] = graphic ?? "", ["type"] = type ?? "" };
        }

        /// <summary>
        /// Maps the stored integer mode to a label; only the Custom and None values get their own
        /// names, and any other integer, including unknown ones, reads as "Default".
        /// </summary>
        internal static string ModeName(int mode)
        {
            switch (mode)
            {
                case (int)GraphicMode.Custom: return "Custom";
                case (int)GraphicMode.None:   return "None";
                default:                      return "Default";
            }
        }

        // ---- load / save ---------------------------------------------------------------

        /// <summary>
        /// Reads CircuitTypes.json through the production reader, keeping every type.
        /// </summary>
        internal static IList<CircuitTypeModel> LoadAll(Document doc)
        {
            // The predicate accepts every model, so nothing stored is filtered out before the
            // table is shown or edited.
            CircuitTypeStorageHelper helper = new CircuitTypeStorageHelper(doc);
            return helper.Load((model, name) => true);
        }

        /// <summary>
        /// Writes the list back through the production writer (CircuitTypeStorageHelper.Save).
        /// </summary>
        internal static void SaveAll(Document doc, IEnumerable<CircuitTypeModel> models)
        {
            // Writes the complete list rather than a delta, so callers must pass every type they
            // want kept; an entry missing from `models` is removed from storage.
            new CircuitTypeStorageHelper(doc).Save(models);
        }

        // ---- mutation ------------------------------------------------------------------

        public static JToken Edit(UIApplication uiapp, JObject args)
        {
            // Resolves the document and requires `action` before anything is opened, so a missing
            // action fails without starting a group.
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            string action = CustomizationCommon.RequiredName(args, "action");

            // The group gathers the save transaction and the rename transaction into one undoable
            // unit; Assimilate merges them, and any failure rolls all of them back together.
            using (TransactionGroup group = new TransactionGroup(doc, "Edit circuit types"))
            {
                group.Start();
                try
                {
                    JObject applied;
                    // Action names are matched exactly and case-sensitively; "Add" falls through
                    // to the unknown-action refusal.
                    switch (action)
                    {
                        case "add":     applied = Add(doc, args); break;
                        case "copy":    applied = Copy(doc, args); break;
                        case "rename":  applied = Rename(doc, args); break;
                        case "edit":    applied = EditOne(doc, args); break;
                        case "delete":  applied = Delete(doc, args); break;
                        default:
                            throw CustomizationCommon.BadArg(
                                $"Unknown action '{action}'. Valid: add, copy, rename, edit, delete.");
                    }
                    // Assimilated before Describe runs, so the description reads the committed
                    // state.
                    group.Assimilate();

                    string changed = applied.Value<string>("circuitType");
                    // After a delete the name no longer exists, so filtering by it would be
                    // refused; clearing it makes the result list every remaining type.
                    if (string.Equals(action, "delete", StringComparison.Ordinal)) changed = null;
                    JObject result = (JObject)Describe(doc, changed);
                    result["applied"] = applied;
                    return result;
                }
                catch
                {
                    // A failing rollback is swallowed so the exception from the action, not the
                    // one from rollback, reaches the caller.
                    try { group.RollBack(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a new type with empty text fields and integer graphic modes of 0, then lets
        /// ApplyFields fill in whatever the caller supplied.
        /// </summary>
        private static JObject Add(Document doc, JObject args)
        {
            List<CircuitTypeModel> all = LoadAll(doc).ToList();
            string name = args.Value<string>("name");
            // A blank name is replaced by a generated one that does not clash with the existing
            // names; a supplied name is trimmed before the duplicate check.
            name = string.IsNullOrWhiteSpace(name)
                ? DMUtil.EnsureUniqueName("New Circuit Type", all.Select(m => m.Name).ToList())
                : name.Trim();
            RejectDuplicate(all, name, ignoreIx: -1);

            CircuitTypeModel model = new CircuitTypeModel
            {
                Ix = NextIndex(all),
                Name = name,
                Label = "",
                AddressPrefix = "",
                AddressSuffix = "",
                DefaultCableGroup = "",
                DefaultCableSize = "",
                SegmentFamily = "",
                SegmentType = "",
                iEolGraphicClassA = 0,
                iEolGraphicClassB = 0,
            };
            // Runs before the model is added, so a refused cable or group leaves the list
            // unchanged and the group rolls back.
            ApplyFields(doc, model, args, all);

            all.Add(model);
            SaveAll(doc, all);
            return new JObject
            {
                ["action"] = "add",
                ["circuitType"] = model.Name,
                ["circuitTypeId"] = model.Ix,
            };
        }

        /// <summary>
        /// Clones an existing type under a new name and index, then applies any extra fields from
        /// the same call on top of the copy.
        /// </summary>
        private static JObject Copy(Document doc, JObject args)
        {
            List<CircuitTypeModel> all = LoadAll(doc).ToList();
            string source = CustomizationCommon.RequiredName(args, "circuitType");
            // Find is case-insensitive; the copy's default name is built from the stored spelling,
            // e.g. "Fire A" gives "Fire A Copy" unless that name is taken.
            CircuitTypeModel from = Find(all, source);

            string name = args.Value<string>("newName");
            name = string.IsNullOrWhiteSpace(name)
                ? DMUtil.EnsureUniqueName(from.Name + " Copy", all.Select(m => m.Name).ToList())
                : name.Trim();
            RejectDuplicate(all, name, ignoreIx: -1);

            // Every value field and graphic slot is carried over; only Ix and Name differ from the
            // source before ApplyFields runs.
            CircuitTypeModel copy = new CircuitTypeModel
            {
                Ix = NextIndex(all),
                Name = name,
                Label = from.Label,
                AddressPrefix = from.AddressPrefix,
                AddressSuffix = from.AddressSuffix,
                DefaultCableGroup = from.DefaultCableGroup,
                DefaultCableSize = from.DefaultCableSize,
                UpsizeForVd = from.UpsizeForVd,
                CanCalcVd = from.CanCalcVd,
                SegmentFamily = from.SegmentFamily,
                SegmentType = from.SegmentType,
                iEolGraphicClassA = from.iEolGraphicClassA,
                sEolGraphicClassA = from.sEolGraphicClassA,
                sEolTypeClassA = from.sEolTypeClassA,
                iEolGraphicClassB = from.iEolGraphicClassB,
                sEolGraphicClassB = from.sEolGraphicClassB,
                sEolTypeClassB = from.sEolTypeClassB,
                sEolDeviceLabel = from.sEolDeviceLabel,
            };
            ApplyFields(doc, copy, args, all);

            all.Add(copy);
            SaveAll(doc, all);
            return new JObject
            {
                ["action"] = "copy",
                ["circuitType"] = copy.Name,
                ["circuitTypeId"] = copy.Ix,
                ["copiedFrom"] = from.Name,
            };
        }

        /// <summary>
        /// Renames a type in the table and then re-points every reference that used the old name.
        /// </summary>
        private static JObject Rename(Document doc, JObject args)
        {
            List<CircuitTypeModel> all = LoadAll(doc).ToList();
            string oldName = CustomizationCommon.RequiredName(args, "circuitType");
            string newName = CustomizationCommon.RequiredName(args, "newName");
            CircuitTypeModel target = Find(all, oldName);
            // Replaced with the stored spelling because RepointName compares names exactly; a
            // caller who typed "fire a" must still match references stored as "Fire A".
            oldName = target.Name;
            // The target's own Ix is skipped, so it does not collide with itself and a rename that
            // changes only letter case is allowed.
            RejectDuplicate(all, newName, ignoreIx: target.Ix);

            target.Name = newName;
            // The table is saved before references are rewritten, so both changes land in the same
            // transaction group and roll back together if re-pointing fails.
            SaveAll(doc, all);

            int repointed = RepointName(doc, oldName, newName);
            return new JObject
            {
                ["action"] = "rename",
                ["circuitType"] = newName,
                ["previousName"] = oldName,
                ["referencesRepointed"] = repointed,
            };
        }

        /// <summary>
        /// Changes value fields on one existing type in place; name and graphics cannot be changed
        /// through this action.
        /// </summary>
        private static JObject EditOne(Document doc, JObject args)
        {
            List<CircuitTypeModel> all = LoadAll(doc).ToList();
            string name = CustomizationCommon.RequiredName(args, "circuitType");
            CircuitTypeModel target = Find(all, name);

            JObject applied = ApplyFields(doc, target, args, all);
            // A call that supplies none of the editable fields is refused before any save, so
            // nothing is written.
            if (applied.Count == 0)
                throw CustomizationCommon.BadArg(
                    "edit needs at least one field to change: label, addressPrefix, addressSuffix, cableTypeGroup, cableSize, " +
                    "upsizeForVoltageDrop, calculateVoltageDrop, eolDeviceLabel" +
                    ". (To rename, use action 'rename'. To change graphics, use set_riser_graphics.)");

            SaveAll(doc, all);
            // These keys are added after the count check so they do not count as applied fields.
            applied["action"] = "edit";
            applied["circuitType"] = target.Name;
            return applied;
        }

        /// <summary>
        /// Removes a type only when at least one other type remains and no element still uses it.
        /// </summary>
        private static JObject Delete(Document doc, JObject args)
        {
            List<CircuitTypeModel> all = LoadAll(doc).ToList();
            string name = CustomizationCommon.RequiredName(args, "circuitType");
            CircuitTypeModel target = Find(all, name);
            // Find runs first, so an unknown name is reported as not found even when the table has
            // a single entry.
            if (all.Count <= 1)
                throw CustomizationCommon.Refuse("LastCircuitType",
                    "Cannot delete the last circuit type — every fire circuit resolves through one.");

            // Users are looked up by the name as the caller typed it, not by target.Name.
            List<string> users = CollectUsers(doc, name);
            CustomizationCommon.RefuseIfUsed("Circuit type", name, users, "CircuitTypeInUse");

            // Removes the instance found above; the remaining entries keep their own Ix values.
            all.Remove(target);
            SaveAll(doc, all);
            return new JObject
            {
                ["action"] = "delete",
                ["circuitType"] = name,
                ["circuitTypeId"] = target.Ix,
            };
        }

        // ---- field application + referential integrity --------------------------------

        /// <summary>
        /// Applies whichever value fields were supplied.
        /// Cable fields are validated COHERENTLY: a type's default cable lives inside its default group,
        /// so a mismatched pair is refused rather than silently stored — the cable name is resolved AGAINST the effective group.
        /// </summary>
        private static JObject ApplyFields(Document doc, CircuitTypeModel model, JObject args, IList<CircuitTypeModel> allModels)
        {
            // Collects each field actually written, keyed by its argument name; EditOne uses its
            // count to tell whether anything was supplied.
            JObject applied = new JObject();

            string s;
            // A JSON null or missing key means "leave alone", while an empty string is stored and
            // so clears the field.
            if ((s = args.Value<string>("label")) != null) { model.Label = s; applied["label"] = s; }
            if ((s = args.Value<string>("addressPrefix")) != null) { model.AddressPrefix = s; applied["addressPrefix"] = s; }
            if ((s = args.Value<string>("addressSuffix")) != null) { model.AddressSuffix = s; applied["addressSuffix"] = s; }
            if ((s = args.Value<string>("eolDeviceLabel")) != null) { model.sEolDeviceLabel = s; applied["eolDeviceLabel"] = s; }

            bool? b;

            // Cable group first — the cable resolution below depends on it.
            if ((s = args.Value<string>("cableTypeGroup")) != null)
            {
                // An empty group clears the default group with no lookup; any other value is
                // replaced by its canonical stored name or refused.
                string group = s.Trim();
                if (group.Length > 0)
                    group = CustomizationCommon.CanonicalGroupName(doc, ElectricalSchemas.GetWireSizeGroupSchema(), group)
                        ?? throw CustomizationCommon.Refuse("GroupNotFound",
                            "No cable type group named '" + group + "'. See list_cable_types.");
                // A group change without a cableSize in the same call must still hold the stored cable.
                if (group.Length > 0 && args.Value<string>("cableSize") == null && !string.IsNullOrEmpty(model.DefaultCableSize))
                {
                    WireSize current = WireSize.GetList(doc).FirstOrDefault(c => string.Equals(c.sName, model.DefaultCableSize, StringComparison.Ordinal));
                    if (current != null && current.sxWireSizeGroup != group)
                        throw CustomizationCommon.Refuse("CableNotInGroup",
                            $"Cable '{model.DefaultCableSize}' belongs to group '{current.sxWireSizeGroup}', but the new " +
                            $"cableTypeGroup is '{group}'. Set cableSize in the same call, or pick a group that holds that cable.");
                }
                model.DefaultCableGroup = group;
                applied["cableTypeGroup"] = group;
            }
            // Runs after the group step, so a group given in the same call is already on the model
            // and becomes the group the cable must belong to.
            if ((s = args.Value<string>("cableSize")) != null)
            {
                string cable = s.Trim();
                // An empty cable clears the default cable but leaves the group as it is.
                if (cable.Length > 0)
                {
                    List<WireSize> wires = WireSize.GetList(doc);
                    WireSize found = wires.FirstOrDefault(c => string.Equals(c.sName, cable, StringComparison.Ordinal));
                    if (found == null)
                        throw CustomizationCommon.Refuse("CableNotFound",
                            "No cable named '" + cable + "'. Circuit types reference cables by NAME (not label) — see list_cable_types.");

                    // With no group stored, the cable's own group is adopted; e.g. group "" and
                    // cable "X" in group "G" gives effectiveGroup "G" and the check below passes.
                    string effectiveGroup = string.IsNullOrEmpty(model.DefaultCableGroup) ? found.sxWireSizeGroup : model.DefaultCableGroup;
                    if (found.sxWireSizeGroup != effectiveGroup)
                        throw CustomizationCommon.Refuse("CableNotInGroup",
                            $"Cable '{cable}' belongs to group '{found.sxWireSizeGroup}', but this circuit type's " +
                            $"cableTypeGroup is '{effectiveGroup}'. Set cableTypeGroup in the same call, or pick a cable " +
                            "from that group.");

                    model.DefaultCableGroup = effectiveGroup;   // backfill the group when the caller only gave the cable
                    // Overwrites any cableTypeGroup entry written above, so the reply always shows
                    // the group finally stored.
                    applied["cableTypeGroup"] = effectiveGroup;
                }
                model.DefaultCableSize = cable;
                applied["cableSize"] = cable;
            }

            // Read as nullable so an absent key is told apart from an explicit false.
            if ((b = args.Value<bool?>("upsizeForVoltageDrop")) != null)
            {
                model.UpsizeForVd = b.Value;
                applied["upsizeForVoltageDrop"] = b.Value;
            }
            if ((b = args.Value<bool?>("calculateVoltageDrop")) != null)
            {
                model.CanCalcVd = b.Value;
                applied["calculateVoltageDrop"] = b.Value;
            }
            return applied;
        }

        /// <summary>
        /// Looks a type up by name case-insensitively and refuses with the full list of names when
        /// nothing matches, so callers never get null.
        /// </summary>
        private static CircuitTypeModel Find(IList<CircuitTypeModel> models, string name)
        {
            CircuitTypeModel found = models.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw CustomizationCommon.Refuse("CircuitTypeNotFound",
                    $"No circuit type named '{name}'. Existing: {string.Join(", ", models.Select(x => x.Name).ToArray())}.");
            return found;
        }

        /// <summary>
        /// Refuses a name that matches any other entry ignoring case; ignoreIx marks the one entry
        /// to skip.
        /// </summary>
        private static void RejectDuplicate(IList<CircuitTypeModel> models, string name, int ignoreIx)
        {
            foreach (CircuitTypeModel m in models)
            {
                if (m.Ix == ignoreIx) continue;
                if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                    throw CustomizationCommon.Refuse("DuplicateCircuitTypeName",
                        "A circuit type named '" + name + "' already exists.");
            }
        }

        /// <summary>
        /// One above the highest index in use, e.g. indices 0, 3, 5 give 6; an empty list starts at
        /// 0. Gaps left by deletes are not reused.
        /// </summary>
        private static int NextIndex(IList<CircuitTypeModel> models) =>
            models.Count == 0 ? 0 : models.Max(m => m.Ix) + 1;

        // ---- cross-reference integrity -------------------------------------------------

        private static List<string> CollectUsers(Document doc, string name) => CircuitTypeStorageHelper.CircuitTypeUsers(doc, name);

        /// <summary>
        /// Rewrites every reference from one circuit-type NAME to another: circuits, panels and the project default.
        /// </summary>
        private static int RepointName(Document doc, string oldName, string newName)
        {
            // Counts each circuit, panel and project-default entry that was rewritten; the total
            // is reported as referencesRepointed.
            int repointed = 0;
            // Opened inside the caller's transaction group, so Edit's Assimilate or RollBack
            // decides whether these writes are kept.
            using (Transaction tx = new Transaction(doc, "Repointed circuit type references"))
            {
                tx.Start();
                foreach (Element ci in Circuit.FindAllCircuits(doc))
                {
                    ElectricalSystem csys = ci as ElectricalSystem;
                    // Elements returned that are not electrical systems are skipped, since only
                    // those carry circuit info.
                    if (csys == null) continue;
                    DMElementInfo cinfo = ElementInfo.GetCircuitInfo(csys);
                    // An exact, case-sensitive match; the caller passes the stored spelling so
                    // references written with it are found.
                    if (cinfo.GetString(CircuitFields.sCircuitType) != oldName) continue;
                    cinfo.UpdateString(CircuitFields.sCircuitType, oldName, newName);
                    // Each changed element is saved inside the open transaction; entries that did
                    // not match are neither changed nor counted.
                    cinfo.SaveDuringTransaction();
                    repointed++;
                }
                foreach (FamilyInstance p in DistributionEquipment.FindAllPanels(doc, false, false, false))
                {
                    DMElementInfo pinfo = ElementInfo.GetPanelInfo(p);
                    if (pinfo.GetString(PanelFields.sCircuitType) != oldName) continue;
                    pinfo.UpdateString(PanelFields.sCircuitType, oldName, newName);
                    pinfo.SaveDuringTransaction();
                    repointed++;
                }

                // The project default.
                DMElementInfo docInfoInTx = ElementInfo.GetDocumentInfo(doc);
                if (docInfoInTx.GetString("sCircuitType") == oldName)
                {
                    docInfoInTx.UpdateString("sCircuitType", oldName, newName);
                    docInfoInTx.SaveDuringTransaction();
                    repointed++;
                }

                tx.Commit();
            }
            return repointed;
        }
    }
}
