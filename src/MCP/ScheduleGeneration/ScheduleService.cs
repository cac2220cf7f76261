/*
 * Inserts, edits, redraws and lists battery-calculation and voltage-drop schedules drawn on
 * drafting views, returning JSON results for MCP tools. Insert and Edit fill a model, either fresh
 * or re-read from an existing schedule element, and run the draw inside RunDraw. Inside that draw,
 * EnsureDrawn checks that tagged elements exist, and FindAnchor then reports the id of one of
 * them. The update paths collect Target records, either one from DetectSchedule or, from
 * Enumerate, every schedule whose stored panel ids contain a panel. They redraw all of them in one
 * transaction group. A schedule is identified by its kind plus an integer graphNum stored under a
 * kind-specific key on its elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;
using ZallaNix.MCP.Tools;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.ScheduleGeneration;

/// <summary>
/// MCP helpers for FireBIM's battery-calculation and voltage-drop schedules.
///
/// Reuses the existing headless draw APIs:
///   Battery.DrawSchedule(BatteryCalculationModel, ViewDrafting, draw)
///   Battery.UpdateSchedule(ViewDrafting, Element scheduleElement, draw)
///   VoltageDrop.DrawSchedule(VoltageDropFireModel, ViewDrafting, draw)
///   VoltageDrop.UpdateSchedule(ViewDrafting, Element scheduleElement, draw)
///
/// Both models accept a schedule element constructor that re-reads an existing
/// schedule.
///
/// Schedule tagging: battery schedules store graphNum under "BatterySchedule"
/// and the panel-instance ids under "PanelInstances"; voltage-drop schedules
/// use "VoltageDropSchedule" + the same "PanelInstances" key.
/// </summary>
internal static class ScheduleService
{
    /// <summary>
    /// List reads a null ScheduleKind? from ParseKind as "no kind filter".
    /// </summary>
    public enum ScheduleKind { Battery, VoltageDrop }

    // ----- marker / store keys -----
    private const string BatteryKey = "BatterySchedule";            // marker + graphNum on the element
    /// <summary>
    /// Holds graphNum on voltage-drop schedule elements. It has the same text as
    /// VoltageDropDocListKey, but that key is read from document info, not element info.
    /// </summary>
    private const string VoltageDropKey = "VoltageDropSchedule";
    /// <summary>
    /// Key of the document-level id list that Enumerate walks to find battery schedule elements.
    /// </summary>
    private const string BatteryDocListKey = "BatteryCalculationSchedule"; // document id list
    private const string VoltageDropDocListKey = "VoltageDropSchedule";    // document id list

    /// <summary>
    /// KeyOf, DocListKeyOf and NameOf map a kind to its marker key, document list key and the
    /// scheduleType string used in results; any non-Battery kind gets the voltage-drop value.
    /// </summary>
    private static string KeyOf(ScheduleKind kind) => kind == ScheduleKind.Battery ? BatteryKey : VoltageDropKey;
    private static string DocListKeyOf(ScheduleKind kind) => kind == ScheduleKind.Battery ? BatteryDocListKey : VoltageDropDocListKey;
    private static string NameOf(ScheduleKind kind) => kind == ScheduleKind.Battery ? "battery" : "voltageDrop";

    // ---------------------------------------------------------------- parse
    public static ScheduleKind? ParseKind(string s)
    {
        // A null or blank value gives null, the same as "all".
        if (string.IsNullOrWhiteSpace(s)) return null;   // omitted filters
        switch (s.Trim().ToLowerInvariant())
        {
            case "all": return null;
            case "battery": return ScheduleKind.Battery;
            // Matching runs on the trimmed lower-case text, so "VoltageDrop" and " VDROP " both
            // land here.
            case "voltagedrop": case "voltage_drop": case "vdrop": return ScheduleKind.VoltageDrop;
            // -32602 is the JSON-RPC "invalid params" code.
            default: throw new McpException(-32602, "scheduleType must be 'battery', 'voltageDrop', or 'all'.", null);
        }
    }

    // ---------------------------------------------------------------- insert
    /// <summary>
    /// Draws a new tagged schedule on the drafting view.
    /// graphNum = max existing schedule group number on the view + 1.
    /// </summary>
    public static JObject Insert(UIDocument uidoc, ScheduleKind kind,
        List<FamilyInstance> panels, ViewDrafting view, XYZ insertion,
        string title, string subtitle, string note)
    {
        Document doc = uidoc.Document;
        DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
        // Computed before any transaction. For example, existing battery schedules numbered 1 and
        // 3 on the view give 4, not the gap at 2.
        int graphNum = NextGraphNum(view, kind);

        string appliedTitle, appliedSubtitle, appliedNote;
        (SuppressRevitDialogs dlg, SuppressRevitWarnings wrn) sup;
        if (kind == ScheduleKind.Battery)
        {
            var model = new BatteryCalculationModel();
            foreach (var p in panels) model.PanelList.Add(new PanelItem(p));
            // title/subtitle/note get Document Settings defaults when omitted.
            model.Title = title ?? infoDoc.GetString("sBatteryTitle");
            model.Subtitle = subtitle ?? infoDoc.GetString("sBatterySubtitle");
            // Unlike the title and subtitle, the note has no settings default and falls back to an
            // empty string.
            model.Note = note ?? "";
            model.Insertion = insertion;
            model.GraphNum = graphNum;
            model.DrawSchedule = true;
            // EnsureDrawn runs inside the group, so a draw that leaves no tagged element throws
            // and the whole insert is rolled back.
            sup = RunDraw(uidoc, doc, "Insert Battery Schedule (MCP)", () =>
            {
                Battery.DrawSchedule(model, view, draw: true);
                EnsureDrawn(view, ScheduleKind.Battery, graphNum);
            });
            // Values are read back from the model, so the result shows the defaults applied when
            // arguments were null.
            appliedTitle = model.Title; appliedSubtitle = model.Subtitle; appliedNote = model.Note;
        }
        else
        {
            var model = new VoltageDropFireModel();
            foreach (var p in panels) model.PanelList.Add(new PanelItem(p));
            model.Title = title ?? infoDoc.GetString("sVoltageDropTitle");
            model.Subtitle = subtitle ?? infoDoc.GetString("sVoltageDropSubtitle");
            model.Note = note ?? "";
            model.Insertion = insertion;
            model.GraphNum = graphNum;
            model.DrawSchedule = true;
            sup = RunDraw(uidoc, doc, "Insert Voltage Drop Schedule (MCP)", () =>
            {
                VoltageDrop.DrawSchedule(model, view, draw: true);
                EnsureDrawn(view, ScheduleKind.VoltageDrop, graphNum);
            });
            appliedTitle = model.Title; appliedSubtitle = model.Subtitle; appliedNote = model.Note;
        }

        // Looked up after the group has been assimilated; FindAnchor returns the first owned
        // element on the view tagged with this graphNum.
        long anchor = FindAnchor(view, kind, graphNum);
        var result = DetailResult(kind, anchor, graphNum, view, panels, insertion, appliedTitle, appliedSubtitle, appliedNote);
        AttachSuppressed(result, sup);
        return result;
    }

    // ---------------------------------------------------------------- edit
    /// <summary>
    /// Re-reads an existing schedule (the model constructor reads the element),
    /// overlays the supplied fields, and redraws it.
    /// </summary>
    public static JObject Edit(UIDocument uidoc, Element scheduleEl,
        string title, string subtitle, string note,
        List<FamilyInstance> panels, XYZ insertion)
    {
        Document doc = uidoc.Document;
        // The graphNum from DetectSchedule is discarded. The redraw and the result use
        // model.GraphNum from the model built on the element.
        DetectSchedule(scheduleEl, out ScheduleKind kind, out _);
        // Throws -32003 before any transaction starts when the element is not on a drafting view.
        var view = OwnerDraftingView(scheduleEl);

        string appliedTitle, appliedSubtitle, appliedNote;
        List<FamilyInstance> appliedPanels;
        XYZ appliedInsertion;
        int appliedGraphNum;
        (SuppressRevitDialogs dlg, SuppressRevitWarnings wrn) sup;
        if (kind == ScheduleKind.Battery)
        {
            var model = new BatteryCalculationModel(scheduleEl);
            // A null argument keeps the re-read value, while any non-null value replaces it, so ""
            // clears a title.
            if (title != null) model.Title = title;
            if (subtitle != null) model.Subtitle = subtitle;
            if (note != null) model.Note = note;
            // A null list keeps the stored panels. A non-null list replaces them entirely rather
            // than merging, so an empty list leaves the schedule with no panels.
            if (panels != null)
            {
                model.PanelList.Clear();
                foreach (var p in panels) model.PanelList.Add(new PanelItem(p));
            }
            if (insertion != null) model.Insertion = insertion;
            model.DrawSchedule = true;
            sup = RunDraw(uidoc, doc, "Edit Battery Schedule (MCP)", () =>
            {
                Battery.DrawSchedule(model, view, draw: true);
                EnsureDrawn(view, ScheduleKind.Battery, model.GraphNum);
            });
            // Panels are reported from model.PanelInstances, not from the argument, so an edit
            // without panels still lists the stored ones.
            appliedPanels = model.PanelInstances; appliedInsertion = model.Insertion; appliedGraphNum = model.GraphNum;
            appliedTitle = model.Title; appliedSubtitle = model.Subtitle; appliedNote = model.Note;
        }
        else
        {
            var model = new VoltageDropFireModel(scheduleEl);
            if (title != null) model.Title = title;
            if (subtitle != null) model.Subtitle = subtitle;
            if (note != null) model.Note = note;
            if (panels != null)
            {
                model.PanelList.Clear();
                foreach (var p in panels) model.PanelList.Add(new PanelItem(p));
            }
            if (insertion != null) model.Insertion = insertion;
            model.DrawSchedule = true;
            sup = RunDraw(uidoc, doc, "Edit Voltage Drop Schedule (MCP)", () =>
            {
                VoltageDrop.DrawSchedule(model, view, draw: true);
                EnsureDrawn(view, ScheduleKind.VoltageDrop, model.GraphNum);
            });
            appliedPanels = model.PanelInstances; appliedInsertion = model.Insertion; appliedGraphNum = model.GraphNum;
            appliedTitle = model.Title; appliedSubtitle = model.Subtitle; appliedNote = model.Note;
        }

        // The id is looked up again after the redraw rather than reusing scheduleEl's id, so the
        // result names whichever element now carries the marker.
        long anchor = FindAnchor(view, kind, appliedGraphNum);
        var result = DetailResult(kind, anchor, appliedGraphNum, view, appliedPanels, appliedInsertion, appliedTitle, appliedSubtitle, appliedNote);
        AttachSuppressed(result, sup);
        return result;
    }

    // ---------------------------------------------------------------- update
    /// <summary>
    /// update_schedules(scheduleId): redraws the given schedule in place.
    /// </summary>
    public static JObject UpdateOne(UIDocument uidoc, Element scheduleEl)
    {
        // Throws -32602 for an element that has neither marker; otherwise it becomes a single-item
        // target list.
        DetectSchedule(scheduleEl, out ScheduleKind kind, out int graphNum);
        var view = OwnerDraftingView(scheduleEl);
        var targets = new List<Target> { new Target(kind, scheduleEl, graphNum, view) };
        return UpdateTargets(uidoc, "scheduleId", targets);
    }

    /// <summary>update_schedules(panelId): every battery/voltage-drop schedule
    /// whose PanelInstances list contains the panel.</summary>
    public static JObject UpdateForPanel(UIDocument uidoc, FamilyInstance panel)
    {
        var doc = uidoc.Document;
        long pid = panel.Id.GetIdValue();
        // Enumerate yields each kind/view/graphNum once, so a schedule is updated once even if
        // several of its elements are listed.
        var targets = Enumerate(doc)
            .Where(s => PanelIdsOf(s.kind, s.element).Contains(pid))
            .Select(s => new Target(s.kind, s.element, s.graphNum, s.view))
            .ToList();
        // An empty match is an error, not an empty success, and carries the panel id in the
        // structured data.
        if (targets.Count == 0)
            throw new McpException(-32003,
                $"Panel '{panel.Name}' ({pid}) has no battery or voltage-drop schedules to update. " +
                "Use list_schedules to see existing schedules, or insert_*_schedule to create one.",
                new JObject { ["kind"] = "PanelHasNoSchedules", ["panelId"] = pid });
        var res = UpdateTargets(uidoc, "panelId", targets);
        // The update result from UpdateTargets gets the panel's id and name appended.
        res["panelId"] = pid;
        res["panelName"] = SafeName(panel);
        return res;
    }

    /// <summary>
    /// Shared redraw engine for update_schedules: for each target calls
    /// Battery/VoltageDrop.UpdateSchedule(view, scheduleElement, draw:true).
    /// </summary>
    private static JObject UpdateTargets(UIDocument uidoc, string mode, List<Target> targets)
    {
        var doc = uidoc.Document;
        // Filled inside the draw closure and read after RunDraw returns, once the transaction
        // group is closed.
        var oks = new bool[targets.Count];
        var sup = RunDraw(uidoc, doc, "Update Schedule(s) (MCP)", () =>
        {
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                // A false return is recorded per target and does not roll back the group, so the
                // other targets still commit. A throw from EnsureDrawn for any successful target
                // rolls back every target.
                bool ok = t.kind == ScheduleKind.Battery
                    ? Battery.UpdateSchedule(t.view, t.element, draw: true)
                    : VoltageDrop.UpdateSchedule(t.view, t.element, draw: true);
                oks[i] = ok;
                if (ok) EnsureDrawn(t.view, t.kind, t.graphNum);
            }
        });

        // Each updated entry gets an anchor looked up after RunDraw returns.
        var updated = new JArray();   // rebuilt anchor id after UpdateSchedule
        var failed = new JArray();    // members UpdateSchedule could not refresh
        for (int i = 0; i < targets.Count; i++)
        {
            var t = targets[i];
            if (oks[i])
            {
                long anchor = FindAnchor(t.view, t.kind, t.graphNum);
                updated.Add(new JObject
                {
                    ["scheduleId"] = anchor,
                    ["scheduleType"] = NameOf(t.kind),
                    ["graphNum"] = t.graphNum,
                    ["viewId"] = t.view.Id.GetIdValue(),
                    ["viewName"] = SafeName(t.view)
                });
            }
            else
            {
                // Failed entries have no scheduleId or viewName, only enough to identify the
                // schedule.
                failed.Add(new JObject
                {
                    ["scheduleType"] = NameOf(t.kind),
                    ["graphNum"] = t.graphNum,
                    ["viewId"] = t.view.Id.GetIdValue()
                });
            }
        }

        var result = new JObject
        {
            ["mode"] = mode,
            ["updatedCount"] = updated.Count,
            ["schedules"] = updated
        };
        // The "failed" key appears only when something failed; updatedCount counts successes only.
        if (failed.Count > 0) result["failed"] = failed;
        AttachSuppressed(result, sup);
        return result;
    }

    // ---------------------------------------------------------------- list
    /// <summary>
    /// Every schedule listed in the document's "BatteryCalculationSchedule" /
    /// "VoltageDropSchedule" id lists that still carries its marker and sits on
    /// a drafting view, once per kind/view/graphNum.
    /// </summary>
    private static IEnumerable<ScheduleRef> Enumerate(Document doc)
    {
        // The candidate ids come from the document's lists, not from scanning views.
        DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
        var seen = new HashSet<string>();
        foreach (ScheduleKind kind in new[] { ScheduleKind.Battery, ScheduleKind.VoltageDrop })
        {
            string markerKey = KeyOf(kind);
            foreach (ElementId id in infoDoc.GetIdList(DocListKeyOf(kind)))
            {
                Element e = doc.GetElement(id);
                // Ids of deleted or invalid elements left in the list are skipped silently.
                if (e == null || !e.IsValidObject) continue;
                DMElementInfo info = InfoOf(kind, e);
                // A listed element that no longer has this kind's marker is skipped.
                if (!info.TryGetInt(markerKey, out int graphNum)) continue;
                // Elements whose owner view is missing or not a drafting view are skipped.
                if (!(doc.GetElement(e.OwnerViewId) is ViewDrafting view)) continue;
                // The dedupe key combines the kind's numeric value, the view id and graphNum. For
                // example, a battery schedule with graphNum 2 on view 12345 gives "0:12345:2", and
                // any later element with that key is dropped.
                if (!seen.Add($"{(int)kind}:{view.Id.GetIdValue()}:{graphNum}")) continue;
                // The iterator is lazy, so the document is read as the caller enumerates;
                // UpdateForPanel materialises it with ToList.
                yield return new ScheduleRef { kind = kind, element = e, graphNum = graphNum, view = view };
            }
        }
    }

    /// <summary>Panel ids stored on the schedule.</summary>
    private static List<long> PanelIdsOf(ScheduleKind kind, Element e)
        => InfoOf(kind, e).GetIdList("PanelInstances").Select(id => id.GetIdValue()).ToList();

    /// <summary>
    /// scheduleId here is the first listed element yielded by Enumerate for the schedule, not
    /// FindAnchor's result. A panel id that no longer resolves gets an empty name from SafeName.
    /// </summary>
    public static JObject List(Document doc, long? panelId, ScheduleKind? kindFilter)
    {
        var arr = new JArray();
        foreach (var s in Enumerate(doc))
        {
            // A null filter includes both kinds.
            if (kindFilter != null && s.kind != kindFilter) continue;
            var panels = PanelIdsOf(s.kind, s.element);
            // The panel filter tests the ids stored under "PanelInstances", not the current
            // circuit wiring.
            if (panelId != null && !panels.Contains(panelId.Value)) continue;
            var info = InfoOf(s.kind, s.element);
            arr.Add(new JObject
            {
                ["scheduleId"] = s.element.Id.GetIdValue(),
                ["scheduleType"] = NameOf(s.kind),
                ["graphNum"] = s.graphNum,
                ["viewId"] = s.view.Id.GetIdValue(),
                ["viewName"] = SafeName(s.view),
                ["panelIds"] = new JArray(panels.Select(id => (object)id).ToArray()),
                ["panelNames"] = new JArray(panels.Select(id => (object)SafeName(doc.GetElement(id.MakeElementId()))).ToArray()),
                ["title"] = info.GetString("Title")
            });
        }
        return new JObject { ["count"] = arr.Count, ["schedules"] = arr };
    }

    /// <summary>
    /// A schedule to redraw, built either from DetectSchedule on a given element or from an
    /// Enumerate entry.
    /// </summary>
    private struct Target
    {
        public ScheduleKind kind;
        public Element element;
        public int graphNum;
        public ViewDrafting view;
        public Target(ScheduleKind k, Element e, int g, ViewDrafting v) { kind = k; element = e; graphNum = g; view = v; }
    }

    /// <summary>
    /// Entry yielded by Enumerate; it has the same fields as Target but no constructor.
    /// </summary>
    private struct ScheduleRef
    {
        public ScheduleKind kind;
        public Element element;
        public int graphNum;
        public ViewDrafting view;
    }

    /// <summary>
    /// Reads the kind-specific schedule info. DetectSchedule and FindAnchor use
    /// GetElementInfoReadOnly instead.
    /// </summary>
    private static DMElementInfo InfoOf(ScheduleKind kind, Element e) =>
        kind == ScheduleKind.Battery ? ElementInfo.GetBatteryScheduleInfo(e) : ElementInfo.GetVoltageDropScheduleInfo(e);

    /// <summary>
    /// Draw environment shared by insert/edit/update: graphic cleanup, warning
    /// and dialog suppression, the draw caches, and one transaction group that
    /// is assimilated on success and rolled back on failure.
    /// </summary>
    private static (SuppressRevitDialogs dlg, SuppressRevitWarnings wrn) RunDraw(
        UIDocument uidoc, Document doc, string groupName, Action draw)
    {
        // Declared outside the using blocks so the suppressor objects can be returned after
        // disposal; AttachSuppressed later reads what they recorded.
        SuppressRevitDialogs dialogs;
        SuppressRevitWarnings warnings;
        // The usings dispose in reverse order, so the transaction group closes first, then the
        // caches, then the warning and dialog suppression.
        using (new GraphicDocCleanup(uidoc.Application.Application))
        using (warnings = new SuppressRevitWarnings(uidoc.Application.Application, true))
        using (dialogs = new SuppressRevitDialogs(uidoc.Application, 1))
        using (new DMUtil.WorkeshareCaches())
        using (new OneLineDiagram.Caches())
        using (new DistributionEquipment.Caches(true))
        using (new ElementInfo.FamilyInfoCache())
        using (var tg = new TransactionGroup(doc, groupName))
        {
            // Runs before tg.Start, outside the transaction group.
            Circuit.CircuitTypeServices.Load(doc);
            tg.Start();
            try
            {
                draw();
                // Assimilate merges the draw's inner transactions into one undo entry named
                // groupName.
                tg.Assimilate();
            }
            catch (McpException)
            {
                // McpExceptions, such as NothingDrawn from EnsureDrawn, are rethrown unchanged
                // after the rollback.
                SafeRollback(tg);
                throw;
            }
            catch (Exception ex)
            {
                SafeRollback(tg);
                // Other exceptions become a -32000 RevitApiFailed error that keeps only the
                // message.
                throw new McpException(-32000, groupName + " failed: " + ex.Message,
                    new JObject { ["kind"] = "RevitApiFailed" });
            }
        }
        // Reached only on success; every failure path rethrows.
        return (dialogs, warnings);
    }

    private static void AttachSuppressed(JObject result, (SuppressRevitDialogs dlg, SuppressRevitWarnings wrn) sup)
    {
        // Both the dialog and warning suppressors add what they collected to the same result
        // object.
        sup.dlg.AttachWarnings(result);
        sup.wrn.AttachWarnings(result);
    }

    private static int NextGraphNum(View view, ScheduleKind kind)
    {
        string key = KeyOf(kind);
        // Only curve elements owned by the view are checked, and of those only detail lines, so
        // markers on other element types do not count.
        var lines = new FilteredElementCollector(view.Document).OwnedByView(view.Id)
                       .OfClass(typeof(CurveElement)).ToList();
        // An empty view, or one with no tagged detail lines, gives 1.
        int next = 1;
        foreach (Element e in lines)
        {
            if (!(e is DetailLine d)) continue;
            var info = InfoOf(kind, d);
            // For example, with g = 3 and next = 2, next becomes 4.
            if (info.TryGetInt(key, out int g)) next = Math.Max(next, g + 1);
        }
        return next;
    }

    private static long FindAnchor(View view, ScheduleKind kind, int graphNum)
    {
        string key = KeyOf(kind);
        // Unlike NextGraphNum, this checks every owned element of any class and returns the first
        // match in collector order.
        foreach (Element e in new FilteredElementCollector(view.Document).OwnedByView(view.Id))
        {
            var info = ElementInfo.GetElementInfoReadOnly(e);
            if (info.TryGetInt(key, out int g) && g == graphNum) return e.Id.GetIdValue();
        }
        // A result of -1 is what EnsureDrawn treats as "nothing drawn".
        return -1; // not found
    }

    /// <summary>Throw when the draw produced no elements, so the caller rolls
    /// back instead of saving a hollow schedule.</summary>
    private static void EnsureDrawn(View view, ScheduleKind kind, int graphNum)
    {
        // One tagged element on the view is enough to count as drawn.
        if (FindAnchor(view, kind, graphNum) >= 0) return;
        throw new McpException(-32000,
            $"The {NameOf(kind)} schedule (graphNum {graphNum} on view '{SafeName(view)}') did not draw — " +
            "no elements were created (the panels may have no fire loads). The change was rolled back and the existing schedule was kept.",
            new JObject { ["kind"] = "NothingDrawn", ["graphNum"] = graphNum });
    }

    /// <summary>Reads the element's info and decides which schedule kind it
    /// belongs to — the battery marker wins if both are present.</summary>
    public static void DetectSchedule(Element e, out ScheduleKind kind, out int graphNum)
    {
        var info = ElementInfo.GetElementInfoReadOnly(e);
        // The battery key is checked first, so an element carrying both markers is treated as a
        // battery schedule.
        if (info.TryGetInt(BatteryKey, out graphNum)) { kind = ScheduleKind.Battery; return; }
        if (info.TryGetInt(VoltageDropKey, out graphNum)) { kind = ScheduleKind.VoltageDrop; return; }
        throw new McpException(-32602,
            $"Element {e.Id.GetIdValue()} ('{SafeName(e)}') is not a FireBIM battery or voltage-drop schedule. " +
            "Pass the id of an element that is part of a schedule (from an insert result, list_schedules, or by selecting one in Revit).",
            new JObject { ["kind"] = "NotASchedule" });
    }

    private static ViewDrafting OwnerDraftingView(Element e)
    {
        var doc = e.Document;
        // A null owner view fails the pattern match, so it throws the same error as a non-drafting
        // view.
        return doc.GetElement(e.OwnerViewId) as View is ViewDrafting v
               ? v
               : throw new McpException(-32003,
                   $"Schedule element {e.Id.GetIdValue()} is not on a drafting view (schedules are drawn on drafting views only).",
                   new JObject { ["kind"] = "NotADraftingView" });
    }

    /// <summary>
    /// A null panel list gives empty arrays, and a null insertion gives a JSON null.
    /// </summary>
    private static JObject DetailResult(ScheduleKind kind, long anchor, int graphNum,
        View view, List<FamilyInstance> panels, XYZ insertion, string title, string subtitle, string note)
        => new JObject
        {
            ["scheduleType"] = NameOf(kind),
            ["scheduleId"] = anchor,
            ["graphNum"] = graphNum,
            ["viewId"] = view.Id.GetIdValue(),
            ["viewName"] = SafeName(view),
            ["panelIds"] = new JArray((panels ?? new List<FamilyInstance>()).Select(p => (object)p.Id.GetIdValue()).ToArray()),
            ["panelNames"] = new JArray((panels ?? new List<FamilyInstance>()).Select(p => (object)SafeName(p)).ToArray()),
            ["insertion"] = insertion == null ? null : McpGeom.Point2D(insertion),
            ["title"] = title,
            ["subtitle"] = subtitle,
            ["note"] = note
        };

    /// <summary>Rolls back a started transaction group, ignoring failures.</summary>
    private static void SafeRollback(TransactionGroup tg)
    {
        // Rolls back only a group that is still Started; exceptions are swallowed so the caller's
        // original error is the one that propagates.
        try { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); } catch { /* best effort */ }
    }

    private static string SafeName(Element e)
    {
        // Returns "" for a null element or one whose Name getter throws.
        try { return e?.Name ?? ""; } catch { return ""; }
    }
}
