/*
 * Reads and writes per-circuit settings for a multi-circuit edit form: description, voltage drop,
 * wire size, circuit length, building angle and make-up length. Most display getters take the
 * first selected circuit's value and return EditMultiUtil.Varies when any selected circuit
 * differs, so one bound field can show either a shared value or a mixed state. Setters go through
 * WithUpdates and SaveField with a per-circuit save callback, and the InitValue methods record
 * each circuit's starting value with InitCircuitState_Add. Changes reach the model inside Revit
 * transactions or through SaveDuringTransaction, and RaisePropertyChanged calls then refresh
 * dependent bindings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;
using Shared = ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {

        #region Description

        /// <summary>
        /// Writes the description into LoadName for each selected circuit inside one transaction,
        /// then copies it into the matching grid rows. A circuit is skipped when it has no system,
        /// is not editable, has no row object or is a spare. The row pass runs its own checks on
        /// the row's spare and header flags.
        /// </summary>
        private void SetDescriptionText(string value)
        {
            // The transaction name carries the new text, so setting "Lighting" records "Circuit
            // Edit: Lighting" in the undo list.
            using (var transaction = new Transaction(doc, "Circuit Edit: " + value))
            {
                transaction.Start();

                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (pli.es == null) continue;
                    if (!pli.es.IsEditable()) continue;
                    if (pli.ExtraDataObject == null) continue;
                    if (IsSpare(pli)) continue;

                    pli.es.LoadName = value;
                }
                transaction.Commit();
            }

            // Raised after the commit so the bound field reads the committed LoadName values.
            RaisePropertyChanged("DescriptionText");

            // Header rows and spare rows keep their own text; every other row gets the new value.
            SelectedCircuits.ForEach(x =>
            {
                if (x.ExtraDataObject == null) return;
                CircuitRow row = x.ExtraDataObject as CircuitRow;
                if (row == null) return;
                if (row.IsSpare) return;
                if (row.IsHeaderRow) return;
                row.Description = value;
            });
        }

        /// <summary>
        /// Grid-edit path for the description. It does not test IsSpare and never touches
        /// CircuitRow objects, so spare circuits also get the new LoadName. That is also why
        /// SpareDescriptionReplacementText is re-notified along with DescriptionText.
        /// </summary>
        private void SetDescriptionTextFromDataGrid(string value)
        {
            using (var transaction = new Transaction(doc, "Circuit Edit: " + value))
            {
                transaction.Start();

                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (pli.es == null) continue;
                    if (!pli.es.IsEditable()) continue;
                    if (pli.ExtraDataObject == null) continue;

                    if (pli == null) continue;
                    if (pli.es == null) continue;
                    if (pli.ExtraDataObject == null) continue;

                    pli.es.LoadName = value;
                }
                transaction.Commit();
            }
            RaisePropertyChanged("DescriptionText");
            RaisePropertyChanged("SpareDescriptionReplacementText");
        }

        /// <summary>
        /// Returns "" when nothing is selected. Otherwise it returns the first circuit's
        /// description, or Varies when any selected circuit differs. For example, "Lights",
        /// "Lights" gives "Lights", and adding "Pumps" gives Varies.
        /// </summary>
        private string GetDescriptionText()
        {
            if (FirstSelectedPanelListItem == null) return "";

            string description = GetCircuitDescription(FirstSelectedPanelListItem);

            if (!SelectedCircuits.All(x => GetCircuitDescription(x) == description))
            {
                description = EditMultiUtil.Varies;
            }

            return description;
        }

        #endregion Description

        #region Voltage Drop

        /// <summary>
        /// Hidden as soon as any selected circuit is a space, because spaces show no voltage-drop
        /// value.
        /// </summary>
        public bool VoltageDropIsVisible => !AnySelectedCircuitsAreSpaces;

        /// <summary>
        /// Returns "" for spares, spaces, spare-typed circuits and circuits with no info object.
        /// Otherwise it formats the stored drop with up to two decimals, so 3.456 becomes "3.46"
        /// and 2.0 becomes "2".
        /// </summary>
        private string GetVoltageDrop(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare) return "";

            DMElementInfo info = GetCircuitInfo(pli);

            string value = "";
            if (info != null)
            {
                value = info.GetDouble(CircuitFields.dVoltageDrop).ToString("0.##");
            }

            return value;
        }

        /// <summary>
        /// Same guards and formatting as GetVoltageDrop, but reads the stored end-of-line voltage,
        /// so 117.994 becomes "117.99".
        /// </summary>
        private string GetEndOfLineVoltage(PanelListItem pli)
        {

            if (IsSpare(pli)) return "";
            if (pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare) return "";

            DMElementInfo info = GetCircuitInfo(pli);

            string value = "";
            if (info != null)
            {
                value = info.GetDouble(CircuitFields.dEndOfLineVoltage).ToString("0.##");
            }

            return value;

        }

        /// <summary>
        /// Prefers the text already placed in the grid row by UpdateVoltageDrop, which may be "Not
        /// Calculated". It reads the stored info only when no row is found for the circuit.
        /// </summary>
        private string GetEndOfLineVoltageFromRow(PanelListItem pli)
        {

            if (pli == null) return "";
            CircuitRow row = FindRow(pli.es);
            if (row != null)
            {
                return row.EndOfLineVoltage;
            }
            return GetEndOfLineVoltage(pli);

        }

        public string VoltageDropText => GetVoltageDropText();

        /// <summary>
        /// Compares end-of-line voltage text across the selection, taking row text first. It
        /// returns Varies on any mismatch and "" with no selection.
        /// </summary>
        private string GetVoltageDropText()
        {
            if (FirstSelectedPanelListItem == null) return "";

            string voltageDrop = GetEndOfLineVoltageFromRow(FirstSelectedPanelListItem);

            if (!SelectedCircuits.All(x => GetEndOfLineVoltageFromRow(x) == voltageDrop))
            {
                voltageDrop = EditMultiUtil.Varies;
            }

            return voltageDrop;
        }

        /// <summary>
        /// Caches the starting voltage per panel ElementId in _startingVoltageCache. The first
        /// computed value for an id is returned for every later call with that id. A null panel
        /// returns 0 and adds no cache entry.
        /// </summary>
        private double GetStartingVoltageCache(FamilyInstance panel)
        {
            if (panel == null) return 0;

            var id = panel.Id;
            if (_startingVoltageCache.TryGetValue(id, out var cached))
                return cached;

            double computed = VoltageDrop.GetStartingVoltageFromInstance(panel);
            _startingVoltageCache[id] = computed;
            return computed;
        }

        /// <summary>
        /// Runs DistributionEquipment.UpdateCircuit for each selected non-spare circuit whose
        /// circuit and base equipment are both editable. All updates happen inside one transaction,
        /// so they commit or fail together.
        /// </summary>
        private void UpdateCircuits()
        {
            using (var transaction = new Transaction(doc, "Update circuit"))
            {
                transaction.Start();
                foreach (PanelListItem pli in selectedCircuits)
                {
                    if (IsSpare(pli)) continue;
                    if (!pli.es.BaseEquipment.IsEditable()) continue;
                    if (!pli.es.IsEditable()) continue;

                    DistributionEquipment.UpdateCircuit(pli.es);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Recalculates voltage drop for each editable, non-spare selected circuit and writes load,
        /// end-of-line voltage and drop text into its grid row. Afterwards it raises
        /// VoltageDropText and WireSizeLabelText so the summary fields re-read the new results.
        /// </summary>
        private void UpdateVoltageDrop()
        {
            using (var transaction = new Transaction(doc, "Update circuit"))
            {
                transaction.Start();
                foreach (PanelListItem pli in selectedCircuits)
                {
                    if (IsSpare(pli)) continue;
                    if (!pli.es.BaseEquipment.IsEditable()) continue;
                    if (!pli.es.IsEditable()) continue;

                    VoltageDrop.CalculateReturn vd = VoltageDrop.Calculate(pli.es);

                    // Runs after each circuit's calculation and before its row is filled. Later
                    // GetCircuitInfo calls therefore do not reuse info read before this
                    // calculation.
                    ClearCircuitInfoCache();
                    if (pli.ExtraDataObject != null && pli.ExtraDataObject is CircuitRow)
                    {
                        CircuitRow row = pli?.ExtraDataObject as CircuitRow;
                        if (row == null) continue;

                        // The load comes from the last entry of rowData, scaled by UnitMultiplier,
                        // and is shown with up to four decimals: 12.5 × 1 gives "12.5". Last()
                        // throws if rowData is empty.
                        double load = vd.rowData.Last().Load * UnitMultiplier;

                        // When the drop can be calculated, the row shows the lowest end-of-line
                        // voltage and the summed drop, each with up to two decimals.
                        if (vd.CanCalculateVoltageDrop)
                        {
                            row.LoadAmps = $"{load:0.####}";  	
                            row.EndOfLineVoltage = vd.MinEndOfLineVoltage().ToString("0.##");
                            row.VoltageDrop = vd.SumVoltageDrop().ToString("0.##");
                        }
                        else
                        {
                            // When the drop cannot be calculated, a load of zero or more is still
                            // shown. A negative load is shown as "Not Calculated", and the drop
                            // column is set to "-".
                            if (load >= 0)
                            {
                                row.LoadAmps = $"{load:0.####}";
                            }
                            else
                            {
                                row.LoadAmps = "Not Calculated";
                            }
                            row.EndOfLineVoltage = "Not Calculated";
                            row.VoltageDrop = "-";

                        }

                    }
                }
                transaction.Commit();
            }
            RaisePropertyChanged("VoltageDropText");
            RaisePropertyChanged("WireSizeLabelText");
        }

        #endregion Voltage Drop

        #region Wire Size

        /// <summary>
        /// Reads the stored sWireSize text rather than the selection code used by the drop-down. It
        /// returns "" for an empty selection or a first item without a system, and Varies when the
        /// selected circuits disagree.
        /// </summary>
        public string WireSizeLabelText
        {
            get
            {
                if (SelectedCircuits.Count == 0) return "";
                if (FirstSelectedPanelListItem == null) return "";
                if (FirstSelectedPanelListItem.es == null) return "";

                string wireSize = GetCircuitInfo(FirstSelectedPanelListItem).GetString(CircuitFields.sWireSize);

                if (!SelectedCircuits.All(x => GetCircuitInfo(x).GetString(CircuitFields.sWireSize) == wireSize))
                {
                    wireSize = EditMultiUtil.Varies;
                }

                return wireSize;
            }
        }

        /// <summary>
        /// Uses the same code-to-label mapping as GetWireSizeFromInfo, including its possible
        /// append to model.WireSizes.
        /// </summary>
        private string GetWireSizeLabelFromInfo(PanelListItem pli)
        {
            DMElementInfo info = GetCircuitInfo(pli);

            int iWireSize = info.GetInt(CircuitFields.iWireSize);
            string sxWireSize = info.GetString(CircuitFields.sxWireSize);

            // A code of -1 always shows the automatic-sizing label, whatever name is stored.
            if (iWireSize == -1)
            {
                return sSizeAutomatically;
            }
            // Code 30 pairs with a group name, which is the pairing WireSizeSave writes. A blank
            // name, or a name that is no longer in wireSizeGroups_NamesOnly, falls back to
            // automatic sizing.
            if (iWireSize == 30)
            {
                if (sxWireSize == "" || !model.wireSizeGroups_NamesOnly.Contains(sxWireSize))
                {
                    return sSizeAutomatically;
                }
                return sxWireSize;
            }
            else
            {
                // Any other code is treated as a specific size. A blank name takes the first entry
                // of model.WireSizes, and a name missing from that list is appended to it so it
                // can be offered as an item.
                if (sxWireSize == "")
                {
                    sxWireSize = model.WireSizes.FirstOrDefault().sName;
                }

                if (!model.WireSizes.Any(x => x.sName == sxWireSize))
                {
                    model.WireSizes.Add(new WireSize() { sName = sxWireSize });
                }

                return sxWireSize;
            }
        }

        public bool WireSizeIsVisible => !AnySelectedCircuitsAreSpaces;

        /// <summary>
        /// Maps stored info to the drop-down text. For example, -1 gives sSizeAutomatically; 30
        /// with a known group "A" gives "A"; 2 with a blank name gives the first WireSizes name.
        /// This can add a new name to model.WireSizes as a side effect.
        /// </summary>
        private string GetWireSizeFromInfo(PanelListItem pli)
        {
            DMElementInfo info = GetCircuitInfo(pli);

            int iWireSize = info.GetInt(CircuitFields.iWireSize);
            string sxWireSize = info.GetString(CircuitFields.sxWireSize);

            if (iWireSize == -1)
            {
                return sSizeAutomatically;
            }
            if (iWireSize == 30)
            {
                if (sxWireSize == "" || !model.wireSizeGroups_NamesOnly.Contains(sxWireSize))
                {
                    return sSizeAutomatically;
                }
                return sxWireSize;
            }
            else
            {
                if (sxWireSize == "")
                {
                    sxWireSize = model.WireSizes.FirstOrDefault().sName;
                }

                if (!model.WireSizes.Any(x => x.sName == sxWireSize))
                {
                    model.WireSizes.Add(new WireSize() { sName = sxWireSize });
                }

                return sxWireSize;
            }
        }

        /// <summary>
        /// Built once and cached in wireSizeItemSource. With no selection the builder returns null,
        /// so the next read tries again.
        /// </summary>
        public List<string> WireSizeItemSource
        {
            get
            {
                if (wireSizeItemSource == null)
                {
                    wireSizeItemSource = GetWireSizeItemSource();
                }
                return wireSizeItemSource;
            }
        }

        /// <summary>
        /// Builds the list in this order: Varies (only when the selection differs), the automatic
        /// label, group names, then the names from model.WireSizes. For example, sizes {"12","10"}
        /// and group {"A"} give [auto, "A", "12", "10"].
        /// </summary>
        private List<string> GetWireSizeItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            // The selected item is worked out while field saving is suspended, so the lookups here
            // record nothing.
            using (SuspendFieldSave())
            {
                List<string> itemSource = new List<string>(model.WireSizes.Select(x => x.ToString()).ToList());

                itemSource.InsertRange(0, model.wireSizeGroups_NamesOnly);
                itemSource.Insert(0, sSizeAutomatically);


                string selectedItem = GetWireSizeFromInfo(FirstSelectedPanelListItem);

                if (!SelectedCircuits.All(x => GetWireSizeFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, selectedItem);
                }

                // Sets the backing value directly so that setting the initial selection does not
                // go through SetWireSizeSelectedItem and save to every circuit.
                wireSizeSelectedItem = selectedItem;
                RaisePropertyChanged("WireSizeSelectedItem");

                return itemSource;
            }
        }

        private string wireSizeSelectedItem { get; set; }
        public string WireSizeSelectedItem { get => wireSizeSelectedItem; set => SetWireSizeSelectedItem(value); }
        /// <summary>
        /// A user choice saves to every selected circuit through WireSizeSave; WithUpdates wraps
        /// the save and the notification.
        /// </summary>
        private void SetWireSizeSelectedItem(string value)
        {
            WithUpdates(false, true, true, false, () =>
            {
                wireSizeSelectedItem = value;
                SaveField(WireSizeSave, value);
                RaisePropertyChanged("WireSizeSelectedItem");
            });
        }

        /// <summary>
        /// Records the circuit's current wire-size text as its starting state for WireSizeSave.
        /// </summary>
        private void WireSizeInitValue(PanelListItem pli)
        {
            string wireSize = GetWireSizeFromInfo(pli);
            InitCircuitState_Add(pli.es, WireSizeSave, wireSize);
        }

        /// <summary>
        /// Reverses the display mapping. A group name is stored as 30 with that name, the automatic
        /// label as -1 with a blank name, and any other text as 2 with the text. Group names are
        /// checked first, so a name that is both a group and a size is saved as a group.
        /// </summary>
        private void WireSizeSave(PanelListItem pli, string value)
        {
            DMElementInfo info = GetCircuitInfo(pli);

            int iWireSize = -1;
            string sxWireSize = "";

            if (model.wireSizeGroups_NamesOnly.Contains(value))
            {
                iWireSize = 30;
                sxWireSize = value;
            }
            else if (value != sSizeAutomatically)
            {
                iWireSize = 2;
                sxWireSize = value;
            }

            info.SetInt(CircuitFields.iWireSize, iWireSize);
            info.SetString(CircuitFields.sxWireSize, sxWireSize);
            // Persists through SaveDuringTransaction, and the circuit's info entry is then removed
            // with RemoveCircuitInfo.
            info.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }
        #endregion Wire Size

        #region CircuitLength

        /// <summary>
        /// The label follows the document's length display unit, taking its abbreviation through
        /// the ForgeTypeId to DMUnitType conversion.
        /// </summary>
        public string CircuitLengthLabel
        {
            get
            {
                FormatOptions opts = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType abrv = opts.GetUnitTypeId().ForgeTypeIdToDmUnitType();
                return "Length (" + abrv.GetAbbreviation() + "):";
            }
        }

        public bool CircuitLengthIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;

                return true;
            }
        }

        /// <summary>
        /// GetCircuitLengthItemSource and SetCircuitLengthSelectedItem set this to true only for
        /// the "Fixed" method.
        /// </summary>
        private bool circuitLengthTextIsEnabled { get; set; }
        public bool CircuitLengthTextIsEnabled
        {
            get => circuitLengthTextIsEnabled;
            set
            {
                circuitLengthTextIsEnabled = value;
                RaisePropertyChanged("CircuitLengthTextIsEnabled");
            }
        }

        private bool circuitLengthTextIsFocused { get; set; }
        /// <summary>
        /// Ignored while IgnoreSave_UpdatingField is set. When the new value equals the current
        /// one, it is flipped and notified first, so the binding sees a change every time. For
        /// example, setting true while already true raises false and then true, which focuses the
        /// box again.
        /// </summary>
        public bool CircuitLengthTextIsFocused
        {
            get => circuitLengthTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                if (circuitLengthTextIsFocused == value) // if the value has not changed then make setting to value trigger property changed.
                {
                    circuitLengthTextIsFocused = !value;
                    RaisePropertyChanged("CircuitLengthTextIsFocused");
                }

                circuitLengthTextIsFocused = value;
                RaisePropertyChanged("CircuitLengthTextIsFocused");
            }
        }


        /// <summary>
        /// Overload for callers that need only the resolution label and the formatted text.
        /// </summary>
        private string GetCircuitLength(PanelListItem pli,
            out string sCircuitLength)
        {
            return GetCircuitLength(pli, out sCircuitLength, out var dLengthFeet);
        }

        /// <summary>
        /// Works out the length for one circuit from its distance-method code. It returns the
        /// method label, the length formatted in document units, and the raw value. Spares return
        /// "", "" and 0.
        /// </summary>
        private string GetCircuitLength(PanelListItem pli,
            out string sCircuitLength,
            out double dLengthFeet)
        {
            if (IsSpare(pli))
            {
                sCircuitLength = "";
                dLengthFeet = 0;
                return "";
            }

            int iDistanceMethod = GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitDistanceMethod);
            string resolution = "";
            double value = 0;

            Circuit.CalculateCircuitLengthClass c = new Circuit.CalculateCircuitLengthClass();
            c.es = pli.es;

            // A code that matches no case leaves the label "" and the value 0, so the text shows a
            // zero length.
            switch (iDistanceMethod)
            {
                // Code -1 inherits from the panel, and a panel set to -1 inherits from the project
                // options. For example, circuit -1, panel -1 and project orthogonal measure at
                // right angles using the project building angle, and the label is still "Default".
                case -1:
                    {
                        DMElementInfo panelInfo = GetPanelInfo(pli.es.BaseEquipment);

                        int panelDistanceMethod = panelInfo.GetInt(PanelFields.iCircuitDistanceMethod);
                        // The panel angle and method are read first and then replaced by project
                        // values when the panel itself defers.
                        c.dBuildingAngle = panelInfo.GetDouble(PanelFields.dCircuitBuildingAngle);
                        c.isOrthogonal = panelDistanceMethod == PanelFields.Values.iCircuitDistanceMethod_orthogonal;

                        if (panelDistanceMethod == -1)
                        {
                            c.isOrthogonal = model.infoDoc.GetInt("iCircuitDistanceMethod") == Options.iCircuitDistanceMethod_orthogonal;
                            c.dBuildingAngle = model.infoDoc.GetDouble("dBuildingAngle");
                        }

                        resolution = "Default";
                        value = Circuit.CalculateCircuitLength(c);
                        break;
                    }
                // A right-angle circuit uses its own stored building angle, not the panel's angle.
                case CircuitFields.Values.iCircuitDistanceMethod_orthogonal:
                    {
                        c.dBuildingAngle = GetCircuitInfo(pli).GetDouble(CircuitFields.dBuildingAngle);
                        c.isOrthogonal = true;
                        resolution = "Right angles";
                        value = Circuit.CalculateCircuitLength(c);
                        break;
                    }
                // Fixed returns the stored length unchanged; nothing is measured.
                case CircuitFields.Values.iCircuitDistanceMethod_fixed:
                    resolution = "Fixed";
                    value = GetCircuitInfo(pli).GetDouble(CircuitFields.dCircuitLength);
                    break;
                case CircuitFields.Values.iCircuitDistanceMethod_shortest:
                    c.dBuildingAngle = 0;
                    c.isOrthogonal = false;
                    resolution = "Straight line";
                    value = Circuit.CalculateCircuitLength(c);
                    break;
                // Revit-calculated length sets isRevit and zeroes the angle; isOrthogonal keeps
                // the value it has on a newly created object.
                case CircuitFields.Values.iCircuitDistanceMethod_revit:
                    c.dBuildingAngle = 0;
                    c.isRevit = true;
                    resolution = "Revit calculated length";
                    value = Circuit.CalculateCircuitLength(c);
                    break;
            }


            sCircuitLength = StringConversions.GetLengthAsRevitString(doc, value, true);
            dLengthFeet = value;

            return resolution;
        }

        /// <summary>
        /// Builds the label for the first drop-down entry from the base equipment of the non-spare
        /// circuits. All panels deferring gives "Default (" + sUseProjectOptions + ")", all panels
        /// set gives the upstream label, and a mix gives Varies. Once Varies is set it stays, and a
        /// selection of only spares gives "Default ()".
        /// </summary>
        private string getDefaultCircuitDistanceMethod()
        {
            string defaultCircuitDistanceMethod = "";

            foreach (var pli in SelectedCircuits)
            {
                if (IsSpare(pli)) continue;
                DMElementInfo panelInfo = GetPanelInfo(pli.es.BaseEquipment);

                if (panelInfo.GetInt(PanelFields.iCircuitDistanceMethod) == -1)
                {
                    if (defaultCircuitDistanceMethod == "")
                    {
                        defaultCircuitDistanceMethod = sUseProjectOptions;
                    }
                    else if (defaultCircuitDistanceMethod != sUseProjectOptions)
                    {
                        defaultCircuitDistanceMethod = EditMultiUtil.Varies;
                    }
                }
                else
                {
                    if (defaultCircuitDistanceMethod == "")
                    {
                        defaultCircuitDistanceMethod = sUseUpstreamDE;
                    }
                    else if (defaultCircuitDistanceMethod != sUseUpstreamDE)
                    {
                        defaultCircuitDistanceMethod = EditMultiUtil.Varies;
                    }
                }
            }

            return "Default (" + defaultCircuitDistanceMethod + ")";
        }

        /// <summary>
        /// Cached in circuitLengthItemSource after the first build; a null result from an empty
        /// selection is rebuilt on the next read.
        /// </summary>
        public List<string> CircuitLengthItemSource
        {
            get
            {
                if (circuitLengthItemSource == null)
                {
                    circuitLengthItemSource = GetCircuitLengthItemSource();
                }
                return circuitLengthItemSource;
            }
        }

        /// <summary>
        /// Builds the method list and sets the selected method and length text without saving. The
        /// text compares length strings separately, so matching methods with different lengths show
        /// the method name with a Varies length.
        /// </summary>
        private List<string> GetCircuitLengthItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            using (SuspendFieldSave())
            {
                string defaultMethod = getDefaultCircuitDistanceMethod();
                List<string> itemSource = new List<string>() { defaultMethod, "Straight line", "Right angles", "Revit calculated length", "Fixed" };

                string selectedItem = GetCircuitLength(FirstSelectedPanelListItem, out string sCircuitLength);

                // The loop includes the first item again, so it compares with itself, and any
                // mismatch leaves Varies in place.
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    if (GetCircuitLength(pli, out string sLength) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }
                    if (sCircuitLength != sLength)
                    {
                        sCircuitLength = EditMultiUtil.Varies;
                    }
                }

                // A Varies entry is added to the list only when the methods differ; a Varies
                // length alone adds no entry.
                if (selectedItem == EditMultiUtil.Varies)
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }

                // GetCircuitLength reports inherited methods as "Default". This swaps in the full
                // label, such as "Default (…)", so the selection matches the first list entry.
                if (selectedItem.Contains("Default"))
                {
                    selectedItem = defaultMethod;
                }

                // The backing fields are written directly so the initial display does not run the
                // setters and save.
                circuitLengthSelectedItem = selectedItem;
                RaisePropertyChanged("CircuitLengthSelectedItem");

                circuitLengthText = sCircuitLength;
                RaisePropertyChanged("CircuitLengthText");

                // The length text is editable only when every selected circuit uses "Fixed".
                CircuitLengthTextIsEnabled = false;
                if (selectedItem == "Fixed")
                {
                    CircuitLengthTextIsEnabled = true;
                }

                return itemSource;
            }
        }

        public string CircuitLengthText { get => circuitLengthText; set => SetCircuitLengthText(value); }

        /// <summary>
        /// The minus sign is removed before storing, and CircuitLengthTextSave applies Math.Abs as
        /// well. WireSizeItemSource is re-notified so the wire-size list is read again after the
        /// length changes.
        /// </summary>
        private void SetCircuitLengthText(string value)
        {
            WithUpdates(true, true, true, false, () =>
            {
                value = DMUtil.StripNegativeSign(value);
                circuitLengthText = value;
                RaisePropertyChanged("CircuitLengthText");
                SaveField(CircuitLengthTextSave, value);
                RaisePropertyChanged("WireSizeItemSource");
            });
        }

        public string CircuitLengthSelectedItem
        {
            get
            {
                // Fallback: if ItemSource binding failed, generate it lazily from the getter
                if (circuitLengthSelectedItem == null && !_resolvingCircuitLength)
                {
                    // The flag stops the getter from re-entering while the item source is built,
                    // because that build raises CircuitLengthSelectedItem. Any exception is
                    // swallowed, and the previous IgnoreSave_UpdatingField value is always
                    // restored.
                    _resolvingCircuitLength = true;
                    bool wasSaving = IgnoreSave_UpdatingField;
                    try
                    {
                        _ = CircuitLengthItemSource; // force getter path if previous binding missed
                    }
                    catch
                    {
                    }
                    finally
                    {
                        IgnoreSave_UpdatingField = wasSaving;
                        _resolvingCircuitLength = false;
                    }
                }
                return circuitLengthSelectedItem;
            }
            set => SetCircuitLengthSelectedItem(value);
        }

        /// <summary>
        /// Saves the chosen distance method to the selection and adjusts the length text box to
        /// match. "Fixed" keeps the current text and focuses it, Varies disables it, and any other
        /// method disables it and recomputes the shared length or Varies.
        /// </summary>
        private void SetCircuitLengthSelectedItem(string value)
        {
            WithUpdates(
                true,
                true,
                true,
                false,
                () =>
                {
                    // Saving the displayed angle first matters because GetBuildingAngle shows the
                    // panel or project angle for circuits that are not yet right-angle. That angle
                    // then becomes the circuit's own stored angle once it switches.
                    if (value == "Right angles")
                    {
                        SaveField(BuildingAngleSave, BuildingAngleText);
                    }

                    circuitLengthSelectedItem = value;
                    SaveField(CircuitLengthSave, value);

                    RaisePropertyChanged("BuildingAngleIsEnabled");

                    if (value == "Fixed")
                    {
                        // I change CircuitLengthText to the currently saved value so that the value isn't reset
                        // when focusing on the text box.  Disabled it is calculated from our current approach.
                        SaveField(CircuitLengthTextSave, circuitLengthText);

                        // Enabled before focus is set, so the text box can take focus.
                        CircuitLengthTextIsEnabled = true;
                        CircuitLengthTextIsFocused = true;

                        if (!IgnoreSave_UpdatingField)
                        {
                            RaisePropertyChanged("WireSizeItemSource");
                            RaisePropertyChanged("WireSizeLabelText");
                        }
                    }
                    else if (value == EditMultiUtil.Varies)
                    {
                        // Varies only disables the text box; the length text is left as it is.
                        CircuitLengthTextIsEnabled = false;
                    }
                    else
                    {
                        CircuitLengthTextIsEnabled = false;

                        // During field updates the length text is not recomputed, so what was
                        // loaded earlier stays. Otherwise the length is measured again with the
                        // method just saved.
                        if (!IgnoreSave_UpdatingField)
                        {
                            GetCircuitLength(FirstSelectedPanelListItem, out var sCircuitLength);

                            foreach (PanelListItem pli in SelectedCircuits)
                            {
                                GetCircuitLength(pli, out var sLength);
                                if (sCircuitLength != sLength)
                                {
                                    sCircuitLength = EditMultiUtil.Varies;
                                }
                            }

                            circuitLengthText = sCircuitLength;
                        }
                    }

                    RaisePropertyChanged("CircuitLengthText");
                    RaisePropertyChanged("CircuitLengthSelectedItem");

                    if (!IgnoreSave_UpdatingField)
                    {
                        RaisePropertyChanged("WireSizeItemSource");
                        RaisePropertyChanged("WireSizeLabelText");
                    }

                    RaisePropertyChanged("CircuitLengthText");
                    RaisePropertyChanged("CircuitLengthSelectedItem");

                    if (!IgnoreSave_UpdatingField)
                    {
                        RaisePropertyChanged("BuildingAngleText");
                    }
                });
        }

        /// <summary>
        /// The starting state is the resolution label, such as "Default" or "Fixed".
        /// CircuitLengthSave maps any label it does not list back to -1.
        /// </summary>
        private void CircuitLengthInitValue(PanelListItem pli)
        {
            string resolution = GetCircuitLength(pli, out string calculatedValue);

            InitCircuitState_Add(pli.es, CircuitLengthSave, resolution);
        }

        /// <summary>
        /// Maps method labels to stored codes. Any other text, including "Default (…)" and Varies,
        /// is stored as -1, which defers to the panel.
        /// </summary>
        private void CircuitLengthSave(PanelListItem pli, string value)
        {
            int iCircuitDistanceMethod = -1;

            if (value == "Right angles")
            {
                iCircuitDistanceMethod = CircuitFields.Values.iCircuitDistanceMethod_orthogonal;
            }
            else if (value == "Straight line")
            {
                iCircuitDistanceMethod = CircuitFields.Values.iCircuitDistanceMethod_shortest;
            }
            else if (value == "Revit calculated length")
            {
                iCircuitDistanceMethod = CircuitFields.Values.iCircuitDistanceMethod_revit;
            }
            else if (value == "Fixed")
            {
                iCircuitDistanceMethod = CircuitFields.Values.iCircuitDistanceMethod_fixed;
            }

            DMElementInfo circuitInfo = GetCircuitInfo(pli);
            circuitInfo.SetInt(CircuitFields.iCircuitDistanceMethod, iCircuitDistanceMethod);
            circuitInfo.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }

        /// <summary>
        /// The starting state is the formatted length text, as CircuitLengthTextSave expects to
        /// parse it back.
        /// </summary>
        private void CircuitLengthTextInitValue(PanelListItem pli)
        {
            GetCircuitLength(pli, out string calculatedValue);

            InitCircuitState_Add(pli.es, CircuitLengthTextSave, calculatedValue);
        }

        /// <summary>
        /// Parses the text in document units first and falls back to atof for plain numbers. The
        /// absolute value is stored, so "-12" is saved as 12.
        /// </summary>
        private void CircuitLengthTextSave(PanelListItem pli, string value)
        {
            DMElementInfo circuitInfo = GetCircuitInfo(pli);

            double dValue;
            if (!StringConversions.TryParseLength(doc, value, out dValue))
            {
                dValue = DMUtil.atof(value);
            }

            dValue = Math.Abs(dValue);

            circuitInfo.SetDouble(CircuitFields.dCircuitLength, dValue);
            circuitInfo.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }

        /// <summary>
        /// Recomputes the shared length text across the selection, or Varies when lengths differ,
        /// and notifies the binding without saving anything.
        /// </summary>
        private void CalulateAndUpdateCircuitLength()
        {
            GetCircuitLength(FirstSelectedPanelListItem, out string sCircuitLength);
            foreach (PanelListItem pli in SelectedCircuits)
            {
                GetCircuitLength(pli, out string sLength);
                if (sCircuitLength != sLength)
                {
                    sCircuitLength = EditMultiUtil.Varies;
                }
            }

            circuitLengthText = sCircuitLength;

            RaisePropertyChanged("CircuitLengthText");
        }
        #endregion CircuitLength

        #region Building angle

        public bool BuildingAngleIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;

                return true;
            }
        }

        /// <summary>
        /// Reading CircuitLengthSelectedItem can build the length item source through its getter
        /// fallback.
        /// </summary>
        public bool BuildingAngleIsEnabled => CircuitLengthSelectedItem == "Right angles";

        /// <summary>
        /// A right-angle circuit shows its own stored angle. Any other circuit shows the panel
        /// angle, or the document info angle when the panel defers with -1. Values are formatted
        /// with up to two decimals, so 45.125 becomes "45.13".
        /// </summary>
        private string GetBuildingAngle(PanelListItem pli)
        {
            if (IsSpare(pli))
            {
                return "";
            }
            int iCircuitDistanceMethod = GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitDistanceMethod);
            if (iCircuitDistanceMethod != CircuitFields.Values.iCircuitDistanceMethod_orthogonal)
            {
                DMElementInfo panelInfo = GetPanelInfo(pli.es.BaseEquipment);
                int panelDistanceMethod = panelInfo.GetInt(PanelFields.iCircuitDistanceMethod);
                double CircuitBuildingAngle = panelInfo.GetDouble(PanelFields.dCircuitBuildingAngle);
                if (panelDistanceMethod == -1)
                {
                    DMElementInfo info = ElementInfo.GetDocumentInfo(pli.es.BaseEquipment);
                    CircuitBuildingAngle = info.GetDouble("dBuildingAngle");
                }

                return CircuitBuildingAngle.ToString("0.##");
            }

            return GetCircuitInfo(pli).GetDouble(CircuitFields.dBuildingAngle).ToString("0.##");
        }

        public string BuildingAngleText { get => GetBuildingAngleText(); set => SetBuildingAngleText(value); }

        /// <summary>
        /// After saving, CircuitLengthText is re-notified because a right-angle length is measured
        /// with the building angle.
        /// </summary>
        private void SetBuildingAngleText(string value)
        {
            WithUpdates(true, true, true, false, () =>
            {
                SaveField(BuildingAngleSave, value);
                RaisePropertyChanged("CircuitLengthText");
            });
        }

        /// <summary>
        /// Compares angle text across the selection while field saving is suspended. It returns
        /// Varies on any mismatch and "" with no selection.
        /// </summary>
        private string GetBuildingAngleText()
        {
            if (SelectedCircuits.Count == 0) return "";
            if (FirstSelectedPanelListItem == null) return "";

            string BuildingAngle;
            using (SuspendFieldSave())
            {
                BuildingAngle = GetBuildingAngle(FirstSelectedPanelListItem);

                if (!SelectedCircuits.All(x => GetBuildingAngle(x) == BuildingAngle))
                {
                    BuildingAngle = EditMultiUtil.Varies;
                }

                return BuildingAngle;
            }
        }

        private void BuildingAngleInitValue(PanelListItem pli)
        {
            string value = GetBuildingAngle(pli);
            InitCircuitState_Add(pli.es, BuildingAngleSave, value);
        }

        /// <summary>
        /// The text is parsed with atof, with no unit conversion, and saved as the circuit's own
        /// angle.
        /// </summary>
        private void BuildingAngleSave(PanelListItem pli, string value)
        {
            DMElementInfo circuitInfo = GetCircuitInfo(pli);
            circuitInfo.SetDouble(CircuitFields.dBuildingAngle, DMUtil.atof(value));
            circuitInfo.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }

        #endregion Building angle

        #region Makeup

        /// <summary>
        /// Uses the same unit abbreviation lookup as CircuitLengthLabel, applied to the make-up
        /// length label.
        /// </summary>
        public string CircuitMakeupLabel
        {
            get
            {
                FormatOptions opts = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                DMUnitType abrv = opts.GetUnitTypeId().ForgeTypeIdToDmUnitType();
                return "Make-Up Length (" + abrv.GetAbbreviation() + "):";
            }
        }
        public bool CircuitMakeupIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;

                return true;
            }
        }

        private bool circuitMakeupTextIsEnabled { get; set; }
        public bool CircuitMakeupTextIsEnabled
        {
            get => circuitMakeupTextIsEnabled;
            set
            {
                circuitMakeupTextIsEnabled = value;
                RaisePropertyChanged("CircuitMakeupTextIsEnabled");
            }
        }

        private bool circuitMakeupTextIsFocused { get; set; }
        /// <summary>
        /// Same focus-retrigger behaviour as CircuitLengthTextIsFocused: an unchanged value is
        /// flipped first so the binding always sees a change.
        /// </summary>
        public bool CircuitMakeupTextIsFocused
        {
            get => circuitMakeupTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;

                if (circuitMakeupTextIsFocused == value) // if the value has not changed then make setting to value trigger property changed.
                {
                    circuitMakeupTextIsFocused = !value;
                    RaisePropertyChanged("CircuitMakeupTextIsFocused");
                }

                circuitMakeupTextIsFocused = value;
                RaisePropertyChanged("CircuitMakeupTextIsFocused");
            }
        }

        private string GetCircuitMakeup(PanelListItem pli, out string sCircuitMakeup)
        {
            return GetCircuitMakeup(pli, out sCircuitMakeup, out var dMakeupFeet);
        }
        /// <summary>
        /// Returns "Default" when the circuit code is -1 and sCircuitNumberCustom otherwise. It
        /// outputs the make-up length formatted in document units along with the raw value. Spares
        /// return "", "" and 0.
        /// </summary>
        private string GetCircuitMakeup(PanelListItem pli, out string sCircuitMakeup, out double dMakeupFeet)
        {
            if (IsSpare(pli))
            {
                sCircuitMakeup = "";
                dMakeupFeet = 0;
                return "";
            }

            int iCircuitMakeup = GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitMakeup);
            double dValue;

            // An inherited make-up uses the panel value unless the panel also defers with -1. In
            // that case it uses the project's dCircuitMakeupLength.
            if (iCircuitMakeup == -1) // default
            {
                DMElementInfo panelInfo = GetPanelInfo(pli.es.BaseEquipment);

                if (panelInfo.GetInt(PanelFields.iCircuitMakeup) == -1)
                {
                    dValue = model.infoDoc.GetDouble("dCircuitMakeupLength");
                    sCircuitMakeup = StringConversions.GetLengthAsRevitString(doc, dValue, true);
                    dMakeupFeet = dValue;
                }
                else
                {
                    dValue = panelInfo.GetDouble(PanelFields.dCircuitMakeup);
                    sCircuitMakeup = StringConversions.GetLengthAsRevitString(doc, dValue, true);
                    dMakeupFeet = dValue;
                }

                return "Default";
            }
            else // custom
            {
                dValue = GetCircuitInfo(pli).GetDouble(CircuitFields.dCircuitMakeup);
                sCircuitMakeup = StringConversions.GetLengthAsRevitString(doc, dValue, true);
                dMakeupFeet = dValue;
                return sCircuitNumberCustom;
            }
        }

        #endregion Makeup
    }
}
