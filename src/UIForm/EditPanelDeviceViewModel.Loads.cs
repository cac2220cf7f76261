/*
 * Lets the panel edit form show and change each selected panel's circuit class, whether the panel
 * name goes into addresses, and a grid of fire loads, for one panel or several at once. Each
 * choice property builds its list from the number stored on every selected panel, puts Varies in
 * when the panels disagree, and passes the picked value to SaveField, whose save callback writes
 * the number back through the panel's DMElementInfo. RefreshPanelLoads groups the stored loads by
 * name into rows whose PerTypeLoads hold one load per panel. New, edited, reordered and deleted
 * rows are written back through SavePanelLoadRow and DeletePanelLoadRow inside Revit transactions,
 * and they rely on a load's place in PerTypeLoads matching its panel's place in SelectedPanels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Turns the stored circuit-class number into the text shown in the list: 4 gives
        /// sUseProjectOptions, 30 gives "A" and 31 gives "B". Any other number, including the -1
        /// that CircuitClassSave writes for the family-default entry, reads as "Default".
        /// </summary>
        private string GetCircuitClassFromInfo(PanelListItem pli)
        {
            DMElementInfo _data = GetPanelInfo(pli);
            int iCC = _data.GetInt(PanelFields.iCircuitClass);
            if (iCC == 4) return sUseProjectOptions;
            else if (iCC == 30) return "A";
            else if (iCC == 31) return "B";
            else return "Default";
        }
        /// <summary>
        /// The getter also sets CircuitClassSelectedItem, so reading the list refreshes the current
        /// choice as well.
        /// </summary>
        public List<string> CircuitClassItemSource
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return null;

                // The flag stays raised while CircuitClassSelectedItem is assigned below, because
                // that setter calls SaveField. It is cleared just before the list is returned.
                IgnoreSave_UpdatingField = true;

                var sFamilyDefault = GetFamilyDefaultCircuitClass(FirstSelectedPanelListItem);
                // If any selected panel's family default differs from the first panel's, the
                // family-default entry is built from Varies rather than from one panel's value.
                if (!SelectedPanels.All(x => GetFamilyDefaultCircuitClass(x) == sFamilyDefault))
                {
                    sFamilyDefault = EditMultiUtil.Varies;
                }
                sFamilyDefault = ElementInfo.DMFamily.FamilyDefault(sFamilyDefault);
                List<string> returnValues = new() { sFamilyDefault, sUseProjectOptions, "A", "B" };

                var sCircuitClass = GetCircuitClassFromInfo(FirstSelectedPanelListItem);
                // When the panels disagree, Varies goes at the top of the list and becomes the
                // selected item. For example, if panel one reads "A" and panel two reads "B", the
                // list starts with Varies and Varies is selected.
                if (!SelectedPanels.All(x => GetCircuitClassFromInfo(x) == sCircuitClass))
                {
                    returnValues.Insert(0, EditMultiUtil.Varies);
                    sCircuitClass = EditMultiUtil.Varies;
                }
                // A stored "Default" is shown as the family-default entry so that the selected
                // item matches a list entry.
                if (sCircuitClass == "Default")
                {
                    sCircuitClass = sFamilyDefault;
                }
                CircuitClassSelectedItem = sCircuitClass;

                IgnoreSave_UpdatingField = false;
                return returnValues;
            }
        }
        public string CircuitClassSelectedItem
        {
            get
            {
                return _circuitClasselectedItem;
            }
            set
            {
                _circuitClasselectedItem = value;
                SaveField(CircuitClassSave, value);
                RaisePropertyChanged(nameof(CircuitClassSelectedItem));
            }
        }
        private void CircuitClassInitValue(PanelListItem pli)
        {
            // Init PanelState holding the initial values of selected panel values.
            InitPanelState_Add(pli.fi, CircuitClassSave, GetCircuitClassFromInfo(pli));
        }
        /// <summary>
        /// Converts the picked text back into its stored number. Any text other than
        /// sUseProjectOptions, "A" or "B" stores -1.
        /// </summary>
        private void CircuitClassSave(PanelListItem pli, string value)
        {
            DMElementInfo _data = GetPanelInfo(pli);

            int iSaveDefValue = -1;
            if (value == sUseProjectOptions)
            {
                iSaveDefValue = 4;
            }
            if (value == "A") iSaveDefValue = 30;
            if (value == "B") iSaveDefValue = 31;

            _data.SetInt(PanelFields.iCircuitClass, iSaveDefValue);
            _data.SaveDuringTransaction();

            // Removes this panel's cached info after the save, so the next GetPanelInfo call reads
            // it again.
            RemovePanelInfo(pli);
        }

        #region IncludePanelNameInAddress
        private string GetIncludePanelNameInAddressDefault()
        {
            return "Default (" + sUseProjectOptions + ")";
        }
        /// <summary>
        /// A missing value reads as -1, so panels that were never set show "Default", the same as
        /// any number other than 1 or 2.
        /// </summary>
        private string GetIncludePanelNameInAddressDisplayString(PanelListItem pli)
        {
            int iIncludePanelNameInAddress = GetPanelInfo(pli).GetInt(PanelFields.iIncludePanelNameInAddress, -1);

            if (iIncludePanelNameInAddress == 1)
            {
                return "Yes";
            }
            else if (iIncludePanelNameInAddress == 2)
            {
                return "No";
            }
            else return "Default";
        }
        public List<string> IncludePanelNameInAddressItemSource
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return null;

                IgnoreSave_UpdatingField = true;

                List<string> returnValues = new() { GetIncludePanelNameInAddressDefault(), "Yes", "No" };
                var sIncludePanelNameInAddress = GetIncludePanelNameInAddressDisplayString(FirstSelectedPanelListItem);
                // The chosen item is one shared value only when every selected panel shows the
                // same text. Otherwise Varies is added at the top and selected.
                if (SelectedPanels.All(x => GetIncludePanelNameInAddressDisplayString(x) == sIncludePanelNameInAddress))
                {
                    if (sIncludePanelNameInAddress == "Default")
                    {
                        // A shared "Default" is shown as the first list entry, the "Default (…)"
                        // text, because plain "Default" is not in the list.
                        IncludePanelNameInAddressSelectedItem = returnValues[0]; // Direct from panel address user option
                    }
                    else
                    {
                        IncludePanelNameInAddressSelectedItem = sIncludePanelNameInAddress;
                    }
                }
                else
                {
                    returnValues.Insert(0, EditMultiUtil.Varies);
                    IncludePanelNameInAddressSelectedItem = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return returnValues;
            }
        }
        public string IncludePanelNameInAddressSelectedItem
        {
            get
            {
                return _includePanelNameInAddressSelectedItem;
            }
            set
            {
                _includePanelNameInAddressSelectedItem = value;
                SaveField(IncludePanelNameInAddressSave, value);
                RaisePropertyChanged(nameof(IncludePanelNameInAddressSelectedItem));
            }
        }
        private void IncludePanelNameInAddressInitValue(PanelListItem pli)
        {
            // Init PanelState holding the initial values of selected panel address.
            InitPanelState_Add(pli.fi, IncludePanelNameInAddressSave, GetIncludePanelNameInAddressDisplayString(pli));
        }
        /// <summary>
        /// "Yes" stores 1 and "No" stores 2. Any other text, including the "Default (…)" entry,
        /// stores -1, which GetIncludePanelNameInAddressDisplayString reads back as "Default".
        /// </summary>
        private void IncludePanelNameInAddressSave(PanelListItem pli, string value)
        {
            DMElementInfo _data = GetPanelInfo(pli);

            int iSaveDefValue = -1;
            if (value == "Yes")
            {
                iSaveDefValue = 1;
            }
            else if (value == "No")
            {
                iSaveDefValue = 2;
            }
            _data.SetInt(PanelFields.iIncludePanelNameInAddress, iSaveDefValue);
            _data.SaveDuringTransaction();

            RemovePanelInfo(pli);
        }
        #endregion
        /// <summary>
        /// Writes every edited grid row inside one transaction. Rows that are not dirty are
        /// skipped, and an empty or missing grid opens no transaction at all.
        /// </summary>
        public void SaveDirtyLoads()
        {
            if (PanelLoadsSource == null || PanelLoadsSource.Count == 0) return;

            using (Transaction transaction = new(model.Doc, "Family Edit: Save All Loads"))
            {
                transaction.Start();

                foreach (var row in PanelLoadsSource)
                {
                    if (!row.IsDirty) continue;
                    SavePanelLoadRow(row);
                }

                transaction.Commit();
            }
        }

        public ICommand CmdDeletePanelLoad
        {
            get
            {
                if (_cmdDeletePanelLoad == null)
                {
                    _cmdDeletePanelLoad = new RelayCommand(p => DoDeletePanelLoad());
                }
                return _cmdDeletePanelLoad;
            }
        }
        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        private void DoDeletePanelLoad()
        {
            if (SelectedPanelLoad != null)
            {
                DeletePanelLoadRow(SelectedPanelLoad);
            }
        }

        /// <summary>
        /// Removes the row's stored load keys from every selected panel in one transaction, then
        /// removes the row from the grid and selects the first remaining row, or null if none
        /// remain.
        /// </summary>
        public void DeletePanelLoadRow(LoadModel row)
        {
            if (row == null || SelectedPanels == null) return;

            using (Transaction transaction = new(model.Doc, "Family Edit: Delete Load"))
            {
                transaction.Start();
                int iPanel = 0;
                foreach (var pli in SelectedPanels)
                {
                    DMElementInfo _data = GetPanelInfo(pli);
                    // Each panel's own load sits at the panel's position in PerTypeLoads.
                    var panelLoads = row.PerTypeLoads.Count == SelectedPanels.Count ? row.PerTypeLoads.Skip(iPanel).Take(1) : row.PerTypeLoads;
                    // The counter moves forward before the null check, so skipping a panel that
                    // has no info does not shift the later panels onto the wrong loads.
                    iPanel++;

                    if (_data == null) continue;

                    foreach (var load in panelLoads)
                    {
                        // A negative index means the load was never given storage in this panel,
                        // so there are no keys to remove.
                        if (load.IndexLoad < 0) continue;
                        string sKey = DMInstanceLoad.GetFireKey(load.IndexLoad, "Name");
                        _data.RemoveString(sKey);
                        sKey = DMInstanceLoad.GetFireKey(load.IndexLoad, "Standby");
                        _data.RemoveDouble(sKey);
                        sKey = DMInstanceLoad.GetFireKey(load.IndexLoad, "Alarm");
                        _data.RemoveDouble(sKey);
                        sKey = DMInstanceLoad.GetFireKey(load.IndexLoad, "Quantity");
                        _data.RemoveInt(sKey);
                        sKey = DMInstanceLoad.GetFireKey(load.IndexLoad, "Order");
                        _data.RemoveInt(sKey);
                    }
                    _data.SaveDuringTransaction(); // update storage element
                    _data = null;
                }
                transaction.Commit();

            }

            PanelLoadsSource?.Remove(row);
            SelectedPanelLoad = PanelLoadsSource?.FirstOrDefault();
        }

        #region NewPanelLoad
        public ICommand CmdNewPanelLoad
        {
            get
            {
                if (_cmdNewPanelLoad == null)
                {
                    _cmdNewPanelLoad = new RelayCommand(p => GridNewPanelLoad());
                }
                return _cmdNewPanelLoad;
            }
        }

        /// <summary>
        /// Adds a blank load row, saves it to every selected panel, appends it to the grid and
        /// selects it.
        /// </summary>
        public void GridNewPanelLoad()
        {
            if (PanelLoadsSource == null) PanelLoadsSource = new ObservableCollection<LoadModel>();

            string newLoadName = "New Load";
            int suffix = 1;
            // Finds the first free name. If "New Load" and "New Load 1" already exist, the loop
            // tries "New Load 1" and then takes "New Load 2".
            while (PanelLoadsSource.Any(x => x.Name == newLoadName))
            {
                newLoadName = $"New Load {suffix++}";
            }

            LoadModel newRow = new LoadModel(
                name: newLoadName,
                alarmLoad: 0.0,
                standbyLoad: 0.0,
                iLoad: -1,
                iType: -1,
                quantity: 0,
                storedLoadUnitType: DMUnitType.AMPERES
            );
            newRow.DisplayUnitType = DisplayLoadType;

            // One per-type load per selected panel. Each starts with IndexLoad -1, so
            // SavePanelLoadRow assigns it a storage index in its own panel.
            int perTypeCount = Math.Max(1, SelectedPanels?.Count ?? 0);
            for (int i = 0; i < perTypeCount; i++)
            {
            LoadModel newPerTypeRow = new LoadModel(
                name: newLoadName,
                alarmLoad: 0.0,
                standbyLoad: 0.0,
                iLoad: -1,
                iType: -1,
                quantity: 0,
                storedLoadUnitType: DMUnitType.AMPERES)
            {
                IndexLoad = -1,
                DisplayUnitType = DisplayLoadType
            };
            // Clears the dirty state, so the new per-type loads start out unchanged.
            newPerTypeRow.AcceptChanges();
            newRow.PerTypeLoads.Add(newPerTypeRow);
            }

            newRow.NameChanged += OnPanelRowNameChanged;
            // Order is set to the row count before the row is added, which places the new row
            // last.
            newRow.Order = PanelLoadsSource?.Count ?? 0;

            // Saving before the row is added assigns each per-type load a storage index. If
            // SelectedPanels is null, the save returns early and the indexes stay at -1.
            SavePanelLoadRow(newRow);

            PanelLoadsSource?.Add(newRow);
            SelectedPanelLoad = newRow;
        }
        #endregion

        #region MoveUpDownCmd
        public ICommand CmdMoveUpPanelLoad
        {
            get
            {
                if (_cmdMoveUp == null) _cmdMoveUp = new RelayCommand(params2 => DoMoveUp(), c => CanMoveUp());
                return _cmdMoveUp;
            }
        }
        /// <summary>
        /// Moving is turned off when several panels are selected, since SavePanelLoadRow writes
        /// Order only for a single panel. It is also off for the first row.
        /// </summary>
        private bool CanMoveUp()
        {
            return !HasSelectedMultiple && SelectedPanelLoad != null 
                && PanelLoadsSource != null && PanelLoadsSource.IndexOf(SelectedPanelLoad) > 0;
        }
        private void DoMoveUp()
        {
            if (SelectedPanelLoad == null || PanelLoadsSource == null) return;

            int idx = PanelLoadsSource.IndexOf(SelectedPanelLoad);
            if (idx <= 0) return;

            PanelLoadsSource.Move(idx, idx - 1);
            // Raised so the view can follow the selected row after the move.
            RaisePropertyChanged(nameof(SelectedPanelLoad));

            UpdateOrder();
        }

        public ICommand CmdMoveDownPanelLoad
        {
            get
            {
                if (_cmdMoveDown == null) _cmdMoveDown = new RelayCommand(o => DoMoveDown(), c => CanMoveDown());
                return _cmdMoveDown;
            }
        }
        /// <summary>
        /// Turned off when several panels are selected and for the last row.
        /// </summary>
        private bool CanMoveDown()
        {
            return !HasSelectedMultiple && SelectedPanelLoad != null
                && PanelLoadsSource != null && PanelLoadsSource.IndexOf(SelectedPanelLoad) < PanelLoadsSource.Count - 1;
        }
        private void DoMoveDown()
        {
            if (SelectedPanelLoad == null || PanelLoadsSource == null) return;

            int idx = PanelLoadsSource.IndexOf(SelectedPanelLoad);
            if (idx < 0 || idx >= PanelLoadsSource.Count - 1) return;

            PanelLoadsSource.Move(idx, idx + 1);
            RaisePropertyChanged(nameof(SelectedPanelLoad));

            UpdateOrder();
        }
        /// <summary>
        /// Renumbers every row's Order to match its grid position, from 0 upward. This changes only
        /// the in-memory rows and writes nothing to storage.
        /// </summary>
        private void UpdateOrder()
        {
            if (PanelLoadsSource != null && PanelLoadsSource.Count > 0)
            {
                foreach (var row in PanelLoadsSource)
                {
                    row.Order = PanelLoadsSource.IndexOf(row);
                }
            }
        }
        #endregion

        #region SavePanelLoadRow
        /// <summary>
        /// Copies the row's values into each per-type load and writes the load keys on each
        /// selected panel. A row that is null or has a blank name, or an empty SelectedPanels,
        /// writes nothing.
        /// </summary>
        public void SavePanelLoadRow(LoadModel row)
        {
            if (!(row != null && !string.IsNullOrWhiteSpace(row.Name)) || SelectedPanels == null)
            {
                return;
            }

            using (Transaction transaction = new(model.Doc, "Panel Edit: Save Load"))
            {
                // Records whether this call opened the transaction. The commit at the end runs
                // only when it did.
                bool hadStarted = transaction.StartIfModifiable(model.Doc);

                int iPanel = 0;
                foreach (var pli in SelectedPanels)
                {
                    DMElementInfo _data = GetPanelInfo(pli);
                    // Each panel's own load sits at the panel's position in PerTypeLoads.
                    var panelLoads = row.PerTypeLoads.Count == SelectedPanels.Count ? row.PerTypeLoads.Skip(iPanel).Take(1) : row.PerTypeLoads;
                    iPanel++;

                    if (_data == null) continue;

                    foreach (var load in panelLoads)
                    {
                        if (load.IndexLoad < 0)
                        {
                            // A load that has no index yet takes the next free index in this
                            // panel's storage. This is how new rows get their keys.
                            load.IndexLoad = DMInstanceLoad.GetNextAvailableFireIndex(_data);
                        }

                        load.Quantity = row.Quantity;
                        load.Name = row.Name;
                        load.Order = row.Order;
                        load.StandbyLoad = row.StandbyLoad;
                        load.AlarmLoad = row.AlarmLoad;
                        _data.SetString(load.GetFireInstanceKeyPrefix("Name"), load.Name);
                        // A value that varies across panels is null on the row and is stored as 0
                        // here.
                        _data.SetDouble(load.GetFireInstanceKeyPrefix("Standby"), load.StandbyLoad ?? 0.0);
                        _data.SetDouble(load.GetFireInstanceKeyPrefix("Alarm"), load.AlarmLoad ?? 0.0);
                        _data.SetInt(load.GetFireInstanceKeyPrefix("Quantity"), load.Quantity ?? 0);
                        // Order is written only for a single panel with a set order. A grouped
                        // Order of -1 means the panels disagree, and it is never written.
                        if (load.Order >= 0 && !HasSelectedMultiple)
                        {
                            _data.SetInt(load.GetFireInstanceKeyPrefix("Order"), load.Order);
                        }
                        // Marks the load as saved once its keys are written.
                        load.AcceptChanges();
                    }
                    _data?.SaveDuringTransaction(); // update storage element
                    RemovePanelInfo(pli);
                }

                if (hadStarted) transaction.CommitIfStarted(model.Doc, true);
            }
        }
        #endregion

        public bool HasSelectedMultiple => SelectedPanels != null && SelectedPanels.Count > 1;

        public LoadModel SelectedPanelLoad
        {
            get => _selectedPanelLoad;
            set
            {
                _selectedPanelLoad = value;
                RaisePropertyChanged(nameof(SelectedPanelLoad));
            }
        }

        public ObservableCollection<LoadModel> PanelLoadsSource
        {
            get => _panelLoadsSource;
            set
            {
                _panelLoadsSource = value;
                RaisePropertyChanged(nameof(PanelLoadsSource));
            }
        }

        public bool HasHiddenRows
        {
            get => _hasHiddenRows;
            private set
            {
                if (_hasHiddenRows != value)
                {
                    _hasHiddenRows = value;
                    RaisePropertyChanged(nameof(HasHiddenRows));
                }
            }
        }

        public int HiddenRowsCount
        {
            get => _hiddenRowsCount;
            private set
            {
                if (_hiddenRowsCount != value)
                {
                    _hiddenRowsCount = value;
                    RaisePropertyChanged(nameof(HiddenRowsCount));
                }
            }
        }


        /// <summary>
        /// Rebuilds the grid from the loads stored on each selected panel. If the form is not
        /// loaded or nothing is selected, the grid is set to null.
        /// </summary>
        private void RefreshPanelLoads()
        {
            if (!IsWPFLoaded || SelectedPanels == null || SelectedPanels.Count == 0)
            {
                PanelLoadsSource = null;
                return;
            }

            IgnoreSave_UpdatingField = true;
            _panelLoadsAll = new();
            int hiddenCount = 0;
            ObservableCollection<LoadModel> finalObservable = new ObservableCollection<LoadModel>();

            // Loads are collected panel by panel in SelectedPanels order, so when each panel has
            // one load of a name, position i in the group belongs to panel i. SavePanelLoadRow and
            // DeletePanelLoadRow depend on this order.
            foreach (var pli in SelectedPanels)
            {
                DMElementInfo _data = GetPanelInfo(pli);

                var fireLoadsForPanel = DMInstanceLoad.GetFirePanelLoads(_data);
                foreach (var load in fireLoadsForPanel)
                {
                    if (!_panelLoadsAll.ContainsKey(load.Name)) _panelLoadsAll[load.Name] = new();
                    _panelLoadsAll[load.Name].Add(load);
                }
            }

            foreach (var kvp in _panelLoadsAll)
            {
                // Only names found exactly once per selected panel become rows. With three panels
                // and "Horn" found on two of them, the count is 2, not 3, so "Horn" is hidden and
                // hiddenCount goes up by one.
                if (kvp.Value.Count != SelectedPanels.Count)
                {
                    hiddenCount++;
                    continue;
                }

                var first = kvp.Value[0];
                LoadModel groupedLoad = new LoadModel(
                    name: first.Name,
                    alarmLoad: 0.0,
                    standbyLoad: 0.0,
                    iLoad: -1,
                    iType: -1,
                    quantity: 0,
                    storedLoadUnitType: DMUnitType.AMPERES
                )
                {
                    StandbyLoad = kvp.Value.All(x => x.StandbyLoad == first.StandbyLoad) ? first.StandbyLoad : null,
                    AlarmLoad = kvp.Value.All(x => x.AlarmLoad == first.AlarmLoad) ? first.AlarmLoad : null,
                    Quantity = kvp.Value.All(x => x.Quantity == first.Quantity) ? first.Quantity : null,
                    Order = kvp.Value.All(x => x.Order == first.Order) ? first.Order : -1,
                    PerTypeLoads = kvp.Value,
                    DisplayUnitType = DisplayLoadType
                };

                groupedLoad.NameChanged += OnPanelRowNameChanged;

                // The row starts out clean, so only later edits make it dirty for SaveDirtyLoads.
                groupedLoad.AcceptChanges();
                finalObservable.Add(groupedLoad);
            }

            if (finalObservable.Count > 0)
            {
                using var comparer = new DMUtil.NaturalComparer();
                // Rows with a set Order come first in that order. Rows with -1 go last, and ties
                // are sorted by name using natural ordering.
                var sortedList = finalObservable
                    .OrderBy(x => x.Order < 0 ? int.MaxValue : x.Order)
                    .ThenBy(x => (object)x.Name, comparer)
                    .ToList();
                finalObservable = new ObservableCollection<LoadModel>(sortedList);
                SelectedPanelLoad = finalObservable.FirstOrDefault();
            }
            else
            {
                SelectedPanelLoad = null;
            }

            HiddenRowsCount = hiddenCount;
            HasHiddenRows = hiddenCount > 0;
            PanelLoadsSource = finalObservable;

            IgnoreSave_UpdatingField = false;
        }
        /// <summary>
        /// When a renamed row's name matches another row's name, ignoring case, the name is
        /// replaced with the result of EnsureUniqueName. That call is given every current name,
        /// including the changed row's own name.
        /// </summary>
        private void OnPanelRowNameChanged(LoadModel changedRow, string newName)
        {
            bool hasDuplicate = PanelLoadsSource.Any(x => x != changedRow && x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));

            if (hasDuplicate)
            {
                changedRow.Name = DMUtil.EnsureUniqueName(newName, PanelLoadsSource.Select(x => x.Name).ToList(), 1);
            }
        }
        #region FamilyLoads
        public string AlarmLoadLabel
        {
            get
            {
                return _alarmLoadLabel;
            }
            set
            {
                _alarmLoadLabel = value;
                RaisePropertyChanged(nameof(AlarmLoadLabel));
            }
        }

        public string StandbyLoadLabel
        {
            get
            {
                return _standbyLoadLabel;
            }
            set
            {
                _standbyLoadLabel = value;
                RaisePropertyChanged(nameof(StandbyLoadLabel));
            }
        }

        /// <summary>
        /// False when the family load list is null or empty.
        /// </summary>
        public bool FamilyLoadsAreVisible => _familyLoadsSource?.Count > 0;

        /// <summary>
        /// Writes only the quantity, under the family key prefix, to each selected panel. Unlike
        /// SavePanelLoadRow, every panel goes through all of the per-type loads, and loads with a
        /// negative IndexType are skipped.
        /// </summary>
        public void SaveFamilyLoadRow(LoadModel row)
        {
            if (!(row != null && !string.IsNullOrWhiteSpace(row.Name)) || SelectedPanels == null) return;

            using (Transaction transaction = new(model.Doc, "Panel Edit: Save Family Load"))
            {
                bool hadStarted = transaction.StartIfModifiable(model.Doc);

                foreach (var pli in SelectedPanels)
                {
                    DMElementInfo _data = GetPanelInfo(pli);

                    if (_data == null) continue;

                    foreach (var load in row.PerTypeLoads)
                    {
                        if (load.IndexType < 0) continue;

                        load.Quantity = row.Quantity;

                        _data.SetInt(load.GetFireFamilyKeyPrefix("Quantity"), load.Quantity ?? 0);
                    }
                    _data?.SaveDuringTransaction(); // update storage element
                    RemovePanelInfo(pli);
                }

                // Commits only if this call opened the transaction.
                if (hadStarted) transaction.CommitIfStarted(model.Doc, true);
            }
        }

        public LoadModel SelectedFamilyLoad
        {
            get => _selectedFamilyLoad;
            set
            {
                _selectedFamilyLoad = value;
                RaisePropertyChanged(nameof(SelectedFamilyLoad));
            }
        }

        public ObservableCollection<LoadModel> FamilyLoadsSource
        {
            get => _familyLoadsSource;
            set
            {
                _familyLoadsSource = value;
                RaisePropertyChanged(nameof(FamilyLoadsSource));
            }
        }
        #endregion
    }
}
