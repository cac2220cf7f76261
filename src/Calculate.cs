/*
 * Recalculates fire alarm device, panel, circuit, schedule and one-line data in a Revit document,
 * over the whole project or over chosen panels and the panels OrderPanels returns for them.
 * Everything and both Part overloads share one pattern: cache the document info, open one
 * TransactionGroup with three cache scopes, run device then panel updates in one transaction, then
 * circuit addresses, one-line diagram and schedule steps, and call Assimilate so the run undoes as
 * one step. The document info cache is cleared on both the success and the exception path. The
 * command entry points record one analytics event per run through TrackCalculate.
 * NotModifiableReportFilter names elements that cannot be modified for a report, and
 * CheckOutElementsForCalculation collects element ids for a single worksharing checkout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using MessageBox = System.Windows.MessageBox;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.Exceptions;

namespace ZallaNix
{
    /// <summary>
    /// Holds only static members; the string fields are keys read through DMUtil.RegGetBool, and
    /// the two scope constants label analytics events.
    /// </summary>
    internal class Calculate
    {
        /// <summary>
        /// Both keys default to true when read; when either reads false, Part skips the schedule
        /// refresh or the one-line update, and PartOptionProps reports the values read.
        /// </summary>
        public static string CanUpdateSchedules = "Fire UpdateSchedules";
        public static string CanUpdateOneLine = "Fire UpdateOneLineDiagram";
        /// <summary>
        /// Sent as the scope property by TrackCalculate: whole-project runs use ScopeWhole and
        /// panel-subset runs use ScopePart.
        /// </summary>
        internal const string ScopeWhole = "whole";
        internal const string ScopePart = "part";

        /// <summary>
        /// Read with a default of false by the dialog-driven Part overload, only on workshared
        /// documents, and passed to SyncWithRelinquishingClass.SetRunCommand.
        /// </summary>
        public static string CanSyncAndRelinquish = "Fire SyncAndRelinquish";

        /// <summary>
        /// Asks whether to run a whole-project update and sets the synchronize flag from the
        /// answer. With AlwaysPrompt false no dialog appears, the flag is cleared and true is
        /// returned. Otherwise a result of 2 sets the flag, any other result clears it, and only 1
        /// or 2 returns true, so a cancelled dialog returns false.
        /// </summary>
        public static bool CalculateEverythingWarning(Document doc, bool AlwaysPrompt)
        {
            // Prompt for new sync settings
            int iAlert = 0;
            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);

            if (AlwaysPrompt == true)
            {
                if (doc.IsWorkshared)
                {
                    // Only workshared documents are offered the update-then-synchronize option.
                    iAlert = DMUtil.DoTaskDialog("Update Whole Project", "", "Run Update", "Run Update, then Synchronize and Relinquish", 1, true);
                }
                else
                {
                    iAlert = DMUtil.DoTaskDialog("Update Whole Project", "", "Run Update", true);
                }
            }
            else
            {
                // Clearing the flag here means a run without a prompt never leaves a synchronize
                // request set from this method.
                SyncWithRelinquishingClass.SetRunCommand(false);
                return true;
            }

            if (iAlert == 2)
            {
                SyncWithRelinquishingClass.SetRunCommand(true);
            }
            else
            {
                SyncWithRelinquishingClass.SetRunCommand(false);
            }

            // Any result other than 1 or 2 returns false, and EverythingCommand then records a
            // cancelled event with zero duration.
            return (iAlert == 1 || iAlert == 2);

        }

        /// <summary>
        /// Gives a readable name to an element that cannot be modified and returns false to filter
        /// it out of the report. Family instances are named by their one-line role: riser devices
        /// take their linked device's family and type, feeders and branch circuits their circuit
        /// number display, and other families "Family - Type", with " Label" appended for tags.
        /// Other elements fall back to a schedule kind, a panel-circuit name, or a type-name
        /// suffix.
        /// </summary>
        public static bool NotModifiableReportFilter(ZallaNix.Utilities.NotModifiableElement notModObject)
        {
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(notModObject.eNotModifiable);
            if (fi != null)
            {
                DMElementInfo fiInfo = ElementInfo.GetElementInfoReadOnly(fi);
                // The three one-line flags are tested in this order, so an element carrying more
                // than one is named by the first that is set.
                if (fiInfo.GetBool("bOneLineDevice"))
                {
                    FamilyInstance oneLineDevice = notModObject.eNotModifiable.Document.GetElement(fiInfo.GetId("idOneLineDevice")) as FamilyInstance;
                    if (oneLineDevice != null)
                    {
                        // A riser device whose linked one-line device is not editable is filtered
                        // out; when the linked device is missing, the name is left as it was and
                        // the element is still kept.
                        if (!oneLineDevice.IsEditable())
                        {
                            return false;
                        }
                        string deviceName = oneLineDevice.Symbol.FamilyName + " - " + oneLineDevice.Symbol.Name;
                        if (notModObject.eNotModifiable is IndependentTag)
                        {
                            deviceName += " Label";
                        }
                        notModObject.SetName(deviceName);
                        notModObject.NameSuffix = "  (Riser)";
                    }
                }
                else if (fiInfo.GetBool("bOneLineFeeder"))
                {
                    // The feeder case checks the downstream device for editability, then names the
                    // element after the feeder circuit rather than after that device.
                    FamilyInstance downstreamDevice = notModObject.eNotModifiable.Document.GetElement(fiInfo.GetId("idDeviceDownstream")) as FamilyInstance;
                    if (downstreamDevice != null)
                    {
                        if (!downstreamDevice.IsEditable())
                        {
                            return false;
                        }
                        ElectricalSystem feederCircuit = notModObject.eNotModifiable.Document.GetElement(fiInfo.GetId("idCircuit")) as ElectricalSystem;
                        string feederName = Circuit.CircuitTypeServices.GetCircuitNumberDisplay(feederCircuit, notModObject.eNotModifiable.Document);
                        if (notModObject.eNotModifiable is IndependentTag)
                        {
                            feederName += " Label";
                        }
                        notModObject.SetName(feederName);
                        notModObject.NameSuffix = " (Riser)";
                    }
                }
                else if (fiInfo.GetBool("bOneLineBranchCircuit"))
                {
                    // Unlike the feeder case, no editability check applies here, and the riser
                    // suffix is set even when the circuit is not found.
                    ElectricalSystem branchCircuit = notModObject.eNotModifiable.Document.GetElement(fiInfo.GetId("idCircuit")) as ElectricalSystem;
                    if (branchCircuit != null)
                    {
                        string circuitName = Circuit.CircuitTypeServices.GetCircuitNumberDisplay(branchCircuit, notModObject.eNotModifiable.Document);
                        if (notModObject.eNotModifiable is IndependentTag)
                        {
                            circuitName += " Label";
                        }
                        notModObject.SetName(circuitName);
                    }
                    notModObject.NameSuffix = " (Riser)";
                }
                else
                {
                    // Example: family "Smoke Detector" with type "Ceiling" is named "Smoke
                    // Detector - Ceiling", or "Smoke Detector - Ceiling Label" when the element is
                    // a tag.
                    string familyName = fi.Symbol.FamilyName + " - " + fi.Symbol.Name;
                    if (notModObject.eNotModifiable is IndependentTag)
                    {
                        familyName += " Label";
                    }
                    notModObject.SetName(familyName);
                }
                // Every family-instance case that reaches here keeps the element in the report.
                return true;
            }

            // We were unable to get FI for external schedules (like VoltageDrop Schedule)
            string name = GetScheduleSourceName(notModObject.eNotModifiable);
            // A voltage-drop or battery schedule element is named after its schedule kind and
            // kept.
            if (name != null)
            {
                notModObject.SetName(name);
                return true;
            }

            if (notModObject.eNotModifiable is ElectricalSystem)
            {
                ElectricalSystem e = notModObject.eNotModifiable as ElectricalSystem;
                if (e != null)
                {
                    // Example: panel "P1" with circuit number "3" gives the name "P1-3".
                    notModObject.SetName(e.PanelName + "-" + e.CircuitNumber);
                    return true;
                }
            }
            else
            {
                // Other elements keep their current name and get the runtime type name in
                // parentheses unless the name already equals it, e.g. a Wire named "A" gets "
                // (Wire)" while one named "Wire" gets no suffix.
                string typeName = notModObject.eNotModifiable.GetType().Name;
                if (typeName != notModObject.Name)
                {
                    notModObject.NameSuffix = " (" + typeName + ")";
                }
            }


            // Elements that match no naming rule still stay in the report.
            return true;
        }

        /// <summary>
        /// Identifies a schedule element by which key its stored element info holds; the stored
        /// integer itself is discarded. Voltage-drop is tested before battery, and null is returned
        /// for a null, deleted or unrecognized element so the caller falls through to its other
        /// naming rules.
        /// </summary>
        private static string GetScheduleSourceName(Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            DMElementInfo dmInfo = ElementInfo.GetElementInfoReadOnly(e);
            int ignored;
            if (dmInfo.TryGetInt(VoltageDrop.VoltageDropSchedule, out ignored))
            {
                return "Voltage Drop Schedule";
            }
            else if (dmInfo.TryGetInt("BatterySchedule", out ignored))
            {
                return "Battery Calculation Schedule";
            }
            return null;
        }

        // Single entry point for "Everything" (re)calc.
        public static void EverythingCommand(UIDocument uidoc, string commandName)
        {
            // The dialog always appears here; on cancel nothing runs and a cancelled event with
            // zero duration is recorded.
            if (CalculateEverythingWarning(uidoc.Document, true))
            {
                // Passing trackCommand true makes Everything record an ok or error event with the
                // elapsed time.
                Everything(uidoc, uidoc.Document, commandName, trackCommand: true);
            }
            else
            {
                TrackCalculate(commandName, ScopeWhole, "cancelled", 0, null);
            }
        }

        /// <summary>
        /// Runs with no UIDocument; trackCommand defaults to false, so only callers that ask for it
        /// get an analytics event.
        /// </summary>
        public static void Everything(Document doc, String commandName, bool trackCommand = false, bool rethrow = false, bool fromAPI = false, bool fromMCP = false)
        {
            // A run from the API or the MCP server shows no dialog: its caller gets the exception.
            Everything(null, doc, commandName, trackCommand, rethrow || fromAPI || fromMCP);
        }

        /// <summary>
        /// Runs the whole-project update. Both schedule kinds are refreshed first, then device and
        /// panel updates share one transaction, then circuit addresses and the one-line diagram run
        /// after that commit, and Assimilate merges everything into one undo entry named
        /// commandName. On success the duration goes to CalculateTiming and, if trackCommand is
        /// set, to analytics.
        /// </summary>
        public static void Everything(UIDocument uidoc, Document doc, String commandName, bool trackCommand = false, bool rethrow = false)
        {
            // Wall-clock start; Elapsed turns it into milliseconds for the timing record and
            // analytics event.
            var sw = System.DateTime.Now;
            long durationMs;
            try
            {
                // Filled before the group and cache scopes open and cleared on both the normal and
                // the exception path below.
                ElementInfo.CacheDocumentInfo(doc);
                // The cache scopes live for the whole run and are disposed when the block exits,
                // including on an exception; disposing the group without Assimilate rolls back
                // what it holds, so a failed run leaves no partial changes.
                using (TransactionGroup gGroup = new TransactionGroup(doc, commandName))
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(false))
                using (new ElementInfo.FamilyInfoCache())
                {
                    gGroup.Start();
                    DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);

                    // These whole-project overloads also draw new schedules for panels that have
                    // none, which the panel-list overloads used by Part do not.
                    CalculateVoltageDropSchedule(doc);

                    CalculateBatteryCalculationSchedule(doc);

                    bool bDisplayError = false;
                    using (Transaction t = new Transaction(doc, "Updated FireBIM information"))
                    {
                        // Device and panel updates share this single transaction and are committed
                        // together, devices first.
                        t.Start();
                        // update all elements
                        CalculateDevices(t, doc);

                        // update all panels
                        CalculatePanels(doc, ref bDisplayError);

                        t.Commit();
                    }

                    // Null selects every panel; Part passes its panel list instead.
                    Circuit.CircuitAddress.CalculateAllCircuitAddress(doc, null);

                    // Update OneLineDiagram
                    UpdateSingleLineDiagram(doc, null);


                    // Merges every transaction started since gGroup.Start, including those of the
                    // schedule and one-line steps, into a single undo entry.
                    gGroup.Assimilate();
                }
                // Cleared only after the group and caches are disposed, whereas Part clears it
                // inside the block before Assimilate.
                ElementInfo.ClearDocumentInfoCache();
            }
            catch (Exception e)
            {
                // The error event is recorded before rethrowing, so it is sent even when the
                // caller handles the exception.
                ElementInfo.ClearDocumentInfoCache();
                if (trackCommand)
                {
                    TrackCalculate(commandName, ScopeWhole, "error", Elapsed(sw), null);
                }
                if (rethrow)
                {
                    throw;
                }
                // Without rethrow the exception goes to DMCommand.HandleException and the method
                // returns, so the timing record and ok event are skipped.
                DMCommand.HandleException(commandName, doc.Application, e);
                return;
            }
            durationMs = Elapsed(sw);
            // Only runs that complete are timed.
            CalculateTiming.RecordWholeProject(doc, durationMs);
            if (trackCommand)
            {
                TrackCalculate(commandName, ScopeWhole, "ok", durationMs, null);
            }
        }

        private static long Elapsed(System.DateTime startLocal)
        {
            // Fractional milliseconds are truncated by the cast, e.g. 1234.9 ms becomes 1234.
            return (long)(System.DateTime.Now - startLocal).TotalMilliseconds;
        }

        // One analytics event per calculate run.
        internal static void TrackCalculate(string commandName, string scope, string result,
            long durationMs, Segment.Model.Properties props)
        {
            // A supplied property bag is reused and gets the three standard keys, overwriting any
            // with the same names; null gets a fresh bag.
            if (props == null)
            {
                props = new Segment.Model.Properties();
            }
            props["scope"] = scope;
            props["result"] = result;
            props["duration_ms"] = durationMs;
            DMAnalytics.TrackCommand(commandName, props);
        }

        //used for calcualte part of the project
        public static bool CalculatePartWarning(Document doc, bool AlwaysPrompt)
        {
            // Prompt for new sync settings
            int iAlert = 0;

            // Only a dialog result of 1 proceeds; with AlwaysPrompt false no dialog is shown and
            // true is returned.
            if (AlwaysPrompt == true)
            {
                iAlert = DMUtil.DoTaskDialog("Update Part of Project", "", "Run Update", true);
            }
            else
            {
                return true;
            }
            return (iAlert == 1);
        }

        /// <summary>
        /// Updates one starting panel and the panels OrderPanels returns for it, without a dialog.
        /// The panel is wrapped in a list so the same list-based helpers serve both Part overloads.
        /// The steps match the dialog overload but no analytics event or timing record is made;
        /// rethrow or fromMCP hands any exception to the caller.
        /// </summary>
        public static void Part(Document doc, FamilyInstance startingPanel, String commandName, bool rethrow = false, bool fromMCP = false)
        {
            var sw = System.DateTime.Now;
            List<FamilyInstance> startingPanelList = new List<FamilyInstance>() { startingPanel };
            try
            {
                using (TransactionGroup gGroup = new TransactionGroup(doc, commandName))
                using (new OneLineDiagram.Caches())
                using (new DistributionEquipment.Caches(false))
                using (new ElementInfo.FamilyInfoCache())
                {
                    gGroup.Start();
                    // Here the cache is filled after the group starts and cleared before
                    // Assimilate; the catch clears it again if anything throws.
                    ElementInfo.CacheDocumentInfo(doc);
                    DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);

                    using (Transaction t = new Transaction(doc, "trans"))
                    {
                        t.Start();
                        // Device info is set before panel parameters are updated, both inside one
                        // transaction.
                        CalculateDevices(t, doc, startingPanelList);
                        CalculatePart(startingPanelList, t);
                        t.Commit();
                    }
                    // Circuit addresses are recomputed only for the listed panels.
                    Circuit.CircuitAddress.CalculateAllCircuitAddress(doc, startingPanelList);

                    // Both flags default to true when no setting is stored.
                    if (DMUtil.RegGetBool(CanUpdateOneLine, true))
                    {
                        UpdateSingleLineDiagram(doc, startingPanelList);
                    }

                    // Schedules run last here, after the one-line update, whereas Everything
                    // refreshes them first; only schedules listing an in-scope panel are updated.
                    if (DMUtil.RegGetBool(CanUpdateSchedules, true))
                    {
                        CalculateVoltageDropSchedule(doc, startingPanelList);
                        CalculateBatteryCalculationSchedule(doc, startingPanelList);
                    }

                    ElementInfo.ClearDocumentInfoCache();

                    gGroup.Assimilate();
                }
            }
            catch (Exception e)
            {
                ElementInfo.ClearDocumentInfoCache();
                // A run from the MCP server shows no dialog: its caller gets the exception.
                if (rethrow || fromMCP)
                {
                    throw;
                }
                DMCommand.HandleException(commandName, doc.Application, e);
            }
        }

        /// <summary>
        /// Command entry for a partial update: shows the CalculatePart panel picker, then runs the
        /// same steps as the single-panel overload over the chosen panels. Every exit records one
        /// analytics event: cancelled for a closed dialog or an empty selection, or error or ok
        /// with the elapsed time and the two option flags.
        /// </summary>
        public static void Part(ExternalCommandData commandData, String commandName)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Called with AlwaysPrompt false, so this check always passes and the picker is the
            // user's only chance to cancel.
            if (CalculatePartWarning(doc, false))
            {
                CalculatePart calcPartForm = new CalculatePart(doc);
                // ShowDialog returns bool?, so only an explicit true proceeds; false or null
                // counts as cancelled.
                if (calcPartForm.ShowDialog() == true)
                {
                    if (calcPartForm.viewModel.SelectedPanels.Count == 0)
                    {
                        TrackCalculate(commandName, ScopePart, "cancelled", 0, null);
                        return;
                    }

                    // Only workshared documents pass the stored synchronize choice, defaulting to
                    // false, to SyncWithRelinquishingClass.
                    if (doc.IsWorkshared)
                    {
                        SyncWithRelinquishingClass.SetRunCommand(DMUtil.RegGetBool(CanSyncAndRelinquish, false));
                    }

                    // Timing starts after the picker closes, so time spent in the dialog is
                    // excluded.
                    var sw = System.DateTime.Now;
                    // Each selected item's fi member supplies the panel instance to update.
                    List<FamilyInstance> startingPanels = calcPartForm.viewModel.SelectedPanels.Select(x => x.fi).ToList();

                    try
                    {
                        using (TransactionGroup gGroup = new TransactionGroup(doc, commandName))
                        using (new OneLineDiagram.Caches())
                        using (new DistributionEquipment.Caches(false))
                        using (new ElementInfo.FamilyInfoCache())
                        {
                            gGroup.Start();
                            ElementInfo.CacheDocumentInfo(doc);
                            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);

                            using (Transaction t = new Transaction(doc, "trans"))
                            {
                                t.Start();
                                CalculateDevices(t, doc, startingPanels);
                                CalculatePart(startingPanels, t);
                                t.Commit();
                            }

                            Circuit.CircuitAddress.CalculateAllCircuitAddress(doc, startingPanels);

                            if (DMUtil.RegGetBool(CanUpdateOneLine, true))
                            {
                                UpdateSingleLineDiagram(doc, startingPanels);
                            }

                            if (DMUtil.RegGetBool(CanUpdateSchedules, true))
                            {
                                CalculateVoltageDropSchedule(doc, startingPanels);
                                CalculateBatteryCalculationSchedule(doc, startingPanels);
                            }

                            ElementInfo.ClearDocumentInfoCache();

                            gGroup.Assimilate();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The error event is sent before the exception dialog, and the return
                        // skips the ok event.
                        ElementInfo.ClearDocumentInfoCache();
                        TrackCalculate(commandName, ScopePart, "error", Elapsed(sw), PartOptionProps());
                        DMCommand.HandleException(commandName, doc.Application, ex);
                        return;
                    }
                    TrackCalculate(commandName, ScopePart, "ok", Elapsed(sw), PartOptionProps());
                }
                else
                {
                    TrackCalculate(commandName, ScopePart, "cancelled", 0, null);
                }
            }
            else
            {
                TrackCalculate(commandName, ScopePart, "cancelled", 0, null);
            }
        }

        /// <summary>
        /// The flags are read again when the event is built, so the event shows the setting values
        /// at tracking time.
        /// </summary>
        private static Segment.Model.Properties PartOptionProps()
        {
            Segment.Model.Properties props = new Segment.Model.Properties();
            props["update_one_line"] = DMUtil.RegGetBool(CanUpdateOneLine, true);
            props["update_schedules"] = DMUtil.RegGetBool(CanUpdateSchedules, true);
            return props;
        }

        /// <summary>
        /// Expands each listed panel through OrderPanels and merges the results in first-seen order
        /// without repeats, so a panel reached from two selections is updated once. Example:
        /// selections A and B whose orders are [A, C] and [B, C] give [A, C, B]. Editable panels
        /// get updated parameters and a modified time stamp; the caller must already have a
        /// transaction started.
        /// </summary>
        public static void CalculatePart(List<FamilyInstance> panelList, Transaction t)
        {
            List<FamilyInstance> orderedPanelsHash = new List<FamilyInstance>();

            foreach (var fam_panel in panelList)
            {
                foreach (var panel in DistributionEquipmentShared.OrderPanels(fam_panel))
                {
                    if (!orderedPanelsHash.Contains(panel))
                    {
                        orderedPanelsHash.Add(panel);
                    }
                }
            }
            //Do the update

            foreach (var panel in orderedPanelsHash)
            {
                // Panels for which IsEditable is false are left unchanged, including their time
                // stamp.
                if (!panel.IsEditable()) continue; 
                DistributionEquipment.UpdatePanelParameters(panel);
                BuiltInCategoryExtensions.SetModifiedTimeStamp(panel);
            }
        }

        /// <summary>
        /// Updates every panel in the document in the order OrderPanels(doc) returns, skipping
        /// panels that are not editable; the caller must have a transaction started.
        /// </summary>
        public static void CalculatePanels(Document doc, ref bool bDisplayError)
        {
            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);

            List<FamilyInstance> orderedPanels = DistributionEquipmentShared.OrderPanels(doc);

            foreach (var panel in orderedPanels)
            {
                if (!panel.IsEditable()) continue; 
                DistributionEquipment.UpdatePanelParameters(panel);
                BuiltInCategoryExtensions.SetModifiedTimeStamp(panel);
            }

        }

        /// <summary>
        /// Collects the fire devices on the circuits of each in-scope panel, deduplicated in
        /// first-seen order, requests checkout for all of them in one call, then sets device info
        /// on each editable one. A device on circuits of two panels is handled once.
        /// </summary>
        public static void CalculateDevices(Transaction t, Document doc, List<FamilyInstance> panelList)
        {
            //Get panels

            List<FamilyInstance> orderedPanelsHash = new List<FamilyInstance>();

            foreach (var fam_panel in panelList)
            {
                foreach (var panel in DistributionEquipmentShared.OrderPanels(fam_panel))
                {
                    if (!orderedPanelsHash.Contains(panel))
                    {
                        orderedPanelsHash.Add(panel);
                    }
                }
            }

            //Get branch circuit list
            List<ElementId> idsForCheckout = new List<ElementId>(); // for checkout
            List<FamilyInstance> branchCircuitList = new List<FamilyInstance>();

            // Devices and their ids are deduplicated separately, so each list holds a device at
            // most once.
            foreach (var panel in orderedPanelsHash)
            {
                foreach (var device in GetBranchCircuitDevicesFromPanel(panel))
                {
                    if (!branchCircuitList.Contains(device))
                    {
                        branchCircuitList.Add(device);
                    }
                    if (!idsForCheckout.Contains(device.Id))
                    {
                        idsForCheckout.Add(device.Id);
                    }
                }
            }

            // Checkout is requested for the whole batch before any editability test below.
            DMUtil.CheckoutElements(doc, idsForCheckout);

            foreach (FamilyInstance fi in branchCircuitList)
            {
                if (fi.IsEditable())
                {
                    Device.SetDeviceInfo(fi, t);
                }
            }
        }

        /// <summary>
        /// Whole-project version: every family instance in the fire alarm devices category is
        /// updated, with no panel filter, so devices on no circuit are included too.
        /// </summary>
        public static void CalculateDevices(Transaction t, Document doc)
        {
            List<ElementId> idsForCheckout = new List<ElementId>(); // for checkout
            List<FamilyInstance> allFireDevices = new List<FamilyInstance>();
            var devices_col = new FilteredElementCollector(doc);
            devices_col.OfCategory(BuiltInCategory.OST_FireAlarmDevices);
            // Both filters apply, so only family instances of that category are collected.
            devices_col.OfClass(typeof(FamilyInstance));
            foreach (FamilyInstance fi in devices_col.ToElements())
            {
                allFireDevices.Add(fi);
                idsForCheckout.Add(fi.Id);
            }

            DMUtil.CheckoutElements(doc, idsForCheckout);

            foreach (FamilyInstance fi in allFireDevices)
            {
                if (fi.IsEditable())
                {
                    Device.SetDeviceInfo(fi, t);
                }
            }
        }

        /// <summary>
        /// Returns the fire devices on every circuit assigned to the panel; a device on several of
        /// its circuits appears once per circuit, which callers deduplicate. A panel without an MEP
        /// model yields an empty list.
        /// </summary>
        private static List<FamilyInstance> GetBranchCircuitDevicesFromPanel(FamilyInstance panel)
        {
            List<FamilyInstance> foundDevices = new List<FamilyInstance>();

            MEPModel mepModel = panel.MEPModel;
            if (mepModel == null) return foundDevices;
            IEnumerable<ElectricalSystem> circuitList =
                mepModel.GetAssignedElectricalSystems();

            foreach (var circuit in circuitList)
            {
                foreach (Element el in Circuit.ElectricalSystem_Elements(circuit))
                {
                    FamilyInstance fi = el as FamilyInstance;
                    if (fi != null && DistributionEquipment.IsFireDevice(fi))
                    {
                        foundDevices.Add(fi);
                    }
                }
            }
            return foundDevices;
        }

        // Voltage Drops are attached to the project itself, instead of having their own files
        // This means everytime we calculate the whole project we need to iterate over every view where a voltage drop may exist
        public static void CalculateVoltageDropSchedule(Document doc, List<FamilyInstance> panelList)
        {
            // A null or empty panel list gives an empty set, so no schedule is touched and, unlike
            // the whole-project overload, no missing schedules are drawn.
            HashSet<ElementId> inScopePanelIds = GetInScopePanelIds(panelList);
            if (inScopePanelIds.Count == 0) return;

            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);
            // The document info stores the ids of every voltage-drop schedule element; ids that no
            // longer resolve are skipped below.
            List<ElementId> voltageDropScheduleIds = dmDocInfo.GetIdList(VoltageDrop.VoltageDropSchedule);

            foreach (ElementId vid in voltageDropScheduleIds)
            {
                Element ele = doc.GetElement(vid);
                if (ele == null || !ele.IsValidObject) continue;
                if (ele.OwnerViewId == null) continue;
                DMElementInfo eleData = ElementInfo.GetVoltageDropScheduleInfo(ele);

                // Only touch schedules that contain one of the in-scope panels.
                if (!eleData.GetIdList("PanelInstances").Any(id => inScopePanelIds.Contains(id)))
                {
                    continue;
                }

                // The schedule is updated in its owner view; elements whose owner view cannot be
                // found are skipped.
                View ownerView = doc.GetElement(ele.OwnerViewId) as View;
                if (ownerView == null) continue;
                VoltageDrop.UpdateSchedule(ownerView, ele, true);
            }
        }

        public static void CalculateBatteryCalculationSchedule(Document doc, List<FamilyInstance> panelList)
        {
            // Same scoping as the voltage-drop version: nothing happens without in-scope panels,
            // and only schedules listing one of them are updated.
            HashSet<ElementId> inScopePanelIds = GetInScopePanelIds(panelList);
            if (inScopePanelIds.Count == 0) return;

            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);
            List<ElementId> batteryScheduleIds = dmDocInfo.GetIdList(Battery.BatteryCalculationSchedule);

            foreach (ElementId vid in batteryScheduleIds)
            {
                Element ele = doc.GetElement(vid);
                if (ele == null || !ele.IsValidObject) continue;
                if (ele.OwnerViewId == null) continue;
                DMElementInfo eleData = ElementInfo.GetBatteryScheduleInfo(ele);

                // See CalculateVoltageDropSchedule for the in-scope rationale.
                if (!eleData.GetIdList("PanelInstances").Any(id => inScopePanelIds.Contains(id)))
                {
                    continue;
                }

                View ownerView = doc.GetElement(ele.OwnerViewId) as View;
                if (ownerView == null) continue;
                Battery.UpdateSchedule(ownerView, ele, true);
            }
        }

        // Ids of every panel in scope: each selected panel with its ordered child panels.
        private static HashSet<ElementId> GetInScopePanelIds(List<FamilyInstance> panelList)
        {
            var ids = new HashSet<ElementId>();
            // Null lists and null entries are tolerated, and the set removes panels shared by
            // overlapping selections.
            if (panelList == null) return ids;
            foreach (FamilyInstance panel in panelList)
            {
                if (panel == null) continue;
                foreach (FamilyInstance scopePanel in DistributionEquipmentShared.OrderPanels(panel))
                {
                    if (scopePanel != null) ids.Add(scopePanel.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Updates every stored voltage-drop schedule, removes each panel a schedule lists from the
        /// list of all panels, and draws new schedules for the panels left over. Example: with
        /// panels P1, P2 and P3 and one schedule listing P1 and P3, only P2 gets a new schedule.
        /// </summary>
        public static void CalculateVoltageDropSchedule(Document doc)
        {

            // Need to find missing schedules
            // We will Generate a list of all Panels, 
            List<FamilyInstance> panelsToCalculate = DistributionEquipment.FindAllPanels(doc, true, true, false);

            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);
            List<ElementId> voltageDropScheduleIds = dmDocInfo.GetIdList(VoltageDrop.VoltageDropSchedule);

            foreach (ElementId vid in voltageDropScheduleIds)
            {
                Element ele = doc.GetElement(vid);
                if (ele == null || !ele.IsValidObject) continue;
                if (ele.OwnerViewId == null) continue;
                View ownerView = doc.GetElement(ele.OwnerViewId) as View;
                if (ownerView == null) continue;

                // Existing schedules are updated in place in their owner views before their panel
                // lists are read.
                VoltageDrop.UpdateSchedule(ownerView, ele, true);

                DMElementInfo eleData = ElementInfo.GetVoltageDropScheduleInfo(ele);
                foreach (var id in eleData.GetIdList("PanelInstances"))
                {
                    FamilyInstance fi = (doc.GetElement(id) as FamilyInstance);

                    if (fi == null) continue;
                    // if they already have a schedule, don't draw more
                    if (panelsToCalculate.Contains(fi))
                    {
                        panelsToCalculate.Remove(fi);
                    }
                }

            }

            // Leftover panels are wrapped as PanelItem entries; the new schedules go into
            // doc.ActiveView, so the view that receives them depends on which view is active when
            // the run starts.
            ZallaNix.UIForm.VoltageDropFireModel model = new ZallaNix.UIForm.VoltageDropFireModel();
            panelsToCalculate.ForEach(panel => model.PanelList.Add(new UIForm.PanelItem(panel)));

            model.DrawSchedule = false;
            model.DrawSchedule = false;
            View activeView = doc.ActiveView;

            VoltageDrop.DrawSchedule(model, activeView, false);
        }

        /// <summary>
        /// Same flow as the whole-project voltage-drop overload, for battery calculation schedules:
        /// update each stored schedule, drop the panels it lists, and draw schedules for the rest.
        /// </summary>
        public static void CalculateBatteryCalculationSchedule(Document doc)
        {

            // Need to find missing schedules
            // We will Generate a list of all Panels, 
            List<FamilyInstance> panelsToCalculate = DistributionEquipment.FindAllPanels(doc, true, true, false);

            DMElementInfo dmDocInfo = ElementInfo.GetDocumentInfo(doc);
            List<ElementId> batteryScheduleIds = dmDocInfo.GetIdList(Battery.BatteryCalculationSchedule);

            foreach (ElementId vid in batteryScheduleIds)
            {
                Element ele = doc.GetElement(vid);
                if (ele == null || !ele.IsValidObject) continue;
                if (ele.OwnerViewId == null) continue;
                View ownerView = doc.GetElement(ele.OwnerViewId) as View;
                if (ownerView == null) continue;

                Battery.UpdateSchedule(ownerView, ele, true);

                DMElementInfo eleData = ElementInfo.GetBatteryScheduleInfo(ele);
                foreach (var id in eleData.GetIdList("PanelInstances"))
                {
                    FamilyInstance fi = (doc.GetElement(id) as FamilyInstance);

                    if (fi == null) continue;
                    // if they already have a schedule, don't draw more
                    if(panelsToCalculate.Contains(fi))
                    {
                        panelsToCalculate.Remove(fi);
                    }
                }

            }

            // Panels that no stored battery schedule lists are passed to Battery.DrawSchedule for
            // the active view.
            ZallaNix.UIForm.BatteryCalculationModel model = new ZallaNix.UIForm.BatteryCalculationModel();
            panelsToCalculate.ForEach(panel => model.PanelList.Add(new UIForm.PanelItem(panel)));

            model.DrawSchedule = false;
            model.DrawSchedule = false;
            View activeView = doc.ActiveView;

            Battery.DrawSchedule(model, activeView, false);
        }



        /// <summary>
        /// Refreshes the one-line diagram for every panel when the list is null, or for each listed
        /// panel and the panels OrderPanels returns for it, deduplicated. Per panel it copies
        /// equipment data to the diagram, then for each circuit updates the circuit and redraws it
        /// on the one-line. resetCircuit is passed by reference across all panels and circuits, so
        /// a value set by one call carries into the next.
        /// </summary>
        public static void UpdateSingleLineDiagram(Document doc, List<FamilyInstance> startingPanelList)
        {
            bool resetCircuit = false;	// select the first circuit or not
            MEPModel mep = null;
            List<FamilyInstance> panelCol = null;
            if (startingPanelList == null)
            {
                panelCol = DistributionEquipment.FindAllPanels(doc, false, false, false);
            }
            else
            {
                panelCol = new List<FamilyInstance>();
                foreach (FamilyInstance p in startingPanelList)
                {
                    foreach (var temp in DistributionEquipmentShared.OrderPanels(p))
                    {
                        if (!panelCol.Contains(temp))
                        {
                            panelCol.Add(temp);
                        }
                    }
                }

            }

            foreach (FamilyInstance panel in panelCol)
            {
                // Panels deleted earlier in the run are skipped.
                if (panel == null || panel.IsValidObject == false) continue;
                mep = panel.MEPModel;
                if (mep == null) continue;

                List<ElectricalSystem> circuitList = new List<ElectricalSystem>();

                // Il 06/05/2025 ho avuto un errore banale.
                // stavo usando un progetto chiuso e non riusciva ad applicare il:
                // GetAssignedElectricalSystems con Unknown Failure

                try
                {
                    circuitList = mep.GetAssignedElectricalSystems().ToList();
                }
                catch (InternalException)
                {
                    // Any failure reading the circuits skips the whole panel, its equipment data
                    // transfer included, and the loop moves on to the next panel.
                    continue;
                }
                catch (Exception e)
                {
                    continue;
                }

                // Runs outside the per-circuit transaction below.
                OneLineDiagram.TransferDataFromEquipment(panel);

                using (Transaction t = new Transaction(doc, "Updating Branch Circuit"))
                {
                    foreach (ElectricalSystem ckt in circuitList)
                    {
                        // The same transaction object serves each circuit: it is committed only
                        // when StartIfModifiable reports it started, and the one-line redraw runs
                        // after that commit.
                        var started = DmExtensions.StartIfModifiable(t, doc);
                        DistributionEquipment.UpdateCircuit(ckt);
                        DmExtensions.CommitIfStarted(t, doc, started);
                        OneLineDiagram.UpdateCircuitOnOneLine(ckt, ref resetCircuit);
                    }
                }
            }
        }

        /// <summary>
        /// On workshared documents, collects ids for the panels (one starting panel's ordered set,
        /// or all panels when null), their feeders, their assigned circuits, the elements on those
        /// circuits, and wires on those elements that carry the same panel name and circuit number,
        /// then requests checkout of all of them in one call. Non-workshared documents return at
        /// once; ids are not deduplicated before the call.
        /// </summary>
        public static void CheckOutElementsForCalculation(Document doc, FamilyInstance startingPanel)
        {
            if (!doc.IsWorkshared) return;
            bool checkoutDevices = true;
            bool checkoutConnections = true;

            List<ElementId> eleIDList = new List<ElementId>();

            List<FamilyInstance> panelCol;
            if (startingPanel != null)
            {
                panelCol = DistributionEquipmentShared.OrderPanels(startingPanel);
            }
            else
            {
                panelCol = DistributionEquipment.FindAllPanels(doc, false, false, false);
            }
            foreach (FamilyInstance panel in panelCol)
            {
                // Each panel itself is included alongside its feeder circuits.
                eleIDList.Add(panel.Id);

                //necessary because we also want to check out feeders, even if they belong to other panels
                foreach (ElectricalSystem circuit in DistributionEquipment.FindFeeders(panel))
                {
                    eleIDList.Add(circuit.Id);
                }
            }

            if (checkoutDevices)
            {
                foreach (FamilyInstance panel in panelCol)
                {
                    MEPModel mep = panel.MEPModel;
                    if (mep == null) continue;

                    IEnumerable<ElectricalSystem> circuitList =
                        mep.GetAssignedElectricalSystems();

                    foreach (ElectricalSystem ckt in circuitList)
                    {
                        eleIDList.Add(ckt.Id);

                        foreach (Element ele in Circuit.ElectricalSystem_Elements(ckt))
                        {
                            eleIDList.Add(ele.Id);

                            FamilyInstance fi = ele as FamilyInstance;
                            if (fi != null && fi.MEPModel != null)
                            {
                                // Connectors are followed through AllRefs to reach the wires
                                // attached to each circuit element.
                                foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                                {
                                    foreach (Connector refConn in conn.AllRefs)
                                    {
                                        Element owner = refConn.Owner;

                                        Wire wire = owner as Wire;
                                        if (wire != null)
                                        {
                                            Parameter panelParam = wire.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                                            if (panelParam != null)
                                            {
                                                Parameter circuitnumberParam = wire.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
                                                if (circuitnumberParam != null)
                                                {
                                                    // A wire is included only when both its panel name
                                                    // and circuit number match this circuit, e.g. a wire
                                                    // reading P1 and 3 joins circuit 3 of P1, while
                                                    // wires of other circuits on the same device are
                                                    // left out.
                                                    if (ckt.PanelName == panelParam.AsString() && ckt.CircuitNumber == circuitnumberParam.AsString())
                                                    {
                                                        eleIDList.Add(wire.Id);
                                                    }
                                                }
                                            }
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
            }
            // All collected ids go to DMUtil.CheckoutElements in one call.
            DMUtil.CheckoutElements(doc, eleIDList);
        }
    }
}
