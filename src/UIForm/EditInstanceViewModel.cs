/*
 * Backs a WPF dialog that edits settings on one or more selected Revit family instances at once.
 * Choices are stored in per-instance info records, and loads and circuit addresses are stored
 * under keys scoped to one connector. Each field's ItemSource getter reads all selected devices,
 * shows a shared value or Varies, and sets the selection while IgnoreSave_UpdatingField blocks
 * writes. User edits then go through SaveField, which runs the field's save delegate for each
 * editable device inside a transaction. InitValue methods record starting values so that Varies
 * can restore them, and SelectionChanged rebuilds the selection, connectors and these records
 * before refreshing every binding.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm.Quality_Control_Fields;
using ZallaNix.UIForm.Selectors;
using ZallaNix.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;

using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Derives from ViewModelBase for RaisePropertyChanged. InitState_dict is only created in
    /// SelectionChanged and OnelineGraphics, and SelectionChanged does nothing until isWPFLoaded is
    /// true, so the initial-value records stay null until the flag is set and one of those two
    /// methods has run.
    /// </summary>
    public class EditInstanceViewModel : ViewModelBase
    {
        /// <summary>
        /// Display unit for electrical current, used to turn stored load values into the text shown
        /// and typed text back into stored values. The constructor replaces it with the project's
        /// setting, so AMPERES only holds before that.
        /// </summary>
        public DMUnitType UnitLoadType
        {
            get; set;
        } = DMUnitType.AMPERES;

        /// <summary>
        /// Caches the family-type index under a "familyId|typeName" key, for example
        /// "4711|Standard". Unlike the element-info caches it is never cleared, so an index read
        /// once is kept for the life of the dialog.
        /// </summary>
        readonly Dictionary<string, int> _familyTypeCache
           = new Dictionary<string, int>();

        /// <summary>
        /// Gates SelectionChanged, RefreshAllConnectorLoads and RefreshFamilyConnectorLoads, which
        /// return at once while it is false. Nothing in this class sets it to true.
        /// </summary>
        public bool isWPFLoaded { get; set; } = false;

        /// <summary>
        /// Ids of instances written through SaveField with a real value, or retyped in
        /// SetFamilyTypeSelectedItem. This class only adds to it, so after the dialog closes it
        /// lists every device touched.
        /// </summary>
        public HashSet<ElementId> ElementsUpdated = new HashSet<ElementId>();

        /// <summary>
        /// Info records per instance id, filled on first read by GetInstanceInfo. Every save method
        /// removes its entry after writing, so the next read reloads what was saved.
        /// </summary>
        Dictionary<ElementId, DMElementInfo> _instanceCache { get; set; } = new Dictionary<ElementId, DMElementInfo>();
        /// <summary>
        /// Family info records keyed by the instance's type (Symbol) id rather than the family id,
        /// so two types of one family each get their own entry.
        /// </summary>
        Dictionary<ElementId, DMElementInfo> _familyCache { get; set; } = new Dictionary<ElementId, DMElementInfo>();
        /// <summary>
        /// Type index inside the family info, keyed by type id and filled by GetixFamily.
        /// </summary>
        Dictionary<ElementId, int> _ixFamilyCache { get; set; } = new Dictionary<ElementId, int>();
        /// <summary>
        /// Lazy list for the type combo. Null means FamilyTypeItemSource rebuilds it on the next
        /// read.
        /// </summary>
        List<string> familyTypeItemSource { get; set; } = null;
        /// <summary>
        /// Set while SetFamilyTypeSelectedItem calls SelectionChanged. A FamilyTypeSelectedItem
        /// value pushed back by the refreshed binding then does not start a second type change.
        /// </summary>
        bool IsInChangeType { get; set; } = false;
        /// <summary>
        /// Snapshot of one-line settings taken from every device in the constructor's list.
        /// UpdateOneLineCircuitsAndDevices compares against it.
        /// </summary>
        CircuitHasChangedClass circuitHasChangedClassObj = null;
        /// <summary>
        /// Set during each SaveField and type change, and reset to false when OnelineGraphics opens
        /// its dialog. UpdateOneLineCircuitsAndDevices refreshes device info and graphics only when
        /// it is true.
        /// </summary>
        bool changesMade { get; set; } = false;

        /// <summary>
        /// Group name used for a device whose riser graphic file matches no known one-line entry or
        /// group. Selecting this group also makes SetRiserGraphicsItemSource list each device's own
        /// graphic.
        /// </summary>
        string sCustomGraphicGroup = "Custom Graphic";
        /// <summary>
        /// Lazy riser group list. Null forces GetRiserGroupItemSource to rebuild it.
        /// </summary>
        List<string> riserGroupItemSource = null;

        bool _connectorLoadIsEnabled = false;

        // Connector load state
        Dictionary<(int, int), List<CustomConnectorLoad>> _familyConnectorLoads;
        /// <summary>
        /// Rows of the connector combo. They are either one entry per ordinal position or the
        /// connectors of a device with the most connectors.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<CustomConnectorLoad> _instanceConnectorLoadsSource;
        /// <summary>
        /// Each selected device's own connectors, in order. A row index in the combo maps to the
        /// same index here, and that index can be past the end for a device with fewer connectors.
        /// </summary>
        Dictionary<ElementId, List<CustomConnectorLoad>> _deviceConnectors;
        /// <summary>
        /// True when the selected devices span more than one family. Combo rows are then positions
        /// rather than names, and a device may lack the chosen position.
        /// </summary>
        bool _connectorOrdinalMode;
        string _connectorNamesText;
        /// <summary>
        /// Instances whose stale fire loads were already cleaned, so each instance is cleaned at
        /// most once while this dialog lives.
        /// </summary>
        readonly HashSet<ElementId> _cleanedInstances = new HashSet<ElementId>();
        /// <summary>
        /// Passed to DMInstanceLoad.CleanupInstanceFireLoads on every call. Its contents are
        /// managed there, not in this class.
        /// </summary>
        readonly HashSet<ElementId> _ensuredConnectorFamilies = new HashSet<ElementId>();
        /// <summary>
        /// Family connector lookup keyed by family id, type index and normalized description.
        /// EnsureFamilyLookup builds it lazily and ClearAllFamilyLookups empties it.
        /// </summary>
        readonly Dictionary<(int, int, string), CustomConnectorLoad> _familyConnLookup = new Dictionary<(int, int, string), CustomConnectorLoad>();
        /// <summary>
        /// The (family id, type index) pairs already copied into _familyConnLookup, so
        /// EnsureFamilyLookup copies each pair only once until the lookups are cleared.
        /// </summary>
        readonly HashSet<(int, int)> _builtIx = new HashSet<(int, int)>();

        /// <summary>
        /// Builds one list item per id, all selected and named "Family: Type", sorts them with the
        /// natural comparer, snapshots their one-line state and wires the shared-parameter
        /// commands. It fills neither SelectedDevices nor InitState_dict; both wait for
        /// SelectionChanged.
        /// </summary>
        public EditInstanceViewModel(List<ElementId> idList, EditInstanceModel model)
        {
            this.model = model;

            // Resolve the project's current display unit for electrical current
            UnitLoadType = DmUnitUtils.GetRevitDisplayType(model.Doc, Autodesk.Revit.DB.SpecTypeId.Current);
            // The display unit's abbreviation goes into both load labels, so the user sees which
            // unit typed values are read in.
            string ampUnitLabel = DmUnitUtils.GetAbbreviation(UnitLoadType);

            StandbyLoadLabel = "Standby Load (" + ampUnitLabel  + "):";
            AlarmLoadLabel = "Alarm Load (" + ampUnitLabel + "):";

            List<PanelListItem> list = new List<PanelListItem>();
            foreach(ElementId id in idList)
            {
                Element element = model.Doc.GetElement(id);
                PanelListItem panelListItem = new PanelListItem(DMUtil.GetFamilyInstanceFromElement(element), 0);
                // Uses the same "FamilyName: TypeName" form that SetFamilyTypeSelectedItem writes
                // after a type change, so list names stay consistent.
                panelListItem.Name = panelListItem.fi.Symbol.FamilyName + ": " + panelListItem.fi.Name;
                // Every device starts checked, so the first SelectionChanged puts them all into
                // SelectedDevices.
                panelListItem.IsSelected = true;
                list.Add(panelListItem);
            }
            // The comparer is disposable, so the using block disposes it once the sorted
            // collection is built.
            using(DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
            {
                list.Sort(comparer);
                familyInstanceListItemSource = new System.Collections.ObjectModel.ObservableCollection<PanelListItem>(list);
            }
            // The snapshot covers every device passed in, selected or not, and is taken before any
            // edit can happen.
            circuitHasChangedClassObj = new CircuitHasChangedClass(list.Select(x => x.fi).ToList());

            // Each command wraps a method that takes the command parameter. Only the OK and Cancel
            // commands below are created lazily.
            OnelineGraphics_Click = new RelayCommand(OnelineGraphics);
            StandbyLoadSharedParameter_Click = new RelayCommand(StandbyLoadSharedParameter);
            AlarmLoadSharedParameter_Click = new RelayCommand(AlarmLoadSharedParameter);
            DeviceDescriptionSharedParameter_Click = new RelayCommand(DeviceDescriptionSharedParameter);
            SpeakerWattageSharedParameter_Click = new RelayCommand(SpeakerWattageSharedParameter);
            StrobeCandelaRatingSharedParameter_Click = new RelayCommand(StrobeCandelaRatingSharedParameter);
        }

        /// <summary>
        /// Sets the quality-control eligibility flag to true on every list item's info, selected or
        /// not, and calls Save on each record one at a time rather than SaveDuringTransaction.
        /// </summary>
        void SetEligibilityString()
        {
            foreach (PanelListItem pli in familyInstanceListItemSource)
            {
                pli.InfoFamilyInstanceClassObject.Info.SetBool(Instance_Fields.QC_Instance.EligibilityString, true);
                pli.InfoFamilyInstanceClassObject.Info.Save();
            }

        }

        /// <summary>
        /// Source of the document, the document info and the one-line group and graphic lists. It
        /// is set once in the constructor.
        /// </summary>
        EditInstanceModel model { get; set; }
        public Document Doc
        {
            get => model.Doc;
        }
        public DMElementInfo InfoDoc
        {
            get => model.InfoDoc;
        }

        bool? _dialogResult;
        /// <summary>
        /// The setter raises a DialogResult change. The OK and Cancel commands set it to true and
        /// false.
        /// </summary>
        public bool? DialogResult
        {
            get
            {
                return _dialogResult;
            }
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        System.Windows.Input.ICommand _cmdOK;
        /// <summary>
        /// Created on first read and then reused, so every binding gets the same command instance.
        /// </summary>
        public System.Windows.Input.ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(p => BtnOK());
                }
                return _cmdOK;
            }
        }

        private void BtnOK()
        {
            DialogResult = true;
        }



        System.Windows.Input.ICommand _cmdCancel;
        public System.Windows.Input.ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    _cmdCancel = new RelayCommand(p => BtnCancel());
                }
                return _cmdCancel;
            }
        }

        private void BtnCancel()
        {
            DialogResult = false;
        }

        /// <summary>
        /// Rebuilds the selection from the IsSelected flags of all list items, in list order. Until
        /// this first runs, SelectedDevices is an empty list.
        /// </summary>
        void SetSelectedDevices()
        {
            selectedDevices = new List<PanelListItem>();
            foreach (PanelListItem pli in FamilyInstanceListItemSource)
            {
                if(pli.IsSelected)
                {
                    selectedDevices.Add(pli);
                }
            }
        }
        List<PanelListItem> selectedDevices { get; set; }
        /// <summary>
        /// Returns an empty list rather than null before the first SetSelectedDevices, so getters
        /// can count and iterate without a null check.
        /// </summary>
        public List<PanelListItem> SelectedDevices
        {
            get
            {
                if (selectedDevices == null)
                {
                    selectedDevices = new List<PanelListItem>();
                }
                return selectedDevices;
            }
        }

        /// <summary>
        /// Reads the type's index from the family info record by type name. The result is cached
        /// under familyId|typeName, so family 4711 with type "Standard" uses key "4711|Standard"
        /// and later calls skip the info read.
        /// </summary>
        int GetFamilyTypeIndex(PanelListItem pli)
        {
            int familyId = pli.fi.Symbol.Family.Id.GetIntValue();
            string typeName = pli.fi.Symbol.Name;

            string key = $"{familyId}|{typeName}";

            if (!_familyTypeCache.TryGetValue(key, out int value))
            {
                DMElementInfo infoFamily = GetFamilyInfo(pli);
                value = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(typeName));
                _familyTypeCache[key] = value;
            }

            return value;
        }


        /// <summary>
        /// Null when nothing is selected. Many getters use this device as the reference value that
        /// all others are compared against.
        /// </summary>
        FamilyInstance FirstSelectedFamilyInstance
        {
            get => SelectedDevices.Count > 0 ? SelectedDevices.First().fi : null;
        }
        PanelListItem FirstSelectedPanelListItem
        {
            get => SelectedDevices.Count > 0 ? SelectedDevices.First() : null;
        }
        /// <summary>
        /// While true, SaveField returns at once and the text focus setters ignore changes.
        /// ItemSource getters set it around their work, so assigning SelectedItem or Text there
        /// only updates the display.
        /// </summary>
        bool IgnoreSave_UpdatingField { get; set; } = false;

        // The keys are:
        //      Revit element id (for the family instance in the form)
        //      Action is the delegate method for saving the value
        //      Value is the initial value in the dialog box
        // These records are only for elements that exist at the time of opening this dialog.
        // It is possible that other element may be selected or created while this dialog is still open.
        //      For example, a pull down is bound to two family instances so that all settings
        //      are enforced except for the one element that is active. If the element changes, then we expect
        //      all instances to update accordingly, however, because the one that triggers the change
        //      did not change yet and will not change until after the dialog box is close, we will hit in error
        //      if we ever check whether it's a member of the InitState_dict. 
        IDictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }
        /// <summary>
        /// Records initial values for each selected device. In the one-line dialog only the riser
        /// graphic and type are recorded; otherwise every main-dialog field is. Callers replace
        /// InitState_dict with an empty dictionary just before calling it.
        /// </summary>
        void InitState_Load()
        {
            foreach (PanelListItem pli in SelectedDevices)
            {
                if (IsOneLineDialog)
                {
                    RiserGraphicsInitValue(pli);
                    RiserTypeInitValue(pli);
                }
                else
                {
                    ShowOnOneLineInitValue(pli);
                    StandbyLoadInitValue(pli);
                    StandbyLoadTextInitValue(pli);
                    AlarmLoadInitValue(pli);
                    AlarmLoadTextInitValue(pli);
                    DeviceDescriptionInitValue(pli);
                    DeviceDescriptionTextInitValue(pli);
                    IsSpeakerInitValue(pli);
                    SpeakerWattageInitValue(pli);
                    SpeakerWattageTextInitValue(pli);
                    IsStrobeInitValue(pli);
                    StrobeCandelaRatingInitValue(pli);
                    StrobeCandelaRatingTextInitValue(pli);
                    CircuitClassInitValue(pli);
                    CircuitAddressNumberingInitValue(pli);
                    CircuitAddressTextInitValue(pli);
                }
            }
        }
        /// <summary>
        /// Applies one field to every editable selected device inside a single transaction. The
        /// transaction sits in a group that is assimilated into one undo entry. A real value runs
        /// savefunc and then refreshes each connected circuit; the Varies value instead writes back
        /// each device's own recorded value, so mixed settings survive. Any exception rolls the
        /// group back and shows the message.
        /// </summary>
        void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            // Getters set this flag while they assign SelectedItem or Text, so those assignments
            // never reach the model.
            if (IgnoreSave_UpdatingField) return;

            // The group name carries the family name, or Varies when the selection spans families.
            using (TransactionGroup tg = new TransactionGroup(Doc, "Device Edit:" + FamilyNameText))
            {
                try
                {
                    tg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    // This error happens after workshare changes.
                    // It will be necessary to allow it to close.
                    // 0K - just return.
                    return;
                }
                try
                {
                    using (Transaction t = new Transaction(Doc, "Device Edit:" + FamilyNameText))
                    {

                        t.Start();
                        foreach (PanelListItem pli in SelectedDevices)
                        {
                            // If you try to start a transaction on a family instance in model that
                            // is not editable, you are going to get an error message that transaction
                            // failed. However, it takes this error up to three seconds to be delivered
                            // to your computer. This means the application hangs for three seconds with
                            // no feedback.
                            //
                            // To overcome this, I added the function IsEditable to check before starting the
                            // transaction. This is much faster than waiting for Revit 2017 to fail the transaction.
                            // If the element is not editable, it is ignored.
                            if (!pli.fi.IsEditable()) continue;

                            // Do the update
                            
                            if (value != EditMultiUtil.Varies)
                            {
                                // Each save method picks its key, writes into the instance info
                                // with SaveDuringTransaction, and drops the cached record so the
                                // next read is fresh.
                                savefunc(pli, value);
                                ElementsUpdated.Add(pli.fi.Id);
                                // Each electrical system that is a circuit with base equipment is
                                // passed to DistributionEquipment.UpdateCircuit and time-stamped
                                // after the device is written. Devices without an MEP model skip
                                // this.
                                MEPModel em = pli.fi.MEPModel;
                                if (em != null)
                                {
                                    foreach (ElectricalSystem electricalSystem in em.GetElectricalSystems())
                                    {
                                        if (electricalSystem.CircuitType == CircuitType.Circuit && electricalSystem.BaseEquipment != null)
                                        {
                                            DistributionEquipment.UpdateCircuit(electricalSystem);
                                            electricalSystem.SetModifiedTimeStamp();
                                        }
                                    }
                                }
                            }

                            // Varies means each device keeps its own value. InitPanelState_Value
                            // returns the value recorded when the selection loaded, or "" if none
                            // was recorded, and it is saved back through the same delegate. These
                            // devices are not added to ElementsUpdated.
                            if (value == EditMultiUtil.Varies)
                            {
                                savefunc(pli, InitPanelState_Value(pli.fi, savefunc));
                                pli.fi.SetModifiedTimeStamp();
                            }
                        }
                        changesMade = true;
                        t.Commit();
                    }
                    // Assimilate merges the inner transaction into one undoable entry named after
                    // the group.
                    tg.Assimilate();
                }
                catch (Exception ex)
                {
                    // Earlier SaveField calls committed in their own groups, which is why the
                    // message tells the user other changes were not affected.
                    tg.RollbackIfStarted();
                    DMUtil.MessageBox("Could not save the change.\n\nReason:\n\n" + ex.Message + "\n\nOther changes made in this command were not affected.");
                }
            }
        }
        /// <summary>
        /// Records value as the initial value of one field for one instance, and a later call for
        /// the same pair overwrites it. Delegates compare equal when they wrap the same method on
        /// the same target, so passing the method group again finds the same entry.
        /// </summary>
        void InitState_Add(FamilyInstance fi, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitState_dict.ContainsKey(fi.Id))
            {
                InitState_dict[fi.Id] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            InitState_dict[fi.Id][savefunc] = value;
        }
        /// <summary>
        /// Returns the recorded value for this instance and field, or "" when nothing was recorded,
        /// for example for a device that was not in the selection when the records were built.
        /// </summary>
        string InitPanelState_Value(FamilyInstance fi, Action<PanelListItem, string> savefunc)
        {
            if (InitState_dict.ContainsKey(fi.Id))
            {
                if (InitState_dict[fi.Id].ContainsKey(savefunc))
                {
                    return InitState_dict[fi.Id][savefunc];
                }
            }
            return ""; // Dialog used to display the control as empty if no record
        }


        /// <summary>
        /// True for a single device, or when all selected devices share one type. The picker dialog
        /// is given only the first selected device.
        /// </summary>
        bool SharedParameterButtonIsEnabled
        {
            get
            {
                if (SelectedDevices.Count == 1) return true;
                else if (SelectedDevices.All(x => x.fi.Symbol.Id == FirstSelectedFamilyInstance.Symbol.Id)) return true;
                else return false;
            }
        }

        public bool WasUpdated
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Clears the flag so that the setter called next by an internal entry point saves, even if
        /// an earlier getter left the flag set.
        /// </summary>
        internal void Mcp_ClearUpdatingFieldFlag()
        {
            IgnoreSave_UpdatingField = false;
        }

        /// <summary>
        /// Descriptions of the connector rows in display order. The list is empty when the rows
        /// have not been built.
        /// </summary>
        internal List<string> Mcp_GetConnectorList()
        {
            var list = new List<string>();
            if (InstanceConnectorLoadsSource != null)
                foreach (var c in InstanceConnectorLoadsSource) list.Add(c.Description);
            return list;
        }

        /// <summary>
        /// Description of the selected row, or "" when no row is selected.
        /// </summary>
        internal string Mcp_GetSelectedConnector()
            => SelectedInstanceConnectorLoad?.Description ?? "";

        /// <summary>
        /// Matches the description ignoring case and selects that row through the property setter.
        /// An unknown name throws ArgumentException with the name in the message.
        /// </summary>
        internal void Mcp_SetConnector(string description)
        {
            if (InstanceConnectorLoadsSource == null) return;
            foreach (var c in InstanceConnectorLoadsSource)
                if (string.Equals(c.Description, description, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedInstanceConnectorLoad = c;   // property setter refreshes dependent controls
                    return;
                }
            throw new System.ArgumentException("Unknown connector '" + description + "'.");
        }

        /// <summary>
        /// Reads the stored fire load for the first selected device at the selected connector.
        /// Returns "" when there is no device or connector, or when anything throws. Otherwise
        /// returns the alarm or standby value with up to six decimals, so 0.0125 gives "0.0125".
        /// </summary>
        internal string Mcp_GetConnectorLoadAmps(bool alarm)
        {
            try
            {
                // A device without a stored load reads back as 0 amps.
                PanelListItem pli0 = FirstSelectedPanelListItem;
                FamilyInstance fi = pli0 != null ? pli0.fi : null;
                string description = ResolveConnectorDescription(pli0);
                if (fi == null || string.IsNullOrEmpty(description)) return "";

                FireLoad fl;
                if (!Circuit.TryGetDeviceLoad(fi, description, out fl, -1.0) || fl == null) return "0";

                double value = alarm ? fl.AlarmLoad : fl.StandbyLoad;
                // The invariant culture keeps the decimal point a period whatever the user's
                // locale, so the text reads the same everywhere.
                return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each case first switches the selector to use-parameter, which saves that mode, then
        /// builds the parameter object for the first device and saves it. The object must be set
        /// before SaveField because the SharedParameterSave methods store the object's SaveString
        /// and ignore the value passed to them. An unknown key throws ArgumentException.
        /// </summary>
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            // Mirrors the *SharedParameter click handler (which opens SelectSharedParam dialog)
            // but supplies the value directly - no dialog.
            Mcp_ClearUpdatingFieldFlag();
            FamilyInstance fi = FirstSelectedFamilyInstance;
            switch (fieldKey)
            {
                case "description":
                    DeviceDescriptionSelectedItem = ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter;
                    deviceDescriptionSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    SaveField(DeviceDescriptionSharedParameterSave, name);
                    break;
                case "speakerWattage":
                    SpeakerWattageSelectedItem = ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter;
                    speakerWattageSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    SaveField(SpeakerWattageSharedParameterSave, name);
                    break;
                case "strobeCandelaRating":
                    StrobeCandelaRatingSelectedItem = ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter;
                    strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    SaveField(StrobeCandelaRatingSharedParameterSave, name);
                    break;
                case "standbyLoad":
                    StandbyLoadSelectedItem = ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter;
                    standbyLoadSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    SaveField(StandbyLoadSharedParameterSave, name);
                    break;
                case "alarmLoad":
                    AlarmLoadSelectedItem = ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_UseParameter;
                    alarmLoadSharedParameterClassObject = new DMSharedParameterClass(fi, name);
                    SaveField(AlarmLoadSharedParameterSave, name);
                    break;
                default:
                    throw new System.ArgumentException("Unknown shared-parameter field '" + fieldKey + "'.");
            }
        }

        /// <summary>
        /// Reads one field's stored parameter name for the first selected device. Load fields use
        /// the key scoped to the selected connector and give "" when that device has no connector
        /// there. Unknown keys also give "".
        /// </summary>
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            PanelListItem pli = FirstSelectedPanelListItem;
            PanelListItem.InfoClass info = pli != null ? pli.InfoFamilyInstanceClassObject : null;
            if (info == null) return "";
            string connDescr = ResolveConnectorDescription(pli);
            switch (fieldKey)
            {
                case "description": return info.GetString(InstanceFields.sDeviceDescription_SharedParameter);
                case "speakerWattage": return info.GetString(InstanceFields.sSpeakerWattage_SharedParameter);
                case "strobeCandelaRating": return info.GetString(InstanceFields.sStrobeCandelaRating_SharedParameter);
                case "standbyLoad": return connDescr != null ? info.GetString(DMInstanceLoad.GetFireKey(connDescr, InstanceFields.sStandbyLoad_SharedParameter)) : "";
                case "alarmLoad": return connDescr != null ? info.GetString(DMInstanceLoad.GetFireKey(connDescr, InstanceFields.sAlarmLoad_SharedParameter)) : "";
                default: return "";
            }
        }

        /// <summary>
        /// Reports whether one field of the first selected device is in parameter mode. It is false
        /// when nothing is selected, for unknown keys, and for a load field with no connector at
        /// the selected position.
        /// </summary>
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            PanelListItem pli = FirstSelectedPanelListItem;
            PanelListItem.InfoClass info = pli != null ? pli.InfoFamilyInstanceClassObject : null;
            if (info == null) return false;
            string connDescr = ResolveConnectorDescription(pli);
            switch (fieldKey)
            {
                case "description": return info.GetInt(InstanceFields.iDeviceDescription) == InstanceFields.Values.iUseSharedParameter;
                case "speakerWattage": return info.GetInt(InstanceFields.iSpeakerWattage) == InstanceFields.Values.iUseSharedParameter;
                case "strobeCandelaRating": return info.GetInt(InstanceFields.iStrobeCandelaRating) == InstanceFields.Values.iUseSharedParameter;
                case "standbyLoad": return connDescr != null && info.GetInt(DMInstanceLoad.GetFireKey(connDescr, InstanceFields.iStandbyLoad)) == FamilyFields.Values.iUseSharedParameter;
                case "alarmLoad": return connDescr != null && info.GetInt(DMInstanceLoad.GetFireKey(connDescr, InstanceFields.iAlarmLoad)) == FamilyFields.Values.iUseSharedParameter;
                default: return false;
            }
        }

        /// <summary>
        /// The order matters. The selection must be rebuilt before the connector rows, and the rows
        /// before InitState_Load, because load and address initial values are read at the selected
        /// connector.
        /// </summary>
        public void SelectionChanged()
        {
            if (!isWPFLoaded) return;

            SetSelectedDevices();

            // Recompute the connector list (and from it the per-sibling text and combo logic).
            RefreshAllConnectorLoads();

            // Reload drop-down views
            InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            InitState_Load();

            // Nulling the cached lists makes their getters rebuild them for the new selection when
            // the blanket notification below is handled.
            riserGroupItemSource = null;
            riserGraphicsItemSource = null;
            riserTypeItemSource = null;
            familyTypeItemSource = null;
            // Fresh empty objects drop parameter names left from the previous selection. The
            // item-source getters replace them when devices are in parameter mode.
            standbyLoadSharedParameterClassObject = new DMSharedParameterClass();
            alarmLoadSharedParameterClassObject = new DMSharedParameterClass();
            deviceDescriptionSharedParameterClassObject = new DMSharedParameterClass();
            speakerWattageSharedParameterClassObject = new DMSharedParameterClass();
            strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass();

            // An empty property name tells WPF that every property changed, so all item sources
            // and selections are read again.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Entry that defers riser settings to the project options. RiserGraphicsSave maps it back
        /// to the default setting.
        /// </summary>
        string sUseProjectOptions
        {
            get => "Use project options setting";
        }

        /// <summary>
        /// Returns the cached info record for the instance, reading it only once per id until
        /// RemoveInstanceInfo drops it.
        /// </summary>
        DMElementInfo GetInstanceInfo(PanelListItem pli)
        {
            FamilyInstance fi = pli.fi;
            if (!_instanceCache.ContainsKey(fi.Id))
            {
                _instanceCache[fi.Id] = ElementInfo.GetFamilyInstanceInfo(fi);
            }
            return _instanceCache[fi.Id];
        }
        /// <summary>
        /// Family info is cached per type id. Both GetixFamily and GetFamilyTypeIndex read type
        /// indexes from this record.
        /// </summary>
        DMElementInfo GetFamilyInfo(PanelListItem pli)
        {
            FamilyInstance fi = pli.fi;
            if (!_familyCache.ContainsKey(fi.Symbol.Id))
            {
                _familyCache[fi.Symbol.Id] = ElementInfo.GetFamilyInfo(fi);
            }
            return _familyCache[fi.Symbol.Id];
        }
        /// <summary>
        /// Caches the type index under the type id alone, while GetFamilyTypeIndex keys by family
        /// id and type name. Both read the same info field.
        /// </summary>
        int GetixFamily(PanelListItem pli)
        {
            FamilyInstance fi = pli.fi;
            if (!_ixFamilyCache.ContainsKey(fi.Symbol.Id))
            {
                _ixFamilyCache[fi.Symbol.Id] = GetFamilyInfo(pli).GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
            }
            return _ixFamilyCache[fi.Symbol.Id];
        }
        /// <summary>
        /// Drops the cached record after a save so that the next read sees what was written.
        /// </summary>
        void RemoveInstanceInfo(PanelListItem pli)
        {
            FamilyInstance fi = pli.fi;
            if (_instanceCache.ContainsKey(fi.Id))
            {
                _instanceCache.Remove(fi.Id);
            }
        }

        System.Collections.ObjectModel.ObservableCollection<PanelListItem> familyInstanceListItemSource { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<PanelListItem> FamilyInstanceListItemSource
        {
            get
            {
                return familyInstanceListItemSource;
            }
        }

        /// <summary>
        /// The field panel shows only when at least one device is selected.
        /// </summary>
        public bool WholeInfoVisible
        {
            get => SelectedDevices.Count > 0;
        }

        /// <summary>
        /// False when any selected device cannot be edited. SaveField skips such devices in any
        /// case.
        /// </summary>
        public bool AllFieldsIsEnabled
        {
            get
            {
                return SelectedDevices.All(x => x.fi.IsEditable());
            }
        }
        /// <summary>
        /// Calls ForceRevitError on each selected device that is not editable, and does nothing
        /// when all of them are editable.
        /// </summary>
        public void ShowWorkshareWarning()
        {
            if (SelectedDevices.Any(x => !x.fi.IsEditable()))
            {
                foreach (PanelListItem p in SelectedDevices)
                {
                    if (!p.fi.IsEditable())
                    {
                        p.fi.ForceRevitError();
                    }
                }
            }
        }

        /// <summary>
        /// Name from the family info's "iDeviceType" value for the first device. It becomes Varies
        /// when any selected device maps to another name, and is "" when nothing is selected.
        /// </summary>
        public string DeviceTypeText
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return "";
                string deviceType = ZallaNix.Utilities.Shared.FamilyOptions.GetDeviceType(GetFamilyInfo(FirstSelectedPanelListItem).GetInt("iDeviceType"));

                if (!SelectedDevices.All(x => ZallaNix.Utilities.Shared.FamilyOptions.GetDeviceType(GetFamilyInfo(x).GetInt("iDeviceType")) == deviceType))
                {
                    deviceType = EditMultiUtil.Varies;
                }
                return deviceType;
            }
        }
        /// <summary>
        /// Family name of the first device, or Varies when the selection spans families. The same
        /// text names the transactions.
        /// </summary>
        public string FamilyNameText
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return "";
                string familyName = FirstSelectedFamilyInstance.Symbol.FamilyName;

                if (!SelectedDevices.All(x => x.fi.Symbol.FamilyName == familyName))
                {
                    familyName = EditMultiUtil.Varies;
                }
                return familyName;
            }
        }

        /// <summary>
        /// Built once per selection. SelectionChanged nulls the cache so the next read rebuilds it.
        /// </summary>
        public List<string> FamilyTypeItemSource
        {
            get
            {
                if (familyTypeItemSource == null)
                {
                    familyTypeItemSource = GetFamilyTypeItemSource();
                }
                return familyTypeItemSource;
            }
        }
        /// <summary>
        /// When the families differ, the combo holds only Varies and is disabled, since the list
        /// comes from one family's types. Otherwise it lists every type of the first device's
        /// family, adds Varies when the selected types differ, sorts the list, and selects the
        /// shared type or Varies without running the setter.
        /// </summary>
        List<string> GetFamilyTypeItemSource()
        {
            if (SelectedDevices.Count == 0) return null;
            if (!SelectedDevices.All(x => x.fi.Symbol.Family.Id == FirstSelectedFamilyInstance.Symbol.Family.Id))
            {
                // The backing field is written directly and the change raised, so the setter,
                // which would retype devices, does not run.
                familyTypeSelectedItem = EditMultiUtil.Varies;
                familyTypeItemSource = new List<string> { EditMultiUtil.Varies };
                RaisePropertyChanged("FamilyTypeSelectedItem");
                FamilyTypeIsEnabled = false;
                return new List<string> { EditMultiUtil.Varies };
            }
            FamilyTypeIsEnabled = true;

            List<ElementId> idList = FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds().ToList();
            List<string> retval = new List<string>();
            foreach (ElementId id in idList)
            {
                FamilySymbol fs = model.Doc.GetElement(id) as FamilySymbol;
                retval.Add(fs.Name);
            }
            string selectedItem = FirstSelectedFamilyInstance.Symbol.Name;
            if (!SelectedDevices.All(x => x.fi.Symbol.Name == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                // Varies is added only when types differ. The natural sort that follows decides
                // where it lands.
                retval.Insert(0, selectedItem);
            }
            familyTypeSelectedItem = selectedItem;
            RaisePropertyChanged("FamilyTypeSelectedItem");

            using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
            {
                retval.Sort(comparer);
            }
            return retval;
        }

        bool _familyTypeIsEnabled { get; set; }
        public bool FamilyTypeIsEnabled
        {
            get
            {
                return _familyTypeIsEnabled;
            }
            set
            {
                _familyTypeIsEnabled = value;
                RaisePropertyChanged("FamilyTypeIsEnabled");
            }
        }

        // Properties with backing fields
        string familyTypeSelectedItem;
        public string FamilyTypeSelectedItem
        {
            get => familyTypeSelectedItem;
            set => SetFamilyTypeSelectedItem(value);
        }
        /// <summary>
        /// Assigns the chosen type to each selected device not already of it, renaming its list
        /// item, in one transaction inside an assimilated group. The devices are then recorded as
        /// updated and SelectionChanged reloads every field for the new type. When no type of the
        /// first device's family has that name, as with Varies, nothing is retyped but the refresh
        /// still runs.
        /// </summary>
        void SetFamilyTypeSelectedItem(string value)
        {
            // Stops re-entry while SelectionChanged below refreshes the bindings.
            if (IsInChangeType) return;
            familyTypeSelectedItem = value;
            RaisePropertyChanged("FamilyTypeSelectedItem");

            ElementId symid = null;
            foreach (ElementId id in FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds())
            {
                FamilySymbol fs = model.Doc.GetElement(id) as FamilySymbol;
                if (fs.Name == value)
                {
                    using (TransactionGroup tg = new TransactionGroup(model.Doc, "Device Edit:" + FamilyNameText))
                    {
                        try
                        {
                            tg.Start();
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                        {
                            // This error happens after workshare changes.
                            // It will be necessary to allow it to close.
                            // 0K - just return.
                            return;
                        }
                        try
                        {
                            using (Transaction t = new Transaction(model.Doc, "Device Edit: " + FamilyNameText))
                            {
                                t.Start();
                                // An error while retyping is reported here and the transaction
                                // still commits, so devices retyped before the error keep their
                                // new type.
                                try
                                {
                                    foreach (PanelListItem pli in SelectedDevices)
                                    {
                                        if (pli.fi.Symbol.Id == fs.Id)
                                        {
                                        }
                                        else
                                        {
                                            pli.fi.Symbol = fs;
                                            pli.Name = pli.fi.Symbol.FamilyName + ": " + fs.Name;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DMUtil.MessageBox("Could not change distribution equipment type.\n\nReason:\n\n" + ex.Message);
                                }
                                changesMade = true;
                                t.Commit();
                            }
                            tg.Assimilate();
                        }
                        catch (Exception ex)
                        {
                            tg.RollbackIfStarted();
                            DMUtil.MessageBox("Could not change distribution equipment type.\n\nReason:\n\n" + ex.Message + "\n\nOther changes made in this command were not affected.");
                        }
                    }
                }
            }

            foreach (PanelListItem pli in SelectedDevices)
            {
                ElementsUpdated.Add(pli.fi.Id);
            }
            RaisePropertyChanged("FamilyInstanceListItemSource");

            // Brackets SelectionChanged so that a FamilyTypeSelectedItem value written back by the
            // refreshed combo is ignored.
            IsInChangeType = true;

            SelectionChanged();

            IsInChangeType = false;
        }

        /// <summary>
        /// Reads the type-level show-on-one-line flag and wraps "Yes" or "No" with FamilyDefault.
        /// Any stored value other than yes reads as "No".
        /// </summary>
        string GetShowOnOneLineFromFamily(PanelListItem pli)
        {
            int ixFamilyType = GetFamilyInfo(pli).GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
            int iFamilyShowOnOneLine = GetFamilyInfo(pli).GetInt(ixFamilyType, FamilyFields.iShowOnOneLine);
            if (iFamilyShowOnOneLine == FamilyFields.Values.iYes)
            {
                return ElementInfo.DMFamily.FamilyDefault("Yes");
            }
            return ElementInfo.DMFamily.FamilyDefault("No");
        }

        bool showOnOneLineIsEnabled { get; set; }
        public bool ShowOnOneLineIsEnabled
        {
            get => showOnOneLineIsEnabled;
            set
            {
                showOnOneLineIsEnabled = value;
                RaisePropertyChanged("ShowOnOneLineIsEnabled");
            }
        }
        /// <summary>
        /// The list holds the family default entry, "Yes" and "No", with Varies first when instance
        /// settings differ. An instance left at default selects the family default entry. The
        /// selection is assigned while saves are blocked, so reading the list writes nothing.
        /// </summary>
        public List<string> ShowOnOneLineItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return null;
                IgnoreSave_UpdatingField = true;

                ShowOnOneLineIsEnabled = true;
                string familyDefault = GetShowOnOneLineFromFamily(FirstSelectedPanelListItem);

                if (!SelectedDevices.All(x => GetShowOnOneLineFromFamily(x) == familyDefault))
                {
                    // When devices' family defaults differ, the default entry shows
                    // FamilyDefault(Varies) instead.
                    familyDefault = ElementInfo.DMFamily.FamilyDefault(EditMultiUtil.Varies);
                }

                List<string> itemSource = new List<string>() { familyDefault, "Yes", "No" };
                int iShowOnOneLine = GetInstanceInfo(FirstSelectedPanelListItem).GetInt(InstanceFields.iShowOnOneLine);

                if (!selectedDevices.All(x => GetInstanceInfo(x).GetInt(InstanceFields.iShowOnOneLine) == iShowOnOneLine))
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    ShowOnOneLineSelectedItem = EditMultiUtil.Varies;
                }
                else if(iShowOnOneLine == InstanceFields.Values.iDefault)
                {
                    ShowOnOneLineSelectedItem = itemSource.First();
                }
                else if (iShowOnOneLine == InstanceFields.Values.iYes)
                {
                    ShowOnOneLineSelectedItem = "Yes";
                }
                else
                {
                    ShowOnOneLineSelectedItem = "No";
                }
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string showOnOneLineSelectedItem;
        /// <summary>
        /// The setter saves to every selected device before notifying. During an item-source
        /// rebuild the flag skips the save.
        /// </summary>
        public string ShowOnOneLineSelectedItem
        {
            get
            {
                return showOnOneLineSelectedItem;
            }
            set
            {
                showOnOneLineSelectedItem = value;
                SaveField(ShowOnOneLineSave, value);
                RaisePropertyChanged("ShowOnOneLineSelectedItem");

            }
        }

        /// <summary>
        /// Records "Yes", "No", or a family-default text for any other stored value. When that text
        /// is restored through ShowOnOneLineSave it maps back to the default setting, because it is
        /// neither "Yes" nor "No".
        /// </summary>
        void ShowOnOneLineInitValue(PanelListItem pli)
        {
            string show = ElementInfo.DMFamily.FamilyDefault("Does not matter");
            int iInstanceShow = GetInstanceInfo(pli).GetInt(InstanceFields.iShowOnOneLine);
            if (iInstanceShow == InstanceFields.Values.iYes) show = "Yes";
            if (iInstanceShow == InstanceFields.Values.iNo) show = "No";
            InitState_Add(pli.fi, ShowOnOneLineSave, show);
        }
        /// <summary>
        /// Maps "Yes" and "No" to their stored values, and anything else, including family-default
        /// text, to the default setting.
        /// </summary>
        void ShowOnOneLineSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iShowOnOneLine = InstanceFields.Values.iDefault;
            if (value == "Yes")
            {
                iShowOnOneLine = InstanceFields.Values.iYes;
            }
            if (value == "No")
            {
                iShowOnOneLine = InstanceFields.Values.iNo;
            }
            infoInstance.SetInt(InstanceFields.iShowOnOneLine, iShowOnOneLine);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        /// <summary>
        /// True while the one-line dialog is open. It makes InitState_Load record the riser fields
        /// instead of the main fields.
        /// </summary>
        bool IsOneLineDialog { get; set; }
        public System.Windows.Input.ICommand OnelineGraphics_Click { get; set; }

        /// <summary>
        /// Loads one-line family symbol lists for the selected devices, loading a device's custom
        /// riser family first when its family uses one. It then opens the one-line dialog modally
        /// with fresh initial-value records. After the dialog closes, the records are rebuilt with
        /// the one-line flag still on, and only then is the flag cleared.
        /// </summary>
        public void OnelineGraphics(object obj)
        {
            foreach (PanelListItem pli in selectedDevices)
            {
                DMElementInfo infoFamily = GetFamilyInfo(pli);
                int iRiserFamilyType = infoFamily.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);
                if (iRiserFamilyType == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    OneLineDiagram.LoadFamilySymbolList(infoFamily.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0), Doc);
                }
                OneLineDiagram.LoadFamilySymbolList("", Doc);
            }

            IsOneLineDialog = true;
            // Reset here so that only saves made in the one-line dialog mark changes for
            // UpdateOneLineCircuitsAndDevices.
            changesMade = false;
            InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            InitState_Load();
            EditInstance_OneLine dialog = new EditInstance_OneLine(this);
            dialog.ShowDialog();
            InitState_dict = new Dictionary<ElementId, IDictionary<Action<PanelListItem, string>, string>>();
            InitState_Load();
            IsOneLineDialog = false;
        }

        /// <summary>
        /// Compares each device's one-line settings with the construction snapshot and redraws
        /// every changed circuit in each view that shows it, inside one transaction group. Then, if
        /// anything was saved since the last reset, it refreshes device info for all selected
        /// devices. Devices not covered by a circuit redraw also get their one-line graphics
        /// updated and equipment data copied.
        /// </summary>
        public void UpdateOneLineCircuitsAndDevices()
        {
            circuitHasChangedClassObj.UpdateChangedCircuits();
            if (circuitHasChangedClassObj.changedCircuits.Count > 0)
            {
                View activeView = model.Doc.ActiveView;
                // Passed by reference to each view update, so a value set by one call carries into
                // the next.
                bool drawingswitch = true;

                // Update the circuits
                using (TransactionGroup tg = new TransactionGroup(model.Doc, "Update One Line Circuits"))
                {
                    tg.Start();
                    foreach (View v in circuitHasChangedClassObj.CircuitViews)
                    {
                        OneLineDiagram.UpdateCircuitOnOneLine(v, circuitHasChangedClassObj.changedCircuits, ref drawingswitch);
                    }
                    tg.Assimilate();
                }
            }
            if (changesMade)
            {
                foreach (PanelListItem p in SelectedDevices)
                {
                    Device.SetDeviceInfo(p.fi);
                    if (!circuitHasChangedClassObj.changedDevices.Contains(p.fi))
                    {
                        UpdateOneLineGraphics(p);
                        ZallaNix.OneLineDiagram.TransferDataFromEquipment(p.fi);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the graphic type and group for the device, then applies them to every one-line
        /// graphic listed under "OL_Device" in the device's info. Ids that no longer resolve to a
        /// family instance are skipped.
        /// </summary>
        void UpdateOneLineGraphics(PanelListItem pli)
        {
            string type, group;
            DistributionEquipment.GetOneLineGraphicType(pli.fi, 0, out type, out group);

            DMElementInfo infoInstance = GetInstanceInfo(pli);
            foreach (ElementId id in infoInstance.GetIdList("OL_Device"))
            {
                FamilyInstance fi = model.Doc.GetElement(id) as FamilyInstance;
                if (fi == null)
                {
                    continue;
                }
                OneLineDiagram.UpdateGraphicFamily(fi, type, group);
            }
        }

        bool riserGroupIsEnabled { get; set; }
        public bool RiserGroupIsEnabled
        {
            get => riserGroupIsEnabled;
            set
            {
                riserGroupIsEnabled = value;
                RaisePropertyChanged("RiserGroupIsEnabled");
            }
        }
        /// <summary>
        /// Writes the graphics combo's backing fields directly and raises their changes, so the
        /// saving setter does not run. A null item source lets the getter rebuild the list later.
        /// </summary>
        void SetRiserGraphicState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            riserGraphicsSelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphicsSelectedItem");
            riserGraphicsItemSource = itemSource;
            RaisePropertyChanged("RiserGraphicsItemSource");
            RiserGraphicsIsEnabled = isEnabled;
        }
        /// <summary>
        /// The type-combo counterpart of SetRiserGraphicState, likewise bypassing the saving
        /// setter.
        /// </summary>
        void SetRiserTypeState(List<string> itemSource, string selectedItem, bool isEnabled)
        {
            riserTypeSelectedItem = selectedItem;
            RaisePropertyChanged("RiserTypeSelectedItem");
            riserTypeItemSource = itemSource;
            RaisePropertyChanged("RiserTypeItemSource");
            RiserTypeIsEnabled = isEnabled;
        }

        /// <summary>
        /// Treats three forms as Varies: the plain text, the text wrapped as a family default, and
        /// the text followed by " (Already inserted)".
        /// </summary>
        bool IsVaries(string value)
        {
            if (value == EditMultiUtil.Varies) return true;
            if (value == ElementInfo.DMFamily.FamilyDefault(EditMultiUtil.Varies)) return true;
            if (value == EditMultiUtil.Varies + " (Already inserted)") return true;
            return false;
        }

        /// <summary>
        /// When the family info has a version above zero and the device's type uses a custom riser
        /// file found in the device one-line list, the default is that graphic's name wrapped as a
        /// family default. With a version but no such file it is the wrapped project-options text.
        /// With no version it is the project-options text unwrapped.
        /// </summary>
        string GetRiserGraphicsDefault(PanelListItem pli)
        {
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            bool hasFamilyParameter = infoFamily.GetInt("iVersion") > 0;
            if (hasFamilyParameter)
            {
                int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                int iLocalRiserFamily = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0);
                int iGlobalRiserFamily = infoFamily.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);

                if (iLocalRiserFamily == OneLineDiagram.OneLineFieldValue.iCustom &&
                    OneLineDiagram.EquipmentGraphics.OneLineListDevice.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0)))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine line = OneLineDiagram.EquipmentGraphics.OneLineListDevice.First(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                    return ElementInfo.DMFamily.FamilyDefault(line.Name);
                }
                else
                {
                    return ElementInfo.DMFamily.FamilyDefault(sUseProjectOptions);
                }
            }
            return sUseProjectOptions;
        }
        /// <summary>
        /// An instance left at default shows familyDefault. Otherwise it shows the group of the
        /// one-line entry whose file matches the stored riser file, or the custom-graphic group
        /// when the file or its group is unknown.
        /// </summary>
        string GetRiserGroupFromInstance(PanelListItem pli, string familyDefault)
        {
            int iInstanceRiserFamily = GetInstanceInfo(pli).GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);

            if (iInstanceRiserFamily == OneLineDiagram.OneLineFieldValue.iDefault)
            {
                return familyDefault;
            }
            else
            {
                string sRiserFamily = GetInstanceInfo(pli).GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                if(model.oneLineOneLines.Any(x=>x.File == sRiserFamily))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine = model.oneLineOneLines.First(x => x.File == sRiserFamily);
                    if (model.oneLineGroups.Any(x => x.Id == oneLine.GroupId))
                    {
                        return model.oneLineGroups.First(x => x.Id == oneLine.GroupId).Name;
                    }
                }
                return sCustomGraphicGroup;
            }
        }


        /// <summary>
        /// Built on first read after each selection change or group reset.
        /// </summary>
        public List<string> RiserGroupItemSource
        {
            get
            {
                if (riserGroupItemSource == null)
                {
                    riserGroupItemSource = GetRiserGroupItemSource();
                }
                return riserGroupItemSource;
            }
        }

        /// <summary>
        /// Lists all group names after a first entry holding the shared family default, or
        /// FamilyDefault(Varies) when defaults differ. If instances fall in different groups,
        /// Varies goes first and both dependent combos lock to Varies. Otherwise a group missing
        /// from the list, such as the custom-graphic group, goes after the default, and both
        /// dependent lists reset to null so they rebuild for the chosen group.
        /// </summary>
        List<string> GetRiserGroupItemSource()
        {
            IgnoreSave_UpdatingField = false;
            List<string> itemSource = model.oneLineGroups.Select(x => x.Name).ToList();

            string familyDefault = GetRiserGraphicsDefault(FirstSelectedPanelListItem);
            if (!SelectedDevices.All(x => GetRiserGraphicsDefault(x) == familyDefault))
            {
                familyDefault = ElementInfo.DMFamily.FamilyDefault(EditMultiUtil.Varies);
            }
            itemSource.Insert(0, familyDefault);

            RiserGroupIsEnabled = true;

            // If all devices have the property "Use Project Options", use the default
            string selectedItem = GetRiserGroupFromInstance(FirstSelectedPanelListItem, familyDefault);

            // If all devices have the same riser graphic, then select - otherwise show "Varies"
            if (!SelectedDevices.All(x => GetRiserGroupFromInstance(x, familyDefault) == selectedItem))
            {
                // The backing field is written directly, so showing Varies here saves nothing.
                riserGroupSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroupSelectedItem");
                SetRiserGraphicState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false);
                SetRiserTypeState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false);
                IgnoreSave_UpdatingField = false;
                itemSource.Insert(0, EditMultiUtil.Varies);
                return itemSource;
            }
            else
            {
                if (!itemSource.Contains(selectedItem))
                {
                    // It's a custom graphic
                    itemSource.Insert(1, selectedItem);
                }
                riserGroupSelectedItem = selectedItem;
                RaisePropertyChanged("RiserGroupSelectedItem");
                // Cached here before the dependent lists reset, so a SetRiserGraphicsItemSource
                // call triggered by them finds it and does not rebuild it.
                riserGroupItemSource = itemSource;
                SetRiserGraphicState(null, "", true);
                SetRiserTypeState(null, "", true);
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string riserGroupSelectedItem { get; set; }
        public string RiserGroupSelectedItem
        {
            get => riserGroupSelectedItem;
            set => SetRiserGroupSelectedItem(value);
        }
        /// <summary>
        /// Varies or a family default saves that value as the riser graphic, where Varies restores
        /// each device's recorded graphic, and locks both dependent combos to it. Any other group
        /// saves the group's first graphic and that graphic's first type, then clears both lists so
        /// they rebuild for the group, and selects the first graphic entry.
        /// </summary>
        void SetRiserGroupSelectedItem(string value)
        {
            riserGroupSelectedItem = value;
            RaisePropertyChanged("RiserGroupSelectedItem");
            if (value == EditMultiUtil.Varies || ElementInfo.DMFamily.IsFamilyDefault(value))
            {
                SaveField(RiserGraphicsSave, value);
                SetRiserGraphicState(new List<string> { value }, value, false);
                SetRiserTypeState(new List<string> { value }, value, false);
            }
            else
            {
                // GetOneLines reads riserGroupSelectedItem, which was set just above, so the lines
                // come from the newly chosen group.
                OneLineDiagram.EquipmentGraphics.OneLine line = GetOneLines().FirstOrDefault();
                if (line != null)
                {
                    SaveField(RiserGraphicsSave, line.Name);
                    var selectTypeItemSource = OneLineDiagram.EquipmentGraphics.TypeList(line.File, model.Doc);
                    if (selectTypeItemSource != null && selectTypeItemSource.Count > 0)
                    {
                        SaveField(RiserTypeSave, selectTypeItemSource.First());
                    }
                }
                SetRiserGraphicState(null, "", true);
                SetRiserTypeState(null, "", true);
                RiserGraphicsSelectedItem = riserGraphicsItemSource?.FirstOrDefault() ?? "";
            }
        }

        /// <summary>
        /// Returns null when there are no groups, and the first group when nothing is selected.
        /// Otherwise it returns the group named by the selection, or null when no group has that
        /// name, as with Varies or a family-default text.
        /// </summary>
        OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup()
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groups = model.oneLineGroups;
            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            else if (riserGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }
            else
            {
                var obj = groups.FirstOrDefault(x => x.Name == riserGroupSelectedItem);
                return obj;
            }
        }
        /// <summary>
        /// One-line graphics belonging to the selected group, or an empty list when no group
        /// matches.
        /// </summary>
        List<OneLineDiagram.EquipmentGraphics.OneLine> GetOneLines()
        {
            OneLineDiagram.EquipmentGraphics.Group selectedGroup = GetSelectedRiserGroup();
            if (selectedGroup == null) return new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            return model.oneLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }
        /// <summary>
        /// Both lookups search only the selected group, so a name or file belonging to another
        /// group resolves to null.
        /// </summary>
        OneLineDiagram.EquipmentGraphics.OneLine GetOneLineFromName(string name)
        {
            return GetOneLines().FirstOrDefault(x => x.Name == name);
        }
        OneLineDiagram.EquipmentGraphics.OneLine GetOneLineFromFile(string file)
        {
            return GetOneLines().FirstOrDefault(x => x.File == file);
        }



        bool riserGraphicsIsEnabled { get; set; }
        public bool RiserGraphicsIsEnabled
        {
            get => riserGraphicsIsEnabled;
            set
            {
                riserGraphicsIsEnabled = value;
                RaisePropertyChanged("RiserGraphicsIsEnabled");
            }
        }

        List<string> riserGraphicsItemSource { get; set; }

        /// <summary>
        /// Built on first read. Each branch of the builder stores its list in the backing field
        /// before returning.
        /// </summary>
        public List<string> RiserGraphicsItemSource
        {
            get
            {
                if (riserGraphicsItemSource == null)
                {
                    return SetRiserGraphicsItemSource();
                }
                return riserGraphicsItemSource;
            }
        }

        /// <summary>
        /// Makes sure the group list exists first, since the graphics list depends on the selected
        /// group. A Varies or family-default group yields a single disabled entry. The
        /// custom-graphic group lists each device's own graphic, and other groups list their
        /// one-line names. When devices differ only Varies is shown; otherwise the shared graphic
        /// is selected through the backing field, so nothing is saved.
        /// </summary>
        List<string> SetRiserGraphicsItemSource()
        {
            if (SelectedDevices.Count == 0) return new List<string>();

            // Update custom graphic if the user switched to sCustomGraphic
            if (riserGroupItemSource == null)
            {
                riserGroupItemSource = GetRiserGroupItemSource();
                RaisePropertyChanged("RiserGroupItemSource");
            }

            if (IsVaries(riserGroupSelectedItem) ||
                ElementInfo.DMFamily.IsFamilyDefault(riserGroupSelectedItem))
            {
                SetRiserGraphicState(new List<string> { riserGroupSelectedItem }, riserGroupSelectedItem, false);
                SetRiserTypeState(new List<string> { riserGroupSelectedItem }, riserGroupSelectedItem, false);
                return new List<string> { riserGroupSelectedItem };
            }
            else
            {
                IgnoreSave_UpdatingField = false;
                riserGraphicsItemSource = new List<string>();
                List<string> itemSource = new List<string>();
                RiserGraphicsIsEnabled = true;
                // Each device adds its own entry, so several devices with the same custom graphic
                // produce repeated names.
                if (riserGroupSelectedItem == sCustomGraphicGroup)
                {
                    foreach (PanelListItem pli in SelectedDevices)
                    {
                        itemSource.Add(GetRiserGraphicFromInfo(pli));
                    }
                }
                else
                {
                    itemSource = GetOneLines().Select(x => x.Name).ToList();
                }
                // If all devices have the same graphic, then show that device - otherwise show "Varies"
                string selectedItem = GetRiserGraphicFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetRiserGraphicFromInfo(x) == selectedItem))
                {
                    SetRiserGraphicState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, true);
                    SetRiserTypeState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false);
                    IgnoreSave_UpdatingField = false;
                    return new List<string> { EditMultiUtil.Varies };
                }
                else
                {
                    riserGraphicsItemSource = itemSource;
                    riserGraphicsSelectedItem = selectedItem;
                    RiserGraphicsIsEnabled = true;
                    RaisePropertyChanged("RiserGraphicsSelectedItem");
                    IgnoreSave_UpdatingField = false;
                    return itemSource;
                }
            }

        }
        /// <summary>
        /// Default and project settings both read as "Default". A custom setting reads as the name
        /// of the one-line entry whose file matches, or as the stored file text when none does.
        /// </summary>
        string GetRiserGraphicFromInfo(PanelListItem pli)
        {
            int iInstanceRiserFamily = GetInstanceInfo(pli).GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);

            if (iInstanceRiserFamily == OneLineDiagram.OneLineFieldValue.iDefault ||
                iInstanceRiserFamily == OneLineDiagram.OneLineFieldValue.iProject)
            {
                return "Default";
            }
            else
            {
                string sFamily = GetInstanceInfo(pli).GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                OneLineDiagram.EquipmentGraphics.OneLine line =
                    model.oneLineOneLines
                            .FirstOrDefault(x => x.File == sFamily);
                if (line != null)
                {
                    return line.Name;
                }
                return sFamily;
            }
        }
        string riserGraphicsSelectedItem;
        public string RiserGraphicsSelectedItem
        {
            get => riserGraphicsSelectedItem;
            set => SetRiserGraphicsSelectedItem(value);
        }
        /// <summary>
        /// Saves the graphic first. Varies then locks the type combo to Varies. Any other value
        /// clears the type list so it rebuilds for the new graphic, selects its first type (which
        /// saves too), and checks that the graphic's family exists in the document.
        /// </summary>
        void SetRiserGraphicsSelectedItem(string value)
        {
            riserGraphicsSelectedItem = value;
            SaveField(RiserGraphicsSave, value);
            RaisePropertyChanged("RiserGraphicsSelectedItem");

            if (value == EditMultiUtil.Varies)
            {
                SetRiserTypeState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false);
            }
            else
            {
                SetRiserTypeState(null, "", true);
                RiserTypeSelectedItem = riserTypeItemSource?.FirstOrDefault() ?? "";
                if (value != EditMultiUtil.Varies) CheckIfGraphicExists(value);
            }
        }

        public void CheckIfRiserGraphicExists()
        {
            CheckIfGraphicExists(riserGraphicsSelectedItem);
        }
        /// <summary>
        /// Skips Varies and family defaults. A name found in the selected group is replaced by its
        /// file; otherwise the value itself is passed as the file name.
        /// </summary>
        void CheckIfGraphicExists(string value)
        {
            if (IsVaries(value) || ElementInfo.DMFamily.IsFamilyDefault(value)) return;

            OneLineDiagram.EquipmentGraphics.OneLine line = GetOneLineFromName(value);
            string full_file_name = value;
            if (line != null)
            {
                full_file_name = line.File;
            }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.Doc, full_file_name, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        /// <summary>
        /// For a custom setting, records the graphic name, or the raw file when the selected group
        /// has no entry for it. Any other setting records a family-default text.
        /// </summary>
        void RiserGraphicsInitValue(PanelListItem pli)
        {
            string init = ElementInfo.DMFamily.FamilyDefault("Does not matter");
            int iInstanceRiserFamily = GetInstanceInfo(pli).GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);
            if (iInstanceRiserFamily == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                string sFamily = GetInstanceInfo(pli).GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                OneLineDiagram.EquipmentGraphics.OneLine line = GetOneLineFromFile(sFamily);
                init = sFamily;
                if (line != null)
                {
                    init = line.Name;
                }
            }
            InitState_Add(pli.fi, RiserGraphicsSave, init);
        }
        /// <summary>
        /// Stores the default setting with an empty file when the value is a family default, starts
        /// with "Project default (", or is the project-options text. Otherwise it stores the custom
        /// setting with the file of the matching graphic in the selected group, or the value itself
        /// when none matches.
        /// </summary>
        void RiserGraphicsSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iInstanceRiserFamily = OneLineDiagram.OneLineFieldValue.iCustom;
            string sInstanceRiserSymbolName = "";
            // The length check stops Substring from throwing on values shorter than the
            // 17-character prefix, so "Default" is simply not matched.
            if (ElementInfo.DMFamily.IsFamilyDefault(value) || (value.Length >= 17 && value.Substring(0, 17) == "Project default (") ||
                value == sUseProjectOptions)
            {
                iInstanceRiserFamily = OneLineDiagram.OneLineFieldValue.iDefault;
            }
            else
            {
                var family = GetOneLineFromName(value);
                sInstanceRiserSymbolName = value;
                if(family != null)
                {
                    sInstanceRiserSymbolName = family.File;
                }
            }
            infoInstance.SetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0, iInstanceRiserFamily);
            infoInstance.SetString(OneLineDiagram.OneLineFieldName.sRiserFamily0, sInstanceRiserSymbolName);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }


        /// <summary>
        /// For a family with version info whose type uses a custom riser file found in the device
        /// list, returns that type's stored riser type wrapped as a family default. Otherwise it
        /// returns the wrapped project-options text, or the plain text when the family has no
        /// version.
        /// </summary>
        string GetRiserTypeDefault(PanelListItem pli)
        {
            string str_returned_item = "Project default (" + model.InfoDoc.GetString("Generate_Riser_defaultBranchCircuitType_Fire") + ")";
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            bool hasFamilyParameter = infoFamily.GetInt("iVersion") > 0;
            if (hasFamilyParameter)
            {
                int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                int iLocalRiserFamily = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0);
                int iGlobalRiserFamily = infoFamily.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0);

                if (iLocalRiserFamily == OneLineDiagram.OneLineFieldValue.iCustom &&
                    OneLineDiagram.EquipmentGraphics.OneLineListDevice.Any(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0)))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine line = OneLineDiagram.EquipmentGraphics.OneLineListDevice.First(x => x.File == infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                    return ElementInfo.DMFamily.FamilyDefault(infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0));
                }
                else
                {
                    return ElementInfo.DMFamily.FamilyDefault(sUseProjectOptions);
                }
            }
            return sUseProjectOptions;
        }

        bool riserTypeIsEnabled { get; set; }
        public bool RiserTypeIsEnabled
        {
            get => riserTypeIsEnabled;
            set
            {
                riserTypeIsEnabled = value;
                RaisePropertyChanged("RiserTypeIsEnabled");
            }
        }

        List<string> riserTypeItemSource { get; set; }

        /// <summary>
        /// Built on first read. The builder stores its list in the backing field on every path that
        /// returns a list.
        /// </summary>
        public List<string> RiserTypeItemSource
        {
            get
            {
                if (riserTypeItemSource == null)
                {
                    return GetRiserTypeItemSource();
                }
                return riserTypeItemSource;
            }
        }

        /// <summary>
        /// Makes sure the graphics list exists first, because the type choices come from the
        /// selected graphic. A Varies graphic gives a disabled Varies list. A default or project
        /// graphic gives one disabled family-default entry. A real graphic lists the feeder types
        /// from its file, with Varies first and the combo disabled when devices store different
        /// types.
        /// </summary>
        List<string> GetRiserTypeItemSource()
        {
            if (riserGraphicsItemSource == null)
            {
                riserGraphicsItemSource = SetRiserGraphicsItemSource();
                RaisePropertyChanged("RiserGraphicsItemSource");
            }

            IgnoreSave_UpdatingField = false;
            string familyDefault = GetRiserTypeDefault(FirstSelectedPanelListItem);
            if (!SelectedDevices.All(x => GetRiserTypeDefault(x) == familyDefault))
            {
                familyDefault = ElementInfo.DMFamily.FamilyDefault(EditMultiUtil.Varies);
            }
            if (riserGraphicsSelectedItem == EditMultiUtil.Varies)
            {
                SetRiserTypeState(new List<string> { EditMultiUtil.Varies }, EditMultiUtil.Varies, false);
                IgnoreSave_UpdatingField = false;
                return new List<string>{ EditMultiUtil.Varies };
            }
            else
            {
                if (ElementInfo.DMFamily.IsFamilyDefault(riserGraphicsSelectedItem) ||
                    (riserGraphicsSelectedItem.Length >= 17 && riserGraphicsSelectedItem.Substring(0, 17) == "Project default (") ||
                    riserGraphicsSelectedItem == sUseProjectOptions)
                {
                    // Show choice of "Project Default" - e.g. Project default (C)
                    // We will not let it use a pulldown in this case.
                    SetRiserTypeState(new List<string> { familyDefault }, familyDefault, false);
                    IgnoreSave_UpdatingField = false;
                    return new List<string> { familyDefault };
                }
                else
                {
                    RiserTypeIsEnabled = true;
                    // Show user the selection of choices for follower devices...
                    // Get the service choices from the selected one line graph
                    List<string> ssc;
                    OneLineDiagram.EquipmentGraphics.OneLine line = GetOneLineFromName(riserGraphicsSelectedItem);
                    string full_file_name = riserGraphicsSelectedItem;
                    if (line != null)
                    {
                        full_file_name = line.File;
                    }
                    // A graphic name found in the selected group resolves to its file; otherwise
                    // the selected text is used as the file name.
                    ssc = OneLineDiagram.FeederGraphics.TypeList(full_file_name, Doc).ToList();


                    string sRiserType = GetInstanceInfo(FirstSelectedPanelListItem).GetString(OneLineDiagram.OneLineFieldName.sRiserType0);
                    if (!SelectedDevices.All(x => GetInstanceInfo(x).GetString(OneLineDiagram.OneLineFieldName.sRiserType0) == sRiserType))
                    {
                        ssc.Insert(0, EditMultiUtil.Varies);
                        SetRiserTypeState(ssc, EditMultiUtil.Varies, false);
                        IgnoreSave_UpdatingField = false;
                        return ssc;
                    }
                    else
                    {
                        riserTypeItemSource = ssc;
                        riserTypeSelectedItem = sRiserType;
                        RaisePropertyChanged("RiserTypeSelectedItem");
                        IgnoreSave_UpdatingField = false;
                        return ssc;
                    }
                }
            }
        }

        string riserTypeSelectedItem;
        /// <summary>
        /// The setter saves the type to every selected device unless a getter is rebuilding the
        /// lists.
        /// </summary>
        public string RiserTypeSelectedItem
        {
            get
            {
                return riserTypeSelectedItem;
            }
            set
            {
                riserTypeSelectedItem = value;
                SaveField(RiserTypeSave, value);
                RaisePropertyChanged("RiserTypeSelectedItem");

            }
        }

        void RiserTypeInitValue(PanelListItem pli)
        {
            InitState_Add(pli.fi, RiserTypeSave, GetInstanceInfo(pli).GetString(OneLineDiagram.OneLineFieldName.sRiserType0));
        }
        /// <summary>
        /// Stores the type text exactly as chosen. A Varies choice never reaches here, because
        /// SaveField restores recorded values instead.
        /// </summary>
        void RiserTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetString(OneLineDiagram.OneLineFieldName.sRiserType0, value);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }




        /// <summary>
        /// Reads the type-level circuit class. The default setting, an unknown value, or a null
        /// item give the project-options text, and the two class values give "A" or "B".
        /// </summary>
        string GetFamilyDefaultCircuitClass(PanelListItem pli)
        {
            if (pli != null)
            {
                DMElementInfo infoFamily = GetFamilyInfo(pli);
                int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                int iCircuitClass = infoFamily.GetInt(ixFamilyType, FamilyFields.iCircuitClass);

                if (iCircuitClass == FamilyFields.Values.iDefault) return sUseProjectOptions;
                if (iCircuitClass == FamilyFields.Values.iCircuitClass_A) return "A";
                if (iCircuitClass == FamilyFields.Values.iCircuitClass_B) return "B";
            }
            return sUseProjectOptions;
        }
        /// <summary>
        /// The instance stores 30 for "A" and 31 for "B". Every other number, including the -1
        /// written for default, reads as "Default".
        /// </summary>
        string GetCircuitClassFromInfo(PanelListItem pli)
        {
            // returns "A","B" "Default"
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iCircuitClass = infoInstance.GetInt(PanelFields.iCircuitClass);

            if (iCircuitClass == 30) return "A";
            if (iCircuitClass == 31) return "B";
            return "Default";
        }

        /// <summary>
        /// Entries are the family default, "A" and "B", with Varies first when devices differ. A
        /// "Default" result is replaced by the family-default entry, so the combo selects an item
        /// that exists in the list. The selection is assigned while saves are blocked.
        /// </summary>
        public List<string> CircuitClassItemSource
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return null;
                IgnoreSave_UpdatingField = true;

                string familyDefault = GetFamilyDefaultCircuitClass(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetFamilyDefaultCircuitClass(x) == familyDefault))
                {
                    familyDefault = EditMultiUtil.Varies;
                }
                familyDefault = ElementInfo.DMFamily.FamilyDefault(familyDefault);

                List<string> itemSource = new List<string> { familyDefault, "A", "B" };
                string selectedItem = GetCircuitClassFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetCircuitClassFromInfo(x) == selectedItem))
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    selectedItem = EditMultiUtil.Varies;
                }
                if(selectedItem == "Default")
                {
                    selectedItem = familyDefault;
                }
                CircuitClassSelectedItem = selectedItem;

                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string _circuitClasselectedItem;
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
                RaisePropertyChanged("CircuitClassSelectedItem");
            }
        }
        void CircuitClassInitValue(PanelListItem pli)
        {
            InitState_Add(pli.fi, CircuitClassSave, GetCircuitClassFromInfo(pli));
        }
        /// <summary>
        /// Writes 30 for "A", 31 for "B", and -1 for anything else, such as the family-default
        /// entry or a "Default" restored from the initial records.
        /// </summary>
        void CircuitClassSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iv = -1;
            if (value == "A") iv = 30;
            if (value == "B") iv = 31;
            infoInstance.SetInt(PanelFields.iCircuitClass, iv);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        string _alarmLoadLabel;
        public string AlarmLoadLabel
        {
            get
            {
                return _alarmLoadLabel;
            }
            set
            {
                _alarmLoadLabel = value;
                RaisePropertyChanged("AlarmLoadLabel");
            }
        }
        string _standbyLoadLabel;
        public string StandbyLoadLabel
        {
            get
            {
                return _standbyLoadLabel;
            }
            set
            {
                _standbyLoadLabel = value;
                RaisePropertyChanged("StandbyLoadLabel");
            }
        }


        // Currently-selected connector for the instance being edited. Setting it refreshes the
        // dependent load controls.
        CustomConnectorLoad _selectedInstanceConnectorLoad = null;
        /// <summary>
        /// Setting the same object again does nothing. Outside a refresh, a new row re-reads the
        /// names text and both load lists, and re-records load and address initial values, since
        /// those records are per connector. During RefreshInstanceConnectorLoads the flag
        /// suppresses all of this.
        /// </summary>
        public CustomConnectorLoad SelectedInstanceConnectorLoad
        {
            get => _selectedInstanceConnectorLoad;
            set
            {
                if (ReferenceEquals(_selectedInstanceConnectorLoad, value)) return;
                _selectedInstanceConnectorLoad = value;
                RaisePropertyChanged("SelectedInstanceConnectorLoad");

                if (!IgnoreSave_UpdatingField)
                {
                    RefreshConnectorNamesText();
                    RaisePropertyChanged("StandbyLoadItemSource");
                    RaisePropertyChanged("AlarmLoadItemSource");

                    // Record the initial values for the newly selected connector.
                    foreach (PanelListItem pli in SelectedDevices)
                    {
                        StandbyLoadInitValue(pli);
                        StandbyLoadTextInitValue(pli);
                        AlarmLoadInitValue(pli);
                        AlarmLoadTextInitValue(pli);
                        CircuitAddressNumberingInitValue(pli);
                        CircuitAddressTextInitValue(pli);
                    }
                    RaisePropertyChanged("CircuitAddressNumberingItemSource");
                }
            }
        }

        public bool ConnectorLoadIsEnabled
        {
            get
            {
                return _connectorLoadIsEnabled;
            }
            set
            {
                _connectorLoadIsEnabled = value;
                RaisePropertyChanged("ConnectorLoadIsEnabled");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<CustomConnectorLoad> InstanceConnectorLoadsSource
        {
            get => _instanceConnectorLoadsSource;
            set
            {
                _instanceConnectorLoadsSource = value;
                RaisePropertyChanged("InstanceConnectorLoadsSource");
            }
        }

        /// <summary>
        /// False for an empty selection and true for one device. Otherwise it is true only when
        /// every device's family id matches the first, which decides between named and positional
        /// connector rows.
        /// </summary>
        bool AllSameFamily
        {
            get
            {
                if (SelectedDevices == null || SelectedDevices.Count <= 0) return false;
                if (SelectedDevices.Count == 1) return true;
                Family firstFamily = SelectedDevices.First().fi.Symbol.Family;
                return SelectedDevices.All(x => x.fi.Symbol.Family.Id == firstFamily.Id);
            }
        }

        /// <summary>
        /// Clears the family lookups before reloading family loads, so stale connector entries
        /// cannot be found, and then rebuilds the instance rows.
        /// </summary>
        public void RefreshAllConnectorLoads(bool setSelected = false)
        {
            if (!isWPFLoaded) return;
            ClearAllFamilyLookups();
            RefreshFamilyConnectorLoads(setSelected);
            RefreshInstanceConnectorLoads();
        }
        /// <summary>
        /// Builds family connector loads per (family id, type index) pair for the selected devices,
        /// skipping pairs already loaded. With setSelected true, it first re-reads the selection
        /// from the checkboxes. Pairs with no loads are left out, so lookups for them find nothing.
        /// </summary>
        public void RefreshFamilyConnectorLoads(bool setSelected = false)
        {
            if (!isWPFLoaded) return;
            if (setSelected)
            {
                SetSelectedDevices();
            }
            _familyConnectorLoads = new Dictionary<(int, int), List<CustomConnectorLoad>>();
            if (SelectedDevices != null && SelectedDevices.Count > 0)
            {
                // Clears the helper's cache so family loads are read fresh for this selection. The
                // two caches opened below are disposed when their using blocks end.
                CustomConnectorLoadHelper.ClearFireFamilyCache();
                using (new ElementInfo.FamilyInfoCache())
                using (new DistributionEquipment.Caches(true))
                {
                    foreach (PanelListItem pli in SelectedDevices)
                    {
                        DMElementInfo infoFamily = GetFamilyInfo(pli);
                        int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                        var famKey = (GetFamilyId(pli), ixFamilyType);
                        if (!_familyConnectorLoads.ContainsKey(famKey))
                        {
                            // GetFireFamilyLoadsFromInfoFamily returns null (not an empty list)
                            // when no fire loads were found - guard against that.
                            var loads = CustomConnectorLoadHelper.GetFireFamilyLoadsFromInfoFamily(pli.fi, ixFamilyType);
                            if (loads != null && loads.Count > 0)
                            {
                                _familyConnectorLoads[famKey] = loads;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the connector rows for the selection with saves blocked, so assigning the
        /// selected row writes nothing. No connectors on any device gives one disabled placeholder
        /// row with id -1. Several families give ordinal rows; one family gives the named
        /// connectors of a device with the most connectors. The first row is then selected and
        /// saves are enabled again.
        /// </summary>
        public void RefreshInstanceConnectorLoads()
        {
            ConnectorLoadIsEnabled = false;
            _deviceConnectors = new Dictionary<ElementId, List<CustomConnectorLoad>>();
            _connectorOrdinalMode = false;
            ConnectorNamesText = "";
            if (SelectedDevices == null || SelectedDevices.Count <= 0) return;

            IgnoreSave_UpdatingField = true;
            InstanceConnectorLoadsSource = new System.Collections.ObjectModel.ObservableCollection<CustomConnectorLoad>();

            SelectedInstanceConnectorLoad = null;

            // Gather each device's own connectors.
            int maxConnectorCount = 0;
            foreach (PanelListItem pli in SelectedDevices)
            {
                // Cleanup runs only the first time an instance is seen in this dialog, and never
                // while Mcp_LoadWithoutCleanup is set. HashSet.Add returns false for an id that is
                // already present.
                if (!Mcp_LoadWithoutCleanup && _cleanedInstances.Add(pli.fi.Id))
                {
                    // Remove fire loads on connectors no longer present on the instance (once per instance).
                    DMInstanceLoad.CleanupInstanceFireLoads(pli.fi, _ensuredConnectorFamilies);
                }
                List<CustomConnectorLoad> instanceConnectors =
                    CustomConnectorLoadHelper.GetInstanceConnectors(pli.fi) ?? new List<CustomConnectorLoad>();
                _deviceConnectors[pli.fi.Id] = instanceConnectors;
                if (instanceConnectors.Count > maxConnectorCount) maxConnectorCount = instanceConnectors.Count;
            }

            if (maxConnectorCount == 0)
            {
                SelectedInstanceConnectorLoad = new CustomConnectorLoad("No connectors on instance.", -1);
                InstanceConnectorLoadsSource.Add(SelectedInstanceConnectorLoad);
                ConnectorLoadIsEnabled = false;
                IgnoreSave_UpdatingField = false;
                return;
            }

            // For example, a family-A device with three connectors and a family-B device with one
            // give rows "First Connector", "Second Connector" and "Third Connector". Choosing the
            // second row leaves the B device without a connector, so saves skip it.
            _connectorOrdinalMode = !AllSameFamily;
            if (_connectorOrdinalMode)
            {
                // Positional rows - name them by ordinal.
                for (int i = 0; i < maxConnectorCount; i++)
                {
                    InstanceConnectorLoadsSource.Add(new CustomConnectorLoad(ConnectorOrdinalName(i), i));
                }
            }
            else
            {
                // Same family: inherit the widest connector set's names.
                foreach (CustomConnectorLoad c in _deviceConnectors.Values.First(x => x.Count == maxConnectorCount))
                {
                    InstanceConnectorLoadsSource.Add(c);
                }
            }
            // Assigned while saves are still blocked, so the setter's dependent refresh is
            // skipped. RefreshConnectorNamesText below and the caller's later refresh cover that
            // work.
            SelectedInstanceConnectorLoad = InstanceConnectorLoadsSource.FirstOrDefault();
            ConnectorLoadIsEnabled = true;
            IgnoreSave_UpdatingField = false;     // so we can save the connector selection changes
            RefreshConnectorNamesText();
        }

        // Skips the per-instance fire-load cleanup when the connector list is refreshed.
        internal bool Mcp_LoadWithoutCleanup { get; set; } = false;
        /// <summary>
        /// Names for the first five positions. Later positions fall back to a numbered name.
        /// </summary>
        static readonly string[] _connectorOrdinalNames =
            { "First Connector", "Second Connector", "Third Connector", "Fourth Connector", "Fifth Connector" };
        /// <summary>
        /// Maps a zero-based index to a row name. Index 0 gives "First Connector", 4 gives "Fifth
        /// Connector", 6 gives "Connector 7", and a negative index gives "".
        /// </summary>
        internal static string ConnectorOrdinalName(int index)
        {
            if (index < 0) return "";
            if (index < _connectorOrdinalNames.Length) return _connectorOrdinalNames[index];
            return "Connector " + (index + 1);
        }

        // Position of the selected connector in the connector list, or -1.
        int SelectedConnectorIndex
        {
            get
            {
                CustomConnectorLoad c = SelectedInstanceConnectorLoad;
                // The placeholder row has id -1, so it never resolves to a connector.
                if (c == null || c.Id < 0) return -1;
                if (InstanceConnectorLoadsSource == null) return -1;
                return InstanceConnectorLoadsSource.IndexOf(c);
            }
        }

        /// <summary>
        /// Maps the selected row position onto this device's own connector list. It returns null
        /// when nothing is selected, when the device is unknown, or when the device has too few
        /// connectors; row index 2 on a device with two connectors is one such case.
        /// </summary>
        CustomConnectorLoad ResolveConnectorForDevice(PanelListItem pli)
        {
            if (pli?.fi == null || _deviceConnectors == null) return null;
            int selIndex = SelectedConnectorIndex;
            if (selIndex < 0) return null;
            if (!_deviceConnectors.TryGetValue(pli.fi.Id, out List<CustomConnectorLoad> connectors) || connectors == null) return null;
            if (selIndex >= connectors.Count) return null;
            return connectors[selIndex];
        }

        /// <summary>
        /// Empty descriptions count as no connector, so every caller only has to test for null.
        /// </summary>
        string ResolveConnectorDescription(PanelListItem pli)
        {
            string d = ResolveConnectorForDevice(pli)?.Description;
            return string.IsNullOrEmpty(d) ? null : d;
        }

        bool HasSelectedConnector(PanelListItem pli) => ResolveConnectorDescription(pli) != null;

        // Selected devices that have a connector at the selected position.
        List<PanelListItem> DevicesWithSelectedConnector
            => SelectedDevices.Where(HasSelectedConnector).ToList();

        /// <summary>
        /// The parameter option for loads is offered only when all devices share a family, where
        /// connector names line up.
        /// </summary>
        public bool LoadSharedParameterIsOffered
        {
            get => AllSameFamily;
        }

        // Connector name list for the panel display
        public string ConnectorNamesText
        {
            get => _connectorNamesText;
            set
            {
                _connectorNamesText = value;
                RaisePropertyChanged("ConnectorNamesText");
                RaisePropertyChanged("ConnectorNamesIsVisible");
            }
        }
        // The names only mean something when connectors are positional
        public bool ConnectorNamesIsVisible
        {
            get => _connectorOrdinalMode && !string.IsNullOrEmpty(ConnectorNamesText);
        }
        /// <summary>
        /// In positional mode, writes one line per distinct family with that family's connector at
        /// the selected position, such as "FamilyA: Signal" and "FamilyB: (none)", joined by
        /// newlines. In named mode it clears the text, which also hides it.
        /// </summary>
        void RefreshConnectorNamesText()
        {
            if (!_connectorOrdinalMode)
            {
                ConnectorNamesText = "";
                return;
            }
            var lines = new List<string>();
            var seenFamilies = new HashSet<ElementId>();
            foreach (PanelListItem pli in SelectedDevices)
            {
                Family family = pli?.fi?.Symbol?.Family;
                if (family == null) continue;
                if (!seenFamilies.Add(family.Id)) continue;     // one line per distinct family
                string desc = ResolveConnectorDescription(pli);
                lines.Add(family.Name + ": " + (desc ?? "(none)"));
            }
            ConnectorNamesText = string.Join("\n", lines);
        }

        int GetFamilyId(PanelListItem pli) => pli.fi.Symbol.Family.Id.GetIntValue();

        // Public read-only family connector lookup. 
        public CustomConnectorLoad FindFamilyConnector(PanelListItem pli, string description)
        {
            if (pli?.fi == null || string.IsNullOrWhiteSpace(description)) return null;
            TryGetFamilyConnector(pli, description, out CustomConnectorLoad result);
            return result;
        }

        /// <summary>
        /// Trims and lower-cases with the invariant culture, so "  Port A " and "port a" give the
        /// same key. Null or whitespace gives "".
        /// </summary>
        static string NormalizeKey(string s) =>
    string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim().ToLowerInvariant();

        /// <summary>
        /// Copies one family type's connectors into the lookup the first time that pair is asked
        /// for. A negative type index, an unloaded table, or an absent pair returns without marking
        /// the pair, so a later call can try again. When two connectors normalize to the same key,
        /// the first one is kept.
        /// </summary>
        void EnsureFamilyLookup(int familyId, int ixFamilyType)
        {
            if (ixFamilyType < 0) return;
            if (_familyConnectorLoads == null) return;
            if (_builtIx.Contains((familyId, ixFamilyType))) return;

            if (!_familyConnectorLoads.TryGetValue((familyId, ixFamilyType), out var connectors) || connectors == null) return;
            foreach (var c in connectors)
            {
                if (c == null) continue;
                string norm = NormalizeKey(c.Description);
                var key = (familyId, ixFamilyType, norm);
                if (!_familyConnLookup.ContainsKey(key)) _familyConnLookup[key] = c;
            }
            _builtIx.Add((familyId, ixFamilyType));
        }

        /// <summary>
        /// Builds the lookup for this device's family and type on demand, then matches the
        /// normalized description. It returns false when nothing matches.
        /// </summary>
        bool TryGetFamilyConnector(PanelListItem pli, string description, out CustomConnectorLoad result)
        {
            result = null;
            if (pli?.fi == null) return false;
            int familyId = GetFamilyId(pli);
            int ixFamilyType = GetFamilyTypeIndex(pli);
            EnsureFamilyLookup(familyId, ixFamilyType);
            return _familyConnLookup.TryGetValue((familyId, ixFamilyType, NormalizeKey(description)), out result);
        }

        /// <summary>
        /// Empties both the lookup and the built-pair marks, so every pair is rebuilt from fresh
        /// family loads.
        /// </summary>
        void ClearAllFamilyLookups()
        {
            _builtIx.Clear();
            _familyConnLookup.Clear();
        }



        public bool standbyLoadTextIsEnabled { get; set; }
        public bool StandbyLoadTextIsEnabled
        {
            get => standbyLoadTextIsEnabled;
            set
            {
                standbyLoadTextIsEnabled = value;
                RaisePropertyChanged("StandbyLoadTextIsEnabled");
            }
        }

        bool standbyLoadTextIsFocused { get; set; }
        /// <summary>
        /// Setting the same value flips the field first and raises a change, then sets it back and
        /// raises again. The view therefore sees a change and can refocus the box even when the
        /// flag was already true. The setter is ignored while a getter is rebuilding.
        /// </summary>
        public bool StandbyLoadTextIsFocused
        {
            get => standbyLoadTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (standbyLoadTextIsFocused == value)
                {
                    standbyLoadTextIsFocused = !value;
                    RaisePropertyChanged("StandbyLoadTextIsFocused");
                }
                standbyLoadTextIsFocused = value;
                RaisePropertyChanged("StandbyLoadTextIsFocused");
            }
        }

        public bool StandbyLoadComboBoxIsEnabled
        {
            get => ConnectorLoadIsEnabled;
        }
        /// <summary>
        /// Gives "0" when the device has no connector at the selected row or the family has no data
        /// for it. Otherwise it gives the family value in the display unit with up to four
        /// decimals, so 1.23456 becomes "1.2346". When the family uses a parameter and it can be
        /// read, the parameter's display text is used instead.
        /// </summary>
        string GetStandbyLoadFamilyDisplay(PanelListItem pli)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null)
            {
                // No connector in this slot on this device.
                return "0";
            }
            // Read the connector-scoped family data directly.
            CustomConnectorLoad fam = FindFamilyConnector(pli, connectorDescr);
            if (fam == null || fam.StandByLoad == null)
            {
                return "0";
            }
            int iFamilyStandbyLoad = fam.StandByLoad.Setting != null ? (int)fam.StandByLoad.Setting : (int)PulldownValues.Default;
            double dFamilyStandbyLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,fam.StandByLoad.Value ?? 0);
            string sStandbyLoad1 = dFamilyStandbyLoad.ToString("0.####");
            if (iFamilyStandbyLoad == FamilyFields.Values.iUseSharedParameter && fam.StandByLoad.SharedParameter != null)
            {
                string fsp = fam.StandByLoad.SharedParameter;
                try
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass(pli.fi, fsp);
                    sStandbyLoad1 = dmsp.DialogDisplay;
                }
                catch { }
            }
            return sStandbyLoad1;
        }

        /// <summary>
        /// Returns the instance's mode text ("Default", "Custom" or the use-parameter label) and
        /// sets the value to show through the out text. That value is the stored custom value, the
        /// parameter's display text, or, for default, the family connector's value. A device
        /// without the connector reports "Default" and "0".
        /// </summary>
        string GetStandbyLoadInstanceDisplay(PanelListItem pli,  out string sStandbyLoad_CustomText)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null)
            {
                // No connector in this slot.
                sStandbyLoad_CustomText = "0";
                return "Default";
            }
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.iStandbyLoad);
            // A missing key reads as the default setting, which is passed as the second argument.
            int iInstanceStandbyLoad = infoInstance.GetInt(fireKey, (int)PulldownValues.Default);
            string sStandbyLoad1 = "Custom";
            fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.dStandbyLoad);
            double dInstanceStandbyLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,infoInstance.GetDouble(fireKey));
            sStandbyLoad_CustomText = dInstanceStandbyLoad.ToString("0.####");
            if (iInstanceStandbyLoad == 3) // use shared parameter
            {
                sStandbyLoad1 = FamilyOptions.sSharedParameter_UseParameter;
                fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sStandbyLoad_SharedParameter);
                string sStandbyLoad_SharedParameter = infoInstance.GetString(fireKey);
                try
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass(pli.fi, sStandbyLoad_SharedParameter);
                    sStandbyLoad_CustomText = dmsp.DialogDisplay;
                }
                catch { }
            }
            if (iInstanceStandbyLoad == -1) // default
            {
                sStandbyLoad1 = "Default";
                // The family default for this device's matching connector.
                CustomConnectorLoad fl;
                if (TryGetFamilyConnector(pli, connectorDescr, out fl))
                {
                    dInstanceStandbyLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,fl.StandByLoad.Value ?? 0);
                }
                sStandbyLoad_CustomText = dInstanceStandbyLoad.ToString("0.####");
            }
            return sStandbyLoad1;
        }
        /// <summary>
        /// Rebuilt on every read, so each read also re-selects the mode and re-sets which controls
        /// are shown.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> StandbyLoadItemSource
        {
            get
            {
                return RefreshStandbyLoadItemSource();
            }
        }
        /// <summary>
        /// Considers only devices that have a connector at the selected row. The list holds the
        /// family default, the use-parameter entry when offered, and "Custom", with Varies first
        /// when instance modes differ. Mode and text are compared separately, so devices with the
        /// same mode but different values show that mode with Varies text.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> RefreshStandbyLoadItemSource()
        {
            if (SelectedDevices.Count == 0) return new System.Collections.ObjectModel.ObservableCollection<string>();
            var devicesWithConn = DevicesWithSelectedConnector;
            if (devicesWithConn.Count == 0) return new System.Collections.ObjectModel.ObservableCollection<string>();
            PanelListItem pli1 = devicesWithConn.First();
            IgnoreSave_UpdatingField = true;

            string standbyLoadDefault = GetStandbyLoadFamilyDisplay(pli1);
            if (!devicesWithConn.All(x => GetStandbyLoadFamilyDisplay(x) == standbyLoadDefault))
            {
                standbyLoadDefault = EditMultiUtil.Varies;
            }
            standbyLoadDefault = ElementInfo.DMFamily.FamilyDefault(standbyLoadDefault);

            // Now get instance
            string instanceLoad = GetStandbyLoadInstanceDisplay(pli1, out string instanceLoadText);
            foreach(PanelListItem p in devicesWithConn)
            {
                string iLoad = GetStandbyLoadInstanceDisplay(p, out string sText);
                if (instanceLoad != iLoad) instanceLoad = EditMultiUtil.Varies;
                if (instanceLoadText != sText) instanceLoadText = EditMultiUtil.Varies;
            }
            System.Collections.ObjectModel.ObservableCollection<string> itemSource = new System.Collections.ObjectModel.ObservableCollection<string> { standbyLoadDefault };
            // offer the shared-parameter option when every selected device is the same family
            // OR already has it selected
            if (LoadSharedParameterIsOffered || instanceLoad == FamilyOptions.sSharedParameter_UseParameter) 
                itemSource.Add(FamilyOptions.sSharedParameter_UseParameter);
            itemSource.Add("Custom");

            if(instanceLoad == EditMultiUtil.Varies)
            {
                itemSource.Insert(0, EditMultiUtil.Varies);
                StandbyLoadSelectedItem = EditMultiUtil.Varies;
                StandbyLoadText = EditMultiUtil.Varies;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadTextIsVisible = false;
                StandbyLoadSharedParameterIsVisible = false;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else if (instanceLoad == "Default")
            {
                StandbyLoadSelectedItem = itemSource.First(); // "Use Local Value (...)" 
                StandbyLoadText = instanceLoadText;
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadSharedParameterIsVisible = false;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else if (instanceLoad == FamilyOptions.sSharedParameter_UseParameter)
            {
                StandbyLoadSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadSharedParameterIsVisible = true;
                // When all devices share one parameter name, its object is built from the first
                // device; otherwise a Varies object stands in its place.
                string sStandbyLoad_SharedParameter = GetStandbyLoadSharedParameterName(pli1); 
                if (devicesWithConn.All(x => GetStandbyLoadSharedParameterName(x) == sStandbyLoad_SharedParameter))
                {
                    standbyLoadSharedParameterClassObject = new DMSharedParameterClass(pli1.fi, sStandbyLoad_SharedParameter);
                    RaisePropertyChanged("StandbyLoadSharedParameterText");
                } else
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass();
                    dmsp.Name = EditMultiUtil.Varies;
                    dmsp.SetValueToVaries();
                    standbyLoadSharedParameterClassObject = dmsp;
                    RaisePropertyChanged("StandbyLoadSharedParameterText");
                }
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else
            {
                StandbyLoadSelectedItem = "Custom";
                StandbyLoadTextIsVisible = true;
                StandbyLoadTextIsEnabled = true;
                StandbyLoadSharedParameterIsVisible = false;
                StandbyLoadText = instanceLoadText;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string standbyLoadText { get; set; }
        public string StandbyLoadText
        {
            get
            {
                return standbyLoadText;
            }
            set
            {
                // Input is stripped to a positive number before it is stored and saved.
                value = DMUtil.StripToPositiveNumber(value);
                standbyLoadText = value;
                RaisePropertyChanged("StandbyLoadText");
                SaveField(StandbyLoadTextSave, value);
            }
        }

        string standbyLoadSelectedItem { get; set; }
        /// <summary>
        /// Saves the mode first. It then shows and focuses the text box only for "Custom", and
        /// shows the parameter button only for the use-parameter entry.
        /// </summary>
        public string StandbyLoadSelectedItem
        {
            get
            {
                return standbyLoadSelectedItem;
            }
            set
            {
                standbyLoadSelectedItem = value;

                SaveField(StandbyLoadSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    StandbyLoadTextIsVisible = false;
                    StandbyLoadTextIsEnabled = false;
                    StandbyLoadSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    StandbyLoadTextIsVisible = true;
                    StandbyLoadSharedParameterIsVisible = false;
                    StandbyLoadTextIsEnabled = true;
                    RaisePropertyChanged("StandbyLoadTextIsEnabled");
                    StandbyLoadTextIsFocused = true;
                }
                else
                {
                    StandbyLoadTextIsVisible = false;
                    StandbyLoadTextIsEnabled = false;
                    StandbyLoadSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("StandbyLoadSelectedItem");

            }
        }

        /// <summary>
        /// The same display call feeds both records: the mode text goes to the selector and the out
        /// text to the value box.
        /// </summary>
        void StandbyLoadInitValue(PanelListItem pli)
        {
            string display = GetStandbyLoadInstanceDisplay(pli, out string customText);
            InitState_Add(pli.fi, StandbyLoadSave, display);
        }
        void StandbyLoadTextInitValue(PanelListItem pli)
        {
            string display = GetStandbyLoadInstanceDisplay(pli, out string customText); 
            InitState_Add(pli.fi, StandbyLoadTextSave, customText);
        }

        /// <summary>
        /// Returns "" when the device has no connector at the selected row.
        /// </summary>
        string GetStandbyLoadSharedParameterName(PanelListItem pli)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return "";
            return GetInstanceInfo(pli).GetString(DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sStandbyLoad_SharedParameter));
        }
        /// <summary>
        /// Stores 3 for the use-parameter entry, 0 for "Custom", and the default value for anything
        /// else, under this device's connector key. A device without that connector is skipped.
        /// </summary>
        void StandbyLoadSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;          // no connector in this slot on this device to save into
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iStandbyLoad = InstanceFields.Values.iDefault; // pulldown for "Project Default"
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iStandbyLoad = 3;
            }
            if (value == "Custom")
            {
                iStandbyLoad = 0;
            }
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.iStandbyLoad);
            infoInstance.SetInt(fireKey, iStandbyLoad);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        void StandbyLoadTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.dStandbyLoad);
            // Parses the text, takes its absolute value, and converts it from the display unit to
            // the stored unit before writing it under the connector key.
            double saveValue = DmUnitUtils.GetAmpsSaveValueFromDisplay(UnitLoadType, Math.Abs(DMUtil.atof(value)));
            infoInstance.SetDouble(fireKey, saveValue);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        bool standbyLoadSharedParameterIsVisible { get; set; }
        public bool StandbyLoadSharedParameterIsVisible
        {
            get
            {
                return standbyLoadSharedParameterIsVisible;
            }
            set
            {
                standbyLoadSharedParameterIsVisible = value;
                RaisePropertyChanged("StandbyLoadSharedParameterIsVisible");
            }
        }

        bool standbyLoadTextIsVisible { get; set; }
        public bool StandbyLoadTextIsVisible
        {
            get
            {
                return standbyLoadTextIsVisible;
            }
            set
            {
                standbyLoadTextIsVisible = value;
                RaisePropertyChanged("StandbyLoadTextIsVisible");
            }
        }

        DMSharedParameterClass standbyLoadSharedParameterClassObject { get; set; } = new DMSharedParameterClass();
        public string StandbyLoadSharedParameterText
        {
            get
            {
                if (standbyLoadSharedParameterClassObject == null) return "";
                return standbyLoadSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool StandbyLoadSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }
        public System.Windows.Input.ICommand StandbyLoadSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the picker seeded with the current parameter for the first selected device. On OK
        /// it keeps the picked parameter and saves its SaveString to every selected device;
        /// cancelling changes nothing.
        /// </summary>
        public void StandbyLoadSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, standbyLoadSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView dialog = new SelectSharedParamView(viewModel);
            if (dialog.ShowDialog() == true)
            {
                standbyLoadSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("StandbyLoadSharedParameterText");
                SaveField(StandbyLoadSharedParameterSave, standbyLoadSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Stores the picked object's SaveString and ignores value, so the object must be set
        /// before this runs.
        /// </summary>
        void StandbyLoadSharedParameterSave(PanelListItem pli, string value)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sStandbyLoad_SharedParameter);
            infoInstance.SetString(fireKey, standbyLoadSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        public bool alarmLoadTextIsEnabled { get; set; }
        public bool AlarmLoadTextIsEnabled
        {
            get => alarmLoadTextIsEnabled;
            set
            {
                alarmLoadTextIsEnabled = value;
                RaisePropertyChanged("AlarmLoadTextIsEnabled");
            }
        }

        bool alarmLoadTextIsFocused { get; set; }
        public bool AlarmLoadTextIsFocused
        {
            get => alarmLoadTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (alarmLoadTextIsFocused == value)
                {
                    alarmLoadTextIsFocused = !value;
                    RaisePropertyChanged("AlarmLoadTextIsFocused");
                }
                alarmLoadTextIsFocused = value;
                RaisePropertyChanged("AlarmLoadTextIsFocused");
            }
        }

        public bool AlarmLoadComboBoxIsEnabled
        {
            get => ConnectorLoadIsEnabled;
        }
        /// <summary>
        /// Works like the standby version. In addition, when the family bases alarm load on speaker
        /// power, it shows that label and appends " / " plus the computed amps when they are above
        /// zero.
        /// </summary>
        string GetAlarmLoadFamilyDisplay(PanelListItem pli)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null)
            {
                // No connector in this slot on this device.
                return "0";
            }
            // Read the connector-scoped family data directly.
            CustomConnectorLoad fam = FindFamilyConnector(pli, connectorDescr);
            if (fam == null || fam.AlarmLoad == null)
            {
                return "0";
            }
            int iFamilyAlarmLoad = fam.AlarmLoad.Setting != null ? (int)fam.AlarmLoad.Setting : (int)PulldownValues.Default;
            double dFamilyAlarmLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,fam.AlarmLoad.Value ?? 0);
            string sAlarmLoad1 = dFamilyAlarmLoad.ToString("0.####");
            if (iFamilyAlarmLoad == FamilyFields.Values.iUseSharedParameter && fam.AlarmLoad.SharedParameter != null)
            {
                string fsp = fam.AlarmLoad.SharedParameter;
                try
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass(pli.fi, fsp);
                    sAlarmLoad1 = dmsp.DialogDisplay;
                }
                catch { }
            }
            if (iFamilyAlarmLoad == FamilyFields.Values.iBasedOnSpeakerPower)
            {
                sAlarmLoad1 = FamilyOptions.sSharedParameter_BasedOnSpeakerPower;
                string SpeakeramperesDisplay = GetSpeakerPowerAmpsDisplay(pli);
                if (DMUtil.atof(SpeakeramperesDisplay) > 0)
                {
                    sAlarmLoad1 = sAlarmLoad1 + " / " + SpeakeramperesDisplay;
                }
            }
            return sAlarmLoad1;
        }

        /// <summary>
        /// Works like the standby version, plus a speaker-power mode whose text is the amps
        /// computed from the device's speaker power.
        /// </summary>
        string GetAlarmLoadInstanceDisplay(PanelListItem pli, out string sAlarmLoad_CustomText)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null)
            {
                // No connector in this slot.
                sAlarmLoad_CustomText = "0";
                return "Default";
            }
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.iAlarmLoad);
            int iInstanceAlarmLoad = infoInstance.GetInt(fireKey, (int)PulldownValues.Default);
            string sAlarmLoad1 = "Custom";
            fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.dAlarmLoad);
            double dInstanceAlarmLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,infoInstance.GetDouble(fireKey));
            sAlarmLoad_CustomText = dInstanceAlarmLoad.ToString("0.####");
            if (iInstanceAlarmLoad == 3) // use shared parameter
            {
                sAlarmLoad1 = FamilyOptions.sSharedParameter_UseParameter;
                fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sAlarmLoad_SharedParameter);
                string sAlarmLoad_SharedParameter = infoInstance.GetString(fireKey);
                try
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass(pli.fi, sAlarmLoad_SharedParameter);
                    sAlarmLoad_CustomText = dmsp.DialogDisplay;
                }
                catch { }
            }
            if (iInstanceAlarmLoad == -1) // default
            {
                sAlarmLoad1 = "Default";
                // The family default for this device's matching connector.
                CustomConnectorLoad fl;
                if (TryGetFamilyConnector(pli, connectorDescr, out fl))
                {
                    dInstanceAlarmLoad = DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType,fl.AlarmLoad.Value ?? 0);
                }
                sAlarmLoad_CustomText = dInstanceAlarmLoad.ToString("0.####");
            }
            if (iInstanceAlarmLoad == FamilyFields.Values.iBasedOnSpeakerPower)
            {
                sAlarmLoad1 = FamilyOptions.sSharedParameter_BasedOnSpeakerPower;
                sAlarmLoad_CustomText = GetSpeakerPowerAmpsDisplay(pli);
            } 
            return sAlarmLoad1;
        }

        public System.Collections.ObjectModel.ObservableCollection<string> AlarmLoadItemSource
        {
            get
            {
                return RefreshAlarmLoadItemSource();
            }
        }
        /// <summary>
        /// Follows the same steps as the standby list. The speaker-power entry is offered for every
        /// selection, and choosing it shows the computed amps in a read-only box.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> RefreshAlarmLoadItemSource()
        {
            if (SelectedDevices.Count == 0) return new System.Collections.ObjectModel.ObservableCollection<string>();
            var devicesWithConn = DevicesWithSelectedConnector;
            if (devicesWithConn.Count == 0) return new System.Collections.ObjectModel.ObservableCollection<string>();
            PanelListItem pli1 = devicesWithConn.First();
            IgnoreSave_UpdatingField = true;

            string alarmLoadDefault = GetAlarmLoadFamilyDisplay(pli1);
            if (!devicesWithConn.All(x => GetAlarmLoadFamilyDisplay(x) == alarmLoadDefault))
            {
                alarmLoadDefault = EditMultiUtil.Varies;
            }
            alarmLoadDefault = ElementInfo.DMFamily.FamilyDefault(alarmLoadDefault);

            // Now get instance
            string instanceLoad = GetAlarmLoadInstanceDisplay(pli1, out string instanceLoadText);
            foreach (PanelListItem p in devicesWithConn)
            {
                string iLoad = GetAlarmLoadInstanceDisplay(p, out string sText);
                if (instanceLoad != iLoad) instanceLoad = EditMultiUtil.Varies;
                if (instanceLoadText != sText) instanceLoadText = EditMultiUtil.Varies;
            }
            System.Collections.ObjectModel.ObservableCollection<string> itemSource = new System.Collections.ObjectModel.ObservableCollection<string> { alarmLoadDefault };
            // offer the shared-parameter option when every selected device is the same family
            // OR already has it selected
            if (LoadSharedParameterIsOffered || instanceLoad == FamilyOptions.sSharedParameter_UseParameter)
                itemSource.Add(FamilyOptions.sSharedParameter_UseParameter);
            itemSource.Add(FamilyOptions.sSharedParameter_BasedOnSpeakerPower);
            itemSource.Add("Custom");

            if (instanceLoad == EditMultiUtil.Varies)
            {
                itemSource.Insert(0, EditMultiUtil.Varies);
                AlarmLoadSelectedItem = EditMultiUtil.Varies;
                AlarmLoadText = EditMultiUtil.Varies;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadTextIsVisible = false;
                AlarmLoadSharedParameterIsVisible = false;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else if (instanceLoad == "Default")
            {
                AlarmLoadSelectedItem = itemSource.First(); // "Use Local Value (...)" 
                AlarmLoadText = instanceLoadText;
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = false;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else if (instanceLoad == FamilyOptions.sSharedParameter_UseParameter)
            {
                AlarmLoadSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = true;
                string sAlarmLoad_SharedParameter = GetAlarmLoadSharedParameterName(pli1);
                if (devicesWithConn.All(x => GetAlarmLoadSharedParameterName(x) == sAlarmLoad_SharedParameter))
                {
                    alarmLoadSharedParameterClassObject = new DMSharedParameterClass(pli1.fi, sAlarmLoad_SharedParameter);
                    RaisePropertyChanged("AlarmLoadSharedParameterText");
                }
                else
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass();
                    dmsp.Name = EditMultiUtil.Varies;
                    dmsp.SetValueToVaries();
                    alarmLoadSharedParameterClassObject = dmsp;
                    RaisePropertyChanged("AlarmLoadSharedParameterText");
                }
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else if (instanceLoad == FamilyOptions.sSharedParameter_BasedOnSpeakerPower)
            {
                AlarmLoadSelectedItem = FamilyOptions.sSharedParameter_BasedOnSpeakerPower;
                AlarmLoadTextIsVisible = true;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = false;
                AlarmLoadText = instanceLoadText;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
            else
            {
                AlarmLoadSelectedItem = "Custom";
                AlarmLoadTextIsVisible = true;
                AlarmLoadTextIsEnabled = true;
                AlarmLoadSharedParameterIsVisible = false;
                AlarmLoadText = instanceLoadText;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string alarmLoadText { get; set; }
        public string AlarmLoadText
        {
            get
            {
                return alarmLoadText;
            }
            set
            {
                // Input is stripped to a positive number before it is stored and saved.
                value = DMUtil.StripToPositiveNumber(value);
                alarmLoadText = value;
                RaisePropertyChanged("AlarmLoadText");
                SaveField(AlarmLoadTextSave, value);
            }
        }

        string alarmLoadSelectedItem { get; set; }
        public string AlarmLoadSelectedItem
        {
            get
            {
                return alarmLoadSelectedItem;
            }
            set
            {
                alarmLoadSelectedItem = value;
                SaveField(AlarmLoadSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    AlarmLoadTextIsVisible = false;
                    AlarmLoadTextIsEnabled = false;
                    AlarmLoadSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    AlarmLoadTextIsVisible = true;
                    AlarmLoadSharedParameterIsVisible = false;
                    AlarmLoadTextIsEnabled = true;
                    RaisePropertyChanged("AlarmLoadTextIsEnabled");
                    AlarmLoadTextIsFocused = true;
                }
                else if(value == FamilyOptions.sSharedParameter_BasedOnSpeakerPower)
                {
                    AlarmLoadTextIsVisible = true;
                    AlarmLoadTextIsEnabled = false;
                    AlarmLoadSharedParameterIsVisible = false;
                    // Writes the backing field directly, so the computed amps are shown without
                    // being saved as a custom value.
                    alarmLoadText = GetSpeakerPowerAmpsDisplay(FirstSelectedPanelListItem);
                    RaisePropertyChanged("AlarmLoadText");
                }
                else
                {
                    AlarmLoadTextIsVisible = false;
                    AlarmLoadTextIsEnabled = false;
                    AlarmLoadSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("AlarmLoadSelectedItem");

            }
        }
        void AlarmLoadInitValue(PanelListItem pli)
        {
            string display = GetAlarmLoadInstanceDisplay(pli, out string customText);
            InitState_Add(pli.fi, AlarmLoadSave, display);
        }
        void AlarmLoadTextInitValue(PanelListItem pli)
        {
            string display = GetAlarmLoadInstanceDisplay(pli, out string customText);
            InitState_Add(pli.fi, AlarmLoadTextSave, customText);
        }
        string GetAlarmLoadSharedParameterName(PanelListItem pli)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return "";
            return GetInstanceInfo(pli).GetString(DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sAlarmLoad_SharedParameter));
        }
        /// <summary>
        /// Stores 3 for the use-parameter entry, 0 for "Custom", the speaker-power value for that
        /// entry, and the default for anything else. The key is this device's selected connector,
        /// and a device without it is skipped.
        /// </summary>
        void AlarmLoadSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iAlarmLoad = InstanceFields.Values.iDefault; // pulldown for "Project Default"
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iAlarmLoad = 3;
            }
            if (value == "Custom")
            {
                iAlarmLoad = 0;
            }
            if (value == FamilyOptions.sSharedParameter_BasedOnSpeakerPower)
            {
                iAlarmLoad = FamilyFields.Values.iBasedOnSpeakerPower;
            }
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.iAlarmLoad);
            infoInstance.SetInt(fireKey, iAlarmLoad);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        void AlarmLoadTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.dAlarmLoad);
            // Absolute value of the parsed text, converted from the display unit before it is
            // stored under the connector key.
            double saveValue = DmUnitUtils.GetAmpsSaveValueFromDisplay(UnitLoadType, Math.Abs(DMUtil.atof(value)));
            infoInstance.SetDouble(fireKey, saveValue);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        /// <summary>
        /// Example: 2 W on a circuit whose base equipment gives 24 V yields about 0.0833 A, shown
        /// as "0.0833" when the display unit is amperes. A device with no qualifying circuit has 0
        /// V, and the result is "0".
        /// </summary>
        string GetSpeakerPowerAmpsDisplay(PanelListItem pli)
        {
            FamilyInstance fi = pli?.fi;
            if (fi == null) return "0";

            // The device's speaker power in watts
            double watts = Device.ResolveSpeakerPower(fi, GetInstanceInfo(pli), GetFamilyInfo(pli), GetFamilyTypeIndex(pli));

            // System voltage from the base equipment the circuit is attached to
            double volts = ResolveSystemVoltageFromDevice(fi);

            // amps = watts / volts, shown in the current display unit
            double amps = (volts > 0) ? (watts / volts) : 0;
            return DmUnitUtils.GetAmpsDisplayFromSaveValue(UnitLoadType, amps).ToString("0.####");
        }

        /// <summary>
        /// Uses the first electrical system that is a circuit with base equipment. It returns 0
        /// when there is none, which the caller treats as no current.
        /// </summary>
        double ResolveSystemVoltageFromDevice(FamilyInstance device)
        {
            MEPModel mepModel = device?.MEPModel;
            if (mepModel != null)
            {
                foreach (ElectricalSystem system in mepModel.GetElectricalSystems())
                {
                    if (system.CircuitType == CircuitType.Circuit && system.BaseEquipment != null)
                    {
                        return Circuit.GetSpeakerPowerVoltage(system.BaseEquipment);
                    }
                }
            }
            return 0;
        }

        bool alarmLoadSharedParameterIsVisible { get; set; }
        public bool AlarmLoadSharedParameterIsVisible
        {
            get
            {
                return alarmLoadSharedParameterIsVisible;
            }
            set
            {
                alarmLoadSharedParameterIsVisible = value;
                RaisePropertyChanged("AlarmLoadSharedParameterIsVisible");
            }
        }

        bool alarmLoadTextIsVisible { get; set; }
        public bool AlarmLoadTextIsVisible
        {
            get
            {
                return alarmLoadTextIsVisible;
            }
            set
            {
                alarmLoadTextIsVisible = value;
                RaisePropertyChanged("AlarmLoadTextIsVisible");
            }
        }

        DMSharedParameterClass alarmLoadSharedParameterClassObject { get; set; }
        public string AlarmLoadSharedParameterText
        {
            get
            {
                if (alarmLoadSharedParameterClassObject == null) return "";
                return alarmLoadSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool AlarmLoadSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }
        public System.Windows.Input.ICommand AlarmLoadSharedParameter_Click { get; set; }
        public void AlarmLoadSharedParameter(object obj)
        {
            // Same flow as the standby picker, but the picked parameter is saved under the alarm
            // key of each device's selected connector.
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, alarmLoadSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView dialog = new SelectSharedParamView(viewModel);
            if (dialog.ShowDialog() == true)
            {
                alarmLoadSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("AlarmLoadSharedParameterText");
                SaveField(AlarmLoadSharedParameterSave, alarmLoadSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Stores the picked object's SaveString and ignores value. Devices without the selected
        /// connector are skipped.
        /// </summary>
        void AlarmLoadSharedParameterSave(PanelListItem pli, string value)
        {
            string connectorDescr = ResolveConnectorDescription(pli);
            if (connectorDescr == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string fireKey = DMInstanceLoad.GetFireKey(connectorDescr, InstanceFields.sAlarmLoad_SharedParameter);
            infoInstance.SetString(fireKey, alarmLoadSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        public bool deviceDescriptionTextIsEnabled { get; set; }
        public bool DeviceDescriptionTextIsEnabled
        {
            get => deviceDescriptionTextIsEnabled;
            set
            {
                deviceDescriptionTextIsEnabled = value;
                RaisePropertyChanged("DeviceDescriptionTextIsEnabled");
            }
        }

        bool deviceDescriptionTextIsFocused { get; set; }
        public bool DeviceDescriptionTextIsFocused
        {
            get => deviceDescriptionTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (deviceDescriptionTextIsFocused == value)
                {
                    deviceDescriptionTextIsFocused = !value;
                    RaisePropertyChanged("DeviceDescriptionTextIsFocused");
                }
                deviceDescriptionTextIsFocused = value;
                RaisePropertyChanged("DeviceDescriptionTextIsFocused");
            }
        }

        public bool DeviceDescriptionComboBoxIsEnabled
        {
            get => true;
        }
        /// <summary>
        /// Uses the type's model description parameter when it has a non-empty value, and otherwise
        /// "FamilyName TypeName".
        /// </summary>
        string GetDeviceDescriptionFamilyDisplay(PanelListItem pli)
        {
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            Parameter p = pli.fi?.Symbol?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            string DeviceDescriptionInit = !(p == null || p.HasValue == false) ? p.AsString() : null;
            if (string.IsNullOrEmpty(DeviceDescriptionInit))
            {
                DeviceDescriptionInit = pli.fi.Symbol.FamilyName + " " + pli.fi.Symbol.Name;
            }
            return DeviceDescriptionInit;
        }

        /// <summary>
        /// The mode is "Custom" with the stored description as text, unless the instance uses a
        /// parameter or default. A parameter mode uses that parameter's display text when it can be
        /// read, and the default mode uses the family description.
        /// </summary>
        string GetDeviceDescriptionInstanceDisplay(PanelListItem pli, out string sDeviceDescription_CustomText)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iDeviceDescription = infoInstance.GetInt(InstanceFields.iDeviceDescription);
            string deviceDescription = "Custom";
            sDeviceDescription_CustomText = infoInstance.GetString(InstanceFields.sDeviceDescription);
            if (iDeviceDescription == InstanceFields.Values.iUseSharedParameter)
            {
                deviceDescription = FamilyOptions.sSharedParameter_UseParameter;
                string sDeviceDescription_SharedParameter = infoInstance.GetString(InstanceFields.sDeviceDescription_SharedParameter);
                try
                {
                    DMSharedParameterClass dmsp = new DMSharedParameterClass(pli.fi, sDeviceDescription_SharedParameter);
                    sDeviceDescription_CustomText = dmsp.DialogDisplay;
                }
                catch { }
            }
            if (iDeviceDescription == InstanceFields.Values.iDefault)
            {
                deviceDescription = "Default";
                sDeviceDescription_CustomText = GetDeviceDescriptionFamilyDisplay(pli);
            }
            return deviceDescription;
        }
        /// <summary>
        /// Entries are the family default, the use-parameter entry, and "Set device description in
        /// instance", which is the custom mode that shows and enables the text box. Varies comes
        /// first when devices differ.
        /// </summary>
        public List<string> DeviceDescriptionItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;

                string deviceDescriptionDefault = GetDeviceDescriptionFamilyDisplay(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetDeviceDescriptionFamilyDisplay(x) == deviceDescriptionDefault))
                {
                    deviceDescriptionDefault = EditMultiUtil.Varies;
                }
                deviceDescriptionDefault = ElementInfo.DMFamily.FamilyDefault(deviceDescriptionDefault);

                List<string> itemSource = new List<string> { deviceDescriptionDefault, FamilyOptions.sSharedParameter_UseParameter, "Set device description in instance" };

                // Now get instance
                string instanceDescription = GetDeviceDescriptionInstanceDisplay(FirstSelectedPanelListItem, out string instanceDescriptionText);

                foreach (PanelListItem p in SelectedDevices)
                {
                    string iDescription = GetDeviceDescriptionInstanceDisplay(p, out string sText);
                    if (instanceDescription != iDescription) instanceDescription = EditMultiUtil.Varies;
                    if (instanceDescriptionText != sText) instanceDescriptionText = EditMultiUtil.Varies;
                }

                if (instanceDescription == EditMultiUtil.Varies)
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    DeviceDescriptionSelectedItem = EditMultiUtil.Varies;
                    DeviceDescriptionText = EditMultiUtil.Varies;
                    DeviceDescriptionTextIsVisible = false;
                    DeviceDescriptionTextIsEnabled = false;
                    DeviceDescriptionSharedParameterIsVisible = false;
                    IgnoreSave_UpdatingField = false;
                    return itemSource;
                }
                else if (instanceDescription == "Default")
                {
                    DeviceDescriptionSelectedItem = itemSource.First(); // "Use Local Value (...)" 
                    DeviceDescriptionText = instanceDescriptionText;
                    DeviceDescriptionTextIsVisible = false;
                    DeviceDescriptionTextIsEnabled = false;
                    DeviceDescriptionSharedParameterIsVisible = false;
                    IgnoreSave_UpdatingField = false;
                    return itemSource;
                }
                else if (instanceDescription == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DeviceDescriptionSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    DeviceDescriptionTextIsVisible = false;
                    DeviceDescriptionTextIsEnabled = false;
                    DeviceDescriptionSharedParameterIsVisible = true;
                    string sDeviceDescription_SharedParameter = GetInstanceInfo(FirstSelectedPanelListItem).GetString(InstanceFields.sDeviceDescription_SharedParameter);
                    if (SelectedDevices.All(x => GetInstanceInfo(x).GetString(InstanceFields.sDeviceDescription_SharedParameter) == sDeviceDescription_SharedParameter))
                    {
                        deviceDescriptionSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sDeviceDescription_SharedParameter);
                        RaisePropertyChanged("DeviceDescriptionSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dmsp = new DMSharedParameterClass();
                        dmsp.Name = EditMultiUtil.Varies;
                        dmsp.SetValueToVaries();
                        deviceDescriptionSharedParameterClassObject = dmsp;
                        RaisePropertyChanged("DeviceDescriptionSharedParameterText");
                    }
                    IgnoreSave_UpdatingField = false;
                    return itemSource;
                }
                else
                {
                    DeviceDescriptionSelectedItem = "Set device description in instance";
                    DeviceDescriptionTextIsVisible = true;
                    DeviceDescriptionTextIsEnabled = true;
                    DeviceDescriptionSharedParameterIsVisible = false;
                    DeviceDescriptionText = instanceDescriptionText;
                    IgnoreSave_UpdatingField = false;
                    return itemSource;
                }
            }
        }

        string deviceDescriptionText { get; set; }
        public string DeviceDescriptionText
        {
            get
            {
                return deviceDescriptionText;
            }
            set
            {
                // The text is saved as typed, without the number stripping that the load and
                // rating boxes apply.
                deviceDescriptionText = value;
                RaisePropertyChanged("DeviceDescriptionText");
                SaveField(DeviceDescriptionTextSave, value);
            }
        }

        string deviceDescriptionSelectedItem { get; set; }
        public string DeviceDescriptionSelectedItem
        {
            get
            {
                return deviceDescriptionSelectedItem;
            }
            set
            {
                deviceDescriptionSelectedItem = value;

                SaveField(DeviceDescriptionSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    DeviceDescriptionTextIsVisible = false;
                    DeviceDescriptionTextIsEnabled = false;
                    DeviceDescriptionSharedParameterIsVisible = true;
                }
                else if (value == "Set device description in instance")
                {
                    DeviceDescriptionTextIsVisible = true;
                    DeviceDescriptionSharedParameterIsVisible = false;
                    DeviceDescriptionTextIsEnabled = true;
                    RaisePropertyChanged("DeviceDescriptionTextIsEnabled");
                    DeviceDescriptionTextIsFocused = true;
                }
                else
                {
                    DeviceDescriptionTextIsVisible = false;
                    DeviceDescriptionTextIsEnabled = false;
                    DeviceDescriptionSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("DeviceDescriptionSelectedItem");

            }
        }

        void DeviceDescriptionInitValue(PanelListItem pli)
        {
            string display = GetDeviceDescriptionInstanceDisplay(pli, out string customText);
            InitState_Add(pli.fi, DeviceDescriptionSave, display);
        }
        void DeviceDescriptionTextInitValue(PanelListItem pli)
        {
            string display = GetDeviceDescriptionInstanceDisplay(pli, out string customText);
            InitState_Add(pli.fi, DeviceDescriptionTextSave, customText);
        }
        /// <summary>
        /// Stores the parameter mode for the use-parameter entry, the custom mode for the
        /// set-in-instance entry, and the default for anything else, including the family-default
        /// entry.
        /// </summary>
        void DeviceDescriptionSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            int iDeviceDescription = InstanceFields.Values.iDefault; // pulldown for "Project Default"
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iDeviceDescription = InstanceFields.Values.iUseSharedParameter;
            }
            if (value == "Set device description in instance")
            {
                iDeviceDescription = InstanceFields.Values.iCustom;
            }
            infoInstance.SetInt(InstanceFields.iDeviceDescription, iDeviceDescription);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        void DeviceDescriptionTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            // Saves the description text into the instance-wide field; it is not scoped to a
            // connector.
            infoInstance.SetString(InstanceFields.sDeviceDescription, value);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        bool deviceDescriptionSharedParameterIsVisible { get; set; }
        public bool DeviceDescriptionSharedParameterIsVisible
        {
            get
            {
                return deviceDescriptionSharedParameterIsVisible;
            }
            set
            {
                deviceDescriptionSharedParameterIsVisible = value;
                RaisePropertyChanged("DeviceDescriptionSharedParameterIsVisible");
            }
        }

        bool deviceDescriptionTextIsVisible { get; set; }
        public bool DeviceDescriptionTextIsVisible
        {
            get
            {
                return deviceDescriptionTextIsVisible;
            }
            set
            {
                deviceDescriptionTextIsVisible = value;
                RaisePropertyChanged("DeviceDescriptionTextIsVisible");
            }
        }
        DMSharedParameterClass deviceDescriptionSharedParameterClassObject { get; set; }
        public string DeviceDescriptionSharedParameterText
        {
            get
            {
                if (deviceDescriptionSharedParameterClassObject == null) return "";
                return deviceDescriptionSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool DeviceDescriptionSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }
        public System.Windows.Input.ICommand DeviceDescriptionSharedParameter_Click { get; set; }
        public void DeviceDescriptionSharedParameter(object obj)
        {
            // Opens the picker for the first selected device. On OK the picked description
            // parameter is saved to every selected device.
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, deviceDescriptionSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView dialog = new SelectSharedParamView(viewModel);
            if (dialog.ShowDialog() == true)
            {
                deviceDescriptionSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("DeviceDescriptionSharedParameterText");
                SaveField(DeviceDescriptionSharedParameterSave, deviceDescriptionSharedParameterClassObject.Name);
            }
        }
        void DeviceDescriptionSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetString(InstanceFields.sDeviceDescription_SharedParameter, deviceDescriptionSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        public bool IsSpeakerIsVisible
        {
            get => true;
        }
        /// <summary>
        /// Builds the family-default text: "No", or "Yes" followed by the wattage. The wattage part
        /// is a standard size such as "Yes / 1/4", the parameter value, or the custom watts from
        /// the family record; other wattage settings give "Yes" alone.
        /// </summary>
        string GetIsSpeakerFromFamilyInfo(PanelListItem pli)
        {
            int iSpeaker = GetFamilyInfo(pli).GetInt(GetixFamily(pli),FamilyFields.iSpeaker);
            if (iSpeaker == FamilyFields.Values.iNo)
            {
                return "No";
            }
            else
            {
                int iSpeakerWattage = GetFamilyInfo(pli).GetInt(GetixFamily(pli), FamilyFields.iSpeakerWattage);
                if (iSpeakerWattage == FamilyFields.Values.iSpeaker_eighthW) return "Yes / 1/8";
                if (iSpeakerWattage == FamilyFields.Values.iSpeaker_quarterW) return "Yes / 1/4";
                if (iSpeakerWattage == FamilyFields.Values.iSpeaker_halfW) return "Yes / 1/2";
                if (iSpeakerWattage == FamilyFields.Values.iSpeaker_1W) return "Yes / 1";
                if (iSpeakerWattage == FamilyFields.Values.iSpeaker_2W) return "Yes / 2";
                if (iSpeakerWattage == FamilyFields.Values.iUseSharedParameter)
                {
                    DMElementInfo infoFamily = GetFamilyInfo(pli);
                    string value = infoFamily.GetString(GetixFamily(pli), FamilyFields.sSpeakerWattage_SharedParameter);
                    DMSharedParameterClass sharedParamObject = new DMSharedParameterClass(pli.fi, value);
                    return "Yes / Based on parameter / " + sharedParamObject.Value + " ";
                }
                if (iSpeakerWattage == FamilyFields.Values.iCustom) return "Yes" + " / " + GetFamilyInfo(pli).GetDouble(GetixFamily(pli), FamilyFields.dSpeakerWattage);
                return "Yes";
            }
        }
        /// <summary>
        /// The list holds the family default, "Yes" and "No", with Varies first when instance
        /// settings differ. A "Default" result selects the family-default entry, and the selection
        /// is assigned while saves are blocked.
        /// </summary>
        public List<string> IsSpeakerItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return null;
                IgnoreSave_UpdatingField = true;


                string speakerDefault = GetIsSpeakerFromFamilyInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetIsSpeakerFromFamilyInfo(x) == speakerDefault))
                {
                    speakerDefault = EditMultiUtil.Varies;
                }

                List<string> itemSource = new List<string> { ElementInfo.DMFamily.FamilyDefault(speakerDefault), "Yes", "No" };
                string selectedItem = GetIsSpeakerFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetIsSpeakerFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }

                if (selectedItem == "Default")
                {
                    selectedItem = itemSource.First();
                }
                IsSpeakerSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string _isSpeakerSelectedItem;
        public string IsSpeakerSelectedItem
        {
            get
            {
                return _isSpeakerSelectedItem;
            }
            set
            {
                // After saving, the setter raises SpeakerWattageIsVisible so the wattage row
                // reappears or hides for the new setting.
                _isSpeakerSelectedItem = value;
                SaveField(IsSpeakerSave, value);
                RaisePropertyChanged("IsSpeakerSelectedItem");
                RaisePropertyChanged("SpeakerWattageIsVisible");
            }
        }

        void IsSpeakerInitValue(PanelListItem pli)
        {
            string init = GetIsSpeakerFromInfo(pli);
            InitState_Add(pli.fi, IsSpeakerSave, init);
        }
        /// <summary>
        /// Maps "Yes" and "No" to their stored values, and everything else, including the
        /// family-default entry, to the default.
        /// </summary>
        void IsSpeakerSave(PanelListItem pli, string value)
        {
            int iSpeakerSetting = InstanceFields.Values.iDefault;
            if (value == "Yes") iSpeakerSetting = InstanceFields.Values.iYes;
            if (value == "No") iSpeakerSetting = InstanceFields.Values.iNo;

            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetInt(InstanceFields.iSpeaker, iSpeakerSetting);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        string GetIsSpeakerFromInfo(PanelListItem pli)
        {
            int iSpeakerSetting = GetInstanceInfo(pli).GetInt(InstanceFields.iSpeaker);
            if (iSpeakerSetting == InstanceFields.Values.iNo) return "No";
            if (iSpeakerSetting == InstanceFields.Values.iYes) return "Yes";
            return "Default";
        }

        /// <summary>
        /// Visible only when every selected device is set to speaker "Yes" in its own instance
        /// record. A family default of yes does not count.
        /// </summary>
        public bool SpeakerWattageIsVisible
        {
            get
            {
                return SelectedDevices.All(x => GetInstanceInfo(x).GetInt(InstanceFields.iSpeaker) == InstanceFields.Values.iYes);
            }
        }
        public bool speakerWattageTextIsEnabled { get; set; }
        public bool SpeakerWattageTextIsEnabled
        {
            get => speakerWattageTextIsEnabled;
            set
            {
                speakerWattageTextIsEnabled = value;
                RaisePropertyChanged("SpeakerWattageTextIsEnabled");
            }
        }

        bool speakerWattageTextIsFocused { get; set; }
        public bool SpeakerWattageTextIsFocused
        {
            get => speakerWattageTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (speakerWattageTextIsFocused == value)
                {
                    speakerWattageTextIsFocused = !value;
                    RaisePropertyChanged("SpeakerWattageTextIsFocused");
                }
                speakerWattageTextIsFocused = value;
                RaisePropertyChanged("SpeakerWattageTextIsFocused");
            }
        }

        public bool SpeakerWattageComboBoxIsEnabled
        {
            get => true;
        }
        /// <summary>
        /// Maps the stored wattage setting to its combo text. Unknown values read as "Default".
        /// </summary>
        string GetSpeakerWattageFromInfo(PanelListItem pli)
        {
            int iStandbyLoadSetting = GetInstanceInfo(pli).GetInt(InstanceFields.iSpeakerWattage);
            if (iStandbyLoadSetting == InstanceFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            if (iStandbyLoadSetting == InstanceFields.Values.iSpeaker_eighthW) return "1/8";
            if (iStandbyLoadSetting == InstanceFields.Values.iSpeaker_quarterW) return "1/4";
            if (iStandbyLoadSetting == InstanceFields.Values.iSpeaker_halfW) return "1/2";
            if (iStandbyLoadSetting == InstanceFields.Values.iSpeaker_1W) return "1";
            if (iStandbyLoadSetting == InstanceFields.Values.iSpeaker_2W) return "2";
            if (iStandbyLoadSetting == InstanceFields.Values.iCustom) return "Custom";
            return "Default";
        }
        string GetSpeakerWattageWattsFromInfo(PanelListItem pli)
        {
            return GetInstanceInfo(pli).GetDouble(InstanceFields.dSpeakerWattage).ToString("0.##");
        }
        /// <summary>
        /// Offers the standard wattages, the use-parameter entry and "Custom", read from instance
        /// records only. Custom mode shows the watts, or Varies when they differ; parameter mode
        /// shows the shared parameter, or a Varies object when names differ.
        /// </summary>
        public List<string> SpeakerWattageItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;
                // The collection initializer appends the two entries after the copied standard
                // wattages.
                List<string> itemSource = new List<string>(FamilyOptions.sSpeaker_wattages) { FamilyOptions.sSharedParameter_UseParameter, "Custom" };
                string selectedItem = GetSpeakerWattageFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetSpeakerWattageFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }
                SpeakerWattageSelectedItem = selectedItem;
                SpeakerWattageTextIsVisible = false;
                SpeakerWattageTextIsEnabled = false;
                SpeakerWattageSharedParameterIsVisible = false;
                if(selectedItem == "Custom")
                {
                    SpeakerWattageTextIsVisible = true;
                    SpeakerWattageTextIsEnabled = true;
                    SpeakerWattageSharedParameterIsVisible = false;

                    string speakerWattage = GetSpeakerWattageWattsFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedDevices.All(x => GetSpeakerWattageWattsFromInfo(x) == speakerWattage))
                    {
                        speakerWattage = EditMultiUtil.Varies;
                    }
                    SpeakerWattageText = speakerWattage;
                }
                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    SpeakerWattageTextIsVisible = false;
                    SpeakerWattageTextIsEnabled = false;
                    SpeakerWattageSharedParameterIsVisible = true;
                    string speakerWattage_SharedParameter = GetInstanceInfo(FirstSelectedPanelListItem).GetString(InstanceFields.sSpeakerWattage_SharedParameter);
                    if (SelectedDevices.All(x => GetInstanceInfo(x).GetString(InstanceFields.sSpeakerWattage_SharedParameter) == speakerWattage_SharedParameter))
                    {
                        speakerWattageSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, speakerWattage_SharedParameter);
                        RaisePropertyChanged("SpeakerWattageSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dmsp = new DMSharedParameterClass();
                        dmsp.Name = EditMultiUtil.Varies;
                        dmsp.SetValueToVaries();
                        speakerWattageSharedParameterClassObject = dmsp;
                        RaisePropertyChanged("SpeakerWattageSharedParameterText");
                    }
                }
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string speakerWattageText { get; set; }
        public string SpeakerWattageText
        {
            get
            {
                return speakerWattageText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                speakerWattageText = value;
                SaveField(SpeakerWattageTextSave, value);
                RaisePropertyChanged("SpeakerWattageText");
            }
        }

        string speakerWattageSelectedItem { get; set; }
        public string SpeakerWattageSelectedItem
        {
            get
            {
                return speakerWattageSelectedItem;
            }
            set
            {
                speakerWattageSelectedItem = value;
                SaveField(SpeakerWattageSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    SpeakerWattageTextIsVisible = false;
                    SpeakerWattageTextIsEnabled = false;
                    SpeakerWattageSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    SpeakerWattageTextIsVisible = true;
                    SpeakerWattageSharedParameterIsVisible = false;
                    SpeakerWattageTextIsEnabled = true;
                    RaisePropertyChanged("SpeakerWattageTextIsEnabled");
                    SpeakerWattageTextIsFocused = true;
                }
                else
                {
                    SpeakerWattageTextIsVisible = false;
                    SpeakerWattageTextIsEnabled = false;
                    SpeakerWattageSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("SpeakerWattageSelectedItem");

            }
        }
        void SpeakerWattageInitValue(PanelListItem pli)
        {
            string init = GetSpeakerWattageFromInfo(pli);
            InitState_Add(pli.fi, SpeakerWattageSave, init);
        }
        void SpeakerWattageTextInitValue(PanelListItem pli)
        {
            double init = GetInstanceInfo(pli).GetDouble(FamilyFields.dSpeakerWattage);
            InitState_Add(pli.fi, SpeakerWattageTextSave, init.ToString("0.##"));
        }
        /// <summary>
        /// Maps each standard wattage text, the use-parameter entry and "Custom" to a stored value.
        /// Anything else stores the default.
        /// </summary>
        void SpeakerWattageSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            int saveval = FamilyFields.Values.iDefault;
            if (value == "1/8") saveval = InstanceFields.Values.iSpeaker_eighthW;
            if (value == "1/4") saveval = InstanceFields.Values.iSpeaker_quarterW;
            if (value == "1/2") saveval = InstanceFields.Values.iSpeaker_halfW;
            if (value == "1") saveval = InstanceFields.Values.iSpeaker_1W;
            if (value == "2") saveval = InstanceFields.Values.iSpeaker_2W;
            if (value == FamilyOptions.sSharedParameter_UseParameter) saveval = InstanceFields.Values.iUseSharedParameter;
            if (value == "Custom") saveval = InstanceFields.Values.iCustom; 
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetInt(InstanceFields.iSpeakerWattage, saveval);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        void SpeakerWattageTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            // Stores the absolute value of the parsed text in watts, with no unit conversion.
            infoInstance.SetDouble(InstanceFields.dSpeakerWattage, Math.Abs(DMUtil.atof(value)));
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        bool speakerWattageSharedParameterIsVisible { get; set; }
        public bool SpeakerWattageSharedParameterIsVisible
        {
            get
            {
                return speakerWattageSharedParameterIsVisible;
            }
            set
            {
                speakerWattageSharedParameterIsVisible = value;
                RaisePropertyChanged("SpeakerWattageSharedParameterIsVisible");
            }
        }

        bool speakerWattageTextIsVisible { get; set; }
        public bool SpeakerWattageTextIsVisible
        {
            get
            {
                return speakerWattageTextIsVisible;
            }
            set
            {
                speakerWattageTextIsVisible = value;
                RaisePropertyChanged("SpeakerWattageTextIsVisible");
            }
        }
        DMSharedParameterClass speakerWattageSharedParameterClassObject { get; set; }
        public string SpeakerWattageSharedParameterText
        {
            get
            {
                if (speakerWattageSharedParameterClassObject == null) return "";
                return speakerWattageSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool SpeakerWattageSharedParameterIsEnabled
        {
            get => true;
        }
        public System.Windows.Input.ICommand SpeakerWattageSharedParameter_Click { get; set; }
        public void SpeakerWattageSharedParameter(object obj)
        {
            // Opens the picker for the first selected device. On OK the wattage parameter is saved
            // to every selected device.
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, speakerWattageSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView dialog = new SelectSharedParamView(viewModel);
            if (dialog.ShowDialog() == true)
            {
                speakerWattageSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("SpeakerWattageSharedParameterText");
                SaveField(SpeakerWattageSharedParameterSave, speakerWattageSharedParameterClassObject.Name);
            }
        }
        void SpeakerWattageSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetString(InstanceFields.sSpeakerWattage_SharedParameter, speakerWattageSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }


        public bool IsStrobeIsVisible
        {
            get => true;
        }
        /// <summary>
        /// Builds the family-default strobe text: "No", or "Yes" followed by a standard candela
        /// rating, the parameter value, or the custom rating from the family record; other settings
        /// give "Yes" alone.
        /// </summary>
        string GetIsStrobeFromFamilyInfo(PanelListItem pli)
        {
            int iStrobe = GetFamilyInfo(pli).GetInt(GetixFamily(pli),FamilyFields.iStrobe);
            if (iStrobe == FamilyFields.Values.iNo)
            {
                return "No";
            }
            else
            {
                int iStrobeCandelaRating = GetFamilyInfo(pli).GetInt(GetixFamily(pli), FamilyFields.iStrobeCandelaRating);
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_15) return "Yes / 15";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_30) return "Yes / 30";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_60) return "Yes / 60";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_75) return "Yes / 75";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_95) return "Yes / 95";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_110) return "Yes / 110";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_115) return "Yes / 115";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_135) return "Yes / 135";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_150) return "Yes / 150";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_177) return "Yes / 177";
                if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_185) return "Yes / 185";
                if (iStrobeCandelaRating == FamilyFields.Values.iUseSharedParameter)
                {
                    DMElementInfo infoFamily = GetFamilyInfo(pli);
                    string value = infoFamily.GetString(GetixFamily(pli), FamilyFields.sStrobeCandelaRating_SharedParameter);
                    DMSharedParameterClass sharedParamObject = new DMSharedParameterClass(pli.fi, value);
                    return "Yes / Based on parameter / " + sharedParamObject.Value;
                }
                if (iStrobeCandelaRating == FamilyFields.Values.iCustom) return "Yes" + " / " + GetFamilyInfo(pli).GetDouble(GetixFamily(pli), FamilyFields.dStrobeCandelaRating);
                return "Yes";
            }
        }
        /// <summary>
        /// Same steps as the speaker list: family default, "Yes" and "No", with Varies first when
        /// instances differ. A "Default" result is shown as the family-default entry.
        /// </summary>
        public List<string> IsStrobeItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return null;
                IgnoreSave_UpdatingField = true;


                string strobeDefault = GetIsStrobeFromFamilyInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetIsStrobeFromFamilyInfo(x) == strobeDefault))
                {
                    strobeDefault = EditMultiUtil.Varies;
                }
                List<string> itemSource = new List<string> { ElementInfo.DMFamily.FamilyDefault(strobeDefault), "Yes", "No" };

                string selectedItem = GetIsStrobeFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetIsStrobeFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }

                if (selectedItem == "Default")
                {
                    selectedItem = itemSource.First();
                }
                IsStrobeSelectedItem = selectedItem;
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string _isStrobeSelectedItem;
        public string IsStrobeSelectedItem
        {
            get
            {
                return _isStrobeSelectedItem;
            }
            set
            {
                _isStrobeSelectedItem = value;
                SaveField(IsStrobeSave, value);
                // After saving, the setter raises StrobeCandelaRatingIsVisible so the rating row
                // follows the new setting.
                RaisePropertyChanged("IsStrobeSelectedItem");
                RaisePropertyChanged("StrobeCandelaRatingIsVisible");
            }
        }

        void IsStrobeInitValue(PanelListItem pli)
        {
            string init = GetIsStrobeFromInfo(pli);
            InitState_Add(pli.fi, IsStrobeSave, init);
        }
        /// <summary>
        /// Maps "Yes" and "No" to their stored values, and everything else to the default.
        /// </summary>
        void IsStrobeSave(PanelListItem pli, string value)
        {
            int iStrobeSetting = InstanceFields.Values.iDefault;
            if (value == "Yes") iStrobeSetting = InstanceFields.Values.iYes;
            if (value == "No") iStrobeSetting = InstanceFields.Values.iNo;

            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetInt(InstanceFields.iStrobe, iStrobeSetting);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        string GetIsStrobeFromInfo(PanelListItem pli)
        {
            int iStrobeSetting = GetInstanceInfo(pli).GetInt(InstanceFields.iStrobe);
            if (iStrobeSetting == InstanceFields.Values.iNo) return "No";
            if (iStrobeSetting == InstanceFields.Values.iYes) return "Yes";
            return "Default";
        }

        /// <summary>
        /// Visible only when every selected device is set to strobe "Yes" in its own instance
        /// record.
        /// </summary>
        public bool StrobeCandelaRatingIsVisible
        {
            get
            {
                return SelectedDevices.All(x => GetInstanceInfo(x).GetInt(InstanceFields.iStrobe) == InstanceFields.Values.iYes);
            }
        }
        public bool strobeCandelaRatingTextIsEnabled { get; set; }
        public bool StrobeCandelaRatingTextIsEnabled
        {
            get => strobeCandelaRatingTextIsEnabled;
            set
            {
                strobeCandelaRatingTextIsEnabled = value;
                RaisePropertyChanged("StrobeCandelaRatingTextIsEnabled");
            }
        }

        bool strobeCandelaRatingTextIsFocused { get; set; }
        public bool StrobeCandelaRatingTextIsFocused
        {
            get => strobeCandelaRatingTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (strobeCandelaRatingTextIsFocused == value)
                {
                    strobeCandelaRatingTextIsFocused = !value;
                    RaisePropertyChanged("StrobeCandelaRatingTextIsFocused");
                }
                strobeCandelaRatingTextIsFocused = value;
                RaisePropertyChanged("StrobeCandelaRatingTextIsFocused");
            }
        }

        public bool StrobeCandelaRatingComboBoxIsEnabled
        {
            get => true;
        }
        /// <summary>
        /// Maps the stored rating setting to its combo text. Unknown values read as "Default".
        /// </summary>
        string GetStrobeCandelaRatingFromInfo(PanelListItem pli)
        {
            int iStandbyLoadSetting = GetInstanceInfo(pli).GetInt(InstanceFields.iStrobeCandelaRating);
            if (iStandbyLoadSetting == InstanceFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_15) return "15";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_30) return "30";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_60) return "60";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_75) return "75";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_95) return "95";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_110) return "110";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_115) return "115";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_135) return "135";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_150) return "150";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_177) return "177";
            if (iStandbyLoadSetting == InstanceFields.Values.iStrobe_185) return "185";
            if (iStandbyLoadSetting == InstanceFields.Values.iCustom) return "Custom";
            return "Default";
        }
        string GetStrobeCandelaRatingWattsFromInfo(PanelListItem pli)
        {
            return GetInstanceInfo(pli).GetDouble(InstanceFields.dStrobeCandelaRating).ToString("0.##");
        }
        /// <summary>
        /// Offers the standard ratings, the use-parameter entry and "Custom" from instance records.
        /// Custom mode shows the rating, or Varies when ratings differ; parameter mode shows the
        /// parameter, or a Varies object when names differ.
        /// </summary>
        public List<string> StrobeCandelaRatingItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return new List<string>();
                IgnoreSave_UpdatingField = true;
                List<string> itemSource = new List<string>(FamilyOptions.sStrobe_ratings) { FamilyOptions.sSharedParameter_UseParameter, "Custom" };
                string selectedItem = GetStrobeCandelaRatingFromInfo(FirstSelectedPanelListItem);
                if (!SelectedDevices.All(x => GetStrobeCandelaRatingFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }
                StrobeCandelaRatingSelectedItem = selectedItem;
                StrobeCandelaRatingTextIsVisible = false;
                StrobeCandelaRatingTextIsEnabled = false;
                StrobeCandelaRatingSharedParameterIsVisible = false;
                if (selectedItem == "Custom")
                {
                    StrobeCandelaRatingTextIsVisible = true;
                    StrobeCandelaRatingTextIsEnabled = true;
                    StrobeCandelaRatingSharedParameterIsVisible = false;

                    string strobeCandelaRating = GetStrobeCandelaRatingWattsFromInfo(FirstSelectedPanelListItem);
                    if (!SelectedDevices.All(x => GetStrobeCandelaRatingWattsFromInfo(x) == strobeCandelaRating))
                    {
                        strobeCandelaRating = EditMultiUtil.Varies;
                    }
                    StrobeCandelaRatingText = strobeCandelaRating;
                }
                if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    StrobeCandelaRatingTextIsVisible = false;
                    StrobeCandelaRatingTextIsEnabled = false;
                    StrobeCandelaRatingSharedParameterIsVisible = true;
                    string strobeCandelaRating_SharedParameter = GetInstanceInfo(FirstSelectedPanelListItem).GetString(InstanceFields.sStrobeCandelaRating_SharedParameter);
                    if (SelectedDevices.All(x => GetInstanceInfo(x).GetString(InstanceFields.sStrobeCandelaRating_SharedParameter) == strobeCandelaRating_SharedParameter))
                    {
                        strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, strobeCandelaRating_SharedParameter);
                        RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass dmsp = new DMSharedParameterClass();
                        dmsp.Name = EditMultiUtil.Varies;
                        dmsp.SetValueToVaries();
                        strobeCandelaRatingSharedParameterClassObject = dmsp;
                        RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                    }
                }
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        string strobeCandelaRatingText { get; set; }
        public string StrobeCandelaRatingText
        {
            get
            {
                return strobeCandelaRatingText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                strobeCandelaRatingText = value;
                SaveField(StrobeCandelaRatingTextSave, value);
                RaisePropertyChanged("StrobeCandelaRatingText");
            }
        }

        string strobeCandelaRatingSelectedItem { get; set; }
        public string StrobeCandelaRatingSelectedItem
        {
            get
            {
                return strobeCandelaRatingSelectedItem;
            }
            set
            {
                strobeCandelaRatingSelectedItem = value;
                SaveField(StrobeCandelaRatingSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    StrobeCandelaRatingTextIsVisible = false;
                    StrobeCandelaRatingTextIsEnabled = false;
                    StrobeCandelaRatingSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    StrobeCandelaRatingTextIsVisible = true;
                    StrobeCandelaRatingSharedParameterIsVisible = false;
                    StrobeCandelaRatingTextIsEnabled = true;
                    RaisePropertyChanged("StrobeCandelaRatingTextIsEnabled");
                    StrobeCandelaRatingTextIsFocused = true;
                }
                else
                {
                    StrobeCandelaRatingTextIsVisible = false;
                    StrobeCandelaRatingTextIsEnabled = false;
                    StrobeCandelaRatingSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("StrobeCandelaRatingSelectedItem");

            }
        }
        void StrobeCandelaRatingInitValue(PanelListItem pli)
        {
            string init = GetStrobeCandelaRatingFromInfo(pli);
            InitState_Add(pli.fi, StrobeCandelaRatingSave, init);
        }
        void StrobeCandelaRatingTextInitValue(PanelListItem pli)
        {
            double init = GetInstanceInfo(pli).GetDouble(FamilyFields.dStrobeCandelaRating);
            InitState_Add(pli.fi, StrobeCandelaRatingTextSave, init.ToString("0.##"));
        }
        /// <summary>
        /// Maps each standard rating text, the use-parameter entry and "Custom" to a stored value.
        /// Anything else stores the default.
        /// </summary>
        void StrobeCandelaRatingSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            int saveval = FamilyFields.Values.iDefault;
            if (value == "15") saveval = InstanceFields.Values.iStrobe_15;
            if (value == "30") saveval = InstanceFields.Values.iStrobe_30;
            if (value == "60") saveval = InstanceFields.Values.iStrobe_60;
            if (value == "75") saveval = InstanceFields.Values.iStrobe_75;
            if (value == "95") saveval = InstanceFields.Values.iStrobe_95;
            if (value == "110") saveval = InstanceFields.Values.iStrobe_110;
            if (value == "115") saveval = InstanceFields.Values.iStrobe_115;
            if (value == "135") saveval = InstanceFields.Values.iStrobe_135;
            if (value == "150") saveval = InstanceFields.Values.iStrobe_150;
            if (value == "177") saveval = InstanceFields.Values.iStrobe_177;
            if (value == "185") saveval = InstanceFields.Values.iStrobe_185;
            if (value == FamilyOptions.sSharedParameter_UseParameter) saveval = InstanceFields.Values.iUseSharedParameter;
            if (value == "Custom") saveval = InstanceFields.Values.iCustom;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetInt(InstanceFields.iStrobeCandelaRating, saveval);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        void StrobeCandelaRatingTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            // Stores the absolute value of the parsed text as the custom rating.
            infoInstance.SetDouble(InstanceFields.dStrobeCandelaRating, Math.Abs(DMUtil.atof(value)));
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        bool strobeCandelaRatingSharedParameterIsVisible { get; set; }
        public bool StrobeCandelaRatingSharedParameterIsVisible
        {
            get
            {
                return strobeCandelaRatingSharedParameterIsVisible;
            }
            set
            {
                strobeCandelaRatingSharedParameterIsVisible = value;
                RaisePropertyChanged("StrobeCandelaRatingSharedParameterIsVisible");
            }
        }

        bool strobeCandelaRatingTextIsVisible { get; set; }
        public bool StrobeCandelaRatingTextIsVisible
        {
            get
            {
                return strobeCandelaRatingTextIsVisible;
            }
            set
            {
                strobeCandelaRatingTextIsVisible = value;
                RaisePropertyChanged("StrobeCandelaRatingTextIsVisible");
            }
        }
        DMSharedParameterClass strobeCandelaRatingSharedParameterClassObject { get; set; }
        public string StrobeCandelaRatingSharedParameterText
        {
            get
            {
                if (strobeCandelaRatingSharedParameterClassObject == null) return "";
                return strobeCandelaRatingSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool StrobeCandelaRatingSharedParameterIsEnabled
        {
            get => true;
        }
        public System.Windows.Input.ICommand StrobeCandelaRatingSharedParameter_Click { get; set; }
        public void StrobeCandelaRatingSharedParameter(object obj)
        {
            // Opens the picker for the first selected device. On OK the rating parameter is saved
            // to every selected device.
            SelectSharedParamModel model = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, strobeCandelaRatingSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView dialog = new SelectSharedParamView(viewModel);
            if (dialog.ShowDialog() == true)
            {
                strobeCandelaRatingSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                SaveField(StrobeCandelaRatingSharedParameterSave, strobeCandelaRatingSharedParameterClassObject.Name);
            }
        }
        void StrobeCandelaRatingSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            infoInstance.SetString(InstanceFields.sStrobeCandelaRating_SharedParameter, strobeCandelaRatingSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }
        /// <summary>
        /// Backed by _circuitAddressTextIsEnabled. Setting it raises only
        /// CircuitAddressTextIsVisible.
        /// </summary>
        public bool CircuitAddressTextIsVisible
        {
            get => _circuitAddressTextIsEnabled;
            set
            {
                _circuitAddressTextIsEnabled = value;
                RaisePropertyChanged("CircuitAddressTextIsVisible");
            }
        }
        /// <summary>
        /// Offers automatic and fixed numbering, reading devices with a connector at the selected
        /// row, or all selected devices when none has one. Mixed modes add Varies; fixed mode shows
        /// the address, or Varies when addresses differ. The mode goes to the backing field and the
        /// address is assigned while saves are blocked, so reading the list stores nothing.
        /// </summary>
        public List<string> CircuitAddressNumberingItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return null;

                List<string> itemSource = new List<string> { CircuitAddressNumbering_Auto, CircuitAddressNumbering_Fixed };

                // Devices with a connector at the selected position; fall back to all selected devices
                var devicesWithConn = DevicesWithSelectedConnector;
                if (devicesWithConn.Count == 0) devicesWithConn = SelectedDevices;
                if (devicesWithConn.Count == 0) return itemSource;              // genuinely nothing to read

                PanelListItem p1 = devicesWithConn.First();
                IgnoreSave_UpdatingField = true;

                // Read the per-connector addressing.
                int iCircuitAddressNumbering = GetCircuitAddressNumberingForConnector(p1);
                if (!devicesWithConn.All(x => GetCircuitAddressNumberingForConnector(x) == iCircuitAddressNumbering))
                {
                    itemSource.Insert(0, EditMultiUtil.Varies);
                    _circuitAddressNumberingSelectedItem = EditMultiUtil.Varies;
                    CircuitAddressTextIsVisible = false;
                }
                else if (iCircuitAddressNumbering == InstanceFields.Values.iCircuitAddressNumbering_fixed)
                {
                    _circuitAddressNumberingSelectedItem = CircuitAddressNumbering_Fixed;
                    CircuitAddressTextIsVisible = true;

                    string circuitAddress = GetCircuitAddressTextForConnector(p1);
                    if (!devicesWithConn.All(x => GetCircuitAddressTextForConnector(x) == circuitAddress))
                    {
                        circuitAddress = EditMultiUtil.Varies;
                    }
                    CircuitAddressText = circuitAddress;
                }
                else
                {
                    _circuitAddressNumberingSelectedItem = CircuitAddressNumbering_Auto;
                    CircuitAddressTextIsVisible = false;
                }

                IgnoreSave_UpdatingField = false;
                RaisePropertyChanged("CircuitAddressNumberingSelectedItem");
                return itemSource;
            }
        }

        /// <summary>
        /// Display text of the fixed mode. Saves and reads compare against these two texts.
        /// </summary>
        static string CircuitAddressNumbering_Fixed = "Fixed";
        internal const string CircuitAddressNumbering_Auto = "Automatic";

        bool _circuitAddressTextIsEnabled;
        bool _circuitAddressTextIsFocused;
        /// <summary>
        /// The same flip-and-set toggle as the other focus flags, so refocusing works even when the
        /// flag is already true. Unlike those flags, this one is not blocked during rebuilds.
        /// </summary>
        public bool CircuitAddressTextIsFocused
        {
            get => _circuitAddressTextIsFocused;
            set
            {
                if (_circuitAddressTextIsFocused == value)
                {
                    _circuitAddressTextIsFocused = !value;
                    RaisePropertyChanged("CircuitAddressTextIsFocused");
                }
                _circuitAddressTextIsFocused = value;
                RaisePropertyChanged("CircuitAddressTextIsFocused");
            }
        }
        string _circuitAddressNumberingSelectedItem;
        /// <summary>
        /// Saves the mode to every selected device first. Fixed mode then shows the address box,
        /// and any other mode hides it and saves an empty address.
        /// </summary>
        public string CircuitAddressNumberingSelectedItem
        {
            get => _circuitAddressNumberingSelectedItem;
            set
            {
                // Ignore transient empty values from the combo box.
                if (string.IsNullOrEmpty(value)) return;
                _circuitAddressNumberingSelectedItem = value;
                SaveField(CircuitAddressNumberingSave, value);
                if (value == CircuitAddressNumbering_Fixed)
                {
                    CircuitAddressTextIsVisible = true;

                    var devicesWithConn = DevicesWithSelectedConnector;
                    if (devicesWithConn.Count == 0) devicesWithConn = SelectedDevices;     // no connector at this position: use all selected devices
                    if (devicesWithConn.Count > 0)
                    {
                        // Record each device's current address as its initial value.
                        foreach (PanelListItem pli in SelectedDevices) CircuitAddressTextInitValue(pli);

                        string circuitAddress = GetCircuitAddressTextForConnector(devicesWithConn.First());
                        if (string.IsNullOrEmpty(circuitAddress))
                        {
                            circuitAddress = getDefaultCircuitAddress(devicesWithConn.First());
                        }
                        // Varies is shown when any device's default address differs from the
                        // chosen text. Setting CircuitAddressText to Varies then makes SaveField
                        // restore the texts just recorded.
                        if (!devicesWithConn.All(x => getDefaultCircuitAddress(x) == circuitAddress))
                        {
                            circuitAddress = EditMultiUtil.Varies;
                        }
                        CircuitAddressText = circuitAddress;
                        CircuitAddressTextIsFocused = true;
                    }
                }
                else
                {
                    CircuitAddressTextIsVisible = false;
                    CircuitAddressText = "";
                }
                RaisePropertyChanged("CircuitAddressNumberingSelectedItem");
            }
        }

        /// <summary>
        /// Reads the device's address parameter and keeps the part after the last occurrence of the
        /// project's separator; an empty parameter gives "0". With a separator of "-", for example,
        /// "2-15" gives "15" and "2-15-3" gives "3".
        /// </summary>
        string getDefaultCircuitAddress(PanelListItem pli)
        {
            string circuitAddress = DMUtil.GetParamString(pli.fi, DMP.Device_Address);
            if (string.IsNullOrEmpty(circuitAddress)) return "0";
            string dlm = Options.GetCircuitDeviceSeparator(model.InfoDoc);
            if (!string.IsNullOrEmpty(dlm) && circuitAddress.Contains(dlm)) // include just the device number in address
            {
                circuitAddress = circuitAddress.Split(new string[] { dlm }, StringSplitOptions.None).Last();
            }
            return circuitAddress;
        }

        string _circuitAddressText;
        public string CircuitAddressText
        {
            get => _circuitAddressText;
            set
            {
                _circuitAddressText = value;
                SaveField(CircuitAddressTextSave, value);
                RaisePropertyChanged("CircuitAddressText");
            }
        }

        // The connector key for a device, by position within the combined set.
        // Returns null when the device has no connector at the selected position.
        string GetConnectorAddressNumberingKey(PanelListItem pli)
        {
            string d = ResolveConnectorDescription(pli);
            return d != null ? DMInstanceLoad.GetFireKey(d, InstanceFields.iCircuitAddressNumbering) : null;
        }
        string GetConnectorAddressTextKey(PanelListItem pli)
        {
            string d = ResolveConnectorDescription(pli);
            return d != null ? DMInstanceLoad.GetFireKey(d, InstanceFields.sCircuitAddress) : null;
        }
        // Returns the per-connector value when the device has that connector, falling back to the per-instance value when not
        int GetCircuitAddressNumberingForConnector(PanelListItem pli)
        {
            // A per-connector value counts only when it is one of the two modes. Any other stored
            // number falls through to the instance-wide setting.
            DMElementInfo info = GetInstanceInfo(pli);
            string key = GetConnectorAddressNumberingKey(pli);
            if (key != null)
            {
                int v = info.GetInt(key);
                if (v == InstanceFields.Values.iCircuitAddressNumbering_fixed ||
                    v == InstanceFields.Values.iCircuitAddressNumbering_auto)
                {
                    return v;
                }
            }
            return info.GetInt(InstanceFields.iCircuitAddressNumbering);
        }
        /// <summary>
        /// An empty per-connector text falls back to the instance-wide address.
        /// </summary>
        string GetCircuitAddressTextForConnector(PanelListItem pli)
        {
            DMElementInfo info = GetInstanceInfo(pli);
            string key = GetConnectorAddressTextKey(pli);
            if (key != null)
            {
                string v = info.GetString(key);
                if (!string.IsNullOrEmpty(v))
                {
                    return v;
                }
            }
            return info.GetString(InstanceFields.sCircuitAddress);
        }
        /// <summary>
        /// Records "Fixed" only for the fixed value and "Automatic" for anything else, so a restore
        /// never writes an unknown mode.
        /// </summary>
        void CircuitAddressNumberingInitValue(PanelListItem pli)
        {
            string init = CircuitAddressNumbering_Auto;
            int iCircuitAddressNumbering = GetCircuitAddressNumberingForConnector(pli);
            if (iCircuitAddressNumbering == InstanceFields.Values.iCircuitAddressNumbering_fixed) init = CircuitAddressNumbering_Fixed;
            InitState_Add(pli.fi, CircuitAddressNumberingSave, init);
        }

        void CircuitAddressTextInitValue(PanelListItem pli)
        {
            string init = GetCircuitAddressTextForConnector(pli);
            InitState_Add(pli.fi, CircuitAddressTextSave, init);
        }

        /// <summary>
        /// Stores the numbering mode under the connector key when the device has the selected
        /// connector, and under the instance-wide key otherwise. Fixed mode keeps an existing
        /// address and seeds an empty one from the address parameter, or "0". Any other mode clears
        /// the stored address text.
        /// </summary>
        void CircuitAddressNumberingSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);

            // Write into the per-connector key when the device has the selected connector.
            int iCircuitAddressNumbering = InstanceFields.Values.iCircuitAddressNumbering_auto; // default to auto

            string key = GetConnectorAddressNumberingKey(pli); 
            string textKey = GetConnectorAddressTextKey(pli);  

            // Positional mode and no connector at this position on this device: nothing to save.
            if (key == null && _connectorOrdinalMode) return;

            if (value == CircuitAddressNumbering_Fixed)
            {
                iCircuitAddressNumbering = InstanceFields.Values.iCircuitAddressNumbering_fixed;

                string tmpcircAddress = textKey != null ? infoInstance.GetString(textKey) : infoInstance.GetString(InstanceFields.sCircuitAddress);

                if (string.IsNullOrEmpty(tmpcircAddress))
                {
                    string tmpCircuitAddress = getDefaultCircuitAddress(pli);
                    string circuitAddressFixed = string.IsNullOrEmpty(tmpCircuitAddress) ? "0" : tmpCircuitAddress;
                    if (textKey != null) infoInstance.SetString(textKey, circuitAddressFixed);
                    else infoInstance.SetString(InstanceFields.sCircuitAddress, circuitAddressFixed);
                }
            }
            else
            {
                // Clear the stored address text.
                if (textKey != null) infoInstance.SetString(textKey, "");
                else infoInstance.SetString(InstanceFields.sCircuitAddress, "");
            }
            if (key != null) infoInstance.SetInt(key, iCircuitAddressNumbering);
            else infoInstance.SetInt(InstanceFields.iCircuitAddressNumbering, iCircuitAddressNumbering);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        /// <summary>
        /// Writes under the per-connector key when the device has the selected connector, and
        /// otherwise under the instance-wide key. In positional mode, a device without the
        /// connector is skipped.
        /// </summary>
        void CircuitAddressTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = GetInstanceInfo(pli);
            string key = GetConnectorAddressTextKey(pli);
            if (key == null && _connectorOrdinalMode) return;
            if (key != null) infoInstance.SetString(key, value);
            else infoInstance.SetString(InstanceFields.sCircuitAddress, value);
            infoInstance.SaveDuringTransaction();
            RemoveInstanceInfo(pli);
        }

        /// <summary>
        /// Detects which devices' one-line settings changed since construction, and which circuits
        /// and views those changes affect. Devices are keyed by the FamilyInstance objects passed
        /// in, so later comparisons use those same objects.
        /// </summary>
        class CircuitHasChangedClass
        {
            /// <summary>
            /// Values captured per device: the effective show-on-one-line flag, the riser file and
            /// the riser type.
            /// </summary>
            class CircuitState
            {
                public bool showOnOneLine;
                public string riserFamily;
                public string riserType;
            }

            public List<ElectricalSystem> changedCircuits = null;
            public List<FamilyInstance> changedDevices = null;

            Dictionary<FamilyInstance, CircuitState> initDict = null;

            public CircuitHasChangedClass(List<FamilyInstance> deviceList)
            {
                initDict = new Dictionary<FamilyInstance, CircuitState>();
                foreach (FamilyInstance device in deviceList)
                {
                    DMElementInfo infoInstance = ElementInfo.GetFamilyInstanceInfo(device);

                    CircuitState state = new CircuitState();
                    state.showOnOneLine = ShowOneOneLine(device);
                    state.riserFamily = infoInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                    state.riserType = infoInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserType0);
                    initDict[device] = state;
                }
            }

            /// <summary>
            /// An instance set to default takes the type-level family setting, where only yes
            /// counts as true. Otherwise only the instance's yes counts as true.
            /// </summary>
            bool ShowOneOneLine(FamilyInstance device)
            {
                DMElementInfo infoInstance = ElementInfo.GetFamilyInstanceInfo(device);

                int iShowOnOneLine = infoInstance.GetInt(InstanceFields.iShowOnOneLine);

                if (iShowOnOneLine == InstanceFields.Values.iDefault)
                {
                    DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(device);
                    int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(device.Symbol.Name));
                    int iFamilyShowOnOneLine = infoFamily.GetInt(ixFamilyType, FamilyFields.iShowOnOneLine);

                    if (iFamilyShowOnOneLine == FamilyFields.Values.iYes)
                    {
                        return true;
                    }
                    return false;
                }
                return (iShowOnOneLine == InstanceFields.Values.iYes);
            }
            /// <summary>
            /// Rebuilds both lists on each call. A device counts as changed when its effective show
            /// flag, riser file or riser type differs from the snapshot. Its circuits with base
            /// equipment are then collected, each circuit once by id.
            /// </summary>
            public void UpdateChangedCircuits()
            {
                changedDevices = new List<FamilyInstance>();
                List<ElectricalSystem> newChangedCircuits = new List<ElectricalSystem>();
                List<MEPModel> changedMEPList = new List<MEPModel>();
                foreach (FamilyInstance device in initDict.Keys)
                {
                    CircuitState state = initDict[device];

                    DMElementInfo infoInstance = ElementInfo.GetFamilyInstanceInfo(device);

                    if (state.showOnOneLine != ShowOneOneLine(device)
                        || state.riserFamily != infoInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0)
                        || state.riserType != infoInstance.GetString(OneLineDiagram.OneLineFieldName.sRiserType0)
                        )
                    {
                        changedDevices.Add(device);
                        MEPModel mepModel = device.MEPModel;
                        if (mepModel != null)
                        {
                            foreach (ElectricalSystem es in mepModel.GetElectricalSystems())
                            {
                                if (es == null) continue;

                                if(es.CircuitType == CircuitType.Circuit && es.BaseEquipment != null)
                                {
                                    if (!newChangedCircuits.Any(x => x.Id == es.Id))
                                    {
                                        newChangedCircuits.Add(es);
                                    }
                                }
                            }
                        }
                    }
                }

                changedCircuits = newChangedCircuits;
            }

            /// <summary>
            /// Views that own the graphics listed under "OL_BranchCircuit" for each changed
            /// circuit, each view once. The list is empty before UpdateChangedCircuits has run.
            /// </summary>
            public List<View> CircuitViews
            {
                get
                {
                    List<View> retvalViewList = new List<View>();
                    if (changedCircuits == null) return retvalViewList;
                    foreach (ElectricalSystem es in changedCircuits)
                    {
                        DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
                        foreach (ElementId id in circuitInfo.GetIdList("OL_BranchCircuit"))
                        {
                            FamilyInstance fi = es.Document.GetElement(id) as FamilyInstance;
                            if (fi != null)
                            {
                                View view = es.Document.GetElement(fi.OwnerViewId) as View;
                                if (view != null)
                                {
                                    if (!retvalViewList.Any(x => x.Id == view.Id))
                                    {
                                        retvalViewList.Add(view);
                                    }
                                }
                            }
                        }
                    }
                    return retvalViewList;
                }
            }
        }
    }
}
