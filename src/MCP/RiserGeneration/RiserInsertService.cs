using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.Tools.McpGeom;

namespace ZallaNix.MCP.RiserGeneration
{
    /// <summary>
    /// Insert-only operations on a riser view: placing a panel graphic,
    /// inserting a panel's branch circuits, re-laying out a single circuit and
    /// refreshing circuit graphics from the model. Nothing here erases or moves
    /// existing riser items, except a modified circuit's own segments when its
    /// layout changes.
    /// </summary>
    internal static class RiserInsertService
    {
        // ── op insert_panel ──────────────────────────────────────────────────

        /// <summary>
        /// Places the panel's riser graphic at <paramref name="pInsertion"/>.
        /// <paramref name="graphicRef"/> is a graphic file or name from the
        /// panel graphic list; when omitted the panel's default graphic is used.
        /// When <paramref name="drawFeeders"/> the panel's circuits and feeders
        /// are erased and re-inserted. Returns {panelId, viewId, viewName,
        /// symbolId, graphic, file, type, groupId, drewFeeders, warnings?}.
        /// Fails 'AlreadyInserted' if the panel is already on the view.
        /// </summary>
        public static JObject PanelInsert(
            UIDocument uidoc,
            FamilyInstance fiPanel,
            ViewDrafting view,
            XYZ pInsertion,
            string graphicRef,
            string typeRef,
            bool drawFeeders)
        {
            Document doc = uidoc.Document;

            // refuse double insert
            FamilyInstance existing = OneLineDiagram.DeviceFromModel(fiPanel, view.Id);
            if (existing != null && existing.IsValidObject)
                throw new McpException(-32003,
                    $"'{fiPanel.Name}' is already inserted on riser view '{view.Name}'; it cannot be inserted again.",
                    new JObject { ["kind"] = "AlreadyInserted", ["existingSymbolId"] = existing.Id.GetIdValue() });

            // These scopes are disposed in reverse order of declaration, so the transaction group
            // declared after them is disposed first, while the caches and warning collectors are
            // still alive.
            using var graphicDocCleanup = new GraphicDocCleanup(uidoc.Application.Application);

            using var _suppressWarningsForm = new SuppressRevitWarnings(
                uidoc.Application.Application, bForce: true);
            using var _dlgSuppressor =
                new SuppressRevitDialogs(uidoc.Application, 1);
            using var _lt = new DMUtil.WorkeshareCaches();
            using var _oldLineWorker = new OneLineDiagram.Caches();
            using var _distEqCaches = new DistributionEquipment.Caches(true);
            using var _familyInfoCache = new ElementInfo.FamilyInfoCache();

            // Declared before the graphic is resolved but started only after it, so a bad graphic
            // or type request throws before anything is opened on the document.
            using var tg = new TransactionGroup(doc, "Panel Insert (MCP)");

            // resolve the graphic/type BEFORE starting the transaction group
            (string file, string type, int groupId, string graphic) = ResolvePanelGraphic(
                doc, fiPanel, graphicRef, typeRef);

            tg.Start();

            try
            {
                bool bFirstPlace = true;
                FamilyInstance fiGraphic = OneLineDiagram.InsertGraphicFamilyAtPoint(
                    file, type, pInsertion, view, ref bFirstPlace);

                if (fiGraphic == null || !fiGraphic.IsValidObject)
                {
                    // Rolls back everything the group has started so far; the catch below then
                    // rolls back again only if the group is still started, so a failed placement
                    // leaves the view unchanged.
                    tg.RollBack();
                    throw new McpException(-32000,
                        $"Failed to place panel graphic '{graphic}' (file '{file}', type '{type}').",
                        new JObject { ["kind"] = "InsertFailed" });
                }

                // Must run before feeders are drawn: InsertCircuitsAndFeeders receives this new
                // graphic, and linking ties it to the model panel with the graphic's group id and
                // file.
                OneLineDiagram.LinkNewGraphicToDistributionEquipment(fiPanel, fiGraphic, groupId, file);

                if (drawFeeders)
                {
                    // Existing circuits and feeders of this panel are erased before re-insertion,
                    // so a second feeder draw does not stack duplicate graphics on the view.
                    OneLineDiagram.EraseCircuitsAndFeeders(fiPanel, view);
                    OneLineDiagram.InsertCircuitsAndFeeders(fiPanel, fiGraphic, view);
                }

                // Assimilate merges the inner transactions into one undo step named after the
                // group; any throw before this point is rolled back by the catches below.
                tg.Assimilate();

                var result = new JObject
                {
                    ["panelId"] = fiPanel.Id.GetIdValue(),
                    ["viewId"] = view.Id.GetIdValue(),
                    ["viewName"] = SafeName(view),
                    ["symbolId"] = fiGraphic.Id.GetIdValue(),
                    ["graphic"] = graphic,
                    ["file"] = file,
                    ["type"] = string.IsNullOrEmpty(type) ? "Default" : type,
                    ["groupId"] = groupId,
                    ["drewFeeders"] = drawFeeders,
                };

                // Warnings and dialogs suppressed during the operation are copied into the result
                // here, while their collectors are still in scope.
                _suppressWarningsForm.AttachWarnings(result);
                _dlgSuppressor.AttachWarnings(result);
                return result;
            }
            catch (McpException)
            {
                // McpExceptions already carry a kind and a message for the caller, so they are
                // rethrown unchanged after rollback; any other exception is wrapped as
                // 'RevitApiFailed'.
                SafeRollback(tg);
                throw;
            }
            catch (Exception ex)
            {
                SafeRollback(tg);
                throw new McpException(-32000, "Panel insert failed: " + ex.Message,
                    new JObject { ["kind"] = "RevitApiFailed" });
            }
        }

        // ── op insert_circuit / update_circuit ───────────────────────────────

        /// <summary>
        /// Inserts the given branch circuits of one panel onto the view, in the
        /// order of the circuits list. The panel must already be on the view.
        /// Existing items are never erased or edited. Returns {panelId, viewId,
        /// viewName, wrapDirection, requestedCount, insertedCount,
        /// insertedCircuitIds}.
        /// </summary>
        public static JObject InsertCircuits(
            UIDocument uidoc,
            List<ElectricalSystem> circuits,
            ViewDrafting view,
            bool wrapUp,
            XYZ insertion,
            XYZ wrapPoint)
        {
            Document doc = uidoc.Document;

            // Throws 'CircuitUnassigned' or 'MixedPanels' before any check against the view, so
            // every circuit in one call shares this panel.
            FamilyInstance fiPanel = ResolveSharedPanel(circuits);

            if (OneLineDiagram.DeviceFromModel(fiPanel, view.Id) == null)
                throw new McpException(-32003,
                    $"Panel '{fiPanel.Name}' is not on riser view '{view.Name}' yet; " +
                    "insert it first with edit_riser op insert_panel, then insert its circuits.",
                    new JObject
                    {
                        ["kind"] = "PanelNotOnView",
                        ["panelId"] = fiPanel.Id.GetIdValue(),
                    });

            // InsertCircuitHeadless receives the UIDocument, so the target view is made the active
            // view before generation.
            if (uidoc.ActiveView == null || uidoc.ActiveView.Id != view.Id)
                uidoc.ActiveView = view;

            // Declared outside the using block so their collected warnings can still be read after
            // disposal, when the result is built.
            SuppressRevitWarnings _suppressWarningsForm;
            SuppressRevitDialogs _dlgSuppressor;
            int insertedCount;
            List<long> insertedIds;

            using (var graphicDocCleanup = new GraphicDocCleanup(uidoc.Application.Application))
            using (_suppressWarningsForm = new SuppressRevitWarnings(
                uidoc.Application.Application, bForce: true))
            using (_dlgSuppressor = new SuppressRevitDialogs(uidoc.Application, 1))
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                // Unlike the other operations, no transaction group is opened here; rollback on
                // failure is left to InsertCircuitHeadless.
                bool generated = OneLineDiagram.InsertCircuitHeadless(
                    uidoc, view, fiPanel, circuits, wrapUp, insertion, wrapPoint,
                    out insertedCount, out insertedIds, out string note);
                // A false return means nothing was generated; the helper's note, when present,
                // becomes the error message.
                if (!generated)
                    throw new McpException(-32003,
                        note ?? "No circuits were inserted.",
                        new JObject { ["kind"] = "NothingInserted" });
            }

            var result = new JObject
            {
                ["panelId"] = fiPanel.Id.GetIdValue(),
                ["viewId"] = view.Id.GetIdValue(),
                ["viewName"] = SafeName(view),
                ["wrapDirection"] = wrapUp ? "up" : "down",
                ["requestedCount"] = circuits.Count,
                ["insertedCount"] = insertedCount,
                ["insertedCircuitIds"] = new JArray(insertedIds.Select(i => (object)i).ToArray()),
            };

            _suppressWarningsForm.AttachWarnings(result);
            _dlgSuppressor.AttachWarnings(result);
            return result;
        }

        /// <summary>
        /// Re-lays out one inserted branch circuit: the input is seeded from the
        /// circuit's current placement; wrapUp/insertion/wrapPoint/wrapWidth
        /// override it (wrapPoint sets the layout side and the maximum width
        /// from its distance to the insertion point). When the wrap direction or
        /// width changes the existing segments are erased first; the circuit is
        /// then regenerated. Returns {circuitId, circuit, viewId, applied:
        /// {wrapDirection, insertion, wrapWidth, layoutRight}}.
        /// </summary>
        public static JObject ModifyCircuit(
            UIDocument uidoc,
            ElectricalSystem es,
            ViewDrafting view,
            bool? wrapUp,
            XYZ insertion,
            XYZ wrapPoint,
            double? wrapWidth)
        {
            Document doc = uidoc.Document;

            using var graphicDocCleanup = new GraphicDocCleanup(uidoc.Application.Application);

            using var _suppressWarningsForm = new SuppressRevitWarnings(
                uidoc.Application.Application, bForce: true);
            using var _dlgSuppressor =
                new SuppressRevitDialogs(uidoc.Application, 1);
            using var _lt = new DMUtil.WorkeshareCaches();
            using var _oldLineWorker = new OneLineDiagram.Caches();
            using var _distEqCaches = new DistributionEquipment.Caches(true);
            using var _familyInfoCache = new ElementInfo.FamilyInfoCache();

            using var tg = new TransactionGroup(doc, "Circuit Modify (MCP)");

            Circuit.CircuitTypeServices.Load(doc);

            // CreateInput returns null when the circuit has no branch-circuit graphic on this
            // view, for example a panel or feeder circuit.
            GenerateBranchCircuit.Input input = GenerateBranchCircuit.CreateInput(view, es);   // circuit's current placement seeds the input
            if (input == null)
                throw new McpException(-32003,
                    $"Circuit '{Circuit.GetCircuitCallout(es)}' is not inserted as a branch circuit on view " +
                    $"'{view.Name}' (it may be a panel/feeder circuit).",
                    new JObject { ["kind"] = "CircuitNotOnView" });

            // Captured before any override is applied, so the layout-change test below compares
            // the new values with the placement as it stands.
            bool prevBUp = input.bUp;
            double prevMaxWidth = input.dMaxWidth;

            if (wrapUp.HasValue) input.bUp = wrapUp.Value;
            // Z is forced to 0 because the drafting view is planar; only X and Y of the caller's
            // point are kept.
            if (insertion != null) input.pInsertion = new XYZ(insertion.X, insertion.Y, 0);
            if (wrapPoint != null)
            {
                // width and side come from the post position relative to the insertion point
                input.dMaxWidth = Math.Abs(wrapPoint.X - input.pInsertion.X);
                input.bRight = wrapPoint.X >= input.pInsertion.X;
            }
            else if (wrapWidth.HasValue)
            {
                // A negative width is taken by magnitude; an explicit wrapWidth is ignored
                // whenever wrapPoint is given.
                input.dMaxWidth = Math.Abs(wrapWidth.Value);
            }

            tg.Start();

            try
            {
                // generation adds elements rather than moving them, so when the
                // layout inputs change the old graphic segments are erased first
                bool layoutChanged = input.bUp != prevBUp ||
                    Math.Abs(input.dMaxWidth - prevMaxWidth) > 1e-06;
                if (layoutChanged)
                    EraseBranchCircuitSegments(doc, es, view);

                // Passed by ref for DoGenerate to update; its value after the call is not read
                // here.
                bool bError = true;
                GenerateBranchCircuit.DoGenerate(view, es, input, ref bError);
                tg.Assimilate();
            }
            catch (McpException)
            {
                SafeRollback(tg);
                throw;
            }
            catch (Exception ex)
            {
                SafeRollback(tg);
                throw new McpException(-32000, "Circuit modify failed: " + ex.Message,
                    new JObject { ["kind"] = "RevitApiFailed" });
            }

            var result = new JObject
            {
                ["circuitId"] = es.Id.GetIdValue(),
                ["circuit"] = SafeCallout(es),
                ["viewId"] = view.Id.GetIdValue(),
                ["applied"] = new JObject
                {
                    ["wrapDirection"] = input.bUp ? "up" : "down",
                    ["insertion"] = MCP.Tools.McpGeom.Point2D(input.pInsertion),
                    ["wrapWidth"] = Len(input.dMaxWidth),
                    ["layoutRight"] = input.bRight,
                },
            };

            _suppressWarningsForm.AttachWarnings(result);
            _dlgSuppressor.AttachWarnings(result);
            return result;
        }

        // ── op update_circuit ────────────────────────────────────────────────

        /// <summary>
        /// Refreshes the inserted branch-circuit graphics of the given circuits
        /// from the model. Circuits not inserted on the view are skipped and
        /// reported. Returns {viewId, viewName, updatedCount, updatedCircuitIds,
        /// notOnViewCircuitIds}.
        /// </summary>
        public static JObject UpdateCircuits(
            UIDocument uidoc,
            List<ElectricalSystem> circuits,
            ViewDrafting view)
        {
            Document doc = uidoc.Document;

            using var graphicDocCleanup = new GraphicDocCleanup(uidoc.Application.Application);

            using var _suppressWarningsForm = new SuppressRevitWarnings(
                uidoc.Application.Application, bForce: true);
            using var _dlgSuppressor =
                new SuppressRevitDialogs(uidoc.Application, 1);
            using var _lt = new DMUtil.WorkeshareCaches();
            using var _oldLineWorker = new OneLineDiagram.Caches();
            using var _distEqCaches = new DistributionEquipment.Caches(true);
            using var _familyInfoCache = new ElementInfo.FamilyInfoCache();

            using var tg = new TransactionGroup(doc, "Circuit Update (MCP)");

            Circuit.CircuitTypeServices.Load(doc);

            // only circuits actually inserted on this view are updated; the
            // others are reported back
            var applicable = new List<ElectricalSystem>();
            var notOnView = new JArray();
            foreach (ElectricalSystem es in circuits)
            {
                // The same CreateInput test as ModifyCircuit decides whether a circuit is on the
                // view; the input it builds is discarded.
                if (GenerateBranchCircuit.CreateInput(view, es) != null) applicable.Add(es);
                else notOnView.Add(es.Id.GetIdValue());
            }

            // Fails only when no circuit applies; a partial match continues and lists the skipped
            // ids in notOnViewCircuitIds.
            if (applicable.Count == 0)
                throw new McpException(-32003,
                    "None of the requested circuits are inserted as branch circuits on this view.",
                    new JObject
                    {
                        ["kind"] = "CircuitNotOnView",
                        ["notOnViewCircuitIds"] = notOnView,
                    });

            tg.Start();

            try
            {
                bool bError = true;
                OneLineDiagram.UpdateCircuitOnOneLine(view, applicable, ref bError);
                tg.Assimilate();
            }
            catch (McpException)
            {
                SafeRollback(tg);
                throw;
            }
            catch (Exception ex)
            {
                SafeRollback(tg);
                throw new McpException(-32000, "Circuit update failed: " + ex.Message,
                    new JObject { ["kind"] = "RevitApiFailed" });
            }

            var result = new JObject
            {
                ["viewId"] = view.Id.GetIdValue(),
                ["viewName"] = SafeName(view),
                ["updatedCount"] = applicable.Count,
                ["updatedCircuitIds"] =
                    new JArray(applicable.Select(e => (object)e.Id.GetIdValue()).ToArray()),
                ["notOnViewCircuitIds"] = notOnView,
            };

            _suppressWarningsForm.AttachWarnings(result);
            _dlgSuppressor.AttachWarnings(result);
            return result;
        }

        // ── private helpers ──────────────────────────────────────────────────

        /// <summary>
        /// Erase an existing circuit's branch-circuit graphic elements on the
        /// view so the regeneration re-inserts them with the new layout.
        /// </summary>
        private static void EraseBranchCircuitSegments(
            Document doc,
            ElectricalSystem es,
            View view)
        {
            DMElementInfo info = ElementInfo.GetCircuitInfo(es);
            var ids = new List<ElementId>();
            // The circuit's branch-circuit ids can include graphics on other views; only family
            // instances owned by this view are deleted.
            foreach (ElementId id in info.GetIdList("OL_BranchCircuit"))
            {
                if (doc.GetElement(id) is FamilyInstance fi && fi.OwnerViewId == view.Id)
                    ids.Add(id);
            }
            // Returning early avoids opening an empty transaction when the circuit has no segments
            // on this view.
            if (ids.Count == 0) return;

            // Its own transaction, so when called inside ModifyCircuit's started group the
            // deletion is rolled back with the group if regeneration then fails.
            using var trans = new Transaction(doc, "Erase branch circuit segments (MCP)");
            trans.Start();
            doc.Delete(ids);
            trans.Commit();
        }

        /// <summary>
        /// Resolve a panel riser graphic from the panel graphic list. A given
        /// graphicRef matches a graphic's file first, then a unique name. When
        /// no graphicRef is given, the panel's default graphic and type are
        /// used. A given type must match one of the family's types; an omitted
        /// type falls back to the family's default type, else the first type.
        /// </summary>
        private static (string file, string type, int groupId, string graphic)
            ResolvePanelGraphic(
                Document doc,
                FamilyInstance fiPanel,
                string graphicRef,
                string typeRef)
        {
            string file;
            string type;
            string graphic;

            // Loads the graphic lists; the panel list is then copied so the lookups below use a
            // local list.
            OneLineDiagram.EquipmentGraphics.Load(doc);
            var graphics = new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            graphics.AddRange(OneLineDiagram.EquipmentGraphics.OneLineListPanel);

            int groupId;
            if (!string.IsNullOrWhiteSpace(graphicRef))
            {
                List<OneLineDiagram.EquipmentGraphics.OneLine> byFile =
                    graphics.Where(g => Eq(g.File, graphicRef)).ToList();
                OneLineDiagram.EquipmentGraphics.OneLine match;
                // A file match wins even when several names would also match; the first entry with
                // that file is taken, compared case-insensitively.
                if (byFile.Count > 0)
                {
                    match = byFile[0];
                }
                else
                {
                    List<OneLineDiagram.EquipmentGraphics.OneLine> byName =
                        graphics.Where(g => Eq(g.Name, graphicRef)).ToList();
                    if (byName.Count == 1)
                    {
                        match = byName[0];
                    }
                    else
                    {
                        // A name shared by more than one graphic is rejected rather than guessed;
                        // the caller must pass the file instead.
                        if (byName.Count > 1)
                            throw new McpException(-32602,
                                $"graphic name '{graphicRef}' matches {byName.Count} graphics; pass the graphic's file to disambiguate.",
                                new JObject { ["kind"] = "GraphicAmbiguous" });
                        throw new McpException(-32602,
                            $"no panel riser graphic '{graphicRef}'. Call list_riser_graphics to see valid graphics.",
                            new JObject { ["kind"] = "GraphicNotFound" });
                    }
                }
                file = match.File;
                graphic = match.Name;
                groupId = match.GroupId;
            }
            else
            {
                // default graphic for the panel
                var settings = new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(
                    ElementInfo.GetDocumentInfo(doc), false);
                // The number of downstream panels is passed to GetOneLineGraphicType, which picks
                // the default file and type from it and the document settings.
                int downCount = DistributionEquipment.FindDownstreamPanels(
                    fiPanel, DistributionEquipment.SortOrder.equipmentName, true, false).Count;
                DistributionEquipment.GetOneLineGraphicType(
                    fiPanel, downCount, settings, out file, out type);
                if (string.IsNullOrEmpty(file))
                    throw new McpException(-32602,
                        "No default riser graphic is configured for this panel; " +
                        "pass 'graphic' explicitly (see list_riser_graphics).",
                        new JObject { ["kind"] = "GraphicRequired" });
                // When the default file is missing from the panel graphic list, the graphic name
                // falls back to the file itself and the group id to 0.
                graphic = graphics.FirstOrDefault(g => Eq(g.File, file))?.Name ?? file;
                groupId = graphics.FirstOrDefault(g => Eq(g.File, file))?.GroupId ?? 0;
                // The default type still goes through the validation below, so a default type the
                // family does not list fails as 'BadType'.
                if (string.IsNullOrWhiteSpace(typeRef)) typeRef = type;   // resolved below against the family list
            }

            // enumerate the family's types once
            List<string> types = OneLineDiagram.EquipmentGraphics.TypeList(file, doc) ?? new List<string>();

            if (string.IsNullOrWhiteSpace(typeRef))
            {
                // Safe turns a failure or null from the family lookup into "", which then matches
                // no type and falls through to the first type.
                string def = Safe(() => OneLineDiagram.GetDefaultTypeFromFamily(file, doc));
                type = types.FirstOrDefault(t => Eq(t, def)) ?? types.FirstOrDefault() ?? "";
            }
            else
            {
                // Type names compare case-insensitively, and the family's own spelling is returned
                // rather than the caller's.
                string match = types.FirstOrDefault(t => Eq(t, typeRef));
                if (match == null)
                    throw new McpException(-32602,
                        $"'{typeRef}' is not a valid type for graphic '{graphic}'.",
                        new JObject { ["kind"] = "BadType", ["types"] = new JArray(types.ToArray()) });
                type = match;
            }

            return (file, type, groupId, graphic);
        }

        /// <summary>
        /// All circuits must be branch circuits fed by the same panel; that
        /// panel is returned.
        /// </summary>
        private static FamilyInstance ResolveSharedPanel(List<ElectricalSystem> circuits)
        {
            FamilyInstance panel = null;
            foreach (ElectricalSystem es in circuits)
            {
                FamilyInstance baseEquip = null;
                // Reading BaseEquipment can throw for circuits without a base connector; that case
                // is treated as no panel and reported as 'CircuitUnassigned'.
                try { baseEquip = es.BaseEquipment; } catch { /* no connector base */ }

                if (baseEquip == null || !DistributionEquipment.IsPanel(baseEquip))
                    throw new McpException(-32602,
                        $"Circuit {es.Id.GetIdValue()} ('{SafeCallout(es)}') is not a branch circuit fed by a panel.",
                        new JObject { ["kind"] = "CircuitUnassigned" });

                // The first circuit's panel becomes the reference; panels are compared by element
                // id.
                if (panel == null) panel = baseEquip;
                else if (panel.Id != baseEquip.Id)
                    throw new McpException(-32602,
                        "All circuits passed to edit_riser op insert_circuit must be fed by the same panel. " +
                        "Insert circuits of different panels in separate calls.",
                        new JObject { ["kind"] = "MixedPanels" });
            }
            // An empty circuit list returns null, which the caller then dereferences.
            return panel;
        }

        private static void SafeRollback(TransactionGroup tg)
        {
            // Rolls back only a group still in the Started state; a group already rolled back or
            // assimilated is left alone.
            try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); }
            catch { /* preserve the original failure */ }
        }

        private static string SafeCallout(ElectricalSystem es)
        {
            try { return Circuit.GetCircuitCallout(es) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Ordinal and case-insensitive, so file, name and type matches do not depend on the
        /// current culture.
        /// </summary>
        private static bool Eq(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

        private static string SafeName(Element e) { try { return e?.Name ?? ""; } catch { return ""; } }
    }
}
