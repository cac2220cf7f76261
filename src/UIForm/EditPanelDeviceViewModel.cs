/*
 * Backs a Revit dialog that edits electrical panels and devices, one or many at a time. The static
 * entry points build the model, view model and window, then run the modal dialog inside a
 * TransactionGroup so the whole session can be assimilated at the end. Each field edit goes
 * through SaveField, which opens its own group and transaction and applies a save delegate to
 * every editable selected panel. RaisePropertyChanged_all rebuilds the state for each selection:
 * it records every panel's starting value per save delegate, so a "Varies" entry can give each
 * panel back its own value, then clears caches and refreshes load and voltage lists. Exiting saves
 * dirty loads, copies the Revit mounting parameter into the SYVAREN mounting value, and sets
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Units;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Created on first read of CmdExit and reused after that.
        /// </summary>
        private ICommand _cmdExit;

        /// <summary>
        /// Set in CommonConstructor from the document's display unit for current; its abbreviation
        /// is put into the standby and alarm load labels.
        /// </summary>
        private DMUnitType DisplayLoadType { get; set; } = DMUnitType.AMPERES; // default to amps just in case things need to be sent prior to initialization

        /// <summary>
        /// RaisePropertyChanged_all returns at once while this is false, so no state is built
        /// before the view is ready.
        /// </summary>
        public bool IsWPFLoaded { get; set; } = false;
        private bool _isOnOneLine { get; set; } = false;
        private string _familyTypeSelectedItem;
        private string _displayOneLineSelectedItem;
        /// <summary>
        /// Reset to empty dictionaries on every RaisePropertyChanged_all, so cached one-line names
        /// never outlive a selection change.
        /// </summary>
        private Dictionary<ElementId, string> _oneLineGraphicFamilyCache;
        private Dictionary<ElementId, string> _oneLineTypeFamilyCache;
        private string oneLineFamilySelectedItem;
        private string oneLineTypeSelectedItem;
        private string sCustomGraphicGroup = "Custom Graphic";
        private string _circuitDistanceMethodSelectedItem;
        private string _circuitMakeupEachDeviceSelectedItem;
        private string _circuitClasselectedItem;
        private string _includePanelNameInAddressSelectedItem;
        /// <summary>
        /// Keyed by the instance's element id. Entries stay until RemovePanelInfo drops them, so a
        /// panel's info is read from Revit only once.
        /// </summary>
        private Dictionary<ElementId, DMElementInfo> _instanceCache { get; set; } = new Dictionary<ElementId, DMElementInfo>();
        /// <summary>
        /// Keyed by the family symbol id, so all panels of one type share a single family info
        /// entry.
        /// </summary>
        private Dictionary<ElementId, DMElementInfo> _familyCache { get; set; } = new Dictionary<ElementId, DMElementInfo>();
        private List<string> riserGroupItemSource = null;

        /// <summary>
        /// Single-id overload; same flow as the list overload, with a one-element list. After
        /// ShowDialog, Assimilate merges every transaction committed during the dialog into one
        /// "Edit Panel" undo step.
        /// </summary>
        public static void EditPanelCommandFromOther(UIDocument uidoc, int panelId)
        {
            EditPanelDeviceModel panelDeviceModel = new EditPanelDeviceModel(uidoc);
            EditPanelDevice EditPanelDevice = null;
            EditPanelDeviceViewModel viewmodel = new EditPanelDeviceViewModel(panelDeviceModel, new List<int>(){panelId});
            EditPanelDevice = new EditPanelDevice(viewmodel);

            using (TransactionGroup tg = new TransactionGroup(uidoc.Document, "Edit Panel"))
            {
                tg.Start();
                // If the group did not start, the dialog is never shown.
                if (tg.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }
                EditPanelDevice.ShowDialog();
                // If the group is no longer in the Started state when the dialog closes,
                // Assimilate is skipped and the using block disposes the group. The message
                // includes the actual status.
                if (tg.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + tg.GetStatus());
                    return;
                }
                // Assimilate only runs when the group is still open, so all edits from the dialog
                // become one undoable operation.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Multi-selection overload; the id list goes straight to the base class as the panels to
        /// select.
        /// </summary>
        public static void EditPanelCommandFromOther(UIDocument uidoc, List<int> idList)
        {
            EditPanelDeviceModel panelDeviceModel = new EditPanelDeviceModel(uidoc);
            EditPanelDevice EditPanelDevice = null;
            EditPanelDeviceViewModel viewmodel = new EditPanelDeviceViewModel(panelDeviceModel, idList);
            EditPanelDevice = new EditPanelDevice(viewmodel);

            using (TransactionGroup tg = new TransactionGroup(uidoc.Document, "Edit Panel"))
            {
                tg.Start();
                if (tg.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }
                EditPanelDevice.ShowDialog();
                if (tg.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + tg.GetStatus());
                    return;
                }
                tg.Assimilate();
            }
        }

        private bool _hasHiddenRows = false;

        /// <summary>
        /// Gets the id of each panel passed to a save with a real value (not "Varies"). As a
        /// HashSet, it keeps one entry per panel however many edits are made. It is public so
        /// callers can read it after the dialog closes.
        /// </summary>
        public HashSet<ElementId> ElementsUpdated = new HashSet<ElementId>();

        /// <summary>
        /// Both constructors pass the document and the starting selection to the base class, store
        /// the model, then share CommonConstructor.
        /// </summary>
        public EditPanelDeviceViewModel(EditPanelDeviceModel _model, ElementId panel_to_select_id) : base(_model.Doc, panel_to_select_id)
        {
            this.model = _model;
            this.CommonConstructor();
        }
        public EditPanelDeviceViewModel(EditPanelDeviceModel _model, List<int> idPanelList) : base(_model.Doc, idPanelList)
        {
            this.model = _model;
            this.CommonConstructor();
        }

        /// <summary>
        /// Order matters here: the circuit type services are loaded for the document before any
        /// field is read. The display unit is resolved before the labels are built. If
        /// GetAbbreviation returned "A", the labels would read "Standby Load (A)" and "Alarm Load
        /// (A)".
        /// </summary>
        private void CommonConstructor()
        {
            Circuit.CircuitTypeServices.Load(this.model.Doc);
            this.DisplayLoadType = DmUnitUtils.GetRevitDisplayType(this.Doc, SpecTypeId.Current);
            string abbrevation = DmUnitUtils.GetAbbreviation(this.DisplayLoadType);
            StandbyLoadLabel = "Standby Load (" + abbrevation + ")";
            AlarmLoadLabel = "Alarm Load (" + abbrevation + ")";
            // The cast picks the LoadPanels(object) overload, because LoadPanels() also exists and
            // the bare method group would be ambiguous for RelayCommand.
            LoadPanels_Click = new RelayCommand((Action<object>)this.LoadPanels);
            OnelineGraphics_Click = new RelayCommand(this.OnelineGraphics);
            StandbyTimeSharedParameter_Click = new RelayCommand(this.StandbyTimeSharedParameter);
            AlarmTimeSharedParameter_Click = new RelayCommand(this.AlarmTimeSharedParameter);
            BatterySafetyFactorSharedParameter_Click = new RelayCommand(this.BatterySafetyFactorSharedParameter);
            // Points the bindable item-source properties at the collections created in the field
            // initializers.
            SystemVoltageItemSource = _systemVoltageItemSource;
            StartingVoltageItemSource = _startingVoltageItemSource;
            MinVoltageItemSource = _minVoltageItemSource;

        }

        public bool AllFieldsIsEnabled
        {
            get
            {
                // With no selection, All returns true, so fields report enabled even when nothing
                // is selected.
                return SelectedPanels.All(x => x.fi.IsEditable());
            }
        }

        public void ShowWorkshareWarning()
        {
            // Calls ForceRevitError only on panels that are not editable; the Any check skips the
            // loop when every panel can be edited.
            if (SelectedPanels.Any(x => !x.fi.IsEditable()))
            {
                foreach (PanelListItem pli in SelectedPanels)
                {
                    if (!pli.fi.IsEditable())
                    {
                        pli.fi.ForceRevitError();
                    }
                }
            }
        }

        private EditPanelDeviceModel model { get; set; }

        public Document Doc { get => this.model.Doc; }
        public UIDocument UIDocument { get => this.model.Uidoc; }
        private DMElementInfo infoDoc { get => this.model.InfoDoc; }
        /// <summary>
        /// Always returns true, whatever was edited.
        /// </summary>
        public bool WasUpdated { get { return true; } }

        /// <summary>
        /// Both helpers return null on an empty selection; callers check for null before using
        /// them.
        /// </summary>
        private FamilyInstance FirstSelectedFamilyInstance { get => SelectedPanels.Count > 0 ? SelectedPanels.First().fi : null; }
        private PanelListItem FirstSelectedPanelListItem { get => SelectedPanels.Count > 0 ? SelectedPanels.First() : null; }

        /// <summary>
        /// While true, SaveField returns without writing. Mcp_ClearUpdatingFieldFlag is the reset
        /// used before programmatic saves.
        /// </summary>
        private bool IgnoreSave_UpdatingField { get; set; }
        /// <summary>
        /// Maps element id, then save delegate, to the value the panel had when the selection was
        /// loaded. Delegates compare equal by target and method, so a new method-group conversion
        /// of the same save method finds the same entry.
        /// </summary>
        private IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }

        /// <summary>
        /// Records starting values for each selected panel. A one-line dialog records only the
        /// one-line family and type; otherwise the full set of device fields is recorded.
        /// </summary>
        private void InitState_Load()
        {
            foreach (var pli in SelectedPanels)
            {
                if (this.IsOneLineDialog)
                {
                    this.OneLineFamilyInitValue(pli);
                    this.OneLineTypeInitValue(pli);
                }
                else {
                    this.DeviceNameInitValue(pli);
                    this.MountingInitValue(pli);
                    this.EnclosureInitValue(pli);
                    this.DisplayOneLineInitValue(pli);
                    this.CircuitDistanceMethodInitValue(pli);
                    this.CircuitBuildingAngleInitValue(pli);
                    this.CircuitMakeupInitValue(pli);
                    this.CircuitMakeupEachDeviceInitValue(pli);
                    this.CircuitClassInitValue(pli);
                    this.IncludePanelNameInAddressInitValue(pli);
                    this.StandbyTimeInitValue(pli);
                    this.StandbyTimeTextInitValue(pli);
                    this.AlarmTimeInitValue(pli);
                    this.AlarmTimeTextInitValue(pli);
                    this.BatterySafetyFactorInitValue(pli);
                    this.BatterySafetyFactorTextInitValue(pli);
                    this.CircuitTypeInitValue(pli);
                    this.SystemVoltageInitValue(pli);
                    this.SystemVoltageTextInitValue(pli);
                    this.StartingVoltageInitValue(pli);
                    this.StartingVoltageTextInitValue(pli);
                    this.MinVoltageInitValue(pli);
                    this.MinVoltageTextInitValue(pli);
                }
            }
        }

        /// <summary>
        /// Applies one field value to every editable selected panel in a single transaction, inside
        /// its own group. It does nothing while IgnoreSave_UpdatingField is set.
        /// </summary>
        private void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            if (this.IgnoreSave_UpdatingField) return;
            using (TransactionGroup taskg = new TransactionGroup(this.Doc, "Edit Panel Device"))
            {
                try
                {
                    // If Revit cannot start the group, the save is dropped with no message and
                    // nothing is written.
                    taskg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    return;
                }
                using (Transaction task = new Transaction(this.Doc, "Edit Panel Device"))
                {
                    task.Start();
                    foreach (var pli in SelectedPanels)
                    {
                        // Panels that are not editable are skipped, so a mixed selection still
                        // updates the panels that can be edited.
                        if (!pli.fi.IsEditable())
                        {
                            continue;
                        }
                        // For a real value, each panel is written, time-stamped and recorded in
                        // ElementsUpdated. Its connected power and fire alarm circuits that have
                        // base equipment are time-stamped as well.
                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(pli, value);
                            pli.fi.SetModifiedTimeStamp();
                            DistributionEquipment.SetFixtureInfo(pli.fi);
                            this.ElementsUpdated.Add(pli.fi.Id);
                            MEPModel mep = pli.fi.MEPModel;
                            if (mep != null)
                            {
                                foreach (ElectricalSystem es in mep.GetElectricalSystems())
                                {
                                    // Circuits without base equipment are skipped; other system
                                    // types are never stamped.
                                    if (es.BaseEquipment == null){continue;}
                                    if (es.SystemType == ElectricalSystemType.PowerCircuit || es.SystemType == ElectricalSystemType.FireAlarm)
                                    {
                                        es.SetModifiedTimeStamp();
                                    }
                                }
                            }
                        }
                        // Example: panels named A and B show "Varies". Committing "Varies" writes
                        // A back to the first panel and B to the second. A panel with no recorded
                        // value gets "".
                        if (value == EditMultiUtil.Varies)
                        {
                            // Sometimes the initial state of the Panel (pli.fi) may be EditMultiUtil.Varies. Restore the Panel's initial state.
                            savefunc(pli, InitPanelState_Value(pli.fi, savefunc));
                            pli.fi.SetModifiedTimeStamp();
                        }
                    }
                    // If savefunc throws, Commit and Assimilate are skipped and the using blocks
                    // dispose the unfinished transaction and group.
                    task.Commit();
                }
                taskg.Assimilate();
            }
        }

        /// <summary>
        /// A second add for the same panel and delegate overwrites the earlier value.
        /// </summary>
        private void InitPanelState_Add(FamilyInstance fi, Action<PanelListItem, string> savefunc, string value)
        {
            if (!this.InitState_dict.ContainsKey(fi.Id))
            {
                this.InitState_dict[fi.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            this.InitState_dict[fi.Id][savefunc] = value;
        }
        /// <summary>
        /// Returns "" when the panel or delegate was never recorded.
        /// </summary>
        private string InitPanelState_Value(FamilyInstance fi, Action<PanelListItem, string> savefunc)
        {
            if (this.InitState_dict.ContainsKey(fi.Id))
            {
                if (this.InitState_dict[fi.Id].ContainsKey(savefunc))
                {
                    return this.InitState_dict[fi.Id][savefunc];
                }
            }
            return "";
        }

        /// <summary>
        /// True for the length of the refresh in RaisePropertyChanged_all, including the blanket
        /// change notification.
        /// </summary>
        private bool IgnoreSave_RefreshingPanelList { get; set; }
        public bool WholeInfoVisible { get => this.SelectedPanels.Count > 0; }

        private bool SharedParameterButtonIsEnabled
        {
            get
            {
                // One panel always qualifies. Several panels qualify only when all share the first
                // panel's symbol id. An empty selection also returns true, because All never calls
                // the lambda.
                if (this.SelectedPanels.Count == 1) { return true; }
                // Only if all panels are of the same type
                else if (this.SelectedPanels.All(x => x.fi.Symbol.Id == this.FirstSelectedFamilyInstance.Symbol.Id)) { return true; }
                else { return false; }
            }
        }

        internal void Mcp_ClearUpdatingFieldFlag()
        {
            this.IgnoreSave_UpdatingField = false;
        }
        internal double? Mcp_CircuitMakeupFeet()
        {
            // Returns null with no selection or when the makeup text shows "Varies". Otherwise it
            // reads the first panel only. When its iCircuitMakeup is -1, it uses the document's
            // dCircuitMakeupLength (default 10.0) instead of the panel's own dCircuitMakeup.
            if ((this.FirstSelectedPanelListItem == null) || this.CircuitMakeupCustomText == EditMultiUtil.Varies) return null;
            DMElementInfo info = this.GetPanelInfo(this.FirstSelectedPanelListItem);
            return info.GetInt(PanelFields.iCircuitMakeup) == -1 ?
                        this.infoDoc.GetDouble("dCircuitMakeupLength", 10.0) :
                        info.GetDouble(PanelFields.dCircuitMakeup);
        }
        /// <summary>
        /// The flag is cleared first so SaveField actually writes. For each of the six keys, the
        /// selector is set to the use-parameter option, and the shared parameter object is built
        /// against the first selected instance. The name is then saved to every editable selected
        /// panel. An unknown key throws after the flag has already been cleared.
        /// </summary>
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            this.Mcp_ClearUpdatingFieldFlag();
            FamilyInstance fi = this.FirstSelectedFamilyInstance;
            switch (fieldKey)
            {
                case "systemVoltage":
                    this.SystemVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this._systemVoltageSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.SystemVoltageSharedParameterSave, name);
                    break;
                case "startingVoltage":
                    this.StartingVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this._startingVoltageSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.StartingVoltageSharedParameterSave, name);
                    break;
                case "minVoltage":
                    this.MinVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this._minVoltageSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.MinVoltageSharedParameterSave, name);
                    break;
                case "standbyTime":
                    this.StandbyTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.standbyTimeSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.StandbyTimeSharedParameterSave, name);
                    break;
                case "alarmTime":
                    this.AlarmTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.alarmTimeSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.AlarmTimeSharedParameterSave, name);
                    break;
                case "batterySafetyFactor":
                    this.BatterySafetyFactorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    this.batterySafetyFactorSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    this.SaveField(this.BatterySafetyFactorSharedParameterSave, name);
                    break;
                default:
                    throw new ArgumentException($"Unknown shared-parameter field '{fieldKey}'.");
            }
        }
        /// <summary>
        /// Reads from the first selected panel only, even with several selected. Returns "" with no
        /// selection or for an unknown key.
        /// </summary>
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            PanelListItem first = this.FirstSelectedPanelListItem;
            if (first == null) return "";
            DMElementInfo info = this.GetPanelInfo(first);
            switch (fieldKey)
            {
                case "systemVoltage": return info.GetString(PanelFields.sSystemVoltage_SharedParameter);
                case "startingVoltage": return info.GetString(PanelFields.sCircuitStartVoltage_SharedParameter);
                case "minVoltage": return info.GetString(PanelFields.sCircuitMinVoltage_SharedParameter);
                case "standbyTime": return info.GetString(PanelFields.sStandbyTime_SharedParameter);
                case "alarmTime": return info.GetString(PanelFields.sAlarmTime_SharedParameter);
                case "batterySafetyFactor": return info.GetString(PanelFields.sBatterySafetyFactor_SharedParameter);
                default: return "";
            }
        }
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            PanelListItem first = this.FirstSelectedPanelListItem;
            if (first == null) return false;
            DMElementInfo info = this.GetPanelInfo(first);
            // The mode integer stored per field is compared with this value; any other value, no
            // selection or an unknown key gives false.
            const int em_UseParameter = 3;
            switch (fieldKey)
            {
                case "systemVoltage": return info.GetInt(PanelFields.iSystemVoltage) == em_UseParameter;
                case "startingVoltage": return info.GetInt(PanelFields.iCircuitStartVoltage) == em_UseParameter;
                case "minVoltage": return info.GetInt(PanelFields.iCircuitMinVoltage) == em_UseParameter;
                case "standbyTime": return info.GetInt(PanelFields.iStandbyTime) == em_UseParameter;
                case "alarmTime": return info.GetInt(PanelFields.iAlarmTime) == em_UseParameter;
                case "batterySafetyFactor": return info.GetInt(PanelFields.iBatterySafetyFactor) == em_UseParameter;
                default: return false;
            }
        }
        public override void RaisePropertyChanged_all()
        {
            if (!this.IsWPFLoaded) return;
            // The starting values are recorded before the caches and item sources are cleared and
            // the lists refreshed below.
            this.InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            this.InitState_Load();
            this._circuitDistanceMethodItemSource = null;
            this._oneLineGraphicFamilyCache = new Dictionary<ElementId, string>();
            this._oneLineTypeFamilyCache = new Dictionary<ElementId, string>();
            this.standbyTimeSharedParameterClassObject = new DMSharedParameterClass();
            this.alarmTimeSharedParameterClassObject = new DMSharedParameterClass();
            this.batterySafetyFactorSharedParameterClassObject = new DMSharedParameterClass();
            this.riserGroupItemSource = null;
            this.oneLineFamilyItemSource = null;
            this.oneLineTypeItemSource = null;

            this.IgnoreSave_RefreshingPanelList = true;
            // True when any selected panel is on the one-line diagram, not all of them.
            this.IsOnOneLine = SelectedPanels.Any(x => OneLineDiagram.IsDeviceOnOneLine(this.GetPanelInfo(x)));
            this.RefreshFamilyLoads();
            this.RefreshPanelLoads();
            this.RefreshSystemVoltages();
            this.RefreshStartingVoltages();
            this.RefreshMinVoltages();
            // An empty property name tells WPF bindings that every property changed. If a refresh
            // step throws, the refreshing flag stays set.
            this.RaisePropertyChanged(string.Empty);
            this.IgnoreSave_RefreshingPanelList = false;
        }

        /// <summary>
        /// Does nothing when the parameter is missing or read-only. Numbers are parsed with atof; a
        /// null value writes "" for strings and 0 for numbers.
        /// </summary>
        private void SaveParameterValue(FamilyInstance panel, object objValue, BuiltInParameter pName, bool bIsString)
        {
            Parameter p = panel.get_Parameter(pName);
            if (p != null && !p.IsReadOnly)
            {
                if (objValue != null)
                {
                    if (bIsString)
                    {
                        p.Set(objValue.ToString());
                    }
                    else
                    {
                        p.Set(objValue.atof());
                    }
                }
                else
                {
                    if (bIsString)
                    {
                        p.Set("");
                    }
                    else
                    {
                        p.Set(0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when the parameter is missing or has no value. Numbers come from AsDouble in
        /// Revit internal units and are formatted with the current culture.
        /// </summary>
        private string LoadParameterValue(FamilyInstance panel, BuiltInParameter pName, bool bIsString)
        {
            Parameter p = panel.get_Parameter(pName);
            if (p != null)
            {
                if (p.HasValue)
                {
                    if (bIsString)
                    {
                        return p.AsString();
                    }
                    else
                    {
                        return p.AsDouble().ToString();
                    }
                }
                else
                {
                    return "";
                }
            }
            else return "";
        }

        private DMElementInfo GetPanelInfo(PanelListItem pli)
        {
            // Returns null for a null item. Otherwise the info is loaded once per element id and
            // then served from _instanceCache.
            if (pli == null) return null;
            FamilyInstance panel = pli.fi;
            if(!this._instanceCache.ContainsKey(panel.Id))
            {
                this._instanceCache[panel.Id] = ElementInfo.GetPanelInfo(panel);
            }
            return this._instanceCache[panel.Id];
        }

        private DMElementInfo GetFamilyInfo(PanelListItem pli)
        {
            if (pli == null) return null;
            FamilyInstance panel = pli.fi;
            // Lookup is by symbol id, so changing one panel's family info is seen by every panel
            // of that type.
            if (!this._familyCache.ContainsKey(panel.Symbol.Id))
            {
                this._familyCache[panel.Symbol.Id] = ElementInfo.GetFamilyInfo(panel);
            }
            return this._familyCache[panel.Symbol.Id];
        }

        /// <summary>
        /// Drops the cached entry so the next GetPanelInfo reloads it from the element.
        /// </summary>
        private void RemovePanelInfo(PanelListItem pli)
        {
            FamilyInstance panel = pli.fi;
            if (this._instanceCache.ContainsKey(panel.Id))
            {
                this._instanceCache.Remove(panel.Id);
            }
        }

        private void DeviceNameInitValue(PanelListItem pli)
        {
            // The name shown by the item's ToString is the value restored when the name field is
            // saved as "Varies".
            this.InitPanelState_Add(pli.fi, this.DeviceNameSave, pli.ToString());
        }
        private bool isDeviceNameReadOnly(FamilyInstance panel)
        {
            // A null panel counts as read-only; a panel without the panel-name parameter counts as
            // writable.
            if (panel == null) return true;
            Parameter p = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
            if (p == null) return false;
            else if (p.IsReadOnly) return true;
            return false;
        }
        public bool DeviceNameLabelIsEnabled
        {
            get
            {
                // One read-only panel disables the field for the whole selection.
                if (FirstSelectedFamilyInstance == null) return false;
                // Check all to see if any are locked. ALL OF THIS MUST BE UNLOCKED TO SET THIS PARAMETER
                else if (SelectedPanels.Any(x => this.isDeviceNameReadOnly(x.fi)))
                {
                    return false;
                }
                else return true;
            }
        }

        public bool _deviceNameLabelFocused { get; set; }
        /// <summary>
        /// When the new value equals the current one, the setter first flips it and raises a
        /// change, then sets it back and raises again. A bound view therefore sees a change even
        /// when the value is reassigned unchanged.
        /// </summary>
        public bool DeviceNameLabelFocused { get => _deviceNameLabelFocused; set { if (_deviceNameLabelFocused == value) { this._deviceNameLabelFocused = !value; RaisePropertyChanged(nameof(DeviceNameLabelFocused)); } this._deviceNameLabelFocused = value; RaisePropertyChanged(nameof(DeviceNameLabelFocused)); } }

        public string DeviceNameLabel {
            get
            {
                // Shows the shared name, or "Varies" when names differ. When any panel is
                // read-only, " (Set in Revit properties)" is appended; for example two panels
                // named P1 give "P1 (Set in Revit properties)".
                if (SelectedPanels.Count() > 0)
                {
                    string val = FirstSelectedPanelListItem.ToString();
                    string result = SelectedPanels.All(x => x.ToString() == val) ? val : EditMultiUtil.Varies;
                    if (!DeviceNameLabelIsEnabled) { result += " (Set in Revit properties)"; }
                    return result;
                }
                else return "";
            }
            // The selected ids are captured before LoadPanels rebuilds the list. After saving and
            // refreshing each item, items whose PanelId matches are reselected, and both list
            // views are notified.
            set {
                List<ElementId> selectedIds = new List<ElementId>();
                foreach (var pli in this.SelectedPanels)
                {
                    selectedIds.Add(pli.PanelId);
                }
                this.SaveField(this.DeviceNameSave, value);
                foreach (var pli in this.SelectedPanels)
                {
                    this.DeviceNameRefresh(pli, value);
                }
                LoadPanels();
                ListBoxPanelList.ClearSelected();
                foreach (PanelListItem pli in this.ListBoxPanelList)
                {
                    if (selectedIds.Any(x => x == pli.PanelId))
                    {
                        pli.IsSelected = true;
                    }
                }
                RaisePropertyChanged(nameof(ListBoxPanelList));
                RaisePropertyChanged(nameof(TreePanelList));
            }
        }

        #region Circuit Type

        private string _circuitTypeSelectedItem;

        #endregion
        #region Device Load

        private string _alarmLoadLabel;

        private string _standbyLoadLabel;

        /// <summary>
        /// System Voltage
        /// </summary>
        private double _dSystemVoltage;
        private string _systemVoltageSelectedItem;
        private ObservableCollection<string> _systemVoltageItemSource = new ObservableCollection<string>();
        private DMSharedParameterClass _systemVoltageSharedParameterClassObject { get; set; } = new DMSharedParameterClass();
        private ICommand _systemVoltageSharedParameterCommand;

        /// <summary>
        /// Starting Voltage
        /// </summary>
        private double _dStartingVoltage;
        private string _startingVoltageSelectedItem;
        private ObservableCollection<string> _startingVoltageItemSource = new ObservableCollection<string>();
        private DMSharedParameterClass _startingVoltageSharedParameterClassObject { get; set; } = new DMSharedParameterClass();
        private ICommand _startingVoltageSharedParameterCommand;

        /// <summary>
        /// Voltage drop
        /// </summary>
        private double _dMinVoltage;
        private string _minVoltageSelectedItem;
        private ObservableCollection<string> _minVoltageItemSource = new ObservableCollection<string>();
        private DMSharedParameterClass _minVoltageSharedParameterClassObject { get; set; } = new DMSharedParameterClass();
        private ICommand _minVoltageSharedParameterCommand;


        /// <summary>
        /// Load rows for the selected panels and their families; each has a bindable collection, a
        /// string-keyed dictionary of lists, and a selected row.
        /// </summary>
        private ObservableCollection<LoadModel> _panelLoadsSource;
        private Dictionary<string, List<LoadModel>> _panelLoadsAll;
        private LoadModel _selectedPanelLoad;
        private ICommand _cmdDeletePanelLoad;
        private ICommand _cmdNewPanelLoad;
        private ICommand _cmdMoveUp;
        private ICommand _cmdMoveDown;
        private int _hiddenRowsCount;

        private ObservableCollection<LoadModel> _familyLoadsSource;
        private Dictionary<string, List<LoadModel>> _familyLoadsAll;
        private LoadModel _selectedFamilyLoad;

        #endregion

        #region Button Properties

        public ICommand LoadPanels_Click { get; set; }
        /// <summary>
        /// Keeps the selection across a reload by capturing element ids first and selecting them
        /// again afterwards.
        /// </summary>
        public void LoadPanels(object obj)
        {
            List<ElementId> selectedIds = new List<ElementId>( this.SelectedPanels.Select(x => x.fi.Id));
            this.LoadPanels();
            this.SelectPanels(selectedIds);
        }

        public bool EditCircuitEnabled { get => SelectedPanels.Count > 0; }
        public bool HighlightPanelEnabled { get => SelectedPanels.Count > 0; }


        /// <summary>
        /// Picks which starting values InitState_Load records: one-line family and type only, or
        /// the full device set.
        /// </summary>
        public bool IsOneLineDialog { get; set; }

        bool? _dialogResult = null;
        /// <summary>
        /// The setter always raises a change, so the bound view sees each assignment.
        /// </summary>
        public bool? DialogResult {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }
        public ICommand CmdExit
        {
            get
            {
                if (_cmdExit == null)
                {
                    _cmdExit = new RelayCommand(p => DoExit());
                }
                return _cmdExit;
            }
        }

        /// <summary>
        /// Exit and save any changes
        /// </summary>
        void DoExit()
        {
            // Dirty loads are saved before mounting is reconciled, and DialogResult is set last,
            // after both have written to the model.
            this.SaveDirtyLoads();
            this.ReconcileMounting();
            DialogResult = true;
        }

        /// <summary>
        /// Copies the Revit mounting parameter of each editable selected item into the SYVAREN
        /// mounting value, inside one transaction.
        /// </summary>
        private void ReconcileMounting()
        {
            // An empty selection returns before any transaction is opened.
            if (this.SelectedPanels.Count == 0)
                return;

            // A single transaction covers all panels. When the dialog runs from
            // EditPanelCommandFromOther, this transaction falls inside the outer "Edit Panel"
            // group.
            using (Transaction reconTask = new Transaction(this.Doc, "Sync SYVAREN_Mounting"))
            {
                reconTask.Start();

                foreach (PanelListItem panelListItem in this.SelectedPanels)
                {
                    FamilyInstance panel = panelListItem.fi;
                    // Missing or non-editable panels are skipped, as in SaveField.
                    if (panel == null || !panel.IsEditable())
                        continue;

                    Parameter wrapperParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_MOUNTING);
                    if (wrapperParam == null) continue;

                    // A null mounting string is stored as "", so SaveSyvarenMounting never gets
                    // null.
                    string mountingText = wrapperParam.AsString() ?? "";
                    this.SaveSyvarenMounting(panel, mountingText);
                }

                // Commits once after the loop, so all panels change together or, if an exception
                // is thrown, none do.
                reconTask.Commit();
            }
        }
        #endregion
    }
}
