/*
 * Loads the rows of a panel's circuit grid from Revit and writes edits made to the selected
 * circuits back to the model. LoadCircuitsFromPanel builds a fixed-length list of placeholder rows
 * from the panel's circuit count, then lays each assigned electrical system onto the row with the
 * matching slot number, optionally refreshing circuits, addresses and voltage drop on the way. The
 * selection is held in selectedCircuits and rebuilt lazily from the grid rows.
 * UpdateCircuitInformation resets that selection, snapshots the starting field values of each
 * selected circuit, clears cached item sources and raises change notifications. SaveField writes
 * one value to each editable, non-spare selected circuit inside a transaction group, and
 * WithUpdates wraps an edit in reentrancy flags so dependent recalculations run once, after the
 * outermost edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System.Windows;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Collections;
using System.Security.Cryptography.Xml;

using ZallaNix.UIForm;
// COLORS USE THIS NAMESPACE
using DM = System.Windows.Media;


namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Returns null when the panel has no MEP model or reading its systems throws; an
        /// InternalException also shows the error pane through CircuitInternalExceptionIsVisible.
        /// Otherwise the result has one row per circuit slot, and the panel's assigned systems
        /// overwrite the matching rows.
        /// </summary>
        private List<CircuitRow> LoadCircuitsFromPanel(PanelListItem pli)
        {
            var ans = pli.fi?.MEPModel;
            if (ans == null)
                return null;

            // The panel-derived circuit type is stored in _panelCircuitTypeCache under the panel
            // Id, so repeated loads of the same panel skip GetCircuitTypeFromPanel; it is the
            // label fallback for circuits with no type of their own.
            CircuitTypeModel circuitTypeFromPanelOrProject;
            if (!_panelCircuitTypeCache.TryGetValue(pli.fi.Id, out circuitTypeFromPanelOrProject))
            {
                circuitTypeFromPanelOrProject = Circuit.CircuitTypeServices.GetCircuitTypeFromPanel(pli.fi, model.Doc);
                _panelCircuitTypeCache.Add(pli.fi.Id, circuitTypeFromPanelOrProject);
            }

            // Starts empty so the variable is assigned even though both catch blocks return before
            // it is used.
            List<ElectricalSystem> electricalSystems = new List<ElectricalSystem>();
            try
            {
                electricalSystems = ans.GetAssignedElectricalSystems().ToList();
            }
            catch (Autodesk.Revit.Exceptions.InternalException e)
            {
                CircuitInternalExceptionIsVisible = true;
                return null;
            }
            catch (System.Exception e)
            {
                return null;
            }

            // Reset after a successful read so an error message left by an earlier failed load is
            // hidden again.
            CircuitInternalExceptionIsVisible = false;

            List<CircuitRow> circuitItems = new List<CircuitRow>();

            // A panel with zero assigned systems goes to the else branch and gets only the blank
            // grid of slot rows.
            if (pli.fi?.MEPModel?.GetAssignedElectricalSystems().Count > 0)
            {
                #region Update Circuits
                // Check for variations with panel instance and circuit attributes
                if (!Mcp_LoadWithoutUpdate
                    && !updatedCircuitsCache.Contains(pli.fi)
                    && pli.fi.IsEditable())
                {
                    // The panel is recorded before the workshare check, so later loads skip this
                    // update for the panel while it stays in updatedCircuitsCache, whether or not
                    // the update ran.
                    updatedCircuitsCache.Add(pli.fi);

                    if (CheckPanelCircuitsDevicesForWorkshareOk(pli))
                    {
                        // Changing the model needs an open transaction; it is committed at once so
                        // the refreshed circuit data is read below.
                        using (Transaction t = new Transaction(doc, "Updated panel"))
                        {

                            t.Start();
                            DistributionEquipment.UpdateCircuits(pli.fi);
                            t.Commit();
                        }
                    }
                }
                #endregion

                // The circuit count decides how many placeholder rows GridCircuitsFill creates;
                // each system is later matched to a row by its StartSlot.
                int numPoles = DistributionEquipment.NumberOfCircuits(pli.fi);

                double voltLN = DistributionEquipment.GetVoltageLineToNeutral(pli.fi);
                double voltLL = DistributionEquipment.GetVoltageLineToLine(pli.fi);

                // The rows built here are the result; the loop below mostly edits them in place
                // instead of adding new ones.
                circuitItems = GridCircuitsFill(numPoles, PanelRowId(pli));

                // Systems are handled in CompareSwitchboard order; if two systems share a start
                // slot, the one handled later overwrites the first matching row.
                electricalSystems.Sort(Circuit.CompareSwitchboard);
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(pli.fi);
                if (electricalSystems.Count > 0)
                {
                    // With the milliamp setting the load is scaled by 1000 before formatting, e.g.
                    // a last load of 0.0125 is shown as "12.5" instead of "0.0125".
                    double voltageDropUnitMultiplier = 1;
                    if (docInfo.GetInt("iVoltageDropUnit") == Options.iUnit_milliA)
                    {
                        voltageDropUnitMultiplier = 1000;
                    }

                    // The multiplier is saved on the view model only when the panel has systems;
                    // panels without systems leave UnitMultiplier as it was.
                    UnitMultiplier = voltageDropUnitMultiplier;

                    foreach (ElectricalSystem es in electricalSystems)
                    {
                        // The circuit address is recalculated unless the view model was told to
                        // load without updating the model.
                        if (!Mcp_LoadWithoutUpdate)
                            Circuit.CircuitAddress.CalculateCircuitAddress(es);

                        // This row is the default; when a grid row has the same StartSlot, cr is
                        // replaced by it so the values set below land on the displayed row.
                        CircuitRow cr = new CircuitRow(es);
                        cr.PanelElementId = PanelRowId(pli);

                        #region Computation and description parameter
                        if (circuitItems.Any(x => x.CircuitNumber == es.StartSlot))
                        {
                            cr = circuitItems.First(x => x.CircuitNumber == es.StartSlot);
                            cr.electricalSystem = es;
                            // Only real circuits clear the spare flag; Space and Spare circuits
                            // keep the placeholder row's spare state.
                            if (es != null && es.CircuitType != CircuitType.Space && es.CircuitType != CircuitType.Spare)
                            {
                                cr.IsSpare = false;
                            }
                            // Circuits passed in through circuitsToLoadOnInit are preselected,
                            // matched by element Id.
                            if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Exists(x => x.Id == es.Id))
                            {
                                cr.IsSelected = true;
                            }
                            // Every spare row with this slot number is cleared, not only the first
                            // one taken above.
                            if (circuitItems.Any(x => x.CircuitNumber == es.StartSlot && x.IsSpare))
                            {
                                foreach (CircuitRow altCr in circuitItems.Where(x => x.CircuitNumber == es.StartSlot && x.IsSpare))
                                {
                                    altCr.IsSpare = false;
                                }
                            }
                        }
                        #endregion

                        FamilyInstance feeder;
                        bool isFeeder = Circuit.IsFeeder(es, out feeder);

                        //try to calc the voltge drop of the circuits
                        VoltageDrop.CalculateReturn volCalc = Mcp_LoadWithoutUpdate ? null : VoltageDrop.Calculate(es);

                        // Reading CircuitNumber is guarded; a throw or a null both give an empty
                        // string.
                        try
                        {
                            cr.RevitCircuitNumber = es.CircuitNumber ?? "";
                        }
                        catch
                        {
                            cr.RevitCircuitNumber = "";
                        }
                        cr.Description = es.LoadName;
                        // The row calls back into SetDescriptionTextFromDataGrid when its
                        // description is edited in the grid.
                        cr.UpdateDescription = SetDescriptionTextFromDataGrid;
                        // The label falls back from the circuit's own type to the panel or project
                        // type and then to ""; Space and Spare rows get no label here.
                        if (es.CircuitType != CircuitType.Space && es.CircuitType != CircuitType.Spare)
                        {
                            var circuitType = Circuit.CircuitTypeServices.GetCircuitTypeFromCircuit(es, model.Doc);
                            cr.CircuitTypeLabel = circuitType?.Label ?? circuitTypeFromPanelOrProject?.Label ?? "";
                        }
                        var dif = ElementInfo.GetCircuitInfo(es);
                        // Only the value 2 switches the row to the stored custom number; other
                        // numbering methods leave the row's custom-number fields untouched.
                        if (dif.GetInt(CircuitFields.iCircuitNumberingMethod) == 2)
                        {
                            // Custom
                            cr.IsCustomCircuitNumber = true;
                            cr.CustomCircuitNumber = dif.GetString(CircuitFields.sCircuitNumber);
                        }

                        // Uses the load of the last row of the calculation; "-" is shown when no
                        // calculation ran, e.g. when Mcp_LoadWithoutUpdate is true and volCalc is
                        // null.
                        cr.LoadAmps = volCalc != null && volCalc.rowData != null && volCalc.rowData.Count > 0
                            ? $"{volCalc.rowData.Last().Load * voltageDropUnitMultiplier:0.####}"
                            : "-";

                        DMElementInfo di = null;

                        di = ElementInfo.GetCircuitInfo(es);
                        // When volCalc is null the circuit type service decides instead; shown
                        // values are read from the circuit's stored fields and formatted with
                        // "0.##", so 2.456 becomes "2.46" and 3 becomes "3".
                        bool shouldCalculateVoltageDrop =
                            volCalc?.CanCalculateVoltageDrop
                            ?? Circuit.CircuitTypeServices.CanCalculateVoltageDropFromCircuit(es, model.Doc);
                        if (shouldCalculateVoltageDrop)
                        {
                            string voltageDrop = di.GetDouble(CircuitFields.dVoltageDrop).ToString("0.##");
                            cr.VoltageDrop = voltageDrop;
                            string endOfLineVoltage = di.GetDouble(CircuitFields.dEndOfLineVoltage).ToString("0.##");
                            cr.EndOfLineVoltage = endOfLineVoltage;
                        }
                        else
                        {
                            cr.VoltageDrop = "-";
                            cr.EndOfLineVoltage = "Not Calculated";
                        }
                    }
                }
            }
            else
            {
                // A panel with no systems still gets its full set of blank slot rows.
                circuitItems = GridCircuitsFill(DistributionEquipment.NumberOfCircuits(pli.fi), PanelRowId(pli));
            }

            return circuitItems;
        }

        /// <summary>
        /// Backing list of every grid row; the public getter below swaps a null value for an empty
        /// list, so callers can enumerate it with no null check.
        /// </summary>
        List<CircuitRow> circuitsItemsSource { get; set; }
        public List<CircuitRow> CircuitsItemsSource
        {
            get
            {
                if (circuitsItemsSource == null)
                {
                    circuitsItemsSource = new List<CircuitRow>();
                }
                return circuitsItemsSource;
            }
        }

        /// <summary>
        /// Reads the cached selection field directly and never calls GetSelectedCircuits; a null
        /// field becomes an empty list, which the SelectedCircuits getter then returns as is.
        /// </summary>
        public List<ElectricalSystem> SelectedElectricalSystems
        {
            get
            {
                if (selectedCircuits == null)
                {
                    selectedCircuits = new List<PanelListItem>();
                }
                return selectedCircuits.Select(x => x.es).ToList();
            }
        }

        /// <summary>
        /// Cached selection; a null value means stale, and UpdateCircuitInformation sets it to null
        /// so the next SelectedCircuits read rebuilds it from the grid rows.
        /// </summary>
        List<PanelListItem> selectedCircuits { get; set; }
        public List<PanelListItem> SelectedCircuits
        {
            get
            {
                if (selectedCircuits == null)
                {
                    selectedCircuits = GetSelectedCircuits();
                }
                return selectedCircuits;
            }
        }

        /// <summary>
        /// Skips header rows, rows with a negative circuit number and unselected rows; each kept
        /// row travels as ExtraDataObject, which IsSpare and SaveField read back as a CircuitRow.
        /// </summary>
        public List<PanelListItem> GetSelectedCircuits()
        {
            List<PanelListItem> plis = new List<PanelListItem>();

            // With no grid loaded yet, the result is an empty list.
            if (circuitsItemsSource == null) return plis;

            foreach (CircuitRow cr in circuitsItemsSource)
            {
                if (cr.IsHeaderRow)
                    continue;
                if (cr.CircuitNumber < 0)
                {
                    continue;
                }
                if (!cr.IsSelected)
                    continue;
                PanelListItem pli = new PanelListItem(cr.electricalSystem, 0); //<--- poleSlot, never set
                pli.ExtraDataObject = cr;
                plis.Add(pli);
            }
            return plis;
        }


        /// <summary>
        /// Matches on element Id, so a different ElectricalSystem object for the same element still
        /// finds its row; returns null when no row matches.
        /// </summary>
        private CircuitRow FindRow(ElectricalSystem es)
            => circuitsItemsSource.FirstOrDefault(x => x.electricalSystem?.Id == es.Id);

        public List<ElectricalSystem> circuitsToLoadOnInit { get; set; }

        int numberofTimesPanelsLoadedOnInit { get; set; }
        public bool SelectDefaultFirstCircuit { get; set; }

        /// <summary>
        /// Only turns selection on and never clears other rows; spare and header rows are left
        /// alone, and membership uses the list's equality check rather than Ids as FindRow does.
        /// selectedCircuits is not reset here.
        /// </summary>
        public void SetCircuits_ToSelected(List<ElectricalSystem> _selectedCircuits)
        {
            foreach (var item in circuitsItemsSource)
            {
                if (item.IsSpare)
                    continue;

                if (item.IsHeaderRow)
                    continue;

                if (item.electricalSystem != null && _selectedCircuits.Contains(item.electricalSystem))
                {
                    item.IsSelected = true;
                }
            }
        }

        //Used in XAML
        public bool IsSelectedCircuitDescriptionReadOnly
        {
            // The description is editable only when Revit does not control it and exactly one
            // circuit with both a circuit and a grid row is selected. The count checks run first,
            // through the SelectedCircuits getter, which fills the field that
            // FirstSelectedPanelListItem reads.
            get
            {
                if (model.IsDescriptionControlledByRevit)
                    return true;

                if (SelectedCircuits.Count == 0)
                    return true;

                if (SelectedCircuits.Count > 1)
                    return true;

                if (FirstSelectedPanelListItem == null)
                    return true;

                if (FirstSelectedPanelListItem.es == null)
                    return true;

                if (FirstSelectedPanelListItem.ExtraDataObject == null)
                    return true;

                return false;
            }
        }

        public bool IgnoreClearCircuits { get; private set; }

        public HumanPauseCheckClass pauseCheck { get; private set; }

        // Cannot use ElementFlyweightCache because bulk update requires multiple ElectricalSystems to be updated based on the state before any were updated.
        IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitCircuitState_dict { get; set; }

        /// <summary>
        /// One-line dialogs record end-of-line and feeder segment fields; the circuit edit dialog
        /// records wire, length, makeup, numbering, class, type and label fields. Spares are
        /// skipped, so SaveField has no snapshot for them.
        /// </summary>
        void InitCircuitState_Load()
        {
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli))
                    continue;

                if (IsOneLineDialog)
                {
                    ClassAEndOfLineGraphicInitValue(pli);
                    ClassAEndOfLineTypeInitValue(pli);
                    ClassBEndOfLineGraphicInitValue(pli);
                    ClassBEndOfLineTypeInitValue(pli);
                    FeederSegmentGraphicInitValue(pli);
                    FeederSegmentTypeInitValue(pli);
                }
                else
                {
                    WireSizeInitValue(pli);
                    CircuitLengthInitValue(pli);
                    CircuitLengthTextInitValue(pli);
                    BuildingAngleInitValue(pli);
                    CircuitMakeupInitValue(pli);
                    CircuitMakeupTextInitValue(pli);
                    CircuitMakeupEachDeviceInitValue(pli);
                    CircuitNumberMethodInitValue(pli);
                    CircuitNumberTextInitValue(pli);
                    CircuitClassInitValue(pli);
                    CircuitTypeInitValue(pli);
                    IncludePanelNameInAddressInitValue(pli);
                    EolDeviceLabelInitValue(pli);
                    EolDeviceLabelTextInitValue(pli);
                }
            }
        }
        /// <summary>
        /// Must run before InitCircuitState_Add or InitCircuitState_Value, both of which index this
        /// dictionary with no null check.
        /// </summary>
        void InitCircuitState_Clear()
        {
            InitCircuitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
        }

        /// <summary>
        /// Two-level map from circuit Id to save delegate to value; storing the same delegate again
        /// overwrites the earlier value.
        /// </summary>
        void InitCircuitState_Add(ElectricalSystem es, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitCircuitState_dict.ContainsKey(es.Id))
            {
                InitCircuitState_dict[es.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            // Delegates compare equal when their target and method match, so the save function
            // later passed to SaveField finds the value stored under the same method.
            InitCircuitState_dict[es.Id][savefunc] = value;
        }

        /// <summary>
        /// Returns "" when nothing was recorded for this circuit or this save function.
        /// </summary>
        string InitCircuitState_Value(ElectricalSystem es, Action<PanelListItem, string> savefunc)
        {
            if (InitCircuitState_dict.ContainsKey(es.Id))
            {
                if (InitCircuitState_dict[es.Id].ContainsKey(savefunc))
                {
                    return InitCircuitState_dict[es.Id][savefunc];
                }
            }
            return "";
        }

        /// <summary>
        /// Returns null for a missing item or circuit; the first read per ElectricalSystem is
        /// cached, so later calls return the same info object until it is removed or the cache is
        /// cleared.
        /// </summary>
        DMElementInfo GetCircuitInfo(PanelListItem pli)
        {
            if (pli == null)
                return null;

            if (pli.es == null)
                return null;

            var es = pli.es;
            if (circuitInfoCache.ContainsKey(es))
            {
                return circuitInfoCache[es];
            }

            DMElementInfo di = ElementInfo.GetCircuitInfo(es);

            circuitInfoCache[es] = di;

            return di;
        }

        /// <summary>
        /// Drops one circuit's cached info so the next GetCircuitInfo call reads it from the
        /// element again.
        /// </summary>
        void RemoveCircuitInfo(PanelListItem pli)
        {
            if (pli == null)
                return;

            var es = pli.es;
            if (circuitInfoCache.ContainsKey(es))
            {
                circuitInfoCache.Remove(es);
            }
        }

        void ClearCircuitInfoCache()
        {
            circuitInfoCache.Clear();
        }

        /// <summary>
        /// Same caching as GetCircuitInfo, keyed by the panel instance; a null panel gives null and
        /// nothing is cached.
        /// </summary>
        DMElementInfo GetPanelInfo(FamilyInstance fi)
        {
            if (fi == null)
                return null;

            if (panelInfoCache.ContainsKey(fi))
            {
                return panelInfoCache[fi];
            }

            DMElementInfo di = ElementInfo.GetPanelInfo(fi);

            panelInfoCache[fi] = di;

            return di;
        }

        /// <summary>
        /// While true, SaveField returns without writing and WithUpdates skips its recalculations
        /// but still clears its flags; UpdateCircuitInformation and Mcp_ClearUpdatingFieldFlag
        /// reset it.
        /// </summary>
        bool IgnoreSave_UpdatingField { get; set; }

        // Sets a flag and clears it at the end of the retval's lifetime.
        // Used like:
        //
        //    using (SuspendFieldSave()) { ... }
        //
        SaveSuspension SuspendFieldSave() => new SaveSuspension(this);

        // Used to measure circuit length and makeup
        internal double? Mcp_CircuitLengthFeet() => Mcp_Feet(CircuitLengthFeet);
        /// <summary>
        /// Like Mcp_CircuitLengthFeet, this reads only the first selected circuit and gives null
        /// when there is none, it is spare, or the read throws.
        /// </summary>
        internal double? Mcp_CircuitMakeupFeet() => Mcp_Feet(CircuitMakeupFeet);

        /// <summary>
        /// Keeps the numeric length from GetCircuitLength and drops the scale text it also returns.
        /// </summary>
        double CircuitLengthFeet(PanelListItem pli)
        {
            double val;
            string scale;
            GetCircuitLength(pli, out scale, out val);
            return val;
        }

        /// <summary>
        /// Keeps the numeric makeup length from GetCircuitMakeup and drops the scale text.
        /// </summary>
        double CircuitMakeupFeet(PanelListItem pli)
        {
            double val;
            string scale;
            GetCircuitMakeup(pli, out scale, out val);
            return val;
        }

        /// <summary>
        /// Shared body of the two Mcp feet readers; any exception from the reader becomes null
        /// rather than reaching the caller.
        /// </summary>
        double? Mcp_Feet(Func<PanelListItem, double> read)
        {
            var pli = FirstSelectedPanelListItem;

            if (pli == null || IsSpare(pli))
                return null;

            try
            {
                // May throw if the scale factor is 0.
                return read(pli);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lets outside callers turn saving and deferred recalculation back on after a suspended
        /// update.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag()
        {
            IgnoreSave_UpdatingField = false;
        }

        /// <summary>
        /// Circuits are refreshed before voltage drop, so the drop is computed from the updated
        /// circuit data.
        /// </summary>
        internal void Mcp_RecomputeSelectedCircuits()
        {
            _ = SelectedCircuits; // The getter populates this when null
            UpdateCircuits();
            UpdateVoltageDrop();
        }

        /// <summary>
        /// Each flag is claimed only when not already set, so nested calls run their body without
        /// recalculating and only the outermost owner runs the deferred update. E.g. an outer call
        /// asking for circuit length also claims voltage drop; an inner call asking for voltage
        /// drop finds it set, so UpdateVoltageDrop runs once, in the outer finally.
        /// </summary>
        void WithUpdates(bool needsCircuitLength, bool needsVoltageDrop, bool needsOneLineData, bool needsOneLineGraphics, System.Action body)
        {
            // These flags are turned on by this function and turned off in the finally block.
            bool endedCircuitLength = false;
            bool endedVoltageDrop = false;
            bool endedOneLineData = false;
            bool endedOneLineGraphics = false;

            if (needsCircuitLength)
            {
                if (!UpdatingCircuitLength)
                {
                    UpdatingCircuitLength = true;
                    endedCircuitLength = true;
                    // A length change affects voltage drop, so claiming length always claims
                    // voltage drop too, if it is free.
                    needsVoltageDrop = true;
                }
            }

            if (needsVoltageDrop)
            {
                if (!UpdatingVoltageDrop)
                {
                    UpdatingVoltageDrop = true;
                    endedVoltageDrop = true;
                }
            }

            if (needsOneLineData)
            {
                if (!UpdatingOneLineData)
                {
                    UpdatingOneLineData = true;
                    endedOneLineData = true;
                }
            }

            if (needsOneLineGraphics)
            {
                if (!UpdatingOneLineGraphics)
                {
                    UpdatingOneLineGraphics = true;
                    endedOneLineGraphics = true;
                }
            }

            try
            {
                // The finally block runs even when body throws, so flags owned by this call are
                // always released.
                body();
            }
            finally
            {
                if (endedCircuitLength)
                {
                    if (!IgnoreSave_UpdatingField)
                    {
                        // Length is recalculated before voltage drop, which depends on it.
                        CalulateAndUpdateCircuitLength();
                    }
                    UpdatingCircuitLength = false;
                }
                if (endedVoltageDrop)
                {
                    if (!IgnoreSave_UpdatingField)
                    {
                        UpdateVoltageDrop();
                        // The wire size list is refreshed after the drop changes, since its
                        // choices are shown alongside the drop.
                        RaisePropertyChanged("WireSizeItemSource");
                    }
                    UpdatingVoltageDrop = false;
                }
                if (endedOneLineGraphics)
                {
                    if (!IgnoreSave_UpdatingField)
                    {
                        // When graphics were claimed, UpdateOneLine is the only one-line refresh,
                        // and the data flag is dropped with it, so UpdateCircuits below does not
                        // run.
                        UpdateOneLine();
                    }
                    endedOneLineData = false;
                    UpdatingOneLineData = false;
                    UpdatingOneLineGraphics = false;
                }
                else if (endedOneLineData)
                {
                    if (!IgnoreSave_UpdatingField)
                    {
                        UpdateCircuits();
                    }
                    UpdatingOneLineData = false;
                }
            }
        }

        /// <summary>
        /// Writes one value to each selected circuit as its own transaction inside one group. If
        /// the group cannot start, nothing is saved. Spare and non-editable circuits are skipped.
        /// </summary>
        void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            if (IgnoreSave_UpdatingField)
                return;

            using (TransactionGroup tg = new TransactionGroup(doc, "Circuit Edit:" + DescriptionText))
            {
                try
                {
                    tg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    return;
                }

                using (Transaction t = new Transaction(doc, "Circuit Edit: " + DescriptionText))
                {
                    foreach (PanelListItem pli in SelectedCircuits)
                    {
                        if ((pli.ExtraDataObject as CircuitRow).IsSpare)
                        {
                            continue;
                        }

                        if (!pli.es.IsEditable())
                        {
                            continue;
                        }

                        // Started after the skip checks so skipped circuits open no transaction;
                        // the same Transaction object is started and committed again for each
                        // circuit.
                        t.Start();

                        // For Varies each circuit gets back its own snapshot, e.g. two circuits
                        // recorded as "12" and "10" are written "12" and "10" rather than the
                        // literal Varies text.
                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(pli, value);
                        }
                        else
                        {
                            savefunc(pli, InitCircuitState_Value(pli.es, savefunc));
                        }

                        // Special cases e.g. Optimize Demand
                        DistributionEquipment.SetCircuitParameters(pli.es);

                        // Each circuit's timestamp is updated after its own parameters are set,
                        // inside the same transaction.
                        pli.es.SetModifiedTimeStamp();

                        t.Commit();
                    }
                }

                // Assimilate merges the per-circuit transactions into one undo step named after
                // the group.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Order matters: the selection is cleared first so InitCircuitState_Load reads a fresh one
        /// through the SelectedCircuits getter, and the snapshot is taken before any edits are
        /// made.
        /// </summary>
        public void UpdateCircuitInformation()
        {
            selectedCircuits = null;

            InitCircuitState_Clear();
            InitCircuitState_Load();

            IgnoreSave_UpdatingField = false;


            // Cached item-source lists from the previous selection are cleared here.
            wireSizeItemSource = null;
            circuitLengthItemSource = null;
            circuitMakeupItemSource = null;
            circuitMakeupEachDeviceItemSource = null;
            includePanelNameInAddressItemSource = null;
            circuitClassItemSource = null;
            circuitNumberMethodItemSource = null;
            circuitTypeItemSource = null;
            feederSegmentGroupItemSource = null;
            feederSegmentGraphicItemSource = null;
            feederSegmentTypeItemSource = null;
            eolDeviceLabelItemSource = null;
            classAEndOfLineGroupItemSource = null;
            classAEndOfLineGraphicItemSource = null;
            classAEndOfLineTypeItemSource = null;
            classBEndOfLineGroupItemSource = null;
            classBEndOfLineGraphicItemSource = null;
            classBEndOfLineTypeItemSource = null;

            // All returns true for an empty selection, and any spare in the selection makes it
            // false.
            AllFeeders = SelectedCircuits.All(x => !IsSpare(x) && Circuit.IsFeeder(x.es) == true);

            // An empty selection counts as spaces, which hides the description and the circuit
            // header message.
            AnySelectedCircuitsAreSpaces = SelectedCircuits.Any(x => IsSpare(x)) || SelectedCircuits.Count == 0;

            // Somewhat redundant, but the view contains multiple panes which need their visibility updated
            RaisePropertyChanged("CircuitInternalExceptionIsVisible");
            RaisePropertyChanged("CircuitsIsVisible");
            RaisePropertyChanged("CircuitHeaderMessageIsVisible");
            RaisePropertyChanged("DescriptionIsVisible");
            RaisePropertyChanged("DescriptionText");
            RaisePropertyChanged("VoltageDropText");
            RaisePropertyChanged("VoltageDropIsVisible");
            RaisePropertyChanged("WireSizeLabelText");
            RaisePropertyChanged("WireSizeItemSource");
            RaisePropertyChanged("WireSizeSelectedItem");
            RaisePropertyChanged("WireSizeIsVisible");
            RaisePropertyChanged("CircuitLengthItemSource");
            RaisePropertyChanged("CircuitLengthSelectedItem");
            RaisePropertyChanged("CircuitLengthIsVisible");
            RaisePropertyChanged("CircuitLengthText");
            RaisePropertyChanged("CircuitLengthTextIsEnabled");
            RaisePropertyChanged("CircuitLengthTextIsFocused");
            RaisePropertyChanged("BuildingAngleText");
            RaisePropertyChanged("BuildingAngleIsVisible");
            RaisePropertyChanged("BuildingAngleIsEnabled");
            RaisePropertyChanged("CircuitMakeupItemSource");
            RaisePropertyChanged("CircuitMakeupSelectedItem");
            RaisePropertyChanged("CircuitMakeupIsVisible");
            RaisePropertyChanged("CircuitMakeupText");
            RaisePropertyChanged("CircuitMakeupTextIsEnabled");
            RaisePropertyChanged("CircuitMakeupTextIsFocused");
            RaisePropertyChanged("CircuitMakeupEachDeviceIsVisible");
            RaisePropertyChanged("CircuitMakeupEachDeviceItemSource");
            RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
            RaisePropertyChanged("IncludePanelNameInAddressIsVisible");
            RaisePropertyChanged("IncludePanelNameInAddressItemSource");
            RaisePropertyChanged("IncludePanelNameInAddressSelectedItem");
            RaisePropertyChanged("InstanceEditButtonIsEnabled");
            RaisePropertyChanged("HighlightCircuitButtonIsEnabled");
            RaisePropertyChanged("AllFieldsIsEnabled");
            RaisePropertyChanged("CircuitClassIsVisible");
            RaisePropertyChanged("CircuitClassItemSource");
            RaisePropertyChanged("CircuitClassSelectedItem");
            RaisePropertyChanged("CircuitNumberMethodIsVisible");
            RaisePropertyChanged("CircuitNumberMethodItemSource");
            RaisePropertyChanged("CircuitNumberMethodSelectedItem");
            RaisePropertyChanged("CircuitNumberTextIsVisible");
            RaisePropertyChanged("CircuitNumberText");
            RaisePropertyChanged("CircuitTypeIsVisible");
            RaisePropertyChanged("CircuitTypeItemSource");
            RaisePropertyChanged("CircuitTypeSelectedItem");
            RaisePropertyChanged("FeederSegmentGroupIsVisible");
            RaisePropertyChanged("FeederSegmentGroupItemSource");
            RaisePropertyChanged("FeederSegmentGroupSelectedItem");
            RaisePropertyChanged("FeederSegmentGraphicIsVisible");
            RaisePropertyChanged("FeederSegmentGraphicItemSource");
            RaisePropertyChanged("FeederSegmentGraphicSelectedItem");
            RaisePropertyChanged("FeederSegmentTypeIsVisible");
            RaisePropertyChanged("FeederSegmentTypeItemSource");
            RaisePropertyChanged("FeederSegmentTypeSelectedItem");
            RaisePropertyChanged("EditFeederMessageIsVisible");
            RaisePropertyChanged("EditFeederMessageText");
            RaisePropertyChanged("EolDeviceLabelItemSource");
            RaisePropertyChanged("EolDeviceLabelSelectedItem");
            RaisePropertyChanged("EolDeviceLabelIsVisible");
            RaisePropertyChanged("EolDeviceLabelTextIsVisible");
            RaisePropertyChanged("ResistorGraphicsButtonIsVisible");
            RaisePropertyChanged("ClassAEndOfLineGroupItemSource");
            RaisePropertyChanged("ClassAEndOfLineGroupSelectedItem");
            RaisePropertyChanged("ClassAEndOfLineGraphicItemSource");
            RaisePropertyChanged("ClassAEndOfLineGraphicSelectedItem");
            RaisePropertyChanged("ClassAEndOfLineTypeItemSource");
            RaisePropertyChanged("ClassAEndOfLineTypeSelectedItem");
            RaisePropertyChanged("ClassBEndOfLineGroupItemSource");
            RaisePropertyChanged("ClassBEndOfLineGroupSelectedItem");
            RaisePropertyChanged("ClassBEndOfLineGraphicItemSource");
            RaisePropertyChanged("ClassBEndOfLineGraphicSelectedItem");
            RaisePropertyChanged("ClassBEndOfLineTypeItemSource");
            RaisePropertyChanged("ClassBEndOfLineTypeSelectedItem");
            RaisePropertyChanged("EditSpareMessageIsVisible");
            RaisePropertyChanged("EditSpareMessageText");
            RaisePropertyChanged("SpareDescriptionReplacementIsVisible");
            RaisePropertyChanged("SpareDescriptionReplacementText");
        }

        /// <summary>
        /// Reads the backing field, not SelectedCircuits, so callers must have read
        /// SelectedCircuits first or the field may still be null.
        /// </summary>
        PanelListItem FirstSelectedPanelListItem
        {
            get => selectedCircuits.Count > 0 ? selectedCircuits.First() : null;
        }

        // This is affected by circuits selection in the Panel - which is rather annoying.
        // For example, if two branch circuits were selected, but a feeder is highlighted by mouse then the feeder edit panel will be popped up.
        public bool AllFeeders { get; private set; }

        /// <summary>
        /// Set by UpdateCircuitInformation; drives CircuitHeaderMessageIsVisible and
        /// DescriptionIsVisible.
        /// </summary>
        bool AnySelectedCircuitsAreSpaces { get; set; }

        /// <summary>
        /// Anything without a circuit or a grid row counts as spare, so callers skip it. A Revit
        /// Space or Spare type is checked before the row's own IsSpare flag.
        /// </summary>
        bool IsSpare(PanelListItem pli)
        {
            if (pli == null)
                return true;

            if (pli.es == null)
                return true;

            if (pli.ExtraDataObject == null)
                return true;

            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare)
            {
                return true;
            }

            return (pli.ExtraDataObject as CircuitRow).IsSpare;
        }

        public bool EditFeederMessageIsVisible { get => false; }
        /// <summary>
        /// For one selected circuit that feeds a child panel, the message names that panel.
        /// Otherwise it depends on AllFeeders: mixed-selection text when false, feeders-only text
        /// when true.
        /// </summary>
        public string EditFeederMessageText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                    return "";

                if (SelectedCircuits.Count == 1)
                {
                    FamilyInstance childPanel;
                    Circuit.IsFeeder(FirstSelectedPanelListItem.es, out childPanel);
                    if (childPanel != null)
                    {
                        return childPanel.Name + " feeder selected. Use the \"Panel Edit\" command to make changes.";
                    }
                }

                if (!AllFeeders)
                {
                    return "Feeders and branch circuits selected.\nSelect only branch circuits to make changes here.\nUse the \"Panel Edit\" command to make changes to feeders.";
                }
                return "Feeders selected. Use the \"Panel Edit\" command to make changes.";
            }
        }

        private string sUseProjectOptions { get => "Use project options setting"; }
        private string sUseCircuitTypeSettings { get => "Use circuit type setting"; }

        //used for WireSize
        private string sUseUpstreamDE { get => "Use panel setting"; }

        private string sNone { get => "None"; }

        /// <summary>
        /// Backing value; the public setter raises both properties because CircuitsIsVisible is its
        /// inverse.
        /// </summary>
        private bool circuitInternalExceptionIsVisible { get; set; }
        public bool CircuitInternalExceptionIsVisible
        {
            get
            {
                return circuitInternalExceptionIsVisible;
            }
            set
            {
                circuitInternalExceptionIsVisible = value;
                RaisePropertyChanged("CircuitInternalExceptionIsVisible");
                RaisePropertyChanged("CircuitsIsVisible");
            }
        }

        //this message is above the circuit grid and will not show when a spare is selected
        public bool CircuitHeaderMessageIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces)
                    return false;
                else
                    return true;
            }
        }

        public bool CircuitsIsVisible => !CircuitInternalExceptionIsVisible;
        public string CircuitInternalExceptionLabel
        {
            get
            {
                return "Error reading circuits from panel";
            }
        }

        public bool DescriptionIsVisible => !AnySelectedCircuitsAreSpaces;
        /// <summary>
        /// Spares give an empty description; other circuits show their LoadName.
        /// </summary>
        string GetCircuitDescription(PanelListItem pli)
        {
            if (IsSpare(pli))
                return "";

            return pli.es.LoadName;
        }

        /// <summary>
        /// Reading and writing go through GetDescriptionText and SetDescriptionText, which hold the
        /// selection-aware logic.
        /// </summary>
        public string DescriptionText
        {
            get => GetDescriptionText();
            set => SetDescriptionText(value);
        }
    }
}
