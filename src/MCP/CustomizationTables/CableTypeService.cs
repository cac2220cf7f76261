/*
 * Exposes the cable-type table stored in the document's extensible storage as JSON, and edits it
 * through one request that carries an action name. List and Edit are the entry points, and both
 * rebuild their JSON reply through Describe and RowJson. Each edit runs inside one transaction
 * group, and every change is written within its own Revit transaction. The table holds seven
 * dictionaries keyed by cable id, plus a name-to-id index, and every add, edit or delete must keep
 * these in step. Renames and deletes first look at circuit types and panels, which refer to cables
 * and groups by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.CustomizationTables
{
    /// <summary>
    /// The cable types database — sxWireSize/sxWireSizeGroup.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A cable type is a name, a label and three figures (area, conductor area, resistance), kept with its group
    /// in one table entity on the document's data storage.
    /// </para>
    /// <para>
    /// <b>Cable NAMES must be unique across every group.</b> Circuit types store the NAME, not the label, so a
    /// rename is carried over to circuit types (sCableSize) and panels (sxWireSize) inside the same transaction.
    /// The label may repeat safely.
    /// </para>
    /// </remarks>
    internal static class CableTypeService
    {
        /// <summary>
        /// Only an exact, case-sensitive match is refused by RejectReservedName, so a name such as
        /// "none" is still accepted.
        /// </summary>
        private const string ReservedName = "None";   // WireSize.NameOfNoCable — has no DB sample behind it.

        /// <summary>List cable types, grouped. Pass "group" to narrow to one group.</summary>
        public static JToken List(UIApplication uiapp, JObject args)
        {
            // The optional "group" argument reads as null when it is absent, and Describe then
            // lists every group.
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            return Describe(doc, ((JToken)args).Value<string>("group"));
        }

        /// <summary>The whole cable-type table, grouped and sorted by resistance descending.</summary>
        private static JToken Describe(Document doc, string? groupFilter)
        {
            // The group names come from the group schema and the cable rows from WireSize.GetList,
            // so a group with no cables still appears in the output with a cableCount of 0.
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            List<string> groups = CustomizationCommon.GroupNames(doc, groupSchema);
            List<WireSize> all = WireSize.GetList(doc);

            if (!string.IsNullOrWhiteSpace(groupFilter))
            {
                // The filter is trimmed and compared case-insensitively, so an input of " feeders
                // " would match a stored group named "Feeders".
                string wanted = groupFilter!.Trim();
                if (!groups.Any(n => string.Equals(n, wanted, System.StringComparison.OrdinalIgnoreCase)))
                {
                    // The refusal lists the known groups in both the message and the data, so the
                    // caller can retry with a valid name.
                    throw CustomizationCommon.Refuse("GroupNotFound",
                        $"No cable type group named '{wanted}'. Groups: {string.Join(", ", groups.ToArray())}.",
                        new JObject { ["groups"] = new JArray(groups.ToArray()) });
                }
                // Narrowing the stored list keeps the stored spelling of the group name, and that
                // spelling is then used for the exact comparison with each cable's group below.
                groups = groups.Where(n => string.Equals(n, wanted, System.StringComparison.OrdinalIgnoreCase)).ToList();
            }

            JArray groupsJson = new JArray();
            foreach (string groupName in groups)
            {
                // Cables are matched to a group by an ordinal, case-sensitive equality test. They
                // are sorted by resistance from highest to lowest, so a cable with dZ 1.2 comes
                // before one with dZ 0.5.
                List<WireSize> cables = all.Where(c => c.sxWireSizeGroup == groupName).OrderByDescending(c => c.dZ).ToList();
                JArray cablesJson = new JArray();
                foreach (WireSize cable in cables) cablesJson.Add(RowJson(cable));

                groupsJson.Add(new JObject
                {
                    ["name"] = groupName,
                    ["cableCount"] = cables.Count,
                    ["cables"] = cablesJson,
                });
            }

            return new JObject
            {
                ["documentTitle"] = doc.Title,
                ["groupCount"] = groupsJson.Count,
                ["groups"] = groupsJson,
            };
        }

        /// <summary>
        /// Builds one cable's JSON row. The field names carry the units that the add and edit
        /// actions expect, so a row that List returns can be sent back as edit input.
        /// </summary>
        private static JObject RowJson(WireSize c)
        {
            // A missing label is written as an empty string rather than null, so callers always
            // receive a string.
            return new JObject
            {
                ["cableId"] = c.ixWireSize,
                ["name"] = c.sName,
                ["label"] = c.sLabel ?? "",
                ["group"] = c.sxWireSizeGroup,
                ["areaSquareInches"] = c.dArea,
                ["conductorAreaCircularMils"] = c.dAreaConductor,
                ["resistanceOhmsPer1000Feet"] = c.dZ,
            };
        }

        // ----------------------------------------------------------- edit

        /// <summary>Routes one edit action on the cable-type table inside a transaction group.</summary>
        public static JToken Edit(UIApplication uiapp, JObject args)
        {
            // Both the document and the action name are read before the transaction group opens,
            // so a bad argument here leaves nothing to roll back.
            Document doc = CustomizationCommon.ResolveDmDocument(uiapp, args);
            string action = CustomizationCommon.RequiredName(args, "action");

            using TransactionGroup tg = new TransactionGroup(doc, "Edit cable types");
            // Each action commits its own inner transactions. Assimilate then merges them into one
            // undo step named "Edit cable types", and RollBack in the catch block undoes all of
            // them together.
            tg.Start();
            try
            {
                // An unknown action name throws inside the try block, so it goes through the same
                // rollback path as a refused edit.
                JObject applied = action switch
                {
                    "addGroup" => AddGroup(doc, args),
                    "renameGroup" => RenameGroup(doc, args),
                    "deleteGroup" => DeleteGroup(doc, args),
                    "addCable" => AddCable(doc, args),
                    "editCable" => EditCable(doc, args),
                    "deleteCable" => DeleteCable(doc, args),
                    _ => throw CustomizationCommon.BadArg(
                            $"Unknown action '{action}'. Valid: addGroup, renameGroup, deleteGroup, addCable, editCable, deleteCable.", null),
                };
                // The cache version is bumped before the group is assimilated, and only after the
                // action has returned without throwing.
                WireSizeCache.BumpVersion(doc);
                tg.Assimilate();

                // The reply is limited to the group the action touched. After deleteGroup that
                // group no longer exists, and Describe would refuse it as GroupNotFound, so the
                // scope is cleared and every group is listed instead.
                string? scope = applied.Value<string>("group");
                if (string.Equals(applied.Value<string>("action"), "deleteGroup", System.StringComparison.Ordinal)) scope = null;
                JObject result = (JObject)Describe(doc, scope);
                if (scope is not null) result["scopedToGroup"] = scope;
                result["applied"] = applied;
                return result;
            }
            catch
            {
                // A failure during rollback is swallowed, so the rethrow below reports the
                // action's own exception rather than the rollback error.
                try { tg.RollBack(); } catch { /* benign */ }
                throw;
            }
        }

        /// <summary>
        /// Adds an empty group. CustomizationCommon.AddGroup returns the new index together with
        /// the updated group entity, and the entity is only saved to the document afterwards, in
        /// this method's own transaction.
        /// </summary>
        private static JObject AddGroup(Document doc, JObject args)
        {
            string group = CustomizationCommon.RequiredName(args, "group");
            Schema schema = ElectricalSchemas.GetWireSizeGroupSchema();
            // The duplicate check runs before any entity is changed, so a refused name leaves the
            // stored table untouched.
            if (CustomizationCommon.GroupExists(doc, schema, group))
            {
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    $"A cable type group named '{group}' already exists.", null);
            }

            int newIndex = CustomizationCommon.AddGroup(doc, schema, "sxWireSizeGroup", group, out Entity updated);
            using (Transaction t = new Transaction(doc, $"Created cable type group \"{group}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(updated);
                t.Commit();
            }

            return new JObject { ["action"] = "addGroup", ["group"] = group, ["groupIndex"] = newIndex };
        }

        /// <summary>
        /// Renames a group and carries the new name into the cable table's group field and the
        /// circuit-type table's "sCableType" field, all saved in one transaction.
        /// </summary>
        private static JObject RenameGroup(Document doc, JObject args)
        {
            string group = CustomizationCommon.RequiredName(args, "group");
            string newName = CustomizationCommon.RequiredName(args, "newName");
            Schema schema = ElectricalSchemas.GetWireSizeGroupSchema();

            // The input is replaced by the stored spelling of the name, so the updates below
            // search for the exact string that the tables hold.
            group = CustomizationCommon.CanonicalGroupName(doc, schema, group)
                ?? throw CustomizationCommon.Refuse("GroupNotFound", $"No cable type group named '{group}'.", null);
            // The duplicate check is skipped when the new name differs from the old one only in
            // letter case, so a rename from "feeders" to "Feeders" is allowed.
            if (!string.Equals(group, newName, StringComparison.OrdinalIgnoreCase) &&
                CustomizationCommon.GroupExists(doc, schema, newName))
            {
                throw CustomizationCommon.Refuse("DuplicateGroupName",
                    $"A cable type group named '{newName}' already exists.", null);
            }

            CustomizationCommon.RenameGroup(doc, schema, "sxWireSizeGroup", group, newName, out Entity updated);

            // These DMTable updates are made in memory. They reach the document only through
            // SaveDuringTransaction below, inside the same transaction as the group entity.
            DMTable wireTable = new DMTable(ElectricalSchemas.GetWireSizeSchema(), ElementInfo.GetDocumentDataStorage(doc));
            wireTable.UpdateStringIndex("sxWireSizeGroup", group, newName);
            DMTable circuitTable = new DMTable(ElectricalSchemas.GetCircuitTypeSchema(), ElementInfo.GetDocumentDataStorage(doc));
            circuitTable.UpdateStringIndex("sCableType", group, newName);

            using (Transaction t = new Transaction(doc, $"Renamed \"{newName}\" cable type group"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(updated);
                wireTable.SaveDuringTransaction();
                circuitTable.SaveDuringTransaction();
                t.Commit();
            }

            // The reply's "group" holds the new name, and Edit uses it to limit the listing that
            // it returns.
            return new JObject { ["action"] = "renameGroup", ["group"] = newName, ["previousName"] = group };
        }

        /// <summary>
        /// Deletes a group together with its cables, but only when it is not the last group, no
        /// circuit type cites the group, and no circuit type or panel cites any of its cables.
        /// </summary>
        private static JObject DeleteGroup(Document doc, JObject args)
        {
            string name = CustomizationCommon.RequiredName(args, "group");
            Schema groupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
            name = CustomizationCommon.CanonicalGroupName(doc, groupSchema, name)
                ?? throw CustomizationCommon.Refuse("GroupNotFound", $"No cable type group named '{name}'.", null);

            // This check runs after the name has been resolved, so a group that does not exist is
            // reported as GroupNotFound rather than LastCableTypeGroup.
            if (CustomizationCommon.GroupNames(doc, groupSchema).Count <= 1)
            {
                throw CustomizationCommon.Refuse("LastCableTypeGroup",
                    "Cannot delete the last cable type group.", null);
            }

            // References to the group itself are checked first. References to its individual cable
            // names are checked next.
            List<string> who = CircuitTypesUsingGroup(doc, name);
            CustomizationCommon.RefuseIfUsed("Cable type group", name, who, "CableTypeGroupInUse");

            List<WireSize> cables = WireSize.GetList(doc);
            // These are the names of every cable in the group. They are collected so that
            // references to any of them block the delete.
            HashSet<string> doomed = new HashSet<string>(
                cables.Where(c => c.sxWireSizeGroup == name).Select(c => c.sName));

            // The list holds both circuit types and panels, so either kind of reference refuses
            // the delete as CableTypeInUse.
            List<string> panels = CollectCableUsers(doc, doomed);
            CustomizationCommon.RefuseIfUsed("A cable in group", name, panels, "CableTypeInUse");

            Schema wSchema = ElectricalSchemas.GetWireSizeSchema();
            Entity wireEntity = CustomizationCommon.GetEntity(doc, wSchema);
            // The cable rows are removed in memory first, and the group entity is then updated in
            // memory. Both are written together in the transaction below, so the cable table and
            // the group list are saved in one step.
            RemoveCableRows(wireEntity, wSchema,
                cables.Where(c => c.sxWireSizeGroup == name).Select(c => c.ixWireSize).ToList());

            CustomizationCommon.RemoveGroup(doc, groupSchema, "sxWireSizeGroup", name, out Entity updatedGroups);

            using (Transaction t = new Transaction(doc, $"Deleted \"{name}\" cable type group"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(wireEntity);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(updatedGroups);
                t.Commit();
            }

            // deletedCableCount counts the distinct cable names in the group, which is the row
            // count as long as names stay unique.
            JObject d = new JObject
            {
                ["action"] = "deleteGroup",
                ["group"] = name,
                ["deletedCableCount"] = doomed.Count,
            };
            return d;
        }

        /// <summary>
        /// Adds one cable row to an existing group. The name, the three figures and the group must
        /// all be valid before any dictionary is touched.
        /// </summary>
        private static JObject AddCable(Document doc, JObject args)
        {
            string group = CustomizationCommon.RequiredName(args, "group");
            // The group must already exist, and the row stores the group's stored spelling rather
            // than the caller's input.
            group = CustomizationCommon.CanonicalGroupName(doc, ElectricalSchemas.GetWireSizeGroupSchema(), group)
                ?? throw CustomizationCommon.Refuse("GroupNotFound",
                    $"No cable type group named '{group}'. Create it first with action 'addGroup'.", null);

            string cableName = CustomizationCommon.RequiredName(args, "name");
            RejectReservedName(cableName);
            // The label defaults to the cable name when none is given, and it is trimmed in both
            // cases.
            string cableLabel = (((JToken)args).Value<string>("label") ?? cableName).Trim();

            // All three figures are required and must be greater than zero. A missing or zero
            // value throws before the table is read.
            double area = ReadRequiredPositive(args, "areaSquareInches");
            double areaConductor = ReadRequiredPositive(args, "conductorAreaCircularMils");
            double z = ReadRequiredPositive(args, "resistanceOhmsPer1000Feet");

            Schema schema = ElectricalSchemas.GetWireSizeSchema();
            Entity table = CustomizationCommon.GetEntity(doc, schema);
            // Each column is read as its own dictionary keyed by cable id. The "sxWireSize"
            // dictionary is the reverse index from cable name to id. Area is read in square
            // inches, and the other two figures use UnitTypeId.Custom. Set must be called with the
            // same units.
            IDictionary<int, string> names = table.Get<IDictionary<int, string>>(schema.GetField("sName"));
            IDictionary<int, string> labels = table.Get<IDictionary<int, string>>(schema.GetField("sLabel"));
            IDictionary<string, int> nameIndex = table.Get<IDictionary<string, int>>(schema.GetField("sxWireSize"));
            IDictionary<int, string> groups = table.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = table.Get<IDictionary<int, double>>
                (schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> conductors = table.Get<IDictionary<int, double>>
                (schema.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> resistances = table.Get<IDictionary<int, double>>
                (schema.GetField("dZ"), UnitTypeId.Custom);

            // The name index spans every group, so a name already used in any group is refused
            // here.
            if (nameIndex.ContainsKey(cableName))
            {
                throw CustomizationCommon.Refuse("DuplicateCableName",
                    $"A cable named '{cableName}' already exists. Cable names are the key circuit types store, so " +
                    "they must be unique across every group, not just within one. (The LABEL may repeat — that is " +
                    "the short drawing callout, not the key.)", null);
            }

            // The new id is one more than the largest id in use, or 1 when the table is empty. For
            // example, existing ids 3 and 7 give 8. Ids freed by a delete are not reused unless
            // they were the highest.
            int newId = 1;
            foreach (KeyValuePair<int, string> row in names) if (row.Key >= newId) newId = row.Key + 1;

            // The same id is added to all seven dictionaries, so every column has a row for it. A
            // key that is already present would make Add throw.
            names.Add(newId, cableName);
            labels.Add(newId, cableLabel);
            nameIndex.Add(cableName, newId);
            groups.Add(newId, group);
            areas.Add(newId, area);
            conductors.Add(newId, areaConductor);
            resistances.Add(newId, z);

            // Every dictionary is written back to the entity before the entity is saved. A
            // dictionary left unset here would not be part of the saved table.
            table.Set(schema.GetField("sName"), names);
            table.Set(schema.GetField("sLabel"), labels);
            table.Set(schema.GetField("sxWireSize"), nameIndex);
            table.Set(schema.GetField("sxWireSizeGroup"), groups);
            table.Set(schema.GetField("dArea"), areas, UnitTypeId.SquareInches);
            table.Set(schema.GetField("dAreaConductor"), conductors, UnitTypeId.Custom);
            table.Set(schema.GetField("dZ"), resistances, UnitTypeId.Custom);

            using (Transaction t = new Transaction(doc, $"Created new cable type"))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(table);
                t.Commit();
            }

            JObject resultAdd = new JObject
            {
                ["action"] = "addCable",
                ["cableId"] = newId,
                ["name"] = cableName,
                ["label"] = cableLabel,
                ["group"] = group,
            };
            return resultAdd;
        }

        /// <summary>
        /// Changes any subset of a cable's fields, picked out by cableId. An argument that is
        /// absent or null leaves its field unchanged.
        /// </summary>
        private static JObject EditCable(Document doc, JObject args)
        {
            int cableId = CustomizationCommon.RequiredInt(args, "cableId");

            Schema schema = ElectricalSchemas.GetWireSizeSchema();
            Entity table = CustomizationCommon.GetEntity(doc, schema);
            IDictionary<int, string> names = table.Get<IDictionary<int, string>>(schema.GetField("sName"));
            IDictionary<int, string> labels = table.Get<IDictionary<int, string>>(schema.GetField("sLabel"));
            IDictionary<string, int> nameIndex = table.Get<IDictionary<string, int>>(schema.GetField("sxWireSize"));
            IDictionary<int, string> groups = table.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = table.Get<IDictionary<int, double>>
                (schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> conductors = table.Get<IDictionary<int, double>>
                (schema.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> resistances = table.Get<IDictionary<int, double>>
                (schema.GetField("dZ"), UnitTypeId.Custom);

            if (!names.TryGetValue(cableId, out string? oldName))
            {
                throw CustomizationCommon.Refuse("CableNotFound",
                    $"No cable with cableId {cableId}. Call list_cable_types for current ids.", null);
            }
            // oldGroup stays null if the row has no group entry. The reply then starts with a null
            // group until a group change replaces it.
            groups.TryGetValue(cableId, out string? oldGroup);

            JObject changed = new JObject { ["action"] = "editCable", ["cableId"] = cableId, ["group"] = oldGroup };

            string? requestedName = ((JToken)args).Value<string>("name");
            string? requestedLabel = ((JToken)args).Value<string>("label");
            string? requestedGroup = ((JToken)args).Value<string>("group");
            double? newArea = ((JToken)args).Value<double?>("areaSquareInches");
            double? newConductor = ((JToken)args).Value<double?>("conductorAreaCircularMils");
            double? newZ = ((JToken)args).Value<double?>("resistanceOhmsPer1000Feet");

            // All six arguments are checked for absence, so a request carrying only cableId is
            // refused rather than saved unchanged.
            if (requestedName is null && requestedLabel is null && requestedGroup is null &&
                !newArea.HasValue && !newConductor.HasValue && !newZ.HasValue)
            {
                throw CustomizationCommon.BadArg(
                    "editCable needs at least one of: name, label, group, areaSquareInches, " +
                    "conductorAreaCircularMils, resistanceOhmsPer1000Feet.", null);
            }

            if (requestedGroup is not null)
            {
                // The target group is resolved to its stored spelling, and an unknown group
                // refuses the whole edit.
                string target = CustomizationCommon.CanonicalGroupName(
                        doc, ElectricalSchemas.GetWireSizeGroupSchema(), requestedGroup.Trim())
                    ?? throw CustomizationCommon.Refuse("GroupNotFound",
                        $"No cable type group named '{requestedGroup.Trim()}'.", null);
                // Remove followed by Add replaces the value. A plain Add on an existing key would
                // throw.
                groups.Remove(cableId);
                groups.Add(cableId, target);
                table.Set(schema.GetField("sxWireSizeGroup"), groups);
                changed["group"] = target;
            }

            if (requestedLabel is not null)
            {
                labels.Remove(cableId);
                // The label is trimmed, and an empty label is accepted.
                labels.Add(cableId, requestedLabel.Trim());
                table.Set(schema.GetField("sLabel"), labels);
                changed["label"] = requestedLabel.Trim();
            }

            if (newArea.HasValue)
            {
                // Each figure is validated only when it is supplied. A refusal here comes after
                // earlier fields were changed in memory, but SetEntity has not run yet, and Edit
                // rolls back the group.
                RejectNonPositive("areaSquareInches", newArea.Value);
                areas.Remove(cableId);
                areas.Add(cableId, newArea.Value);
                table.Set(schema.GetField("dArea"), areas, UnitTypeId.SquareInches);
                changed["areaSquareInches"] = newArea.Value;
            }
            if (newConductor.HasValue)
            {
                RejectNonPositive("conductorAreaCircularMils", newConductor.Value);
                conductors.Remove(cableId);
                conductors.Add(cableId, newConductor.Value);
                table.Set(schema.GetField("dAreaConductor"), conductors, UnitTypeId.Custom);
                changed["conductorAreaCircularMils"] = newConductor.Value;
            }
            if (newZ.HasValue)
            {
                RejectNonPositive("resistanceOhmsPer1000Feet", newZ.Value);
                resistances.Remove(cableId);
                resistances.Add(cableId, newZ.Value);
                table.Set(schema.GetField("dZ"), resistances, UnitTypeId.Custom);
                changed["resistanceOhmsPer1000Feet"] = newZ.Value;
            }

            // A name that is the same as the old one after trimming is not treated as a rename, so
            // no circuit types or panels are touched.
            bool renaming = requestedName is not null && requestedName.Trim() != oldName;
            string newName = renaming ? requestedName!.Trim() : oldName;
            if (renaming)
            {
                RejectReservedName(newName);
                // The duplicate check ignores this cable's own id, so the name may still map to
                // the cable being edited.
                if (nameIndex.TryGetValue(newName, out int taken) && taken != cableId)
                    throw CustomizationCommon.Refuse("DuplicateCableName", $"A cable named '{newName}' already exists.", null);

                // Both the old and the new key are removed from the index before the new key is
                // added, so Add cannot fail on a key that is left over.
                nameIndex.Remove(oldName);
                nameIndex.Remove(newName);
                names.Remove(cableId);
                nameIndex.Add(newName, cableId);
                names.Add(cableId, newName);
                table.Set(schema.GetField("sxWireSize"), nameIndex);
                table.Set(schema.GetField("sName"), names);
                changed["name"] = newName;
                changed["previousName"] = oldName;
            }

            // The table entity and every rename update go into one transaction, so a failure
            // anywhere in it leaves the references and the table together in their old state.
            using (Transaction t = new Transaction(doc, $"Updated cable type \"{newName}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(table);

                if (renaming)
                {
                    // Circuit types and panels cite the cable by name; repoint them to the new one.
                    DMTable circuitTable = new DMTable(ElectricalSchemas.GetCircuitTypeSchema(), ElementInfo.GetDocumentDataStorage(doc));
                    // Circuit types store the cable name in "sCableSize", and every occurrence of
                    // the old name there is changed to the new one.
                    circuitTable.UpdateStringIndex("sCableSize", oldName, newName);
                    circuitTable.SaveDuringTransaction();

                    // Each panel's "sxWireSize" value is changed from the old name to the new one
                    // and saved inside this same transaction.
                    foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
                    {
                        DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                        panelInfo.UpdateString("sxWireSize", oldName, newName);
                        panelInfo.SaveDuringTransaction();
                    }
                }
                t.Commit();
            }

            return changed;
        }

        /// <summary>
        /// Deletes one cable by id. It is refused when any circuit type or panel still cites the
        /// cable's name.
        /// </summary>
        private static JObject DeleteCable(Document doc, JObject args)
        {
            int cableId = CustomizationCommon.RequiredInt(args, "cableId");

            Schema schema = ElectricalSchemas.GetWireSizeSchema();
            Entity table = CustomizationCommon.GetEntity(doc, schema);
            IDictionary<int, string> names = table.Get<IDictionary<int, string>>(schema.GetField("sName"));
            IDictionary<int, string> groups = table.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));

            if (!names.TryGetValue(cableId, out string? oldName))
            {
                throw CustomizationCommon.Refuse("CableNotFound",
                    $"No cable with cableId {cableId}. Call list_cable_types for current ids.", null);
            }
            // The group is read only so that the reply can report it. A missing group entry is
            // reported as null.
            groups.TryGetValue(cableId, out string? oldGroup);

            // Users are collected and the refusal is raised before any row is removed, so a cable
            // still in use leaves the table unchanged.
            List<string> users = CollectCableUsers(doc, new HashSet<string> { oldName });
            CustomizationCommon.RefuseIfUsed("Cable", oldName, users, "CableTypeInUse");

            // The row removal changes only the in-memory entity, which is saved in the transaction
            // below.
            RemoveCableRows(table, schema, new List<int> { cableId });

            using (Transaction t = new Transaction(doc, $"Deleted cable type \"{oldName}\""))
            {
                t.Start();
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(table);
                t.Commit();
            }

            JObject d = new JObject
            {
                ["action"] = "deleteCable",
                ["cableId"] = cableId,
                ["name"] = oldName,
                ["group"] = oldGroup,
            };
            return d;
        }

        // ------------------------------------------------------------ helpers

        /// <summary>
        /// Distinct circuit types that reference <paramref name="group"/>.
        /// </summary>
        private static List<string> CircuitTypesUsingGroup(Document doc, string group)
            => CircuitTypeStorageHelper.CircuitTypesUsingCableGroup(doc, group)
                .Select<string, string>(n => "circuit type " + n).ToList();

        /// <summary>
        /// Distinct circuit types and panels that cite any of <paramref name="names"/>.
        /// </summary>
        private static List<string> CollectCableUsers(Document doc, HashSet<string> names)
        {
            // Each entry is prefixed with "circuit type " or "panel " and is added once.
            // Circuit-type entries come before panel entries.
            List<string> names2 = new List<string>();
            // An empty name set returns an empty list without querying circuit types or panels.
            if (names.Count == 0) return names2;

            foreach (string n in names)
            {
                foreach (string c in CircuitTypeStorageHelper.CircuitTypesUsingCable(doc, n))
                {
                    string w = "circuit type " + c;
                    if (!names2.Contains(w)) names2.Add(w);
                }
            }

            // Panels are searched once for all names together, using only their "sxWireSize"
            // field.
            foreach (string p in CustomizationCommon.PanelsUsing(doc, names, new[] { "sxWireSize" }))
            {
                string w = "panel " + p;
                if (!names2.Contains(w)) names2.Add(w);
            }
            return names2;
        }

        /// <summary>
        /// Removes the given cable rows from every field of the table entity. Data-only, so DeleteGroup and
        /// DeleteCable share it.
        /// </summary>
        private static void RemoveCableRows(Entity tbl, Schema schema, List<int> ids)
        {
            // Only the entity in memory is changed. The caller must save it with SetEntity inside
            // a transaction.
            IDictionary<int, string> names = tbl.Get<IDictionary<int, string>>(schema.GetField("sName"));
            IDictionary<int, string> labels = tbl.Get<IDictionary<int, string>>(schema.GetField("sLabel"));
            IDictionary<string, int> nameIndex = tbl.Get<IDictionary<string, int>>(schema.GetField("sxWireSize"));
            IDictionary<int, string> groups = tbl.Get<IDictionary<int, string>>(schema.GetField("sxWireSizeGroup"));
            IDictionary<int, double> areas = tbl.Get<IDictionary<int, double>>
                (schema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> conductors = tbl.Get<IDictionary<int, double>>
                (schema.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> resistances = tbl.Get<IDictionary<int, double>>
                (schema.GetField("dZ"), UnitTypeId.Custom);

            foreach (int id in ids)
            {
                // The name-index entry is removed by looking up the row's current name, so this
                // has to happen before the name row itself is removed.
                if (names.TryGetValue(id, out string? n) && n is not null) nameIndex.Remove(n);
                // An id that is not in a dictionary is skipped without error, because Remove just
                // returns false.
                names.Remove(id);
                labels.Remove(id);
                groups.Remove(id);
                areas.Remove(id);
                conductors.Remove(id);
                resistances.Remove(id);
            }

            tbl.Set(schema.GetField("sName"), names);
            tbl.Set(schema.GetField("sLabel"), labels);
            tbl.Set(schema.GetField("sxWireSize"), nameIndex);
            tbl.Set(schema.GetField("sxWireSizeGroup"), groups);
            tbl.Set(schema.GetField("dArea"), areas, UnitTypeId.SquareInches);
            tbl.Set(schema.GetField("dAreaConductor"), conductors, UnitTypeId.Custom);
            tbl.Set(schema.GetField("dZ"), resistances, UnitTypeId.Custom);
        }

        private static void RejectReservedName(string name)
        {
            if (string.Equals(name, ReservedName, StringComparison.Ordinal))
            {
                throw CustomizationCommon.Refuse("ReservedCableName",
                    "A cable cannot be named \"None\" — that is the label used for \"no cable\".", null);
            }
        }

        /// <summary>
        /// Used only by AddCable, which is why the message says the value is required when adding.
        /// A value of 0 is rejected as "must be greater than zero (got 0)".
        /// </summary>
        private static double ReadRequiredPositive(JObject args, string argName)
        {
            double? v = ((JToken)args).Value<double?>(argName);
            if (!v.HasValue)
                throw CustomizationCommon.BadArg($"{argName} is required when adding a cable type.", null);
            RejectNonPositive(argName, v.Value);
            return v.Value;
        }

        private static void RejectNonPositive(string argName, double v)
        {
            // Zero and negative values are both refused. For example, -1.5 fails and 0.001 passes.
            if (v <= 0.0) throw CustomizationCommon.BadArg($"{argName} must be greater than zero (got {v}).", null);
        }
    }
}
