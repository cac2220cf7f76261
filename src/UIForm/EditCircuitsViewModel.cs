/*
 * Backs a circuit-editing window for electrical panels chosen in a tree list, whose rows are built
 * per selected panel into circuitsItemsSource. When properties are refreshed, and only after
 * isAfterDeferred is set, LoadCircuits checks out the panels, feeders, circuits and devices of a
 * workshared model in one batch. It then adds a banner row for each panel when more than one is
 * selected and fills that panel's circuit rows. Finally it renumbers and reorders the rows by
 * circuit type label and selects a first row. The shared counters circuitsToLoadOnInit and
 * numberofTimesPanelsLoadedOnInit, set by the constructors and LoadPanels, decide whether a
 * restored or a default circuit selection is used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        #region variables
        private string circuitLengthText;
        private string circuitLengthSelectedItem;
        private bool _resolvingCircuitLength;
        private string circuitMakeupSelectedItem;
        private string circuitMakeupEachDeviceSelectedItem;
        private string includePanelNameInAddressSelectedItem;
        private string circuitClassSelectedItem;
        /// <summary>
        /// The two circuit-number method choices; the automatic one is internal, so other types in
        /// the assembly can compare against it.
        /// </summary>
        internal const string sCircuitNumberAutomatic = "Automatic";
        private const string sCircuitNumberCustom = "Custom";
        private List<string> circuitNumberMethodItemSource;
        private string circuitNumberMethodSelectedItem;
        private string circuitNumberText;
        private string circuitTypeSelectedItem;
        private string feederSegmentGroupSelectedItem;
        private string feederSegmentGraphicSelectedItem;
        private string feederSegmentTypeSelectedItem;
        private List<string> eolDeviceLabelItemSource;
        private string eolDeviceLabelSelectedItem;
        private string eolDeviceLabelText;
        private string classAEndOfLineGroupSelectedItem;
        private string classAEndOfLineGraphicSelectedItem;
        private string classAEndOfLineTypeSelectedItem;
        private string classBEndOfLineGroupSelectedItem;
        private string classBEndOfLineGraphicSelectedItem;
        private string classBEndOfLineTypeSelectedItem;

        /// <summary>
        /// Gates InternalCircuitErrorMessage; while false, a failed circuit read only sets
        /// ShowInternalException and shows nothing.
        /// </summary>
        public bool CanShowError { get; set; } = false;
        /// <summary>
        /// Gates RaisePropertyChanged_all; until it is set true, property-refresh calls return
        /// before any grid load happens.
        /// </summary>
        public bool isAfterDeferred { get; set; } = false;
        /// <summary>
        /// Set true by LoadCircuits when any selected panel's circuit list cannot be read, and
        /// reset to false once every selected panel has loaded.
        /// </summary>
        public bool ShowInternalException { get; private set; } = false;

        private List<FamilyInstance> updatedCircuitsCache = new List<FamilyInstance>();
        private double UnitMultiplier { get; set; } = 1d;
        private Dictionary<ElectricalSystem, DMElementInfo> circuitInfoCache { get; set; } = new Dictionary<ElectricalSystem, DMElementInfo>();
        private Dictionary<FamilyInstance, DMElementInfo> panelInfoCache { get; set; } = new Dictionary<FamilyInstance, DMElementInfo>();
        private bool UpdatingCircuitLength { get; set; } = false;
        private bool UpdatingVoltageDrop { get; set; } = false;
        private bool UpdatingOneLineData { get; set; } = false;
        private bool UpdatingOneLineGraphics { get; set; } = false;
        private string sSizeAutomatically = "Size automatically";
        private string descriptionText = "";
        private readonly Dictionary<ElementId, double> _startingVoltageCache = new Dictionary<ElementId, double>();
        private List<string> wireSizeItemSource = null;
        private List<string> circuitLengthItemSource = null;
        private List<string> circuitMakeupItemSource = null;
        private List<string> circuitMakeupEachDeviceItemSource = null;
        private List<string> includePanelNameInAddressItemSource = null;
        private List<string> circuitClassItemSource = null;
        private List<string> circuitTypeItemSource = null;
        private Dictionary<ElementId, CircuitTypeModel> _panelCircuitTypeCache = new Dictionary<ElementId, CircuitTypeModel>();
        private List<string> feederSegmentGroupItemSource = null;
        private List<string> feederSegmentGraphicItemSource = null;
        private List<string> feederSegmentTypeItemSource = null;
        private List<string> classAEndOfLineGroupItemSource = null;
        private List<string> classAEndOfLineGraphicItemSource = null;
        private List<string> classAEndOfLineTypeItemSource = null;
        private List<string> classBEndOfLineGroupItemSource = null;
        private List<string> classBEndOfLineGraphicItemSource = null;
        private List<string> classBEndOfLineTypeItemSource = null;
        #endregion

        /// <summary>
        /// Joins the selected panel names with ", " (panels "A" and "B" give "A, B") and shows one
        /// message box naming them. Aggregate without a seed needs at least one selected panel.
        /// </summary>
        public void InternalCircuitErrorMessage()
        {
            if (!CanShowError) return;
            string panelNames = SelectedPanels.Select(x => x.Name).Aggregate((x, y) => x + ", " + y);
            DMUtil.MessageBox("ElectroBIM has encountered an internal exception error from Revit.\n\nThe list of circuits on " + panelNames + " cannot be read.\n\nPossible solutions:\n    Restart Revit.\n    Delete and recreate this piece of equipment.\n    Restore the project from a backup.\n\nIf you continue running into the error, contact us.");
        }

        /// <summary>
        /// An empty id list marks the window as having all panels loaded, which disables the Load
        /// Panels button.
        /// </summary>
        public EditCircuitsViewModel(EditCircuitsModel _model, List<int> idList) : base(_model.Doc, idList)
        {
            EditCircuitsCommonConstructor(_model, (idList.Count == 0));
        }

        /// <summary>
        /// A null panel id means no single panel was targeted, so all panels count as loaded.
        /// </summary>
        public EditCircuitsViewModel(EditCircuitsModel _model, ElementId panel_to_select_id) : base(_model.Doc, panel_to_select_id)
        {
            EditCircuitsCommonConstructor(_model, panel_to_select_id == null);
        }

        /// <summary>
        /// Shared setup for both constructors: wires the two commands, resets selection and load
        /// counters, and loads circuit-type services for the model's document.
        /// </summary>
        private void EditCircuitsCommonConstructor(EditCircuitsModel _model, bool allPanelsLoaded)
        {
            LoadPanelsButton = new RelayCommand((Action<object>)LoadPanels);
            RiserDiagramGraphics_Click = new RelayCommand(EndOfLineGraphics);

            model = _model;
            selectedCircuits = new List<PanelListItem>();
            SelectDefaultFirstCircuit = true;
            numberofTimesPanelsLoadedOnInit = 0;
            IgnoreClearCircuits = false;
            // Reads model.Doc, so it must come after model is assigned above.
            Circuit.CircuitTypeServices.Load(model.Doc);

            areAllPanelsLoaded = allPanelsLoaded;
        }
        public ICommand LoadPanelsButton { get; set; }

        private bool areAllPanelsLoaded { get; set; }
        /// <summary>
        /// Enabled only until LoadPanels runs, which sets areAllPanelsLoaded and raises this
        /// property's change.
        /// </summary>
        public bool LoadPanelIsButtonIsEnabled => !areAllPanelsLoaded;
        /// <summary>
        /// True as soon as any selected circuit with an electrical system is a feeder, or has at
        /// least one element that resolves to a family instance. An empty selection, or rows
        /// without a system, yield false.
        /// </summary>
        public bool InstanceEditButtonIsEnabled
        {
            get
            {
                foreach (PanelListItem i in SelectedCircuits)
                {
                    if (i.es != null)
                    {
                        // Check if this is a feeder circuit
                        if (Circuit.IsFeeder(i.es, out FamilyInstance fiFeederEquipment)) return true;

                        // Check if there are any devices assigned to this circuit.
                        foreach (Element j in Circuit.ElectricalSystem_Elements(i.es))
                        {
                            if (j == null) continue;

                            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(j);
                            if (fi == null) continue;

                            //at least one of the circuits has a device associated with it, enable the instance edit button
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        public bool PanelEditButtonIsEnabled => SelectedPanels.Count > 0;
        public bool HighlightPanelButtonIsEnabled => PanelEditButtonIsEnabled;
        public bool HighlightCircuitButtonIsEnabled => InstanceEditButtonIsEnabled;

        /// <summary>
        /// Reloads the full panel tree while keeping the current panel selection and the selected
        /// circuits. IgnoreClearCircuits is held true for the whole reload and reset at the end.
        /// </summary>
        public void LoadPanels(object obj)
        {
            IgnoreClearCircuits = true;
            // Panel ids are captured before the reload and passed to SelectPanels afterwards to
            // restore the selection.
            List<ElementId> lastSelectedPanelIDs = new List<ElementId>(SelectedPanels.Select(x => x.fi.Id));
            circuitsToLoadOnInit = new List<ElectricalSystem>();
            // Setting the counter to 1 means the next LoadCircuits sees 1, so it does not force
            // the default first-row selection, and then raises the counter to 2.
            numberofTimesPanelsLoadedOnInit = 1;
            foreach (PanelListItem i in SelectedCircuits)
            {
                if (i.es != null)
                {
                    circuitsToLoadOnInit.Add(i.es);
                }
            }

            LoadPanels();
            SelectPanels(lastSelectedPanelIDs);

            IgnoreClearCircuits = false;
            areAllPanelsLoaded = true;
            RaisePropertyChanged(nameof(LoadPanelIsButtonIsEnabled));
        }

        public EditCircuitsModel model { get; set; }

        /// <summary>
        /// Editable only when every selected panel is editable and every selected circuit that has
        /// a system is editable; rows with no system never block editing.
        /// </summary>
        public bool AllFieldsIsEnabled => (SelectedPanels.All(x => x.fi.IsEditable()) && SelectedCircuits.All(x => x.es == null || x.es.IsEditable()));
        /// <summary>
        /// For each non-editable panel, calls ForceRevitError. For each non-editable circuit, opens
        /// a transaction that writes an empty string to its LastModified parameter.
        /// </summary>
        public void ShowWorkshareWarning()
        {
            if (SelectedPanels.Any(x => !x.fi.IsEditable()))
            {
                foreach (PanelListItem i in SelectedPanels)
                {
                    if (!i.fi.IsEditable())
                    {
                        i.fi.ForceRevitError();
                    }
                }
            }
            if (SelectedCircuits.Any(x => x.es != null && !x.es.IsEditable()))
            {
                foreach (PanelListItem i in SelectedCircuits)
                {
                    if (i.es != null && !i.es.IsEditable())
                    {
                        using (Transaction t = new Transaction(i.es.Document, "Forcing Revit Error"))
                        {
                            t.Start();
                            DMUtil.SetParam(i.es, DMP.LastModified, "", true);
                            t.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the panel-button states and rebuilds the circuit grid, but only once
        /// isAfterDeferred is true.
        /// </summary>
        public override void RaisePropertyChanged_all()
        {
            if (!isAfterDeferred) return;
            
            RaisePropertyChanged(nameof(PanelEditButtonIsEnabled));
            RaisePropertyChanged(nameof(HighlightPanelButtonIsEnabled));

            LoadCircuits();
        }

        /// <summary>
        /// Rebuilds circuitsItemsSource from scratch for every selected panel, inside family-info
        /// and distribution-equipment cache scopes that are disposed on exit, including the early
        /// return.
        /// </summary>
        private void LoadCircuits()
        {
            // Clear any cached custom connector family definitions so the new family loader will include family definitions, family instances, etc.
            CustomConnectorLoadHelper.ClearFireFamilyCache();

            using (new ElementInfo.FamilyInfoCache())
            {
                using (new DistributionEquipment.Caches(true))
                {
                    IgnoreClearCircuits = true;
                    // Counter rules: with an empty restore list and a counter above 1, or with a
                    // counter above 2 in any case, the default first circuit is selected. For
                    // example, a counter of 3 always forces the default.
                    if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count < 1 && numberofTimesPanelsLoadedOnInit > 1)
                    {
                        SelectDefaultFirstCircuit = true;
                    }

                    if (numberofTimesPanelsLoadedOnInit > 2)
                    {
                        SelectDefaultFirstCircuit = true;
                    }

                    // Counts this load, so later loads fall under the rules above.
                    numberofTimesPanelsLoadedOnInit += 1;

                    circuitsItemsSource = new List<CircuitRow>();
                    bool isMultiPanelSelection = SelectedPanels.Count > 1;

                    // Pre-checkout all panels, circuits, and devices at once before the load loop.
                    PreCheckoutPanelsForLoad();

                    // If any circuit waiting to be restored has no base equipment, or belongs to a
                    // panel that is no longer selected, the whole restore list is dropped. Panels
                    // are matched by integer id value.
                    if (circuitsToLoadOnInit != null && circuitsToLoadOnInit.Count > 0)
                    {
                        if (!circuitsToLoadOnInit.All(x => x.BaseEquipment != null && SelectedPanels.Any(y => y.fi != null && y.fi.Id.GetIntValue() == x.BaseEquipment.Id.GetIntValue())))
                        {
                            circuitsToLoadOnInit = new List<ElectricalSystem>();
                        }
                    }

                    foreach (PanelListItem i in SelectedPanels)
                    {
                        // Banner rows appear only when several panels are selected. Each banner's
                        // index is the grid count before it is added, which is its position in the
                        // grid.
                        if (isMultiPanelSelection)
                        {
                            CircuitRow panelBanner = new CircuitRow
                            {
                                IsHeaderRow = true,
                                IsSpare = false,
                                PanelName = i.Name,
                                PanelElementId = PanelRowId(i),
                                index = circuitsItemsSource.Count
                            };
                            circuitsItemsSource.Add(panelBanner);
                        }

                        // A null result means the panel's circuits could not be read. Loading
                        // stops, the error flag and message are raised, and IgnoreClearCircuits is
                        // reset. Rows added so far stay in the list, but no CircuitsItemsSource
                        // change is raised.
                        if (LoadCircuitsFromPanel(i) == null)
                        {
                            ShowInternalException = true;
                            InternalCircuitErrorMessage();
                            IgnoreClearCircuits = false;
                            return;
                        }
                    }
                    ShowInternalException = false;

                    // Reordering happens before the default selection, so firstRow below indexes
                    // the reordered list.
                    AssignCircuitTypeLabelNumbers();

                    // Select the firstRow in the panel, if this is not a load panel.
                    if (circuitsToLoadOnInit == null || circuitsToLoadOnInit.Count == 0)
                    {
                        // With several panels the reorder keeps the first banner at position 0, so
                        // the first data row is at 1; a single panel has no banner and starts at
                        // 0.
                        int firstRow = 0;
                        if (isMultiPanelSelection)
                        {
                            firstRow = 1;
                        }

                        if (circuitsItemsSource.Count > 0)
                        {
                            foreach (CircuitRow row in circuitsItemsSource)
                            {
                                // Clears any earlier selection so that only the chosen first row
                                // ends up selected.
                                if (row.IsSelected) row.IsSelected = false;
                            }
                            circuitsItemsSource[firstRow].IsSelected = true;
                        }
                    }

                    RaisePropertyChanged(nameof(CircuitsItemsSource));
                    IgnoreClearCircuits = false;
                    // End loading grid from TreeList entries selected.
                }
            }
        }

        /// <summary>
        /// Reorders circuitsItemsSource so circuits appear in order of their CircuitTypeLabelNumber,
        /// grouped by CircuitTypeLabel, with all no-label circuits at the end.
        /// Header rows (panel banners) are kept in their original positions, separating the groups.
        /// CircuitTypeLabelNumber is computed to fill gaps based on existing custom numbers.
        /// </summary>
        private void AssignCircuitTypeLabelNumbers()
        {
            // Numbering uses every labeled data row with a non-negative circuit number across all
            // panels. Labels are compared case-insensitively, so "Horn" and "HORN" share one
            // number sequence.
            if (circuitsItemsSource == null) return;

            // Collect all data-row circuits that have an effective group label.
            var allCircuitsWithLabel = circuitsItemsSource
                .Where(r => !r.IsHeaderRow && r.CircuitNumber >= 0 && !string.IsNullOrEmpty(r.CircuitTypeLabel))
                .OrderBy(r => r.CircuitNumber)
                .ToList();

            // Assign CircuitTypeLabelNumber within each label group.
            // Custom circuit numbers (positive integers) keep their value.
            // Auto-numbered circuits fill the next available gap based on iteration order (top to bottom).
            foreach (var group in allCircuitsWithLabel.GroupBy(r => r.CircuitTypeLabel, StringComparer.OrdinalIgnoreCase))
            {
                // First pass: collects the custom numbers that parse as integers, so that
                // auto-numbered rows skip them.
                var usedNumbers = new HashSet<int>();
                foreach (var r in group)
                {
                    if (r.IsCustomCircuitNumber && int.TryParse(r.CustomCircuitNumber, out int n))
                    {
                        usedNumbers.Add(n);
                    }
                }

                // Example: circuits 1–4 share a label and only circuit 2 has custom "2". Circuit 1
                // gets 1, circuit 2 keeps 2, circuit 3 skips the used 2 and gets 3, and circuit 4
                // gets 4. If circuit 3 instead had custom "1", circuits 1, 2 and 4 would get 2, 3
                // and 4.
                int next = 0;
                foreach (var r in group)
                {
                    if (r.IsCustomCircuitNumber && !string.IsNullOrEmpty(r.CustomCircuitNumber))
                    {
                        // A custom number that is not an integer gets int.MaxValue, which sorts it
                        // after every numbered row with the same label.
                        r.CircuitTypeLabelNumber = int.TryParse(r.CustomCircuitNumber, out int n) ? n : int.MaxValue;
                    }
                    else
                    {
                        next++;
                        while (usedNumbers.Contains(next)) next++;
                        r.CircuitTypeLabelNumber = next;
                    }
                }
            }

            // Build sections separated by header (panel banner) rows.
            // Each section is reordered independently so circuits never cross panel boundaries.
            var reordered = new List<CircuitRow>();
            // Rows are gathered into sections between banner rows, and each section is sorted on
            // its own, so circuits stay under their own panel's banner.
            var section = new List<CircuitRow>();
            CircuitRow currentHeader = null;

            foreach (var row in circuitsItemsSource)
            {
                if (row.IsHeaderRow)
                {
                    // A section is flushed when the next banner arrives. At a leading banner with
                    // no rows before it, nothing is emitted yet.
                    if (currentHeader != null || section.Count > 0)
                    {
                        if (currentHeader != null) reordered.Add(currentHeader);
                        reordered.AddRange(SortCircuitGroup(section));
                    }
                    currentHeader = row;
                    section = new List<CircuitRow>();
                }
                else
                {
                    section.Add(row);
                }
            }

            // Flush the final section
            if (currentHeader != null) reordered.Add(currentHeader);
            // Final flush; with a single panel there is no banner, so the whole list is one
            // section.
            reordered.AddRange(SortCircuitGroup(section));

            // Resets each row's index to its new position after reordering.
            for (int i = 0; i < reordered.Count; i++)
                reordered[i].index = i;

            circuitsItemsSource = reordered;
        }

        /// <summary>
        /// Orders a list of circuit rows: labeled circuits by CircuitTypeLabelNumber (grouped by label),
        /// then no-label circuits by CircuitNumber.
        /// </summary>
        private static IEnumerable<CircuitRow> SortCircuitGroup(List<CircuitRow> group)
        {
            // Labeled rows come first, ordered by label (case-insensitive) and then by
            // CircuitTypeLabelNumber. Rows without a label follow, ordered by circuit number. LINQ
            // OrderBy is stable, so ties keep their incoming order.
            var withLabel = group
                .Where(r => !string.IsNullOrEmpty(r.CircuitTypeLabel))
                .OrderBy(r => r.CircuitTypeLabel, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.CircuitTypeLabelNumber);
            var noLabel = group
                .Where(r => string.IsNullOrEmpty(r.CircuitTypeLabel))
                .OrderBy(r => r.CircuitNumber);
            return withLabel.Concat(noLabel);
        }

        /// <summary>
        /// Appends rows directly to circuitsItemsSource and returns only the numbered rows. A
        /// maximum of 0 adds one placeholder row and returns an empty list. A maximum of 3 on an
        /// empty grid adds circuits 1, 2 and 3 at indices 0, 1 and 2.
        /// </summary>
        private List<CircuitRow> GridCircuitsFill(int _iMaxCircuits, int _iPanelId)
        {
            List<CircuitRow> crAr = new List<CircuitRow>();

            // Check if panel contains breakers, sets blank circuits, if none are found.
            if (_iMaxCircuits == 0)
            {
                CircuitRow noCircuits = new CircuitRow { Description = "Panel does not have circuits.", index = circuitsItemsSource.Count, PanelElementId = _iPanelId };
                circuitsItemsSource.Add(noCircuits);
            }
            else
            {
                for (int i = 1; i <= _iMaxCircuits; i++)
                {
                    CircuitRow tempCR = new CircuitRow { CircuitNumber = i, index = circuitsItemsSource.Count, PanelElementId = _iPanelId };
                    circuitsItemsSource.Add(tempCR);
                    crAr.Add(tempCR);
                }
            }

            return crAr;

        }

        /// <summary>
        /// Gives -1 when the list item or its family instance is missing; otherwise the instance id
        /// as an integer.
        /// </summary>
        private static int PanelRowId(PanelListItem pli)
        {
            return pli?.fi == null ? -1 : pli.fi.Id.GetIntValue();
        }
        internal bool Mcp_LoadWithoutUpdate { get; set; } = false;

        #region checkoutForLoad

        /// <summary>
        /// Helper for the "Load Circuits" methods. Determines if the current workset of the given device is not owned by another user - can checkout without permission.
        /// </summary>
        /// <param name="pli">Panel that user has selected in TreeView that should be loaded into the Circuits grid</param>
        /// <returns></returns>
        private bool CheckPanelCircuitsDevicesForWorkshareOk(PanelListItem pli)
        {
            // Returns false when the panel is missing or not editable, or when any assigned
            // circuit, or any circuit element that resolves to a family instance, is not editable.
            if (pli.fi == null) return false;
            if (!pli.fi.IsEditable()) return false;

            MEPModel mepBoard = pli.fi.MEPModel;
            List<ElectricalSystem> pCircAr = new List<ElectricalSystem>();

            // The assigned electrical systems replace the empty list created on the line above.
            pCircAr = mepBoard.GetAssignedElectricalSystems().ToList();

            foreach (ElectricalSystem ecir in pCircAr)
            {
                if (!ecir.IsEditable()) return false;
                if (ecir == null) continue;

                foreach (Element devElem in Circuit.ElectricalSystem_Elements(ecir))
                {
                    if (devElem == null) continue;
                    FamilyInstance fiDevice = DMUtil.GetFamilyInstanceFromElement(devElem);
                    // Elements that do not resolve to a family instance are skipped and never
                    // affect the result.
                    if (fiDevice == null) continue;
                    if (!devElem.IsEditable()) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pre-checkouts the selected panels, their feeders, and all downstream circuits and devices
        /// in one shot before the load loop starts. This prevents multiple checkout transactions
        /// (and popups) during the load when workshared access would otherwise be needed.
        /// </summary>
        private void PreCheckoutPanelsForLoad()
        {
            // Runs only for workshared documents, and only when the checked-out element cache
            // exists, since AddPreCheckoutId reads it.
            if (doc == null || !doc.IsWorkshared) return;
            if (DMUtil.cache_elementCheckedout == null) return;

            var elementIds = new List<ElementId>();
            // Collects, for each valid selected panel, the panel itself, its feeders, each
            // assigned circuit, each element on that circuit, and each device traced along the
            // circuit.
            foreach (PanelListItem pli in SelectedPanels)
            {
                FamilyInstance panel = pli.fi;
                if (panel == null || !panel.IsValidObject) continue;

                AddPreCheckoutId(elementIds, panel.Id);
                IList<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                foreach (ElectricalSystem feeder in feeders)
                    if (feeder != null) AddPreCheckoutId(elementIds, feeder.Id);

                MEPModel mepBoard = panel.MEPModel;
                if (mepBoard == null) continue;

                foreach (ElectricalSystem ecir in mepBoard.GetAssignedElectricalSystems())
                {
                    if (ecir == null) continue;
                    AddPreCheckoutId(elementIds, ecir.Id);
                    foreach (Element devElem in Circuit.ElectricalSystem_Elements(ecir))
                        if (devElem != null) AddPreCheckoutId(elementIds, devElem.Id);

                    // A fresh dictionary is passed by reference for each circuit; its contents are
                    // not read afterwards.
                    var dictARCddDevices = new Dictionary<int, int>();
                    foreach (FamilyInstance fi in Circuit.TraceDevicesOnCircuitSingleList(ecir, ref dictARCddDevices))
                        if (fi != null) AddPreCheckoutId(elementIds, fi.Id);
                }
            }

            // All collected ids are checked out in a single call, and no call is made when every
            // id was already cached or none were found.
            if (elementIds.Count > 0)
                DMUtil.CheckoutElements(doc, elementIds);
        }

        private static void AddPreCheckoutId(List<ElementId> ids, ElementId id)
        {
            // Skips null and invalid ids, as well as ids whose integer value is already a key in
            // the checked-out cache.
            if (id == null || id == ElementId.InvalidElementId) return;
            if (DMUtil.cache_elementCheckedout != null && DMUtil.cache_elementCheckedout.ContainsKey(id.GetIntValue())) return;
            ids.Add(id);
        }

        #endregion
    }
}
