/*
 * Serves two tools that read and change the standby/alarm load rows of a fire panel, either on a
 * placed panel instance (chosen by panelId) or in a panel family document (when panelId is
 * absent). Describe builds a view model inside a transaction group that is rolled back in finally,
 * and turns its rows into JSON with loadIds of the form set:index, where the index comes from
 * RealIndex. Edit, Add, Delete and Reorder check or parse their arguments first, then run a
 * delegate against a freshly built view model inside InPanelTxn or InFamilyTxn. Those helpers
 * assimilate the group on success, roll it back on failure, and finish by calling Describe so the
 * response shows the rows as saved. Rows, FindRow and ApplyOrder all key rows by the same
 * RealIndex value, so a loadId handed out by Describe maps back to the same row.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace ZallaNix.MCP.PanelLoads
{
    /// <summary>
    /// describe_panel_loads / edit_panel_loads — access to a fire panel's standby/alarm load
    /// table. The target is selected by <c>panelId</c> (a placed panel) or, when no panelId is
    /// given, by <c>familyDocument</c> (a fire panel family).
    ///
    /// FIRE PANEL (<c>panelId</c>) — two row sets:
    ///   * panel:N — the panel's own loads (name, standbyLoad, alarmLoad, quantity, order),
    ///               saved per panel through SavePanelLoadRow.
    ///   * family:N — loads inherited from the panel's family. Only their quantity can be
    ///               changed on the panel (SaveFamilyLoadRow); name and loads come from the
    ///               family, and these rows can't be deleted on the panel.
    ///
    /// PANEL FAMILY (<c>familyDocument</c>) — one row set:
    ///   * family:N — the family's own load definitions (no quantity), saved through
    ///                SaveLoadRow.
    ///
    /// Loads are in AMPERES on both targets.
    /// </summary>
    static class PanelLoadsService
    {
        /// <summary>
        /// Set prefixes used in loadIds and in each row's "set" field; ParseLoadId lowercases a
        /// parsed prefix so it compares equal to these with ==.
        /// </summary>
        private const string PANEL = "panel";
        private const string FAMILY = "family";

        /// <summary>
        /// No panelId means the call targets a family document.
        /// </summary>
        private static bool IsFamilyTarget(JObject args) =>
            args == null || !args.Value<long?>("panelId").HasValue;

        #region describe_panel_loads

        /// <summary>
        /// Read-only report. The view model is built inside a TransactionGroup that is rolled
        /// back in finally, after the rows are extracted.
        /// </summary>
        public static JObject Describe(UIApplication uiapp, JObject args)
        {
            // A null args, or args without a panelId, selects the family branch; a panelId of any
            // value, including 0, selects the panel branch.
            if (IsFamilyTarget(args))
            {
                // The family document is resolved here only to open the transaction group;
                // BuildFamily resolves it again from the same argument and also rejects device
                // families.
                Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
                using var tg = new TransactionGroup(famDoc, "Describe panel loads (MCP)");
                // Start is outside the try, so if it throws, control leaves before the finally and
                // SafeRollback is not reached.
                tg.Start();
                try
                {
                    var (doc, vm) = BuildFamily(uiapp, args);
                    // Family rows have no quantity, so quantity: false leaves out the quantity and
                    // active fields, and InactiveRowWarnings is not called on this branch.
                    return new JObject
                    {
                        ["familyDocument"] = doc.Title,
                        ["familyType"] = FamilyTypeArg(args, vm),
                        ["unit"] = "A",
                        ["loads"] = Rows(vm.PanelLoadsSource, FAMILY, quantity: false,
                            editable: new[] { "name", "standbyLoad", "alarmLoad" })
                    };
                }
                finally { SafeRollback(tg); }
            }

            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            using var tgp = new TransactionGroup(uidoc.Document, "Describe panel loads (MCP)");
            tgp.Start();
            try
            {
                var (fi, vm) = BuildPanel(uiapp, args);
                // Family-inherited rows report their quantity but list only quantity as editable,
                // matching Edit, which refuses name and load changes on family:N rows of a panel.
                JArray family = Rows(vm.FamilyLoadsSource, FAMILY, quantity: true,
                    editable: new[] { "quantity" });
                JArray panel = Rows(vm.PanelLoadsSource, PANEL, quantity: true,
                    editable: new[] { "name", "standbyLoad", "alarmLoad", "quantity" });
                var loadsOut = new JObject
                {
                    ["panelId"] = fi.Id.GetIdValue(),
                    ["unit"] = "A",
                    ["familyLoads"] = family,
                    ["panelLoads"] = panel,
                };
                // InactiveRowWarnings only counts rows carrying an "active" flag, which Rows adds
                // when quantity is true; a null result means no quantity-0 rows, so no warnings
                // key is added.
                JArray inactive = InactiveRowWarnings(family, panel);
                if (inactive != null) loadsOut["warnings"] = inactive;
                // The return sits inside try, so the finally rollback runs after the JSON is built
                // and none of the view model's work stays in the document.
                return loadsOut;
            }
            finally { SafeRollback(tgp); }
        }

        /// <summary>
        /// Roll back only if the group is still open; errors are swallowed.
        /// </summary>
        private static void SafeRollback(TransactionGroup tg)
        {
            // Checking the status skips a group that is no longer open, and the empty catch keeps
            // a rollback error from replacing the returned report or an exception already in
            // flight.
            try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); }
            catch { }
        }

        /// <summary>
        /// Resolves the panel instance and builds a primed view model for it, with no caches or
        /// warning suppressors; only the read-only Describe calls it. panelId is read without a
        /// null check, so it is reached only after IsFamilyTarget has found one.
        /// </summary>
        private static (FamilyInstance fi, EditPanelDeviceViewModel vm) BuildPanel(UIApplication uiapp, JObject args)
        {
            long panelId = args.Value<long>("panelId");
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            var fi = PanelEditFireService.ResolvePanel(uidoc.Document, panelId);
            var vm = PanelEditFireService.BuildAndPrimeVm(uidoc, panelId);
            return (fi, vm);
        }

        /// <summary>
        /// Family target: rejects fire device families and builds the panel family view model
        /// for the requested family type.
        /// </summary>
        private static (Document doc, EditFamilyFirePanelViewModel vm) BuildFamily(UIApplication uiapp, JObject args)
        {
            Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            FamilyEditGate.GateCommon(famDoc);
            bool isFireDevice;
            // Any exception from the classifier counts as not a fire device, so a family that
            // can't be classified goes through as a panel family.
            try { isFireDevice = new FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; }
            catch { isFireDevice = false; }
            if (isFireDevice)
                throw new McpException(McpException.InvalidParams,
                    "Panel loads apply to a fire panel/FACP family, not a device family.",
                    new JObject { ["kind"] = "NotAPanelFamily" });

            // The out value is discarded; familyType may be absent and is then passed as null, and
            // Describe reports the view model's selected type through FamilyTypeArg.
            var vm = FamilyEditService.BuildPanelVm(famDoc,
                args.Value<string>("familyType"), out _);
            return (famDoc, vm);
        }

        #endregion

        #region edit_panel_loads

        /// <summary>
        /// op edit: change name/standbyLoad/alarmLoad/quantity of one row. Family-inherited rows
        /// on a panel accept only a quantity.
        /// </summary>
        public static JObject Edit(UIApplication uiapp, JObject args)
        {
            // loadId is required on both targets; RequireStr rejects null, empty and
            // whitespace-only values before any document is touched.
            string loadId = RequireStr(args, "loadId");
            if (IsFamilyTarget(args))
            {
                // On a family document only family:N or a bare index is accepted; for example
                // 'panel:2' fails with LoadSetMismatch, while '2' is read as index 2.
                int fix = ParseLoadIdFor(FAMILY, loadId);
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // Edit passes no name to FindRow, so rows are found by index only; an unknown
                    // index raises LoadNotFound inside the group, which is then rolled back.
                    LoadModel row = FindRow(vm.PanelLoadsSource, fix, null) ?? throw NotFound(args);
                    ApplyValues(row, args, uiapp, famDoc, quantity: false);
                    vm.SaveLoadRow(row);
                });
            }

            // Parsing happens before InPanelTxn, so a malformed loadId fails without resolving the
            // panel or opening a transaction group.
            var (setPrefix, ix) = ParseLoadId(loadId);
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                if (setPrefix == FAMILY)
                {
                    LoadModel row = FindRow(vm.FamilyLoadsSource, ix, null) ?? throw NotFound(args);
                    // Any of these fields on a family row is refused outright instead of being
                    // ignored; HasLoad also throws here for the old standbyLoadAmps and
                    // alarmLoadAmps keys.
                    if (args["name"] != null || HasLoad(args, "standbyLoad") || HasLoad(args, "alarmLoad"))
                        throw new McpException(McpException.InvalidParams,
                            "A family-inherited load on a panel is quantity-only; name/standbyLoad/alarmLoad come from the family (edit them via the family with describe_panel_loads on the familyDocument).",
                            new JObject { ["kind"] = "FamilyLoadQuantityOnly" });
                    // quantityOnly skips name and load patching; if quantity is absent the row is
                    // saved with its values unchanged.
                    ApplyValues(row, args, uiapp, uidoc.Document, quantity: true, quantityOnly: true);
                    vm.SaveFamilyLoadRow(row);
                }
                else
                {
                    // Any set other than family, that is panel:N or a bare index, lands on the
                    // panel's own rows.
                    LoadModel row = FindRow(vm.PanelLoadsSource, ix, null) ?? throw NotFound(args);
                    ApplyValues(row, args, uiapp, uidoc.Document, quantity: true);
                    vm.SavePanelLoadRow(row);
                }
            });
        }

        /// <summary>
        /// op add: a new row with name, standbyLoad and alarmLoad (plus quantity on a panel).
        /// </summary>
        public static JObject Add(UIApplication uiapp, JObject args)
        {
            string name = RequireStr(args, "name");
            // Both loads are checked before the target is resolved, so an incomplete add fails
            // without opening any transaction group.
            if (!HasLoad(args, "standbyLoad") || !HasLoad(args, "alarmLoad"))
                throw new McpException(McpException.InvalidParams,
                    "edit_panel_loads op add requires name plus a standby and an alarm load: standbyLoad/alarmLoad, in amperes (or with a unit, e.g. \"40 mA\").");

            if (IsFamilyTarget(args))
            {
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // After GridNewLoad the new row is taken as the selected load, falling back to
                    // the last row of the collection; CreateFailed is raised if neither exists.
                    vm.GridNewLoad();
                    LoadModel row = vm.SelectedLoad
                        ?? vm.PanelLoadsSource.LastOrDefault()
                        ?? throw new McpException(-32000, "Could not create the new load row.",
                            new JObject { ["kind"] = "CreateFailed" });
                    // The name is set here and again by ApplyValues from the same argument;
                    // standby and alarm are written because Add has already required both.
                    row.Name = name;
                    ApplyValues(row, args, uiapp, famDoc, quantity: false, forceValues: true);
                    vm.SaveLoadRow(row);
                });
            }

            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                vm.GridNewPanelLoad();
                LoadModel row = vm.SelectedPanelLoad
                    ?? vm.PanelLoadsSource.LastOrDefault()
                    ?? throw new McpException(-32000, "Could not create the new load row.",
                        new JObject { ["kind"] = "CreateFailed" });
                row.Name = name;
                // On a panel the quantity is written only if given; otherwise the row keeps the
                // quantity the new row started with.
                ApplyValues(row, args, uiapp, uidoc.Document, quantity: true, forceValues: true);
                vm.SavePanelLoadRow(row);
            });
        }

        /// <summary>
        /// op delete: panel:N rows on a panel, family:N rows on a family document.
        /// </summary>
        public static JObject Delete(UIApplication uiapp, JObject args)
        {
            string loadId = RequireStr(args, "loadId");
            if (IsFamilyTarget(args))
            {
                int fix = ParseLoadIdFor(FAMILY, loadId);
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // Delete is the only operation that passes the name to FindRow: the index is
                    // tried first, and a case-insensitive name match is the fallback when no row
                    // has that index.
                    LoadModel row = FindRow(vm.PanelLoadsSource, fix, args.Value<string>("name")) ?? throw NotFound(args);
                    vm.DeleteLoadRow(row);
                });
            }

            var (setPrefix, ix) = ParseLoadId(loadId);
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                // This check runs inside the group, so the McpException causes a rollback of an
                // empty group and is rethrown unchanged by InPanelTxn.
                if (setPrefix == FAMILY)
                    throw new McpException(McpException.InvalidParams,
                        "Family-inherited loads can't be deleted on a panel (they come from the family). Delete them via the family with edit_panel_loads op delete on the familyDocument.",
                        new JObject { ["kind"] = "FamilyLoadNotDeletable" });
                LoadModel row = FindRow(vm.PanelLoadsSource, ix, args.Value<string>("name")) ?? throw NotFound(args);
                vm.DeletePanelLoadRow(row);
            });
        }

        /// <summary>
        /// op reorder: <c>order</c> is an array of loadIds in the desired order; every row is
        /// saved again afterwards.
        /// </summary>
        public static JObject Reorder(UIApplication uiapp, JObject args)
        {
            // A missing or non-array order is refused; an empty array is accepted, leaving rows in
            // their current relative order while each is still renumbered and saved.
            JArray order = args["order"] as JArray
                ?? throw new McpException(McpException.InvalidParams,
                    "order is required (an array of loadIds in the desired order).");

            if (IsFamilyTarget(args))
            {
                // All ids are parsed before the transaction group opens; a single unreadable or
                // wrong-set id fails the whole reorder.
                List<int> wantIx = order.Select(t => ParseLoadIdFor(FAMILY, t?.ToString())).ToList();
                return InFamilyTxn(uiapp, args, (famDoc, vm) =>
                {
                    // ApplyOrder renumbers Order in memory; every row, not only the moved ones, is
                    // then passed to SaveLoadRow so each new Order value goes through the view
                    // model's save path.
                    ApplyOrder(vm.PanelLoadsSource, wantIx);
                    foreach (LoadModel row in vm.PanelLoadsSource.ToList())
                        vm.SaveLoadRow(row);
                });
            }

            // On a panel only panel:N or bare indices are accepted, so family-inherited rows are
            // not reordered here; ParseLoadIdFor's message points callers to the family document.
            List<int> wantIxPanel = order.Select(t => ParseLoadIdFor(PANEL, t?.ToString())).ToList();
            return InPanelTxn(uiapp, args, (uidoc, fi, vm) =>
            {
                ApplyOrder(vm.PanelLoadsSource, wantIxPanel);
                foreach (LoadModel row in vm.PanelLoadsSource.ToList())
                    vm.SavePanelLoadRow(row);
            });
        }

        /// <summary>
        /// Load edit on a PANEL inside a TransactionGroup that is assimilated on success and
        /// rolled back on failure. The returned description re-reads the rows afterwards.
        /// </summary>
        private static JObject InPanelTxn(
            UIApplication uiapp,
            JObject args,
            Action<UIDocument, FamilyInstance, EditPanelDeviceViewModel> op)
        {
            // Panel and document are resolved outside the group and the try, so a missing panel or
            // document surfaces as whatever those calls throw, without the RevitApiFailed
            // wrapping.
            long panelId = args.Value<long>("panelId");
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            DocumentTarget.EnsureDmConfigured(uidoc);
            FamilyInstance fi = PanelEditFireService.ResolvePanel(uidoc.Document, panelId);
            Document doc = uidoc.Document;
            JArray warnings = null;

            // The suppressors and caches span the whole edit and are disposed at the end of this
            // block, before Describe runs, so the report is read outside them.
            using (var warnSupp = new SuppressRevitWarnings(uiapp.Application, showToolTip: true))
            using (var dlgSupp = new SuppressRevitDialogs(uiapp, McpIntent.HeadlessPrivate))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                using var tg = new TransactionGroup(doc, "Edit panel loads (MCP)");
                tg.Start();
                // ok is set only after Assimilate returns, so an exception thrown by Assimilate
                // itself still leads to a rollback.
                bool ok = false;
                try
                {
                    // The view model is built inside the group on each call, so the delegate works
                    // on rows read during this call.
                    var vm = PanelEditFireService.BuildAndPrimeVm(uidoc, panelId);
                    op(uidoc, fi, vm);
                    tg.Assimilate();
                    ok = true;
                }
                catch (Exception ex)
                {
                    // Rollback errors are swallowed so that the original exception is the one that
                    // propagates.
                    if (!ok) { try { tg.RollBack(); } catch { } }
                    // McpExceptions (validation, not found, set mismatch) pass through unchanged;
                    // any other exception is wrapped with code -32000, the original message and
                    // kind RevitApiFailed.
                    if (ex is McpException) throw;
                    throw new McpException(-32000,
                        "Panel loads edit failed: " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                // Warnings are collected before the suppressors are disposed; on the failure path
                // the exception leaves first and they are not gathered.
                warnings = MergeWarnings(warnSupp.WarningsOrNull(), dlgSupp.WarningsOrNull());
            }

            // Describe opens its own group, rolled back after reading, once this group has been
            // assimilated, so the response shows the saved rows; collected warnings are merged
            // with Describe's quantity-0 warnings without duplicates.
            var outEdit = Describe(uiapp, args);
            if (warnings != null)
                outEdit["warnings"] = MergeWarnings(outEdit["warnings"] as JArray, warnings);
            return outEdit;
        }

        /// <summary>
        /// Load edit on a panel FAMILY document — same pattern as the panel path; the returned
        /// description re-reads the family document itself.
        /// </summary>
        private static JObject InFamilyTxn(
            UIApplication uiapp,
            JObject args,
            Action<Document, EditFamilyFirePanelViewModel> op)
        {
            // Same gate and device-family check as BuildFamily, done before any suppressor, cache
            // or group is opened.
            Document famDoc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            FamilyEditGate.GateCommon(famDoc);
            bool isFireDevice;
            try { isFireDevice = new FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; }
            catch { isFireDevice = false; }
            if (isFireDevice)
                throw new McpException(McpException.InvalidParams,
                    "Panel loads apply to a fire panel/FACP family, not a device family.",
                    new JObject { ["kind"] = "NotAPanelFamily" });

            JArray warnings = null;

            // Same scope as the panel path, without the distribution equipment cache.
            using (var warnSupp = new SuppressRevitWarnings(uiapp.Application, showToolTip: true))
            using (var dlgSupp = new SuppressRevitDialogs(uiapp, McpIntent.HeadlessPrivate))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new ElementInfo.FamilyInfoCache())
            {
                using var tg = new TransactionGroup(famDoc, "Edit family panel loads (MCP)");
                tg.Start();
                bool ok = false;
                try
                {
                    // The view model is built inside the group, as on the panel path, with
                    // familyType passed through as null when it is absent.
                    var vm = FamilyEditService.BuildPanelVm(famDoc,
                        args.Value<string>("familyType"), out _);
                    op(famDoc, vm);
                    tg.Assimilate();
                    ok = true;
                }
                catch (Exception ex)
                {
                    if (!ok) { try { tg.RollBack(); } catch { } }
                    if (ex is McpException) throw;
                    throw new McpException(-32000,
                        "Family panel loads edit failed: " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                warnings = MergeWarnings(warnSupp.WarningsOrNull(), dlgSupp.WarningsOrNull());
            }

            // args carries no panelId on this path, so Describe re-reads the family document
            // rather than a panel.
            var outEdit = Describe(uiapp, args);
            if (warnings != null)
                outEdit["warnings"] = MergeWarnings(outEdit["warnings"] as JArray, warnings);
            return outEdit;
        }

        /// <summary>
        /// Concatenates two warning lists in order, dropping exact duplicates, and returns null
        /// rather than an empty array so callers can omit the warnings key. For example [a, b] and
        /// [b, c] give [a, b, c]; two nulls give null.
        /// </summary>
        private static JArray MergeWarnings(JArray a, JArray b)
        {
            var outWarnings = new JArray();
            AddWarnings(outWarnings, a);
            AddWarnings(outWarnings, b);
            return outWarnings.Count == 0 ? null : outWarnings;
        }

        /// <summary>
        /// Each token is cast to string and compared ordinally with everything already collected,
        /// including earlier entries from the same source, so repeats within one list are dropped
        /// as well.
        /// </summary>
        private static void AddWarnings(JArray into, JArray src)
        {
            if (src == null) return;
            foreach (JToken w in src)
            {
                string s = (string)w;
                bool dup = false;
                foreach (JToken e in into)
                    if (string.Equals((string)e, s, StringComparison.Ordinal)) { dup = true; break; }
                if (!dup) into.Add(s);
            }
        }

        #endregion

        #region op delegates

        /// <summary>
        /// Patch a row's data (name/standby/alarm, and quantity where the set has one).
        /// </summary>
        private static void ApplyValues(
            LoadModel row,
            JObject args,
            UIApplication uiapp,
            Document doc,
            bool quantity,
            bool quantityOnly = false,
            bool forceValues = false)
        {
            // Only keys present in args are written; absent keys leave the row's current values in
            // place.
            if (!quantityOnly)
            {
                if (args["name"] != null) row.Name = args.Value<string>("name");
                if (HasLoad(args, "standbyLoad")) row.StandbyLoad = ReadLoad(args, "standbyLoad");
                if (HasLoad(args, "alarmLoad")) row.AlarmLoad = ReadLoad(args, "alarmLoad");
            }
            // quantity is ignored when the set has none, as for family document rows, even if the
            // caller sends it.
            if (quantity && args["quantity"] != null) row.Quantity = ReadQuantity(args);
        }

        /// <summary>
        /// (key Amps still present) means the caller is on an old contract — fail loud
        /// with the rename instead of silently ignoring the value.
        /// </summary>
        private static bool HasLoad(JObject args, string key)
        {
            // Checked before the presence test, so passing both standbyLoadAmps and standbyLoad
            // still fails with RenamedField.
            if (args[key + "Amps"] != null)
                throw new McpException(McpException.InvalidParams,
                    $"'{key}Amps' is gone: '{key}' is in amperes on every target now. Pass '{key}' instead.",
                    new JObject { ["kind"] = "RenamedField", ["field"] = key + "Amps", ["use"] = key });
            // Presence is a non-null token lookup only; the value itself is validated later by
            // ReadLoad.
            return args[key] != null;
        }

        /// <summary>
        /// Load value in AMPERES: a JSON number, or a string holding a number, optionally with
        /// its unit.
        /// </summary>
        private static double ReadLoad(JObject args, string key)
        {
            JToken tok = args[key];
            // Numbers are rendered with the round-trip format in the invariant culture, so for
            // example 0.04 becomes "0.04" whatever the machine's decimal separator, and then go
            // through the same parser as strings.
            string text = tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer
                ? ((double)tok).ToString("R", CultureInfo.InvariantCulture)
                : tok.ToString();
            // McpUnits parses the text with "A" as this field's unit; text it cannot read is
            // refused with a hint to pass amperes or a number with its unit.
            if (!McpUnits.TryReadFieldNumber(text, "A", out double v))
                throw new McpException(McpException.InvalidParams,
                    $"'{key}' value '{tok}' is not a load. Pass a number in amperes, or a number with its unit (\"40 mA\").");
            // Zero is allowed; negative, NaN and infinite results are rejected after parsing.
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0)
                throw new McpException(McpException.InvalidParams,
                    $"'{key}' must be a non-negative, finite load value (got '{tok}').");
            return v;
        }

        /// <summary>
        /// Quantity is a non-negative INTEGER count: an Integer token is used directly, a Float
        /// must be a whole number, and a string must parse as one.
        /// </summary>
        private static int ReadQuantity(JObject args)
        {
            JToken tok = args["quantity"];
            long q;
            // An Integer token outside the long range throws OverflowException on the cast, which
            // is reported as an InvalidParams error.
            if (tok is JValue jv && jv.Type == JTokenType.Integer)
            {
                try { q = (long)jv; }
                catch (OverflowException) { throw new McpException(McpException.InvalidParams, $"'quantity' must be a non-negative integer no larger than {int.MaxValue} (got {tok})."); }
            }
            else if (tok is JValue jf && jf.Type == JTokenType.Float && (double)jf == Math.Floor((double)jf))
            {
                // Whole floats such as 3.0 are accepted and 2.5 is rejected; the range is checked
                // before the cast, so a value like 1e30 can't overflow the long conversion.
                double d = (double)jf;
                if (d < 0 || d > int.MaxValue)
                    throw new McpException(McpException.InvalidParams, $"'quantity' must be a non-negative integer no larger than {int.MaxValue} (got {tok}).");
                q = (long)d;
            }
            else if (tok is JValue js && js.Type == JTokenType.String && long.TryParse((string)js, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
            {
                // Strings such as "7" are accepted; "-1" parses but fails the range check below,
                // and "7.0" is not accepted as a string.
                q = parsed;
            }
            else
            {
                // Booleans, null tokens, objects and arrays all end here.
                throw new McpException(McpException.InvalidParams, $"'quantity' value '{tok}' is not an integer.");
            }
            // Final range check shared by all branches: an Integer token of 3000000000 survives
            // the long cast but fails here.
            if (q < 0 || q > int.MaxValue)
                throw new McpException(McpException.InvalidParams, $"'quantity' must be a non-negative integer (got {q}).");
            return (int)q;
        }

        /// <summary>
        /// Move the named rows to ranks 0..n-1, keep the remaining rows in their current
        /// relative order after them, then renumber every row's Order 0..n-1.
        /// </summary>
        private static void ApplyOrder(
            ObservableCollection<LoadModel> coll,
            List<int> wantIx)
        {
            // Rows are keyed by RealIndex, the same value Rows puts into loadIds; when two rows
            // share an index only the first can be named, and the others fall into the tail.
            var byReal = coll.GroupBy(RealIndex).ToDictionary(g => g.Key, g => g.First());
            var target = new List<LoadModel>();
            foreach (int ix in wantIx)
            {
                // Unknown indices and repeated ids in wantIx are skipped without an error.
                if (byReal.TryGetValue(ix, out var r) && !target.Contains(r)) target.Add(r);
            }
            // Rows that were not named keep their current order after the named ones. Example:
            // rows with indices 1, 2, 3 and order ['panel:3', 'panel:1'] become 3, 1, 2 with Order
            // 0, 1, 2.
            foreach (var r in coll) if (!target.Contains(r)) target.Add(r);

            // The collection is cleared and refilled in the new order, with each row's Order set
            // before it is added back.
            coll.Clear();
            for (int i = 0; i < target.Count; i++)
            {
                target[i].Order = i;
                coll.Add(target[i]);
            }
        }

        /// <summary>
        /// Find a row by its load index first, then by exact name (case insensitive) as a
        /// fallback.
        /// </summary>
        private static LoadModel FindRow(IEnumerable<LoadModel> rows, int ix, string name)
        {
            // The input is materialised once so both lookups scan the same snapshot.
            var list = rows.ToList();
            var byIx = list.FirstOrDefault(r => RealIndex(r) == ix);
            if (byIx != null) return byIx;
            // The name fallback runs only when no row has the index and a non-blank name was
            // given; the first case-insensitive match wins.
            if (!string.IsNullOrWhiteSpace(name))
                return list.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        /// <summary>
        /// IndexLoad of the first per-type load when it is set, otherwise the row's own
        /// <c>IndexLoad</c>.
        /// </summary>
        private static int RealIndex(LoadModel r)
        {
            // Example: a row with IndexLoad 2 whose first per-type load has IndexLoad 5 gets 5; if
            // that per-type IndexLoad is 0 or less, the row's own 2 is used.
            if (r.PerTypeLoads != null && r.PerTypeLoads.Count > 0 && r.PerTypeLoads[0].IndexLoad > 0)
                return r.PerTypeLoads[0].IndexLoad;
            return r.IndexLoad;
        }

        /// <summary>
        /// "panel:N" / "family:N" loadId (or a bare index, read as panel) → (set prefix, index).
        /// </summary>
        private static (string Set, int Index) ParseLoadId(string loadId)
        {
            if (string.IsNullOrWhiteSpace(loadId))
                throw new McpException(McpException.InvalidParams,
                    "loadId is required (e.g. 'panel:2' or 'family:1' from describe_panel_loads).");
            // Example: 'Family:3' gives ('family', 3), '4' gives ('panel', 4), and 'panel:x' or
            // 'a:b:c' fall through to the error below.
            string[] parts = loadId.Split(new[] { ':' });
            if (parts.Length == 2 && int.TryParse(parts[1], out int k)
                && (parts[0].Equals(PANEL, StringComparison.OrdinalIgnoreCase)
                    || parts[0].Equals(FAMILY, StringComparison.OrdinalIgnoreCase)))
                return (parts[0].ToLowerInvariant(), k);
            // A bare integer gets the panel prefix; ParseLoadIdFor accepts it on either target
            // because it contains no colon.
            if (int.TryParse(loadId, out int bare))
                return (PANEL, bare);
            throw new McpException(McpException.InvalidParams,
                "Unrecognized loadId '" + loadId + "'. Use the loadId from describe_panel_loads (e.g. 'panel:2').");
        }

        /// <summary>
        /// ParseLoadId plus a check that a prefixed loadId names the expected set.
        /// </summary>
        private static int ParseLoadIdFor(string expectedSet, string loadId)
        {
            var (set, ix) = ParseLoadId(loadId);
            // The mismatch check applies only to prefixed ids, so a bare index is accepted for the
            // family set too, even though ParseLoadId labelled it panel.
            if (set != expectedSet && loadId != null && loadId.Contains(":"))
                throw new McpException(McpException.InvalidParams,
                    $"loadId '{loadId}' names the '{set}' set, but only '{expectedSet}:N' rows apply here" +
                    (expectedSet == PANEL && set == FAMILY
                        ? " (family-inherited rows keep their order and definition from the family — target the familyDocument to change them)."
                        : "."),
                    new JObject { ["kind"] = "LoadSetMismatch", ["loadId"] = loadId, ["expectedSet"] = expectedSet });
            return ix;
        }

        /// <summary>
        /// Family type for the describe_panel_loads output on the familyDocument branch:
        /// explicit familyType arg wins, otherwise the VM's own current selection.
        /// </summary>
        private static string FamilyTypeArg(JObject args, EditFamilyFirePanelViewModel vm)
        {
            // Returns "" when neither an argument nor a selected type is available, so the output
            // field is never null.
            string t = args.Value<string>("familyType");
            return t ?? vm.SelectedFamilyTypes?.FirstOrDefault()?.type?.Name ?? "";
        }

        #endregion

        #region helpers

        /// <summary>
        /// One warning per set for rows with quantity 0. Family-inherited rows at quantity 0 are
        /// the normal state (the family lists every load the panel could have), while panel rows
        /// at quantity 0 are simply excluded from the battery calculation.
        /// </summary>
        private static JArray InactiveRowWarnings(params JArray[] rowSets)
        {
            // Row sets are read as the JSON built by Rows; rows without an "active" key, such as
            // family document rows, are skipped.
            var family = new List<string>();
            var panel = new List<string>();
            foreach (var rows in rowSets)
            {
                if (rows == null) continue;
                foreach (var t in rows)
                {
                    var r = t as JObject;
                    if (r == null) continue;
                    var active = r["active"];
                    // Only rows explicitly marked active: false are counted.
                    if (active == null || r.Value<bool>("active")) continue;
                    string label = $"'{r.Value<string>("name")}' ({r.Value<string>("loadId")})";
                    // Rows are split by their own "set" field, not by which argument array they
                    // came from.
                    if (r.Value<string>("set") == FAMILY) family.Add(label); else panel.Add(label);
                }
            }
            // Null when nothing is inactive, so Describe leaves out the warnings key.
            if (family.Count == 0 && panel.Count == 0) return null;
            var w = new JArray();
            // The family message discourages setting every quantity to 1, since quantity 0 is the
            // expected state for family rows this panel doesn't have.
            if (family.Count > 0)
                w.Add($"{family.Count} family-inherited load row(s) have quantity 0, so the battery calculation skips them: {string.Join(", ", family)}. "
                    + "This is the NORMAL arrival state, not an error: the family lists every load the panel could have, and quantity (stored per panel) selects the ones actually present. "
                    + "Set quantities with edit_panel_loads op edit only for the loads this panel really has — do NOT set them all to 1, which would invent battery load that isn't there.");
            if (panel.Count > 0)
                w.Add($"{panel.Count} panel load row(s) have quantity 0, so the battery calculation skips them: {string.Join(", ", panel)}. "
                    + "Set a quantity with edit_panel_loads op edit for any that are actually present on the panel.");
            return w;
        }

        /// <summary>
        /// Converts rows to JSON in ascending Order (ties keep collection order), with a missing
        /// name written as "" and missing loads as 0. When quantity is true, a null quantity is
        /// reported as 0 and the row is marked inactive.
        /// </summary>
        private static JArray Rows(IEnumerable<LoadModel> rows, string setPrefix, bool quantity, string[] editable)
        {
            var arr = new JArray();
            foreach (var r in rows.OrderBy(r => r.Order))
            {
                // loadId is built from RealIndex so FindRow and ApplyOrder resolve it back to this
                // row; for example a panel row with RealIndex 3 becomes 'panel:3'.
                string loadId = setPrefix + ":" + RealIndex(r);
                var row = new JObject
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
                    int q = r.Quantity ?? 0;
                    row["quantity"] = q;
                    // quantity 0 contributes no load to the battery calculation.
                    row["active"] = q > 0;
                    // Zero and any negative stored quantity both get an inactiveReason worded for
                    // the row's set.
                    if (q <= 0)
                        row["inactiveReason"] = setPrefix == FAMILY
                            ? $"quantity 0 = not selected on this panel, so the battery calculation skips it. The family lists every load the panel COULD have; quantity is stored per panel and chooses which are actually present. Expected for loads this panel does not have — set a quantity with edit_panel_loads op edit (loadId '{loadId}') only for the ones it does."
                            : $"quantity is 0, so the battery calculation skips this row despite its standby/alarm values. Set the quantity with edit_panel_loads op edit (loadId '{loadId}') if this load is present on the panel.";
                }
                arr.Add(row);
            }
            return arr;
        }

        /// <summary>
        /// Reads a required string argument; a null args, a missing key and blank text all fail
        /// with "&lt;key&gt; is required.".
        /// </summary>
        private static string RequireStr(JObject args, string key)
        {
            string v = args?.Value<string>(key);
            if (string.IsNullOrWhiteSpace(v))
                throw new McpException(McpException.InvalidParams, key + " is required.");
            return v;
        }

        /// <summary>
        /// Builds the LoadNotFound error from the caller's arguments, appending the name only when
        /// one was passed, and sends the caller back to describe_panel_loads.
        /// </summary>
        private static McpException NotFound(JObject args) =>
            new McpException(McpException.InvalidParams,
                $"No load row matches loadId '{args.Value<string>("loadId")}'" +
                   $"{(args["name"] != null ? " / name '" + args.Value<string>("name") + "'" : "")}. Call describe_panel_loads.",
                new JObject { ["kind"] = "LoadNotFound" });
        #endregion
    }
}
