/*
 * Runs describe, edit, add, delete and reorder operations on a fire panel's battery load table.
 * Each operation takes JSON arguments and returns a JSON reply. Each public operation picks its
 * target by whether 'panelId' is present, parses loadIds and values, and then passes its change as
 * a lambda to InPanelTxn or InFamilyTxn. Those helpers build a view model inside a transaction
 * group, run the lambda, assimilate or roll back, and reply with a fresh Describe. Describe builds
 * the same view models inside a group that it always rolls back. Rows, RealIndex and ParseLoadId
 * share one loadId scheme, so the ids Describe reports are the ones Edit, Delete and Reorder
 * accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.UI;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using DMUtil;
using ElementInfo;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.PanelLoads
{
    // Reads and writes a fire panel's battery load table, in amperes:
    //   'panelId'        -> the load table of a placed panel instance
    //   'familyDocument' -> the panel family's own load table ('familyType' picks the type)
    //
    // A panel's load table has two sets:
    //   'family:N' — loads inherited from the panel family; on a panel only the quantity can be changed.
    //   'panel:N'  — loads added on the panel.
    // A row with quantity 0 is skipped by the battery calculation.
    internal static class PanelLoadsService
    {
        /// <summary>
        /// These constants are used both as the loadId prefix before the colon and as each
        /// described row's 'set' value. ParseLoadId returns one of them whatever case the caller's
        /// prefix used.
        /// </summary>
        private const string PANEL = "panel";
        private const string FAMILY = "family";

        // Without 'panelId' the target is the panel family's own load table.
        private static bool IsFamilyTarget(JObject args) => args == null || args.Value<long?>("panelId") == null;

        /// <summary>
        /// Returns the target's load table and keeps no change. The family form lists name and
        /// loads only. The panel form lists both sets with quantities and adds inactive-row
        /// warnings. InPanelTxn and InFamilyTxn also call this for their replies.
        /// </summary>
        public static JObject Describe(UIApplication uiapp, JObject args)
        {
            if (IsFamilyTarget(args))
            {
                // The read runs inside a transaction group that is always rolled back,
                // so nothing the view model touches is kept.
                Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                using (TransactionGroup tg = new TransactionGroup(famDoc, "Describe panel loads (MCP)"))
                {
                    tg.Start();
                    try
                    {
                        // BuildFamily resolves the family document again and refuses a device
                        // family, so Describe fails in the same way the edits do.
                        var (builtDoc, vm) = BuildFamily(uiapp, args);
                        // Family rows carry no quantity because Rows is called with quantity
                        // false. familyType echoes the request, or else the view model's first
                        // type.
                        return new JObject
                        {
                            ["familyDocument"] = builtDoc.Title,
                            ["familyType"] = FamilyTypeArg(args, vm),
                            ["unit"] = "A",
                            ["loads"] = Rows(vm.PanelLoadsSource, FAMILY, false, new[] { "name", "standbyLoad", "alarmLoad" }),
                        };
                    }
                    finally
                    {
                        // try/finally so the group is always closed, even if the read throws.
                        SafeRollback(tg);
                    }
                }
            }
            // The panel path uses the project document's group. Both describe paths roll back in
            // the same way.
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            using (TransactionGroup tg = new TransactionGroup(uidoc.Document, "Describe panel loads (MCP)"))
            {
                tg.Start();
                try
                {
                    (FamilyInstance fi, EditPanelDeviceViewModel vm) = BuildPanel(uiapp, args);
                    // Family-inherited rows list only quantity as editable, while panel rows list
                    // every field. Both sets include quantity and active.
                    var famRows = Rows(vm.FamilyLoadsSource, FAMILY, true, new[] { "quantity" });
                    var pnlRows = Rows(vm.PanelLoadsSource, PANEL, true, new[] { "name", "standbyLoad", "alarmLoad", "quantity" });
                    var res = new JObject
                    {
                        ["panelId"] = fi.Id.GetIdValue(),
                        ["unit"] = "A",
                        ["familyLoads"] = famRows,
                        ["panelLoads"] = pnlRows,
                    };
                    // 'warnings' appears only when some row has quantity 0. A panel whose rows are
                    // all active gets no 'warnings' key.
                    JArray topWarn = InactiveRowWarnings(famRows, pnlRows);
                    if (topWarn != null) res["warnings"] = topWarn;
                    return res;
                }
                finally
                {
                    // try/finally so the group is always rolled back, even if the read throws;
                    // nothing done during the read is persisted.
                    SafeRollback(tg);
                }
            }
        }

        // Rolls back a group that is still started; leaves nothing behind whatever happens.
        private static void SafeRollback(TransactionGroup tg)
        {
            // Only a started group can be rolled back. Exceptions from the status check or the
            // rollback are swallowed, so they cannot replace the caller's own exception or return
            // value.
            try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); } catch { }
        }

        public static JObject Edit(UIApplication uiapp, JObject args)
        {
            // loadId is required and is parsed before any transaction opens, so a malformed id
            // fails without touching the document.
            string loadId = RequireStr(args, "loadId");

            if (IsFamilyTarget(args))
            {
                // In the family table a plain number such as '7' is taken as family row 7. Only an
                // explicit 'panel:' prefix is refused.
                int fix = ParseLoadIdFor(FAMILY, loadId);
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // A panel family's load table is fully editable: name and both loads.
                    LoadModel row = FindRow(vm.PanelLoadsSource, fix, null) ?? throw NotFound(args);
                    // quantity is false here, so a 'quantity' argument is ignored on the family
                    // table.
                    ApplyValues(row, args, uiapp, famDoc, false);
                    vm.SaveLoadRow(row);
                });
            }

            (string setPrefix, int rowIx) = ParseLoadId(loadId);
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                if (setPrefix == FAMILY)
                {
                    LoadModel row = FindRow(vm.FamilyLoadsSource, rowIx, null) ?? throw NotFound(args);
                    // When no name is given, HasLoad also refuses the old 'standbyLoadAmps' or
                    // 'alarmLoadAmps' spelling before the quantity-only check.
                    bool nameOrLoad = args["name"] != null || HasLoad(args, "standbyLoad") || HasLoad(args, "alarmLoad");
                    if (nameOrLoad) throw new McpException(-32602,
                        "A family-inherited load on a panel is quantity-only; name/standbyLoad/alarmLoad come from the family (edit them via the family with describe_panel_loads on the familyDocument).",
                        new JObject { ["kind"] = "FamilyLoadQuantityOnly" });
                    // quantityOnly skips name and loads, so only 'quantity' changes the row.
                    // Without it, the row is saved unchanged.
                    ApplyValues(row, args, uiapp, uidoc.Document, true, quantityOnly: true);
                    vm.SaveFamilyLoadRow(row);
                }
                else
                {
                    // 'panel:N' ids and plain numbers are matched by index only, because Edit
                    // passes no name to FindRow.
                    LoadModel row = FindRow(vm.PanelLoadsSource, rowIx, null) ?? throw NotFound(args);
                    ApplyValues(row, args, uiapp, uidoc.Document, true);
                    vm.SavePanelLoadRow(row);
                }
            });
        }

        public static JObject Add(UIApplication uiapp, JObject args)
        {
            string name = RequireStr(args, "name");
            // Both loads are checked before the transaction opens, so an incomplete add never
            // creates a row.
            if (!HasLoad(args, "standbyLoad") || !HasLoad(args, "alarmLoad"))
                throw new McpException(-32602,
                    "edit_panel_loads op add requires name plus a standby and an alarm load: standbyLoad/alarmLoad, in amperes (or with a unit, e.g. \"40 mA\").", null);

            if (IsFamilyTarget(args))
            {
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // The new row is taken from SelectedLoad after GridNewLoad, falling back to
                    // the last row. If both are null, the thrown McpException rolls the group
                    // back.
                    vm.GridNewLoad();
                    var row = vm.SelectedLoad
                        ?? vm.PanelLoadsSource.LastOrDefault()
                        ?? throw new McpException(-32000, "Could not create the new load row.", new JObject { ["kind"] = "CreateFailed" });
                    row.Name = name;
                    // All supplied values are written onto the new row. On the family table a
                    // quantity is never applied.
                    ApplyValues(row, args, uiapp, famDoc, false, forceValues: true);
                    vm.SaveLoadRow(row);
                });
            }

            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                vm.GridNewPanelLoad();
                var row = vm.SelectedPanelLoad
                    ?? vm.PanelLoadsSource.LastOrDefault()
                    ?? throw new McpException(-32000, "Could not create the new load row.", new JObject { ["kind"] = "CreateFailed" });
                row.Name = name;
                // On a panel a 'quantity' argument is applied too. Without one, the row keeps
                // whatever quantity it was created with.
                ApplyValues(row, args, uiapp, uidoc.Document, true, forceValues: true);
                vm.SavePanelLoadRow(row);
            });
        }

        public static JObject Delete(UIApplication uiapp, JObject args)
        {
            string loadId = RequireStr(args, "loadId");

            if (IsFamilyTarget(args))
            {
                int fix = ParseLoadIdFor(FAMILY, loadId);
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // The optional 'name' is a fallback. If no row has the index, the first row
                    // whose name matches case-insensitively is deleted.
                    LoadModel row = FindRow(vm.PanelLoadsSource, fix, args.Value<string>("name")) ?? throw NotFound(args);
                    vm.DeleteLoadRow(row);
                });
            }

            (string setPrefix, int rowIx) = ParseLoadId(loadId);
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                // This check runs inside the lambda, before anything is deleted, and the
                // McpException passes through InPanelTxn unwrapped.
                if (setPrefix == FAMILY)
                    throw new McpException(-32602,
                        "Family-inherited loads can't be deleted on a panel (they come from the family). Delete them via the family with edit_panel_loads op delete on the familyDocument.",
                        new JObject { ["kind"] = "FamilyLoadNotDeletable" });
                LoadModel row = FindRow(vm.PanelLoadsSource, rowIx, args.Value<string>("name")) ?? throw NotFound(args);
                vm.DeletePanelLoadRow(row);
            });
        }

        public static JObject Reorder(UIApplication uiapp, JObject args)
        {
            // order must be a JSON array. A missing value or any other token type is refused.
            JArray order = args["order"] as JArray ?? throw new McpException(-32602, "order is required (an array of loadIds in the desired order).", null);

            if (IsFamilyTarget(args))
            {
                // ToList parses every id before the transaction opens, so one bad id fails the
                // whole request with no change. Null entries reach ParseLoadId as null and are
                // refused.
                var wantIx = order.Select(t => ParseLoadIdFor(FAMILY, t?.ToString())).ToList();
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    ApplyOrder(vm.PanelLoadsSource, wantIx);
                    // Every row is saved after renumbering, so each row's new Order is written,
                    // not only the rows that moved.
                    foreach (LoadModel m in vm.PanelLoadsSource.ToList()) vm.SaveLoadRow(m);
                });
            }

            // On a panel only 'panel:N' ids or plain numbers are accepted. 'family:N' ids are
            // refused with a hint to target the family document.
            var wantIxPanel = order.Select(t => ParseLoadIdFor(PANEL, t?.ToString())).ToList();
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                ApplyOrder(vm.PanelLoadsSource, wantIxPanel);
                foreach (LoadModel m in vm.PanelLoadsSource.ToList()) vm.SavePanelLoadRow(m);
            });
        }

        // --- internal ---

        private static (FamilyInstance fi, EditPanelDeviceViewModel vm) BuildPanel(UIApplication uiapp, JObject args)
        {
            // Describe's panel path is the only caller. The returned instance supplies the reply's
            // panelId, while the view model is built from the same panelArg.
            long panelArg = args.Value<long>("panelId");
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            FamilyInstance panel = PanelEditFireService.ResolvePanel(uidoc.Document, panelArg);
            var vm = PanelEditFireService.BuildAndPrimeVm(uidoc, panelArg);
            return (panel, vm);
        }

        private static (Document famDoc, EditFamilyFirePanelViewModel vm) BuildFamily(UIApplication uiapp, JObject args)
        {
            Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            // The gate runs before classification, so a document the gate rejects never reaches
            // FamilyClassifier.
            FamilyEditGate.GateCommon(famDoc);
            bool isDevice;
            // If classification throws, the family is treated as not a device and the build goes
            // ahead.
            try { isDevice = new FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; } catch { isDevice = false; }
            if (isDevice)
                throw new McpException(-32602, "Panel loads apply to a fire panel/FACP family, not a device family.",
                    new JObject { ["kind"] = "NotAPanelFamily" });
            string err;
            // A null familyType is passed through as is. FamilyTypeArg later names the request's
            // type or the view model's first type.
            var vm = FamilyEditService.BuildPanelVm(famDoc, args.Value<string>("familyType"), out err);
            return (famDoc, vm);
        }

        // Shared transaction discipline for the instance tools: the view model is built and the
        // operation run inside one transaction group, with Revit warnings and dialogs suppressed.
        private static JObject InPanelTxn(UIApplication uiapp, JObject args,
            Action<UIDocument, FamilyInstance, EditPanelDeviceViewModel> op)
        {
            // The panel is resolved before the suppressors and caches start, so a bad panelId
            // fails before any of them are set up.
            long panelArg = args.Value<long>("panelId");
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            FamilyInstance panel = PanelEditFireService.ResolvePanel(uidoc.Document, panelArg);

            Document doc = uidoc.Document;
            JArray warnings = null;

            // These using blocks are disposed in reverse order after the group block ends. The
            // suppressors' warnings are read inside that block, while the suppressors are still
            // alive.
            using (SuppressRevitWarnings suppressWarnings = new SuppressRevitWarnings(uiapp.Application, true))
            using (SuppressRevitDialogs errRun = new SuppressRevitDialogs(uiapp, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                // One group wraps both the view model build and the operation, so any transactions
                // they open become one change when the group is assimilated.
                using (TransactionGroup tg = new TransactionGroup(doc, "Edit panel loads (MCP)"))
                {
                    tg.Start();
                    // committed tells the catch whether Assimilate already ran. If Assimilate
                    // itself throws, committed is still false and a rollback is tried.
                    bool committed = false;
                    try
                    {
                        var vm = PanelEditFireService.BuildAndPrimeVm(uidoc, panelArg);
                        op(uidoc, panel, vm);
                        tg.Assimilate();
                        committed = true;
                    }
                    catch (Exception ex)
                    {
                        if (!committed) { try { tg.RollBack(); } catch { } }
                        // An McpException keeps its own code and kind. Any other exception becomes
                        // -32000 with kind RevitApiFailed and the original message appended.
                        if (ex is McpException) throw;
                        throw new McpException(-32000, "Panel loads edit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                    // This line is reached only on success. The two suppressors' arrays are merged
                    // without duplicates, and null means nothing was reported.
                    warnings = MergeWarnings(suppressWarnings.WarningsOrNull(), errRun.WarningsOrNull());
                }
            }

            // fresh read for the reply — outside the group and outside the caches.
            JObject desc = Describe(uiapp, args);
            // Describe's own warnings come first in the merge, followed by those from the edit. A
            // message that appears in both is kept once.
            if (warnings != null) desc["warnings"] = MergeWarnings(desc["warnings"] as JArray, warnings);
            return desc;
        }

        // As InPanelTxn, for the panel family's own load table.
        private static JObject InFamilyTxn(UIApplication uiapp, JObject args, Action<Document, EditFamilyFirePanelViewModel> op)
        {
            // These are the same checks as BuildFamily, done here so a device family is refused
            // before any group or suppressor starts.
            Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            FamilyEditGate.GateCommon(famDoc);
            bool isDevice;
            try { isDevice = new FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; } catch { isDevice = false; }
            if (isDevice)
                throw new McpException(-32602, "Panel loads apply to a fire panel/FACP family, not a device family.",
                    new JObject { ["kind"] = "NotAPanelFamily" });

            JArray warnings = null;
            // Unlike InPanelTxn, no DistributionEquipment cache is opened for the family table.
            using (SuppressRevitWarnings suppressWarnings = new SuppressRevitWarnings(uiapp.Application, true))
            using (SuppressRevitDialogs errRun = new SuppressRevitDialogs(uiapp, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                using (TransactionGroup tg = new TransactionGroup(famDoc, "Edit family panel loads (MCP)"))
                {
                    tg.Start();
                    bool committed = false;
                    try
                    {
                        var vm = FamilyEditService.BuildPanelVm(famDoc, args.Value<string>("familyType"), out string err);
                        op(famDoc, vm);
                        // Assimilate merges whatever the view model build and the save calls
                        // committed into one change on the family document.
                        tg.Assimilate();
                        committed = true;
                    }
                    catch (Exception ex)
                    {
                        if (!committed) { try { tg.RollBack(); } catch { } }
                        if (ex is McpException) throw;
                        throw new McpException(-32000, "Family panel loads edit failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                    warnings = MergeWarnings(suppressWarnings.WarningsOrNull(), errRun.WarningsOrNull());
                }
            }

            // The reply is Describe's family form plus the edit warnings. Family rows carry no
            // quantity, so Describe adds no inactive-row warnings of its own.
            JObject desc = Describe(uiapp, args);
            if (warnings != null) desc["warnings"] = MergeWarnings(desc["warnings"] as JArray, warnings);
            return desc;
        }

        /// <summary>
        /// Either input may be null. Order is kept, a first then b, with exact ordinal duplicates
        /// dropped: a=['x','y'] and b=['y','z'] give ['x','y','z']. An empty result comes back as
        /// null, so callers can leave the key out.
        /// </summary>
        private static JArray MergeWarnings(JArray a, JArray b)
        {
            var into = new JArray();
            AddWarnings(into, a);
            AddWarnings(into, b);
            return into.Count == 0 ? null : into;
        }

        private static void AddWarnings(JArray into, JArray src)
        {
            if (src == null) return;
            foreach (JToken t in src)
            {
                // Each entry is compared against everything already added, so duplicates within
                // one source are dropped as well.
                string s = (string)t;
                bool dup = false;
                foreach (JToken e in into) if (string.Equals((string)e, s, StringComparison.Ordinal)) { dup = true; break; }
                if (!dup) into.Add(s);
            }
        }

        // One loadId per panel load. 'family:N' rows are inherited from the panel family and only their
        // quantity is editable on a panel; 'panel:N' rows are the panel instance's own. 'active' tells
        // whether the battery calculation counts the row: a quantity of 0 takes it out.
        private static JArray Rows(IEnumerable<LoadModel> rows, string setPrefix, bool quantity, string[] editable)
        {
            var arr = new JArray();
            // Rows are emitted sorted by Order, but each loadId comes from RealIndex, so a row
            // keeps its id after a reorder.
            foreach (LoadModel r in rows.OrderBy(r => r.Order))
            {
                // A family row whose first per-type load has IndexLoad 4 yields 'family:4'.
                string loadId = setPrefix + ":" + RealIndex(r);
                var o = new JObject
                {
                    ["loadId"] = loadId,
                    ["set"] = setPrefix,
                    ["name"] = r.Name ?? "",
                    ["standbyLoad"] = r.StandbyLoad ?? 0,
                    ["alarmLoad"] = r.AlarmLoad ?? 0,
                    ["order"] = r.Order,
                    ["editable"] = new JArray(editable),
                };
                if (quantity)
                {
                    // A null quantity counts as 0, so such a row is reported as inactive with a
                    // reason.
                    int q = r.Quantity ?? 0;
                    o["quantity"] = q;
                    o["active"] = q > 0;
                    // 0 is not a bad value, it means the load is not present on this panel — say so.
                    if (q <= 0) o["inactiveReason"] = setPrefix == FAMILY
                        ? $"quantity 0 = not selected on this panel, so the battery calculation skips it. The family lists every load the panel COULD have; quantity is stored per panel and chooses which are actually present. Expected for loads this panel does not have — set a quantity with edit_panel_loads op edit (loadId '{loadId}') only for the ones it does."
                        : $"quantity is 0, so the battery calculation skips this row despite its standby/alarm values. Set the quantity with edit_panel_loads op edit (loadId '{loadId}') if this load is present on the panel.";
                }
                arr.Add(o);
            }
            return arr;
        }

        // Lists the rows the calculation skips, so a quantity of 0 is never silent.
        private static JArray InactiveRowWarnings(params JArray[] rowSets)
        {
            // Inactive rows are split by set, so each set gets one summary message naming all of
            // its rows.
            var fam = new List<string>();
            var pnl = new List<string>();
            foreach (JArray rows in rowSets)
            {
                if (rows == null) continue;
                foreach (JToken t in rows)
                {
                    // Rows with no 'active' key, such as rows described without quantity, are
                    // skipped, as are active rows.
                    if (!(t is JObject o) || o["active"] == null || o.Value<bool>("active")) continue;
                    // Each row is listed as its quoted name followed by its loadId in parentheses.
                    string item = $"'{o.Value<string>("name")}' ({o.Value<string>("loadId")})";
                    if (o.Value<string>("set") == FAMILY) fam.Add(item); else pnl.Add(item);
                }
            }
            // null tells Describe to leave out the 'warnings' key entirely.
            if (fam.Count == 0 && pnl.Count == 0) return null;
            var arr = new JArray();
            if (fam.Count > 0) arr.Add(
                $"{fam.Count} family-inherited load row(s) have quantity 0, so the battery calculation skips them: {string.Join(", ", fam)}. This is the NORMAL arrival state, not an error: the family lists every load the panel could have, and quantity (stored per panel) selects the ones actually present. Set quantities with edit_panel_loads op edit only for the loads this panel really has — do NOT set them all to 1, which would invent battery load that isn't there.");
            if (pnl.Count > 0) arr.Add(
                $"{pnl.Count} panel load row(s) have quantity 0, so the battery calculation skips them: {string.Join(", ", pnl)}. Set a quantity with edit_panel_loads op edit for any that are actually present on the panel.");
            return arr;
        }

        // Writes the requested values onto a row, in amperes:
        //   name             -> Name
        //   standbyLoad      -> StandbyLoad
        //   alarmLoad        -> AlarmLoad
        //   quantity         -> Quantity              (only when 'quantity' is set)
        private static void ApplyValues(LoadModel row, JObject args, UIApplication uiapp, Document doc, bool quantity, bool quantityOnly = false, bool forceValues = false)
        {
            // quantityOnly skips the three fields even when they are present. Edit has already
            // refused them for family-inherited rows.
            if (!quantityOnly)
            {
                // Only keys present in args are written. An edit that sends just alarmLoad leaves
                // Name and StandbyLoad as they were.
                if (args["name"] != null) row.Name = args.Value<string>("name");
                if (HasLoad(args, "standbyLoad")) row.StandbyLoad = ReadLoad(args, "standbyLoad");
                if (HasLoad(args, "alarmLoad")) row.AlarmLoad = ReadLoad(args, "alarmLoad");
            }
            // quantity is true for panel tables and false for the family table, so a family edit
            // never changes Quantity.
            if (quantity && args["quantity"] != null) row.Quantity = ReadQuantity(args);
        }

        // A load is either absent (leave it) or present as a number or a measurement string. The old
        // '*Amps' spelling is refused with a message naming the new field rather than ignored.
        private static bool HasLoad(JObject args, string key)
        {
            // The old spelling is refused even when the new key is absent, so a request using only
            // the old name gets an error instead of a silent no-op.
            if (args[key + "Amps"] != null)
                throw new McpException(-32602,
                    $"'{key}Amps' is gone: '{key}' is in amperes on every target now. Pass '{key}' instead.",
                    new JObject { ["kind"] = "RenamedField", ["field"] = key + "Amps", ["use"] = key });
            return args[key] != null;
        }

        private static double ReadLoad(JObject args, string key)
        {
            JToken tok = args[key];
            // Numbers are turned into invariant round-trip text, so numeric and string inputs go
            // through one parser. For example, 0.04 becomes "0.04", and "A" is passed as the unit
            // argument.
            string text = (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
                ? tok.Value<double>().ToString("R", CultureInfo.InvariantCulture)
                : tok.ToString();
            if (!ZallaNix.MCP.Tools.McpUnits.TryReadFieldNumber(text, "A", out double val))
                throw new McpException(-32602,
                    $"'{key}' value '{tok}' is not a load. Pass a number in amperes, or a number with its unit (\"40 mA\").", null);
            // Negative, NaN and infinite results are refused after parsing, so a string that
            // parses to such a value is caught as well.
            if (double.IsNaN(val) || double.IsInfinity(val) || val < 0)
                throw new McpException(-32602, $"'{key}' must be a non-negative, finite load value (got '{tok}').", null);
            return val;
        }

        // A whole, non-negative count. 0 is allowed: it is how a load the panel does not have gets
        // excluded from the calculation.
        private static int ReadQuantity(JObject args)
        {
            JToken tok = args["quantity"];
            long n;
            // Accepted forms are an integer such as 3, a whole float such as 3.0, or a string such
            // as "3". Inputs like 2.5, "3.0", true or null fall through to the 'not an integer'
            // error.
            if (tok is JValue jv && jv.Type == JTokenType.Integer)
            {
                // An integer JSON number outside Int64 throws OverflowException when converted to long;
                // report it as a typed refusal rather than the raw CLR text.
                try { n = (long)jv; }
                catch (System.OverflowException) { throw new McpException(-32602, $"'quantity' must be a non-negative integer no larger than {int.MaxValue} (got {tok}).", null); }
            }
            else if (tok is JValue fv && fv.Type == JTokenType.Float &&
                     (double)fv == Math.Floor((double)fv))
            {
                double d = (double)fv;
                // Whole floats are range-checked before the cast, so -1.0 and 3e9 are refused
                // here.
                if (d < 0 || d > int.MaxValue) throw new McpException(-32602, $"'quantity' must be a non-negative integer no larger than {int.MaxValue} (got {tok}).", null);
                n = (long)d;
            }
            else if (tok is JValue sv && sv.Type == JTokenType.String && long.TryParse((string)sv, NumberStyles.Integer, CultureInfo.InvariantCulture, out long p)) n = p;
            else throw new McpException(-32602, $"'quantity' value '{tok}' is not an integer.", null);
            // Integer and string inputs are range-checked here. -1 and 3000000000 are refused, and
            // 2147483647 is the largest count accepted.
            if (n < 0 || n > int.MaxValue)
                throw new McpException(-32602, $"'quantity' must be a non-negative integer (got {n}).", null);
            return (int)n;
        }

        // Moves several rows at once and renumbers Order to match. Rows not listed keep their
        // relative order after the listed ones, so a reorder never drops a row.
        private static void ApplyOrder(System.Collections.ObjectModel.ObservableCollection<LoadModel> coll, List<int> wantIx)
        {
            // Rows are keyed by RealIndex. If two rows share an index, only the first can be
            // placed by the order list, and the other keeps its place among the unlisted rows.
            var byIx = coll.GroupBy(r => RealIndex(r)).ToDictionary(g => g.Key, g => g.First());
            var ordered = new List<LoadModel>();
            foreach (int ix in wantIx)
            {
                // Ids with no matching row are ignored, as are repeated ids.
                if (byIx.TryGetValue(ix, out LoadModel m) && !ordered.Contains(m)) ordered.Add(m);
            }
            // With rows indexed 1, 2, 3 and wantIx [3, 1], the result is 3, 1, 2 with Order 0, 1,
            // 2.
            foreach (LoadModel m in coll) if (!ordered.Contains(m)) ordered.Add(m);
            // The collection is cleared and refilled, so it ends in exactly the new order with
            // fresh Order values.
            coll.Clear();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Order = i;
                coll.Add(ordered[i]);
            }
        }

        /// <summary>
        /// An index match wins. The name, when given, is only a fallback compared
        /// case-insensitively. null means no match, which callers turn into LoadNotFound.
        /// </summary>
        private static LoadModel FindRow(IEnumerable<LoadModel> rows, int ix, string name)
        {
            var list = rows.ToList();
            LoadModel hit = list.FirstOrDefault(r => RealIndex(r) == ix);
            if (hit != null) return hit;
            if (!string.IsNullOrWhiteSpace(name)) return list.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        // A row's index is its first per-type load's index when that is set, else its own.
        private static int RealIndex(LoadModel r)
        {
            // Rows, FindRow and ApplyOrder all use this, so the loadIds Describe reports address
            // the same rows in edits. An IndexLoad of 0 or less on the first per-type load falls
            // back to the row's own index.
            if (r.PerTypeLoads != null && r.PerTypeLoads.Count > 0 && r.PerTypeLoads[0].IndexLoad > 0) return r.PerTypeLoads[0].IndexLoad;
            return r.IndexLoad;
        }

        // loadId grammar: plain "7" and "panel:3" are panel loads, 'family:N' is a family-inherited load.
        private static (string set, int idx) ParseLoadId(string loadId)
        {
            // Null and blank loadIds are refused here, including null entries from a Reorder order
            // array.
            if (string.IsNullOrWhiteSpace(loadId)) throw new McpException(-32602, "loadId is required (e.g. 'panel:2' or 'family:1' from describe_panel_loads).", null);
            string[] parts = loadId.Split(':');
            // 'Panel:3' and 'FAMILY:1' are accepted regardless of case. 'panel:x' or 'a:b:c' fall
            // through to the plain-number check and are refused.
            if (parts.Length == 2 && int.TryParse(parts[1], out int ix))
            {
                if (parts[0].Equals(PANEL, StringComparison.OrdinalIgnoreCase)) return (PANEL, ix);
                if (parts[0].Equals(FAMILY, StringComparison.OrdinalIgnoreCase)) return (FAMILY, ix);
            }
            // A bare number is a panel load: '7' gives ('panel', 7).
            if (int.TryParse(loadId, out ix)) return (PANEL, ix);
            throw new McpException(-32602, "Unrecognized loadId '" + loadId + "'. Use the loadId from describe_panel_loads (e.g. 'panel:2').", null);
        }

        // Addressing a loadId of the other set is an error, not a silent redirect.
        private static int ParseLoadIdFor(string expectedSet, string loadId)
        {
            (string set, int ix) = ParseLoadId(loadId);
            // The mismatch check needs a colon, so a plain '7' is accepted for either set. In a
            // family target it addresses family row 7.
            if (set != expectedSet && loadId != null && loadId.Contains(":"))
                throw new McpException(-32602,
                    $"loadId '{loadId}' names the '{set}' set, but only '{expectedSet}:N' rows apply here" +
                    (expectedSet == PANEL && set == FAMILY ? " (family-inherited rows keep their order and definition from the family — target the familyDocument to change them)." : "."),
                    new JObject { ["kind"] = "LoadSetMismatch", ["loadId"] = loadId, ["expectedSet"] = expectedSet });
            return ix;
        }

        // Which type a family edit targets: the request's familyType, else the family's first type.
        private static string FamilyTypeArg(JObject args, EditFamilyFirePanelViewModel vm)
            => args.Value<string>("familyType") ?? vm.SelectedFamilyTypes?.FirstOrDefault()?.type?.Name ?? "";

        private static string RequireStr(JObject args, string key)
        {
            // A null args, a missing key and a blank value all give the same 'is required' error.
            string s = args?.Value<string>(key);
            if (string.IsNullOrWhiteSpace(s)) throw new McpException(-32602, key + " is required.", null);
            return s;
        }

        /// <summary>
        /// The message repeats the loadId and, when given, the name, so the caller can see what
        /// failed to match.
        /// </summary>
        private static McpException NotFound(JObject args) => new McpException(-32602,
            "No load row matches loadId '" + args.Value<string>("loadId") + "'" + (args["name"] != null ? " / name '" + args.Value<string>("name") + "'" : "") + ". Call describe_panel_loads.",
            new JObject { ["kind"] = "LoadNotFound" });
    }
}
