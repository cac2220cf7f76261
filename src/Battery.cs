/*
 * Builds a battery capacity calculation schedule for fire alarm panels in a drafting view and
 * draws it as tagged detail elements. The insert and edit commands gather panels and settings
 * through a dialog inside a transaction group, while UpdateSchedule rebuilds from a stored element
 * without a dialog. All three paths go through DrawSchedule. It deletes earlier elements that
 * carry the same schedule number, then sums standby and alarm loads from each panel's own loads
 * and from the devices counted by CountDeviceLoads. It lays out the rows with ScheduleMaker, then
 * draws the result and tags every new element with the schedule number and settings, which later
 * numbering, deletion and rebuilding read back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    /// <summary>
    /// Static entry points for inserting, editing and recalculating battery schedules, plus the
    /// load counting they share.
    /// </summary>
    public class Battery
    {
        /// <summary>
        /// Key in the document info under which DrawSchedule stores the id of the first element of
        /// a freshly drawn schedule.
        /// </summary>
        public static string BatteryCalculationSchedule = "BatteryCalculationSchedule";

        /// <summary>
        /// Asks for panels, shows the settings dialog, asks for an insertion point and picks a free
        /// schedule number, then draws. Every early exit after the group starts rolls the group
        /// back, so a cancelled command leaves no partial changes.
        /// </summary>
        public static void CommandInsertSchedule(Autodesk.Revit.UI.UIDocument uidoc, string sCommandName)
        {
            Document document = uidoc.Document;
            View activeView = document.ActiveView;

            if (!DMUtil.IsDraftingView(document))
            {
                return;
            }

            // Select distribution equipment.
            List<FamilyInstance> panelList = DistributionEquipment.PromptUser_Multi(document, "Select Panel for Battery Calculation");
            // A null list ends the command before any transaction group is opened, so nothing
            // needs rolling back.
            if (panelList == null)
            {
                return;
            }

            DMElementInfo info = ElementInfo.GetDocumentInfo(document);

            // Inner transactions from drawing are grouped so the whole insertion becomes a single
            // undo step named after the command.
            using (TransactionGroup tgroup = new TransactionGroup(document, sCommandName))
            {
                tgroup.Start();

                BatteryCalculationModel batteryModel = new BatteryCalculationModel();
                panelList.ForEach(x => batteryModel.PanelList.Add(new PanelItem(x)));
                // Title and subtitle defaults come from document settings and may contain a
                // {PANEL} placeholder, which DrawSchedule fills with the panel names.
                batteryModel.Title = info.GetString("sBatteryTitle");
                batteryModel.Subtitle = info.GetString("sBatterySubtitle");

                // Show the UI
                BatteryCalculationViewModel viewModel = new BatteryCalculationViewModel(uidoc, batteryModel);
                viewModel.DialogTitle = "Insert Battery Calculation Schedule";
                BatteryCalculationView form = new BatteryCalculationView(viewModel);
                // ShowDialog returns a nullable bool, so both false and null count as a cancel.
                if (form.ShowDialog() != true)
                {
                    tgroup.RollBack();
                    return;
                }

                // If the insertion point isn't set at this point, ask the user.
                batteryModel.Insertion = null;
                if (batteryModel.Insertion == null)
                {
                    try
                    {
                        // PickPoint throws OperationCanceledException when the user escapes, which
                        // is caught below to roll back the group.
                        batteryModel.Insertion = uidoc.Selection.PickPoint("Specify insertion point of battery schedule:");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        tgroup.RollBack();
                        return;
                    }
                }

                FilteredElementCollector collector = new FilteredElementCollector(document);
                collector.OwnedByView(activeView.Id);
                collector.OfClass(typeof(CurveElement));
                ICollection<ElementId> ids = new List<ElementId>();
                // The new schedule number is one more than the highest BatterySchedule tag found
                // on detail lines in this view, and at least 1. For example, existing schedules 1
                // and 3 give 4.
                int iBatterySchedule = 1;
                foreach (Element element in collector)
                {
                    if (element is DetailLine)
                    {
                        DMElementInfo scheduleInfo = ElementInfo.GetBatteryScheduleInfo(element as DetailLine);
                        int iSchedule = 0;
                        if (scheduleInfo.TryGetInt("BatterySchedule", out iSchedule))
                        {
                            iBatterySchedule = Math.Max(iBatterySchedule, iSchedule + 1);
                        }
                    }
                }
                batteryModel.GraphNum = iBatterySchedule;

                // The schedule number must be set before drawing, because DrawSchedule deletes by
                // this number and tags the new elements with it.
                DrawSchedule(batteryModel, activeView, true);

                // Assimilate merges the inner transactions into the group's single named undo
                // entry.
                tgroup.Assimilate();
            }
        }

        /// <summary>
        /// Rebuilds the model from the stored settings on the given schedule element, lets the user
        /// change them, and redraws with workshare errors shown. Cancelling the dialog rolls back
        /// the group.
        /// </summary>
        public static void EditSchedule(Autodesk.Revit.UI.UIDocument uidoc, string sCommandName, Element e)
        {
            using (TransactionGroup tgroup = new TransactionGroup(e.Document, sCommandName))
            {
                tgroup.Start();

                // Get the current settings.
                BatteryCalculationModel model = new BatteryCalculationModel(e);

                // Show the UI
                BatteryCalculationViewModel viewModel = new BatteryCalculationViewModel(uidoc, model);
                viewModel.DialogTitle = "Edit Battery Calculation Schedule";
                BatteryCalculationView form = new BatteryCalculationView(viewModel);
                if (form.ShowDialog() != true)
                {
                    tgroup.RollBack();
                    return;
                }

                DrawSchedule(model, uidoc.Document.ActiveView, true);

                tgroup.Assimilate();
            }
        }

        /// <summary>
        /// Reschedules an existing graph.
        /// </summary>
        /// <param name="commandView"></param>
        /// <param name="bDisplayError"></param>
        public static bool UpdateSchedule(View commandView, Element e, bool bDisplayError = false, bool draw = true)
        {
            // Returns false only when the view is not a drafting view. It still returns true when
            // DrawSchedule stops early because elements could not be edited.
            Document document = commandView.Document;

            if (!DMUtil.IsDraftingView(commandView, bDisplayError))
            {
                return false;
            }

            BatteryCalculationModel model = new BatteryCalculationModel(e);
            // Runs without a dialog or transaction group and hides workshare errors. With draw
            // false, nothing is deleted or drawn.
            DrawSchedule(model, commandView, false, draw);

            return true;
        }

        /// <summary>
        /// Computes the schedule rows and totals and, when the model's DrawSchedule is on, replaces
        /// the previous drawing of the same schedule number. If the old elements cannot be deleted
        /// in a workshared model, the method returns before any calculation or drawing.
        /// </summary>
        public static void DrawSchedule(BatteryCalculationModel model, View commandView, bool bDisplayWorkshareError = true, bool draw = true)
        {
            // With draw false the schedule is only calculated, as when the model's DrawSchedule is off.
            model.DrawSchedule &= draw;
            using (DistributionEquipment.Caches caches = new DistributionEquipment.Caches(true))
            {
                using (new ElementInfo.FamilyInfoCache())
                {
                    Document document = commandView.Document;
                    DMElementInfo info = ElementInfo.GetDocumentInfo(document);

                    // Deleting before drawing keeps a recalculated schedule from stacking on top
                    // of its previous copy.
                    if (model.DrawSchedule)
                    {
                        // The schedule may already exist in the case of recalculation
                        if (!DeleteSchedule(model.GraphNum, commandView, bDisplayWorkshareError))
                        {
                            return;
                        }
                    }

                    double dLoadSTotal = 0f;
                    double dLoadATotal = 0f;
                    // Standby time is in hours and alarm time in minutes, matching the labels
                    // written in the Standby Time row.
                    double dStandbyTime = info.GetDouble("dStandbyTime");
                    double dAlarmTime = info.GetDouble("dAlarmTime");
                    double dBatterySafetyFactor = info.GetDouble("dBatterySafetyFactor");

                    string sAnsUnit = "A";
                    double adjMult = 1.0;
                    // In mA mode only the displayed load values are multiplied by 1000. Capacities
                    // are always computed from the unscaled amp totals, so they stay in Ah.
                    if (info.GetInt("iBatteryUnit") == (int)BatteryUnits.mA)
                    {
                        sAnsUnit = "mA";
                        adjMult = 1000;
                    }

                    ScheduleMaker scheduleMaker = new ScheduleMaker(document, commandView);
                    List<FamilyInstance> panelInstances = model.PanelInstances;

                    scheduleMaker.Origin = model.Insertion;

                    scheduleMaker.SetHeaderTextType("sBatteryTitleTextType");
                    scheduleMaker.SetSubheaderTextType("sBatterySubtitleTextType");
                    scheduleMaker.SetSectionTextType("sBatterySectionHeaderTextType");
                    scheduleMaker.SetColumnHeaderTextType("sBatteryColumnHeaderTextType");
                    scheduleMaker.SetDataTextType("sBatteryDataTextType");
                    scheduleMaker.SetBorderLineType(DMUtil.GetLineType("sBatteryBorderLineStyle", document));
                    scheduleMaker.SetInternalLineType(DMUtil.GetLineType("sBatteryCellLineStyle", document));
                    // Six columns are added, and every row below supplies exactly six cells:
                    // description, quantity, then unit and total values for standby and for alarm.
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryDescriptionColumnWidth"));
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryQuantityColumnWidth"));
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryLoadColumnWidth"));
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryLoadColumnWidth"));
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryLoadColumnWidth"));
                    scheduleMaker.AddColumn(info.GetDouble("dBatteryLoadColumnWidth"));

                    scheduleMaker.Note = model.Note;

                    // Panel names are joined with commas, so panels P1 and P2 turn "{PANEL}
                    // Battery" into "P1, P2 Battery". With no panels the placeholder becomes
                    // empty.
                    string sPanels = panelInstances.Count > 0 ? panelInstances[0].Name : "";
                    for (int ixPanel = 1; ixPanel < panelInstances.Count; ixPanel++)
                    {
                        sPanels += ", " + panelInstances[ixPanel].Name;
                    }

                    string sTitle = model.Title.Replace("{PANEL}", sPanels);
                    string sSubtitle = model.Subtitle.Replace("{PANEL}", sPanels);
                    scheduleMaker.InsertHeader(sTitle, sSubtitle);

                    scheduleMaker.InsertColumnHeaders(new List<string>() {
                        Options.filter(document, "Description"),
                        Options.filter(document, "Quantity"),
                        Options.filter(document, "Unit Standby (" + sAnsUnit + ")"),
                        Options.filter(document, "Total Standby (" + sAnsUnit + ")"),
                        Options.filter(document, "Unit Alarm (" + sAnsUnit + ")"),
                        Options.filter(document, "Total Alarm (" + sAnsUnit + ")")
                    });

                    foreach (FamilyInstance fi in panelInstances)
                    {
                        // Load parameters are refreshed on the panel before its loads are read, so
                        // the rows reflect current circuit data.
                        Circuit.UpdateCircuitLoadParamClass.UpdateLoadParameters(fi);
                        scheduleMaker.InsertSection(Options.filter(document, "Panel " + fi.Name));

                        // Each load of the panel itself becomes one row, where totals are unit
                        // load times quantity. The totals are added to the running sums below.
                        foreach (FireLoad fireLoadFamily in DistributionEquipment.GetLoads(fi))
                        {
                            scheduleMaker.InsertData(new List<ScheduleMaker.CellInfo>
                                                {
                                                    DMLicense.DemoValue(Options.filter(document, fireLoadFamily.Name)),
                                                    fireLoadFamily.Quantity.ToString(),
                                                    (fireLoadFamily.StandbyLoad * adjMult).ToString("0.####"),
                                                    (fireLoadFamily.StandbyLoad * fireLoadFamily.Quantity * adjMult).ToString("0.####"),
                                                    (fireLoadFamily.AlarmLoad * adjMult).ToString("0.####"),
                                                    (fireLoadFamily.AlarmLoad * fireLoadFamily.Quantity * adjMult).ToString("0.####")
                                                });


                            // Sums are kept in amps without adjMult, so the capacity figures
                            // further down stay in Ah whatever the display unit.
                            dLoadSTotal += fireLoadFamily.StandbyLoad * fireLoadFamily.Quantity;
                            dLoadATotal += fireLoadFamily.AlarmLoad * fireLoadFamily.Quantity;
                        }
                    }

                    scheduleMaker.InsertSection(Options.filter(document, "Devices"));

                    // Device loads are counted across all selected panels together, so this
                    // section has one row per distinct load rather than one section per panel.
                    foreach (var kvp in CountDeviceLoads(model.PanelInstances))
                    {
                        FireLoad? fireLoad = kvp.Key;
                        int deviceCount = kvp.Value;
                        if (fireLoad != null)
                        {
                            scheduleMaker.InsertData(new List<ScheduleMaker.CellInfo>
                                                {
                                                    DMLicense.DemoValue(Options.filter(document, fireLoad.Name)),
                                                    deviceCount.ToString("0.###"),
                                                    (fireLoad.StandbyLoad * adjMult).ToString("0.####"),
                                                    (fireLoad.StandbyLoad * deviceCount * adjMult).ToString("0.####"),
                                                    (fireLoad.AlarmLoad * adjMult).ToString("0.####"),
                                                    (fireLoad.AlarmLoad * deviceCount * adjMult).ToString("0.####")
                                                });


                            dLoadSTotal += fireLoad.StandbyLoad * deviceCount;
                            dLoadATotal += fireLoad.AlarmLoad * deviceCount;
                        }
                    }

                    scheduleMaker.InsertSection(Options.filter(document, "Subtotal"));
                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        Options.filter(document, "Standby Load"),
                        (dLoadSTotal * adjMult).ToString("0.####") + " " + sAnsUnit,
                        Options.filter(document, "Alarm Load"),
                        (dLoadATotal * adjMult).ToString("0.####") + " " + sAnsUnit
                    });

                    // Capacity is in Ah, with alarm minutes converted to hours. For example, 0.5 A
                    // standby over 24 h gives 12 Ah, and 2 A alarm over 5 minutes gives about
                    // 0.1667 Ah, for a total near 12.167 Ah.
                    double dStandbyCapacity = dLoadSTotal * dStandbyTime;
                    double dAlarmCapacity = dLoadATotal * (dAlarmTime / 60);
                    double dTotalCapacity = dStandbyCapacity + dAlarmCapacity;
                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        Options.filter(document, "Standby Time"),
                        Options.filter(document, dStandbyTime.ToString("0.###") + " Hours"),
                        Options.filter(document, "Alarm Time"),
                        Options.filter(document, dAlarmTime.ToString("0.###") + " Minutes")
                    });

                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        Options.filter(document, "Standby Capacity"),
                        dStandbyCapacity.ToString("0.###") + " Ah",
                        Options.filter(document, "Alarm Capacity"),
                        dAlarmCapacity.ToString("0.###") + " Ah"
                    });

                    scheduleMaker.InsertSection(Options.filter(document, "Total"));
                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        "",
                        "",
                        Options.filter(document, "Total Capacity"),
                        dTotalCapacity.ToString("0.###") + " Ah"
                    });

                    // The safety factor is stored as a multiplier and shown as a percentage, so
                    // 1.2 is displayed as "120%".
                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        "",
                        "",
                        Options.filter(document, "Safety Factor"),
                        (dBatterySafetyFactor * 100).ToString("0.##") + "%"
                    });

                    // The total is multiplied by the factor directly. Continuing the example,
                    // 12.167 Ah times 1.2 gives about 14.6 Ah.
                    double dCapacity = dTotalCapacity * (dBatterySafetyFactor);
                    scheduleMaker.InsertCalculation(new List<string>() {
                        "",
                        "",
                        "",
                        "",
                        Options.filter(document, "Battery Capacity"),
                        dCapacity.ToString("0.###") + " Ah"
                    });

                    if (model.DrawSchedule)
                    {
                        scheduleMaker.Draw();
                        // Only the first inserted element's id is saved under
                        // BatteryCalculationSchedule. Nothing is stored when Draw inserted no
                        // elements.
                        if (scheduleMaker.InsertedElements.Count > 0)
                        {
                            info.SetIdList(BatteryCalculationSchedule, scheduleMaker.InsertedElements[0].Id);
                            info.Save();
                        }

                        // Tagging runs in its own transaction, because SetScheduleInfo saves
                        // element data with SaveDuringTransaction, which needs an open
                        // transaction.
                        using (Transaction transaction = new Transaction(document, "trans"))
                        {
                            transaction.Start();
                            foreach (Element element in scheduleMaker.InsertedElements)
                            {
                                DMUtil.MarkEditable(element);
                                // Every drawn element gets the same tag, which is what lets
                                // DeleteSchedule later remove the whole schedule by number.
                                SetScheduleInfo(element, model);
                            }
                            transaction.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all elements of the given battery schedule in the view.
        /// Returns true on deletion or when there is nothing to delete.
        /// </summary>
        /// <param name="iBatterySchedule"></param>
        /// <param name="commandView"></param>
        /// <param name="bDisplayWorkshareError"></param>
        private static bool DeleteSchedule(int iBatterySchedule, View commandView, bool bDisplayWorkshareError)
        {
            // Returns false only when a workshared element cannot be edited. In that case nothing
            // is deleted, and DrawSchedule abandons the redraw.
            Document document = commandView.Document;

            // Every element owned by the view is checked, not only detail lines, so any tagged
            // element type drawn by ScheduleMaker is found.
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OwnedByView(commandView.Id);

            List<ElementId> ids = new List<ElementId>();
            List<Element> elements = new List<Element>();
            foreach (Element element in collector)
            {
                DMElementInfo info = ElementInfo.GetElementInfoReadOnly(element);
                int iThisSchedule = info.GetInt("BatterySchedule");
                if (iThisSchedule == iBatterySchedule)
                {
                    ids.Add(element.Id);
                    elements.Add(element);
                }
            }

            // A schedule number with no elements counts as success, which is the normal case for a
            // brand new schedule.
            if (ids.Count == 0)
            {
                return true;
            }

            // Workshared?
            if (document.IsWorkshared)
            {
                // Elements are checked out first and then checked one by one. The first element
                // that is still not modifiable stops the whole deletion, so a schedule is never
                // partly removed.
                DMUtil.CheckoutElements(document, ids);
                foreach (Element child in elements)
                {
                    if (NotModifiableSingleton.Instance.SpecialCheck(child) || !child.IsEditable())
                    {
                        if (bDisplayWorkshareError)
                        {
                            // The error is raised only when the caller asked for it.
                            // UpdateSchedule asks for silence.
                            child.ForceRevitError();
                        }
                        return false;
                    }
                }
            }

            // Delete the elements
            using (Transaction transaction = new Transaction(document, "trans"))
            {
                transaction.Start();

                // All matching elements are deleted together in one transaction.
                document.Delete(ids);

                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Writes the schedule number, insertion point, title, subtitle, note and panel ids onto
        /// the element. The BatteryCalculationModel(Element) constructor reads this data back when
        /// editing or updating. Null elements are skipped.
        /// </summary>
        private static void SetScheduleInfo(Element element, BatteryCalculationModel model)
        {
            if (element == null)
            {
                return;
            }

            DMElementInfo info = ElementInfo.GetBatteryScheduleInfo(element);
            info.SetInt("BatterySchedule", model.GraphNum);
            info.SetDouble("X", model.Insertion.X);
            info.SetDouble("Y", model.Insertion.Y);
            info.SetString("Title", model.Title);
            info.SetString("Subtitle", model.Subtitle);
            info.SetString("Note", model.Note);
            foreach (FamilyInstance panelInstance in model.PanelInstances)
            {
                info.SetIdList("PanelInstances", panelInstance.Id);
            }
            // Must run inside an open transaction, which DrawSchedule supplies around its tagging
            // loop.
            info.SaveDuringTransaction();
        }

        /// <summary>
        /// Cache of family loads keyed by family id and family type index. It is static, so it is
        /// shared across documents and calls. Nothing in this class removes its entries.
        /// </summary>
        private static readonly Dictionary<(int familyId, int ixFamilyType), List<CustomConnectorLoad>> _familyLoadCache = new();
        /// <summary>
        /// Returns null for a null device. Otherwise it fetches once per family and type index pair
        /// and returns the cached list on every later call, including a cached null or empty
        /// result.
        /// </summary>
        public static List<CustomConnectorLoad>? GetCachedFireFamilyLoads(FamilyInstance? device, int ixFamilyType)
        {
            if (device == null) return null;

            int familyId = device.Symbol.Family.Id.GetIntValue();
            var key = (familyId, ixFamilyType);

            if (_familyLoadCache.TryGetValue(key, out var loads))
            {
                return loads;
            }

            var fetched = CustomConnectorLoadHelper.GetFireFamilyLoadsFromInfoFamily(device, ixFamilyType);
            _familyLoadCache[key] = fetched;
            return fetched;
        }

        /// <summary>
        /// Counts how many device connectors on the panels' fire alarm circuits resolve to each
        /// load. It returns the counts with entries inserted in natural order of the load name, so
        /// "Horn 2" comes before "Horn 10".
        /// </summary>
        public static Dictionary<FireLoad?, int> CountDeviceLoads(List<FamilyInstance> panelList)
        {
            Dictionary<FireLoad, int> fireLoadCounts = new Dictionary<FireLoad, int>();

            // The helper's fire family cache is cleared on every call, so each count reads fresh
            // family data.
            CustomConnectorLoadHelper.ClearFireFamilyCache();

            foreach (FamilyInstance? panel in panelList)
            {
                MEPModel? mepModel = panel?.MEPModel;
                if (mepModel != null)
                {
                    // The panel's speaker power voltage is passed to the load lookup for every
                    // device on that panel.
                    double panelVoltage = Circuit.GetSpeakerPowerVoltage(panel);
                    foreach (ElectricalSystem? system in mepModel.GetAssignedElectricalSystems())
                    {
                        // Only fire alarm circuits are counted. Null systems and other system
                        // types are skipped.
                        if (system is null || system.SystemType != ElectricalSystemType.FireAlarm) continue;

                        FireLoad? foundLoad = null;
                        var deviceConnectors = CustomConnectorLoadHelper.GetDeviceConnectorsViaSystemRefs(system);
                        if (deviceConnectors == null || deviceConnectors.Count == 0)
                        {
                            continue;
                        }
                        
                        foreach (var (device, connector) in deviceConnectors)
                        {
                            string deviceConnectorDesignation = connector.Description;

                            // The connector description selects which load on the device applies.
                            // Connectors that resolve to no load add nothing to the counts.
                            Circuit.TryGetDeviceLoad(device, deviceConnectorDesignation, out foundLoad, panelVoltage);
                        
                            if (foundLoad != null)
                            {
                                // Each connector occurrence adds one to its load's count. Loads
                                // are grouped by the dictionary's key equality for FireLoad, so
                                // equal loads from different panels merge into one row.
                                if (fireLoadCounts.ContainsKey(foundLoad))
                                {
                                    fireLoadCounts[foundLoad]++;
                                }
                                else
                                {
                                    fireLoadCounts[foundLoad] = 1;
                                }
                            }
                        }
                    }
                }
            }

            // The natural comparer is disposable, so it is scoped to the sort. ToList materialises
            // the ordering before the comparer is disposed.
            using (var comparer = new DMUtil.NaturalComparer())
            {
                var ordered = fireLoadCounts
                    .OrderBy(kvp => kvp.Key?.Name, comparer)
                    .ToList();

                var result = new Dictionary<FireLoad?, int>();
                foreach (var kvp in ordered) result[kvp.Key] = kvp.Value;
                return result;
            }
        }

    }
}
