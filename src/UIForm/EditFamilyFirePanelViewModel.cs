using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// View model for the fire panel family editor. Every setting is stored per family type in the
    /// family's element info, keyed by the type's ixFamilyType, and each write runs for every
    /// selected type at once. When the selected types disagree on a value, the shared Varies marker
    /// is shown and cannot be saved.
    /// </summary>
    public class EditFamilyFirePanelViewModel : NotifyDataErrorInfoBase
    {
        public bool isWPFLoaded { get; set; } = false;
        private const string _showOnOneLineDefault = "Default (No)";
        private const string _sUseProjectOptionSetting = "Use project options setting";
        /// <summary>
        /// The document's unit settings load first, so the load labels and DisplayLoadType exist
        /// before any load row is built. The model must exist before LoadFamilyTypeList, which
        /// reads Model.Doc.
        /// </summary>
        public EditFamilyFirePanelViewModel(Document doc)
        {
            LoadDocumentSettings(doc);
            _model = new EditFamilyFirePanelDataModel(doc);

            // This builds the type list and sets DeviceTypeSelectedItem. That setter already calls
            // SaveField, which reads SelectedFamilyTypes. The list is still empty at that point,
            // so the call only opens an empty transaction pair.
            LoadFamilyTypeList();
            // The three voltage ItemSource properties are get-only. They are pointed at the
            // private collections here, and RefreshSystemVoltages and the others later Clear and
            // refill those same instances in place. The binding therefore never has to be
            // replaced.
            SystemVoltageItemSource = _systemVoltageItemSource;
            StartingVoltageItemSource = _startingVoltageItemSource;
            MinVoltageItemSource = _minVoltageItemSource;
        }
        #region Members
        private DMUnitType _unitLoadType = DMUnitType.AMPERES;
        private const string _sCustomGraphicGroup = "Custom Graphic";
        private string sCustomGraphicGroup = _sCustomGraphicGroup;
        private DMElementInfo _sharedFamilyInfo;
        public DMElementInfo SharedFamilyInfo
        {
            get
            {
                // The lookup is cached on first use and never cleared, so a change to the shared
                // family info made during this session is not seen here.
                if (_sharedFamilyInfo == null)
                {
                    _sharedFamilyInfo = ElementInfoShared.GetSharedFamilyInfo(Model.Doc.OwnerFamily);
                }
                return _sharedFamilyInfo;
            }
        }
        /// <summary>
        /// False whenever the shared family info cannot be found, as well as when the flag is
        /// false.
        /// </summary>
        public bool IsElecProject
        {
            get
            {
                if (SharedFamilyInfo != null)
                {
                    return SharedFamilyInfo.GetBool(SharedFamilyFields.bIsElec);
                }
                return false;
            }
        }
        public bool IsDataProject
        {
            get
            {
                if (SharedFamilyInfo != null)
                {
                    return SharedFamilyInfo.GetBool(SharedFamilyFields.bIsData);
                }
                return false;
            }
        }
        /// <summary>
        /// Any entry in Errors blocks every SaveField call, so one unsupported-device error makes
        /// every field read-only for the rest of the session.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return Errors.Count > 0;
            }
        }
        private ObservableCollection<string> _errors;
        public ObservableCollection<string> Errors
        {
            get
            {
                // The collection is created lazily, so the HasErrors change handler is attached
                // exactly once. Adding or removing an error then re-evaluates every binding to
                // HasErrors.
                if (_errors == null)
                {
                    _errors = new ObservableCollection<string>();
                    _errors.CollectionChanged += (s, e) => { RaisePropertyChanged("HasErrors"); };
                }
                return _errors;
            }
        }
        private Dictionary<string, string> RiserGraphicsLabelToFamily { get; set; }
        private Dictionary<string, string> RiserGraphicsFamilyToLabel { get; set; }
        public DMUnitType DisplayLoadType
        { 
            get { return _unitLoadType; } 
            set { _unitLoadType = value; }
        }
        // ===================================================================
        private EditFamilyFirePanelDataModel _model;
        public EditFamilyFirePanelDataModel Model
        {
            get { return _model; }
            set { _model = value; }
        }
        private DMElementInfo _infoFamilyCached;
        /// <summary>
        /// Cached element info for the owner family. Each save method sets this to null after
        /// SaveDuringTransaction, so the next read fetches fresh data. A read between two saves
        /// within one SaveField call reuses the copy until it is cleared.
        /// </summary>
        public DMElementInfo InfoFamily
        {
            get
            {
                if (_infoFamilyCached == null)
                {
                    _infoFamilyCached = ElementInfo.GetFamilyInfo(Model.Doc.OwnerFamily);
                }
                return _infoFamilyCached;
            }
            set 
            {
                _infoFamilyCached = value;
            }
        }
        // Only returns the list of valid family types
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private ObservableCollection<PanelListItem> _familyTypeListItemSource { get; set; }
        public ObservableCollection<PanelListItem> FamilyTypeListItemSource
        {
            get
            {
                return _familyTypeListItemSource;
            }
        }
        // Prevent _fm.Set() and the resulting DocumentChanged event from firing off the
        // Save methods for settings that should not have changed
        // This flag is set to TRUE while a field is being refreshed from the stored data
        // and reset to FALSE when the refresh is done
        // The goal here is to prevent a callback
        private bool IgnoreSave_UpdatingField { get; set; }
        // ===================================================================
        // Entry points used by external callers to drive the voltage fields through
        // the same flags and SaveField-wrapped writes the UI uses.
        // ===================================================================
        internal void Mcp_ClearUpdatingFieldFlag() => IgnoreSave_UpdatingField = false;
        // Binds a field to a shared or family parameter by name
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            // drop any pending flag so these writes commit immediately
            Mcp_ClearUpdatingFieldFlag();
            DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass
            {
                doc = Model.Doc,
                savedSharedParameterString = name,
                typeList = SelectedFamilyTypes.Select(x => x.type).ToList(),
            };
            DMSharedParameterClass resolved = new DMSharedParameterClass(pc);
            // An empty resolved name means the name matched no shared or family parameter in this
            // document. In that case the method stops before any field changes.
            if (string.IsNullOrEmpty(resolved.Name))
                throw new ArgumentException($"No shared or family parameter named '{name}' exists in this " +
                    "family document. Add the parameter to the family first (Revit: Family Types), then bind " +
                    "the field to it.");
            string boundName = resolved.Name;

            switch (fieldKey)
            {
                case "systemVoltage":
                    // Setting the selected item to the parameter mode writes the mode int. Because
                    // the flag is false, it also resets the object and saves "". The next two
                    // lines then replace both with the resolved binding.
                    SystemVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    _systemVoltageSharedParameterClassObject = resolved;
                    SaveField(SystemVoltageSharedParameterSave, boundName);
                    break;
                case "startingVoltage":
                    StartingVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    _startingVoltageSharedParameterClassObject = resolved;
                    SaveField(StartingVoltageSharedParameterSave, boundName);
                    break;
                case "minVoltage":
                    MinVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    _minVoltageSharedParameterClassObject = resolved;
                    SaveField(MinVoltageSharedParameterSave, boundName);
                    break;
                default:
                    throw new ArgumentException($"Unknown shared-parameter field '{fieldKey}'.");
            }
        }

        // Read-back helper: the currently stored shared-param NAME for a field,
        // or "" when the field is in literal mode.
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            PanelListItem first = FirstSelectedPanelListItem;
            if (first == null) return "";
            int ix = first.ixFamilyType;
            string raw;
            switch (fieldKey)
            {
                case "systemVoltage":        raw = InfoFamily.GetString(ix, FamilyFields.sSystemVoltage_SharedParameter); break;
                case "startingVoltage":      raw = InfoFamily.GetString(ix, FamilyFields.sCircuitStartVoltage_SharedParameter); break;
                case "minVoltage":           raw = InfoFamily.GetString(ix, FamilyFields.sCircuitMinVoltage_SharedParameter); break;
                default: return "";
            }
            // Both an unset field and a literal-mode field return "".
            if (string.IsNullOrEmpty(raw)) return "";
            // The stored string resolves to the displayed parameter name; when it
            // cannot be resolved the raw stored string is returned unchanged.
            try
            {
                var pc = new DMSharedParameterClass.ParameterClass
                {
                    doc = Model.Doc,
                    savedSharedParameterString = raw,
                    typeList = SelectedFamilyTypes.Select(x => x.type).ToList(),
                };
                var resolved = new DMSharedParameterClass(pc);
                return string.IsNullOrEmpty(resolved.Name) ? raw : resolved.Name;
            }
            catch { return raw; }
        }

        // Read-back helper, companion to Mcp_GetSharedParamName: reports whether
        // a field is currently bound to a shared parameter (as opposed to a plain
        // literal value).
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            PanelListItem first = FirstSelectedPanelListItem;
            if (first == null) return false;
            int ix = first.ixFamilyType;
            switch (fieldKey)
            {
                case "systemVoltage":   return InfoFamily.GetInt(ix, FamilyFields.iSystemVoltage, FamilyFields.Values.iDefault) == FamilyFields.Values.iUseSharedParameter;
                case "startingVoltage": return InfoFamily.GetInt(ix, FamilyFields.iCircuitStartVoltage, FamilyFields.Values.iDefault) == FamilyFields.Values.iUseSharedParameter;
                case "minVoltage":      return InfoFamily.GetInt(ix, FamilyFields.iCircuitMinVoltage, FamilyFields.Values.iDefault) == FamilyFields.Values.iUseSharedParameter;
                default: return false;
            }
        }



        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // --------------------------------------
        // -- Code: Units
        // --
        // --------------------------------------
        // * Init Values   is a FamilyType Getter
        // * Init Save     is a FamilyType Setter (after init load)
        // * Init value    load single family type from info (outer kay based on the describing element if its not a FamilyType sepcific value)
        // * SaveField     is a FamilyType wrapper setter
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // This is A KEY DATA-ACCESS STRUCTURE Dictionary<FamilyType<Dictionary<Action<PanelListItem, string>, string>>
        // Its used by a variety of functions so search for InitFamilyTypeState_ to find them all
        private IDictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void InitState_Load()
        {
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                // Loads the per-type keys for this type. The keys are prefixed with the type
                // index, so several types can be loaded side by side without collisions.
                pli.GetInfoFamily(UpdateTypeKeyListForixFamilyType(DictFamilyTypeKeyList, pli));
                // passes DictFamilyTypeKeyList because InfoFamily could be used for more 
                // than just operations in EditFamilyFirePanel.
                DeviceTypeInitValue(pli);
                ShowOnSingleLineInitValue(pli);
                RiserGraphicInitValue(pli);
                RiserTypeInitValue(pli);
                CircuitTypeInitValue(pli);
                CircuitTypeTextInitValue(pli);
                CircuitClassInitValue(pli);
                SystemVoltageInitValue(pli);
                SystemVoltageTextInitValue(pli);
                StartingVoltageInitValue(pli);
                StartingVoltageTextInitValue(pli);
                MinVoltageInitValue(pli);
                MinVoltageTextInitValue(pli);
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private Dictionary<string, Type> DictFamilyTypeKeyList
        {
            get
            {
                Dictionary<string, Type> dict = new Dictionary<string, Type>();
                dict[FamilyFields.iShowOnOneLine] = typeof(int);
                dict[OneLineDiagram.OneLineFieldName.iOneLineFamily0] = typeof(int);
                dict[OneLineDiagram.OneLineFieldName.sOneLineFamily0] = typeof(string);
                dict[OneLineDiagram.OneLineFieldName.sOneLineType0] = typeof(string);
                return dict;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private Dictionary<string, Type> UpdateTypeKeyListForixFamilyType(Dictionary<string, Type> dict, PanelListItem pli)
        {
            Dictionary<string, Type> output = new Dictionary<string, Type>();
            foreach (KeyValuePair<string, Type> keyValuePair in dict)
            {
                output[pli.ixFamilyType.ToString() + "::" + keyValuePair.Key] = keyValuePair.Value;
            }
            return output;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // Handles Save, SaveField, takes one value as target
        private void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            // ---------------------------
            // --- Returns None here
            // ---------------------------
            if (IgnoreSave_UpdatingField || HasErrors)
            {
                return;
            }

            using (TransactionGroup tg = new TransactionGroup(Model.Doc, "Family Edit:" + Model.Doc.PathName))
            {
                // Starting the group fails when the document cannot be modified at this moment,
                // for example during another transaction. In that case the save is dropped quietly
                // rather than raising an error.
                try { tg.Start(); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return; }

                using (Transaction t = new Transaction(Model.Doc, "Family Edit:" + Model.Doc.PathName))
                {
                    t.Start();

                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        // The else branch below covers exactly the Varies case. It writes back
                        // each type's own snapshot value, so a Varies selection never overwrites
                        // the types with the marker text.
                        if (value != EditMultiUtil.Varies)
                        {
                            // this code is only run in the event that you are saving a 
                            // single value - ie - not in the event that you are writing 
                            // Varies - typically the result of choosing multiple
                            // family types and then interacting with the options in
                            // such a way as to cause them to not be in agreement.
                            savefunc.Invoke(pli, value);
                        }
                        else if (value == EditMultiUtil.Varies)
                        {
                            // if in the off chance that savefunc.Invoke is not called due 
                            // to value being just "Varies" then we need to at least 
                            // repopulate the previous value - the one currently saved
                            // but this is a pretty darn oddball case.
                            savefunc.Invoke(pli, InitFamilyTypeState_Value(pli.type, savefunc));
                        }
                    }
                    t.Commit();
                }
                // Assimilate merges the inner transaction into the group, so the user sees one
                // undo entry per field change.
                tg.Assimilate();
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // A single family type will have multiple fields - the func returns the field
        // in the level's associated FamilyType
        private void InitFamilyTypeState_Add(FamilyType type, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitState_dict.ContainsKey(type))
            {
                InitState_dict[type] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            InitState_dict[type][savefunc] = value;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string InitFamilyTypeState_Value(FamilyType type, Action<PanelListItem, string> savefunc)
        {
            if (InitState_dict.ContainsKey(type))
            {
                if (InitState_dict[type].ContainsKey(savefunc))
                {
                    return InitState_dict[type][savefunc];
                }
            }
            return "";
        }
        // --------------------------------------
        // -- Code: DeviceType
        // --
        // --------------------------------------

        // Its totally conceivable that the FamilyType's Name is used as a property
        // for certain functionality, however, there is a family called door switches
        // where the name is a fixed length and i made the DeviceType a name so you can
        // call it just by name and it will look close to what you want - the point
        // is that the deviceType label isn't really a good metric of what will happen
        // under a range of circumstances.
        public FamilyClassifier FamilyClass { get; set; }
        /// <summary>
        /// Anything that is not classed as another panel counts as a device, and that includes a
        /// missing classifier. Devices use the device graphic groups and hide the circuit type and
        /// load grid.
        /// </summary>
        private bool IsDevice
        {
            get
            {
                return FamilyClass?.IsOtherPanel != true;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public List<string> DeviceTypeItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0)
                {
                    return null;
                }
                IgnoreSave_UpdatingField = true;
                List<string> output = new List<string> { "Fire Alarm Device", "Fire Alarm Panel" };

                // This is done to update the label in the event that the FamilyType changed
                DeviceTypeSelectedItem = GetTypeFromFamily();

                IgnoreSave_UpdatingField = false;

                return output;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string deviceTypeSelectedItem { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public string DeviceTypeSelectedItem
        {
            get
            {
                return deviceTypeSelectedItem;
            }

            set
            {
                deviceTypeSelectedItem = value;
                // The device type is chosen per family, not per type. The save runs once for each
                // selected type, but each run writes the same family-level int.
                SaveField(DeviceTypeSave, value);
                DeviceTypeUpdateVisibility();
                RaisePropertyChanged("CircuitTypeIsVisible");
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void DeviceTypeInitValue(PanelListItem pli)
        {
            string outvalue = GetTypeFromFamily();
            InitFamilyTypeState_Add(pli.type, DeviceTypeSave, outvalue);
        }
        /// <summary>
        /// Only the exact text "Fire Alarm Device", compared without regard to case, maps to the
        /// first code. Every other label, including subcategory descriptions and Varies, maps to
        /// the second.
        /// </summary>
        private int GetDeviceType(string sDeviceType)
        {
            var isDevice = sDeviceType.Equals("Fire Alarm Device", StringComparison.OrdinalIgnoreCase);
            return isDevice ? 32 : 64;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void DeviceTypeSave(PanelListItem pli, string value)
        {
            int iDeviceType = GetDeviceType(value);
            // updates internal index value for quick retrieval later
            // use simpler version of SetInt assuming type family is not used
            InfoFamily.SetInt(FamilyFields.iDeviceType, iDeviceType);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetTypeFromFamily()
        {
            if (FamilyClass == null)
            {
                 return "Unknown Device";
            }
            else if (FamilyClass.IsOtherPanel)
            {
                return "Fire Alarm Panel";
            }
            else
            {
                if (FamilyClass.IsFireDevice)
                {
                    // Fire devices show their subcategory description, which is not one of the two
                    // entries in DeviceTypeItemSource.
                    return FamilyClass.FireDeviceSubCategory.GetDescription();
                }
                else if (FamilyClass.IsDataDevice)
                {
                    // not supported here
                    Errors.Add("Wrong app");
                    return "This device is supported in QuaveBex";
                }
                else
                {
                    // not supported here
                    Errors.Add("Unknown device");
                    return "Unknown Device";
                }
            }
        }
        // --------------------------------------
        // -- Code: ShowOnSingleLine
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public List<string> ShowOnSingleLineItemSource
        {
            get
            {
                string uiValue;
                if (SelectedFamilyTypes.Count == 0)
                {
                    return null;
                }
                IgnoreSave_UpdatingField = true;
                List<string> output = new List<string> { "Yes", "No" };

                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                uiValue = GetShowOnSingleLineFromInfo(FirstSelectedPanelListItem);
                // Multi-type check. If any selected type resolves to a different label from the
                // first type, the field shows Varies.
                if (!SelectedFamilyTypes.All(x => GetShowOnSingleLineFromInfo(x) == uiValue))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    uiValue = EditMultiUtil.Varies;
                    output.Insert(0, EditMultiUtil.Varies);
                }
                ShowOnSingleLineSelectedItem = uiValue;

                IgnoreSave_UpdatingField = false;
                return output;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string _showOnSingleLineSelectedItem { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public string ShowOnSingleLineSelectedItem
        {
            get => _showOnSingleLineSelectedItem;
            set
            {
                _showOnSingleLineSelectedItem = value;
                SaveField(ShowOnSingleLineSave, value);
                RaisePropertyChanged("ShowOnSingleLineSelectedItem");
            }
        }
        
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private PanelListItem FirstSelectedPanelListItem
        {
            get => SelectedFamilyTypes.Count > 0 ? SelectedFamilyTypes.First() : null;
        }
        private List<PanelListItem> _selectedFamilyTypes { get; set; }
        /// <summary>
        /// Lazily created, so it is never null. SetSelectedFamilyType replaces the whole list
        /// rather than changing it in place.
        /// </summary>
        public List<PanelListItem> SelectedFamilyTypes
        {
            get
            {
                if (_selectedFamilyTypes == null)
                {
                    _selectedFamilyTypes = new List<PanelListItem>();
                }
                return _selectedFamilyTypes;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void ShowOnSingleLineInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetShowOnSingleLineFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, ShowOnSingleLineSave, outvalue);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void ShowOnSingleLineSave(PanelListItem pli, string value)
        {
            // ----------------------------
            // --- Save - This does not update UI
            // ----------------------------
            int num = FamilyFields.Values.iDefault;
            if (value == "Yes")
            {
                num = FamilyFields.Values.iYes;
            }
            else if (value == "No")
            {
                num = FamilyFields.Values.iNo;
            }
            // updates internal index value for quick retrieval later
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iShowOnOneLine, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private string GetShowOnSingleLineFromInfo(PanelListItem pli)
        {
            // updates internal index value for quick retrieval later
            int num = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iShowOnOneLine);
            if (num == FamilyFields.Values.iYes)
            {
                return "Yes";
            }
            else if (num == FamilyFields.Values.iNo)
            {
                return "No";
            }
            return "Yes";
        }
        // --------------------------------------
        // -- Code: Riser Graphic
        // --
        // -------------------------------------- 
        private bool IsVaries(string value) => value == EditMultiUtil.Varies;
        private bool IsProjectOption(string value) => value == _sUseProjectOptionSetting;
        /// <summary>
        /// Devices and panels have separate graphic group lists. This choice must agree with
        /// GetRiserGroupItemSource and GetSelectedRiserGroup.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.Group> OneLineGroups
        { get => IsDevice ? _model.oneLineGroupsDevice : _model.oneLineGroupsPanel; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetRiserGroupFromInstance(PanelListItem pli)
        {
            if (pli == null)
            {
                return _sUseProjectOptionSetting;
            }
            // ---------------------
            // -- Get iRiserFamily0
            // ---------------------
            int num = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0);

            // 0 is the project-option marker that RiserGraphicSave writes.
            if (num == 0)
            {
                // a value of 0 is stored as riser graphic (which is not valid)
                // stored as 0 - Use project Options Setting
                return _sUseProjectOptionSetting;
            }
            else
            {
                // ---------------------
                // -- Get sRiserFamily0
                // ---------------------

                // we are comparing by the name of File and pulling up the original object to get the
                // GroupId which is really just the index of the group in the scanned list

                string sRiserFamily = InfoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
                // Now - we find the group associatd with this selctor
                
                if (_model.oneLineOneLines.Any(x => x.File == sRiserFamily))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine = _model.oneLineOneLines
                        .First(x => x.File == sRiserFamily);

                    if (OneLineGroups.Any(x => x.Id == oneLine.GroupId))
                    {
                        return OneLineGroups.First(x => x.Id == oneLine.GroupId).Name;
                    }
                }
                // Custom Graphics case happens when the stored file is not
                // part of any known group
                return sCustomGraphicGroup;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> _riserGroupItemSource { get; set; } = null;
        public List<string> RiserGroupItemSource
        {
            get
            {
                if (_riserGroupItemSource == null)
                {
                    _riserGroupItemSource = GetRiserGroupItemSource();
                }
                return _riserGroupItemSource;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private List<string> GetRiserGroupItemSource()
        {
            IgnoreSave_UpdatingField = true;
            List<OneLineDiagram.EquipmentGraphics.Group> outputX = _model.oneLineGroupsPanel;
            if (IsDevice)
            {
                outputX = _model.oneLineGroupsDevice;
            }
            List<string> output = outputX.Select(x => x.Name).ToList();
            // The project-option entry always comes first. A Varies entry is put ahead of it at
            // index 0 when the types disagree.
            output.Insert(0, _sUseProjectOptionSetting);

            // Since we are MultiTypeSafe we run through this mess of a check
            // thats ok, this doesn't slow it down when choosing a single type
            string uiValue = GetRiserGroupFromInstance(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetRiserGroupFromInstance(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                riserGroupSelectedItem = EditMultiUtil.Varies;
                RaisePropertyChanged("RiserGroupSelectedItem");

                RiserGraphicIsVisible = true;
                RiserGraphicIsEnabled = false;
                RiserTypeIsVisible = true;
                // The backing field is set without notifying, unlike the three property setters
                // beside it.
                riserTypeIsEnabled = false;

                IgnoreSave_UpdatingField = false;
                output.Insert(0, EditMultiUtil.Varies);
                return output;
            }
            else
            {
                // No Multiple-Family type issues found so lets set those values
                RiserGraphicIsVisible = true;
                RiserGraphicIsEnabled = true;
                RiserTypeIsVisible = true;
                RiserTypeIsEnabled = true;
                // With the project setting selected, the graphic and type pickers stay visible but
                // disabled. They only show the inherited setting.
                if (uiValue == _sUseProjectOptionSetting)
                {
                    // the dependent pulldowns only show the project setting
                    RiserGraphicIsVisible = true;
                    RiserGraphicIsEnabled = false;
                    RiserTypeIsVisible = true;
                    RiserTypeIsEnabled = false;
                }

                // Also, here we add the current target when we find that it
                // is not found in the list.

                if (!output.Contains(uiValue))
                {
                    output.Insert(1, uiValue);
                }
                
                riserGroupSelectedItem = uiValue;
                RaisePropertyChanged("RiserGroupSelectedItem");
                IgnoreSave_UpdatingField = false;
                return output;
            }
        }
        private string riserGroupSelectedItem { get; set; }
        public string RiserGroupSelectedItem
        {
            get => riserGroupSelectedItem;
            set => SetRiserGroupSelectedItem(value);
        }
        /// <summary>
        /// A user choice of a real group immediately saves that group's first one-line and the
        /// first type of that one-line for every selected type, then resets the dependent pickers.
        /// Choosing Varies or the project option only changes the UI state here and writes nothing.
        /// </summary>
        private void SetRiserGroupSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            riserGroupSelectedItem = value;
            RaisePropertyChanged("RiserGroupSelectedItem");

            if (IsVaries(value) || IsProjectOption(value))
            {
                SetRiserGraphicState(new List<string> { value }, value, false, true);
                SetRiserTypeState(new List<string> { value }, value, false, true);
            }
            else
            {
                OneLineDiagram.EquipmentGraphics.OneLine oneLine = GetOneLines().FirstOrDefault();
                if (oneLine != null)
                {
                    // This saves oneLine.Name. RiserGraphicSave turns a known name into its file
                    // before storing.
                    SaveField(RiserGraphicSave, oneLine.Name);

                    List<string> typeList = OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, Model.Doc);
                    if (typeList.Count > 0)
                    {
                        SaveField(RiserTypeSave, typeList.First());
                    }
                }

                // A null item source makes the getters rebuild lazily on the next bind.
                SetRiserGraphicState(null, "", true, true);
                SetRiserTypeState(null, "", true, true);
                // This runs after the state reset above has set _riserGraphicItemSource to null,
                // so the assignment gives "". The setter ignores empty values.
                RiserGraphicSelectedItem = _riserGraphicItemSource == null ? "" : _riserGraphicItemSource.FirstOrDefault();
            }
        }
        /// <summary>
        /// Replaces the graphic picker's list and selection together. The setter for
        /// RiserGraphicSelectedItem saves unless the refresh flag is set.
        /// </summary>
        private void SetRiserGraphicState(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserGraphicIsEnabled = isEnabled;
            RiserGraphicIsVisible = isVisible;
            _riserGraphicItemSource = itemSource;
            RiserGraphicSelectedItem = selectedItem;
            RaisePropertyChanged("RiserGraphicItemSource");
        }
        /// <summary>
        /// Unlike the graphic state, the type selection goes into the backing field directly, so
        /// setting it never saves.
        /// </summary>
        private void SetRiserTypeState(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible)
        {
            RiserTypeIsEnabled = isEnabled;
            RiserTypeIsVisible = isVisible;
            _riserTypeItemSource = itemSource;
            riserTypeSelectedItem = selectedItem;
            RaisePropertyChanged("RiserTypeSelectedItem");
            RaisePropertyChanged("RiserTypeItemSource");
        }
        /// <summary>
        /// Returns the first group when nothing is selected yet, and null when the list is empty or
        /// the selected name matches no group. That includes the Varies, project-option and
        /// custom-graphic labels.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup()
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groupInfoList = _model.oneLineGroupsPanel;
            if (IsDevice)
            {
                groupInfoList = _model.oneLineGroupsDevice;
            }
            if (groupInfoList == null || groupInfoList.Count == 0)
            {
                return null;
            }
            else if (riserGroupSelectedItem == null)
            {
                return groupInfoList.FirstOrDefault();
            }
            else
            {
                OneLineDiagram.EquipmentGraphics.Group riserGroup = 
                    groupInfoList.FirstOrDefault(x => x.Name == riserGroupSelectedItem);
                return riserGroup;
            }
        }
        /// <summary>
        /// With no matching group, selectedGroup is null and the comparison is against a null id.
        /// Any one-line whose GroupId equals that null id would be returned.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.OneLine> GetOneLines()
        {
            OneLineDiagram.EquipmentGraphics.Group selectedGroup = GetSelectedRiserGroup();
            var oneLines = _model.oneLineOneLines.Where(x => x.GroupId == selectedGroup?.Id).ToList();
            return oneLines;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private bool riserGraphicIsEnabled { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public bool RiserGraphicIsEnabled
        {
            get => riserGraphicIsEnabled;
            set
            {
                riserGraphicIsEnabled = value;
                RaisePropertyChanged("RiserGraphicIsEnabled");
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private bool riserGraphicIsVisible { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public bool RiserGraphicIsVisible
        {
            get => riserGraphicIsVisible;
            set
            {
                riserGraphicIsVisible = value;
                RaisePropertyChanged("RiserGraphicIsVisible");
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetRiserGraphicFromInfo(PanelListItem pli)
        {
            // ---------------------
            // -- Get iRiserFamily0
            // ---------------------
            // Use the Device iRiserFamily0
            int num = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0);

            if (num == 0 || num == 2)
            {
                // a value of 0 is stored as riser graphic (which is not valid)
                // stored as 0 - Use project Options Setting
                return _sUseProjectOptionSetting;
            }
            else
            {
                string sRiserFamily0 = InfoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
                if (GetOneLines().Any(x => x.File == sRiserFamily0))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine = GetOneLines().First(x => x.File == sRiserFamily0);
                    return oneLine.Name;
                }
                else
                        return InfoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> _riserGraphicItemSource { get; set; }
        public List<string> RiserGraphicItemSource
        {
            get
            {
                if (_riserGraphicItemSource == null)
                {
                    _riserGraphicItemSource = GetRiserGraphicItemSource();
                }
                return _riserGraphicItemSource;
            }
        }
        /// <summary>
        /// Depends on the group selection, so the group list is built first. Building it sets
        /// riserGroupSelectedItem as a side effect.
        /// </summary>
        private List<string> GetRiserGraphicItemSource()
        {
            if (_riserGroupItemSource == null)
            {
                _riserGroupItemSource = GetRiserGroupItemSource();
            }

            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }
            IgnoreSave_UpdatingField = true;
            if (riserGroupSelectedItem == EditMultiUtil.Varies)
            {
                // With the group varying or set to the project option, both dependent pickers are
                // locked to a single disabled entry. SetRiserGraphicState fills
                // _riserGraphicItemSource, and that value is returned.
                SetRiserGraphicState(new List<string> { EditMultiUtil.Varies },
                    EditMultiUtil.Varies, false, true);
                SetRiserTypeState(new List<string> { EditMultiUtil.Varies },
                    EditMultiUtil.Varies, false, true);
                IgnoreSave_UpdatingField = false;
                return _riserGraphicItemSource;
            }
            else if (riserGroupSelectedItem == _sUseProjectOptionSetting)
            {
                SetRiserGraphicState(new List<string> { _sUseProjectOptionSetting },
                    _sUseProjectOptionSetting, false, true);
                SetRiserTypeState(new List<string> { _sUseProjectOptionSetting },
                    _sUseProjectOptionSetting, false, true);
                IgnoreSave_UpdatingField = false;
                return _riserGraphicItemSource;
            }
            else
            {
                List<string> outputX = GetOneLines().Select(x => x.Name).ToList();

                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                string uiValue = GetRiserGraphicFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetRiserGraphicFromInfo(x) == uiValue))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    uiValue = EditMultiUtil.Varies;
                    outputX.Insert(0, EditMultiUtil.Varies);
                }
                // When the group has no one-lines, the stored value becomes the only entry, so the
                // combo can still show it.
                if (uiValue != EditMultiUtil.Varies && outputX.Count == 0)
                {
                    // pin the resolved value to the list
                    outputX.Add(uiValue);
                }

                // The backing field is set directly, so the refresh does not save or reset the
                // riser type.
                riserGraphicSelectedItem = uiValue;
                RaisePropertyChanged("RiserGraphicSelectedItem");
                IgnoreSave_UpdatingField = false;
                return outputX;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string riserGraphicSelectedItem { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public string RiserGraphicSelectedItem
        {
            get => riserGraphicSelectedItem;
            set => SetRiserGraphicSelectedItem(value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void SetRiserGraphicSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // Save member field
            riserGraphicSelectedItem = value;
            // Do Save
            SaveField(RiserGraphicSave, value);

            RaisePropertyChanged("RiserGraphicSelectedItem");

            if (!IgnoreSave_UpdatingField)
            {
                _riserTypeItemSource = null;
                RaisePropertyChanged("RiserTypeItemSource");
                // Only names found among the current group's one-lines get a default type. Custom
                // file names keep their stored type.
                if (RiserGraphicSelectedItem != _sUseProjectOptionSetting &&
                    GetOneLines().Any(x => x.Name == value))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine =
                        GetOneLines().First(x => x.Name == value);

                    // sets the default type now that we have a valid file to find the type from
                    RiserTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(oneLine.File, Model.Doc);

                    // we also may need to load the family here
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, oneLine.File,
                        OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }
        /// <summary>
        /// Makes sure the family behind the current riser graphic is loaded. For a name not found
        /// in the current group, the selected text itself is treated as the file name.
        /// </summary>
        public void CheckIfRiserGraphicExists()
        {
            if (string.IsNullOrEmpty(riserGraphicSelectedItem))
            {
                return;
            }
            if (IsVaries(riserGraphicSelectedItem) || IsProjectOption(riserGraphicSelectedItem))
            {
                return;
            }
            OneLineDiagram.EquipmentGraphics.OneLine oneLineOneLine =
                        GetOneLines().FirstOrDefault(x => x.Name == riserGraphicSelectedItem);
            string fileName = riserGraphicSelectedItem;
            if (oneLineOneLine != null)
            {
                fileName = oneLineOneLine.File;
            }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, fileName,
                            OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }
        // --------------------------------------
        // -- Code: RiserType
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetRiserTypeFromInfo(PanelListItem pli)
        {
            // ---------------------
            // -- Get sRiserType0
            // ---------------------
            string selectedType = InfoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserType0);
            return selectedType;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private bool riserTypeIsVisible { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public bool RiserTypeIsVisible
        {
            get => riserTypeIsVisible;
            set
            {
                riserTypeIsVisible = value;
                RaisePropertyChanged("RiserTypeIsVisible");
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> _riserTypeItemSource { get; set; }
        public List<string> RiserTypeItemSource
        {
            get
            {
                if (_riserTypeItemSource == null)
                {
                    _riserTypeItemSource = GetRiserTypeItemSource();
                }
                return _riserTypeItemSource;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RiserTypeInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------

            string outvalue = GetRiserTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, RiserTypeSave, outvalue);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RiserTypeSave(PanelListItem pli, string value)
        {
            // ----------------------------
            // --- Save - This does not update UI
            // ----------------------------
            // link RiserTypeSelectedItem to the sRiserType0 setting
            // updates internal index value for quick retrieval later
            InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserType0, value);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> GetRiserTypeItemSource()
        {
            // update this in the event that it has not been triggered yet
            if (_riserGraphicItemSource == null)
            {
                // Raising the graphic property makes the view read it, which builds the graphic
                // list and sets RiserGraphicSelectedItem before this method reads that value.
                RaisePropertyChanged("RiserGraphicItemSource");
            }

            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }
            IgnoreSave_UpdatingField = true;
            List<string> outputX = new List<string>();
            if (RiserGraphicSelectedItem == _sUseProjectOptionSetting)
            {
                outputX.Add(_sUseProjectOptionSetting);
                // Saving is held off here, so this only changes the displayed selection.
                RiserTypeSelectedItem = _sUseProjectOptionSetting;
                RiserTypeIsEnabled = false;
                IgnoreSave_UpdatingField = false;
                return outputX;   // EXIT! - RiserGraphics are only valid if set to a non-project-setting
            }
            else if (RiserGraphicSelectedItem == EditMultiUtil.Varies)
            {
                // exit here if multi family types create processing issues
                outputX.Add(EditMultiUtil.Varies);
                RiserTypeSelectedItem = EditMultiUtil.Varies;
                RiserTypeIsEnabled = false;
                IgnoreSave_UpdatingField = false;
                return outputX;
            }
            else
            {
                // we got to valid values to enable the control
                RiserTypeIsEnabled = true;

                if (GetOneLines().Any(x => x.Name == RiserGraphicSelectedItem))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine =
                        GetOneLines().First(x => x.Name == RiserGraphicSelectedItem);
                    outputX.AddRange(
                        OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, Model.Doc).ToArray());
                }

                string uiValue = GetRiserTypeFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetRiserTypeFromInfo(x) == uiValue))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    uiValue = EditMultiUtil.Varies;
                    if (!outputX.Contains(EditMultiUtil.Varies))
                    {
                        outputX.Insert(0, EditMultiUtil.Varies);
                    }
                }
                // A type that was never stored falls back to the graphic name as its type.
                if (string.IsNullOrEmpty(uiValue))
                {
                    uiValue = RiserGraphicSelectedItem;
                }
                if (uiValue != EditMultiUtil.Varies && outputX.Count == 0)
                {
                    // pin the resolved value to the list
                    outputX.Add(uiValue);
                }

                // When the stored type is not offered by the current graphic family, the first
                // listed entry is shown instead. Because saving is held off, nothing is stored
                // until the user picks.
                if (!outputX.Contains(uiValue))
                {
                    uiValue = outputX[0];
                }

                RiserTypeSelectedItem = uiValue;

                IgnoreSave_UpdatingField = false;
                return outputX;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string riserTypeSelectedItem;
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // Evaluates Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        public string RiserTypeSelectedItem
        {
            get => riserTypeSelectedItem;
            set => SetRiserTypeSelectedItem(value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void SetRiserTypeSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            riserTypeSelectedItem = value;
            SaveField(RiserTypeSave, value);
            RaisePropertyChanged("RiserTypeSelectedItem");
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private bool riserTypeIsEnabled { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public bool RiserTypeIsEnabled
        {
            get
            {
                return riserTypeIsEnabled;
            }
            set
            {
                riserTypeIsEnabled = value;
                RaisePropertyChanged("RiserTypeIsEnabled");
            }
        }
        private void RiserGraphicInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetRiserGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, RiserGraphicSave, outvalue);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RiserGraphicSave(PanelListItem pli, string value)
        {
            // ----------------------------
            // --- Save - This does not update UI
            // ----------------------------
            if (value == _sUseProjectOptionSetting)
            {
                // stored as 0 - Use project Options Setting
                InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0, 0);
                InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserFamily0, "");
                InfoFamily.SaveDuringTransaction();
                InfoFamily = null;
            }
            else
            {
                string fileValue = value;
                // A value not found in the current group, such as a custom graphic, is stored
                // exactly as given.
                if (GetOneLines().Any(x => x.Name == value))
                {
                    OneLineDiagram.EquipmentGraphics.OneLine oneLine = GetOneLines().First(x => x.Name == value);
                    fileValue = oneLine.File;
                }
                // All other values are saved straight - its only the project settings that cause unique behavior
                InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0, 1);
                InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserFamily0, fileValue);
                InfoFamily.SaveDuringTransaction();
                InfoFamily = null;
            }
        }
        // --------------------------------------
        // -- Code: CircuitClass
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> _circuitClassItemSource { get; set; } = null;
        public List<string> CircuitClassItemSource
        {
            get
            {
                if (_circuitClassItemSource == null)
                {
                    _circuitClassItemSource = GetCircuitClassItemSource();
                }
                return _circuitClassItemSource;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private List<string> GetCircuitClassItemSource()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return null;
            }
            IgnoreSave_UpdatingField = true;
            List<string> output = new List<string> { _sUseProjectOptionSetting, "A", "B" };

            // Since we are MultiTypeSafe we run through this mess of a check
            // thats ok, this doesn't slow it down when choosing a single type
            string uiValue = GetCircuitClassFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetCircuitClassFromInfo(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                uiValue = EditMultiUtil.Varies;
                output.Insert(0, EditMultiUtil.Varies);
            }

            _circuitClassSelectedItem = uiValue;
            RaisePropertyChanged("CircuitClassSelectedItem");

            IgnoreSave_UpdatingField = false;
            return output;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string _circuitClassSelectedItem { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // Evaluates Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        public string CircuitClassSelectedItem
        {
            get => _circuitClassSelectedItem;
            set => SetCircuitClassSelectedItem(value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void SetCircuitClassSelectedItem(string value)
        {
            // Unlike the riser setters, there is no empty check, so a null from the view is passed
            // to the save and is stored as iDefault.
            _circuitClassSelectedItem = value;
            SaveField(CircuitClassSave, value);
            RaisePropertyChanged("CircuitClassSelectedItem");
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void CircuitClassInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetCircuitClassFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, CircuitClassSave, outvalue);
        }
        // Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        private void CircuitClassSave(PanelListItem pli, string value)
        {
            int num = FamilyFields.Values.iDefault;
            if (value == "A")
            {
                num = FamilyFields.Values.iCircuitClass_A;
            }
            if (value == "B")
            {
                num = FamilyFields.Values.iCircuitClass_B;
            }
            // updates internal index value for quick retrieval later
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iCircuitClass, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetCircuitClassFromInfo(PanelListItem pli)
        {
            // updates internal index value for quick retrieval later
            int num = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iCircuitClass);
            if (num == FamilyFields.Values.iCircuitClass_A)
            {
                return "A";
            }
            else if (num == FamilyFields.Values.iCircuitClass_B)
            {
                return "B";
            }
            return _sUseProjectOptionSetting;
        }
        // --------------------------------------
        // -- Code: CircuitType
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public bool CircuitTypeIsVisible
        { 
            get => !IsDevice;
        }
        private bool circuitTypeTextIsEnabled { get; set; }
        public bool CircuitTypeTextIsEnabled
        {
            get => circuitTypeTextIsEnabled;
            set
            {
                circuitTypeTextIsEnabled = value;
                RaisePropertyChanged("CircuitTypeTextIsEnabled");
            }
        }
        private bool circuitTypeTextIsFocused { get; set; }
        public bool CircuitTypeTextIsFocused
        {
            get => circuitTypeTextIsFocused;
            // When the value is already the same, it is flipped once and notified, then set back
            // and notified again. WPF sees a real change and moves focus even when the bound value
            // has not changed. Refreshes skip this step so focus is not taken during loading.
            set 
            {
                if (IgnoreSave_UpdatingField)
                {
                    return;
                }
                if (circuitTypeTextIsFocused == value)
                {
                    circuitTypeTextIsFocused = !value;
                    RaisePropertyChanged("CircuitTypeTextIsFocused");
                }
                circuitTypeTextIsFocused = value;
                RaisePropertyChanged("CircuitTypeTextIsFocused");
            }
        }
        private bool circuitTypeTextIsVisible { get; set; }
        public bool CircuitTypeTextIsVisible
        {
            get
            {
                return circuitTypeTextIsVisible;
            }
            set
            {
                circuitTypeTextIsVisible = value;
                RaisePropertyChanged("CircuitTypeTextIsVisible");
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetCircuitTypePulldownItemFromInfo(PanelListItem pli)
        {
            // ---------------------
            // -- Get iCircuitType
            // ---------------------
            int num = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iCircuitType);
            if (num == FamilyFields.Values.iDefault)
            {
                return _sUseProjectOptionSetting;
            }
            return "Custom";
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string GetCircuitTypeFromInfo(PanelListItem pli)
        {
            // ---------------------
            // -- Get sCircuitType
            // ---------------------
            string selectedType = InfoFamily.GetString(pli.ixFamilyType, FamilyFields.sCircuitType);
            return selectedType;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // this function can be called anytime because there is no data modifications
        // resolution conflicts like this should only be resolved while streaming
        // the current state of the data (WriteOne)
        private List<string> _circuitTypeItemSource { get; set; }
        public List<string> CircuitTypeItemSource
        {
            get
            {
                if (_circuitTypeItemSource == null)
                {
                    _circuitTypeItemSource = GetCircuitTypeItemSource();
                }
                return _circuitTypeItemSource;
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private List<string> GetCircuitTypeItemSource()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                // Returns an empty list rather than null, unlike the sibling pulldowns, when
                // nothing is selected.
                return new List<string>();
            }
            IgnoreSave_UpdatingField = true;
            List<string> output = new List<string> { _sUseProjectOptionSetting, "Custom" };

            // Since we are MultiTypeSafe we run through this mess of a check
            // thats ok, this doesn't slow it down when choosing a single type
            string uiValue = GetCircuitTypePulldownItemFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetCircuitTypePulldownItemFromInfo(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                uiValue = EditMultiUtil.Varies;
                output.Insert(0, EditMultiUtil.Varies);
            }

            circuitTypeSelectedItem = uiValue;
            RaisePropertyChanged("CircuitTypeSelectedItem");

            CircuitTypeTextIsEnabled = false;   // default state - hides text entry
            CircuitTypeTextIsVisible = false;   // default state - hides text entry
            if (circuitTypeSelectedItem == "Custom")            
            {
                CircuitTypeTextIsEnabled = true;  // allows text entry
                CircuitTypeTextIsVisible = true;

                // deal with custom values of types
                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                string circuitType = GetCircuitTypeFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetCircuitTypeFromInfo(x) == circuitType))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    circuitType = EditMultiUtil.Varies;
                }

                // The backing field is set directly, so SetCircuitTypeText and its save are
                // bypassed.
                circuitTypeText = circuitType;
                RaisePropertyChanged("CircuitTypeText");
            }

            IgnoreSave_UpdatingField = false;
            return output;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string circuitTypeSelectedItem { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // Evaluates Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        public string CircuitTypeSelectedItem
        {
            get => circuitTypeSelectedItem;
            set => SetCircuitTypeSelectedItem(value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void SetCircuitTypeSelectedItem(string value)
        {
            circuitTypeSelectedItem = value;

            // only changes the pulldown UI
            if (value == "Custom")
            {
                CircuitTypeTextIsEnabled = true;  // allows text entry
                                              // Custom is the only thing that allows unique text
                CircuitTypeTextIsVisible = true;
                CircuitTypeTextIsFocused = true;
            }
            else
            {
                CircuitTypeTextIsEnabled = false;  // hides text entry
                                            // Custom is the only thing that allows unique text
                                            // so in the other case we hide it
                CircuitTypeTextIsVisible = false;
            }
            SaveField(CircuitTypeSave, value);

            // added because setting IsFocuse back to false will not cause the UI to update
            RaisePropertyChanged("CircuitTypeSelectedItem");
        }
        private void CircuitTypeInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------

            string outvalue = GetCircuitTypePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, CircuitTypeSave, outvalue);
        }
        // Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        private void CircuitTypeSave(PanelListItem pli, string value)
        {
            // ----------------------------
            // --- Save - This does not update UI
            // ----------------------------
            // updates internal index value for quick retrieval later
            int num = FamilyFields.Values.iDefault;
            if (value == "Custom")
            {
                num = FamilyFields.Values.iCustom;
            }
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iCircuitType, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private string circuitTypeText { get; set; }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        // Evaluates Save for actions driven by programmed logic (oneTime selection), not by input parsing (multiTime)
        public string CircuitTypeText
        {
            get => circuitTypeText;
            set => SetCircuitTypeText(value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void SetCircuitTypeText(string value)
        {
            circuitTypeText = value;
            RaisePropertyChanged("CircuitTypeText");
            SaveField(CircuitTypeTextSave, value);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void CircuitTypeTextInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetCircuitTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, CircuitTypeTextSave, outvalue);
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void CircuitTypeTextSave(PanelListItem pli, string value)
        {
            // sanity check - an empty value is never saved
            if (value == "")
            {
                return;
            }
            // updates internal index value for quick retrieval later
            string svalue = value;
            InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sCircuitType, svalue);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        // --------------------------------------
        // -- Code: StandbyLoad
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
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
        // --------------------------------------
        // -- Code: AlarmLoad
        // --
        // --------------------------------------
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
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
        private string _standbyLoadLabel; 
        private string _alarmLoadLabel;
        // ===================================================================
        private ICommand _cmdNewLoad;
        public ICommand CmdNewLoad
        {
            get
            {
                if (_cmdNewLoad == null)
                {
                    _cmdNewLoad = new RelayCommand(p => GridNewLoad());
                }
                return _cmdNewLoad;
            }
        }
        /// <summary>
        /// Adds a combined load row with a name that is unique among the current rows. Each
        /// selected type gets a placeholder with IndexLoad -1, which SaveLoadRow turns into a real
        /// slot. The row is saved before it is added to the grid.
        /// </summary>
        public void GridNewLoad()
        {
            // guard against uninitialized state
            if (PanelLoadsSource == null)
            {
                PanelLoadsSource = new ObservableCollection<LoadModel>();
            }

            // pick a unique display name
            string newLoadName = "New Load";
            int suffix = 1;
            // Produces "New Load", then "New Load 1", "New Load 2" and so on. The check is
            // case-sensitive, unlike the duplicate check used for renames.
            while (PanelLoadsSource.Any(x => x.Name == newLoadName))
            {
                newLoadName = $"New Load {suffix++}";
            }

            // the combined row created by the + button
            // Display unit follows the live document setting rather than a literal.
            LoadModel newRow = new LoadModel(newLoadName, 0, 0, -1, -1, 0, DMUnitType.AMPERES) { DisplayUnitType = DisplayLoadType };
            foreach (var pli in SelectedFamilyTypes)
            {
                var placeholder = new LoadModel(newLoadName, 0, 0, -1, -1, 0, DMUnitType.AMPERES)
                {
                    IndexType = pli.ixFamilyType,
                    IndexLoad = -1,
                    DisplayUnitType = DisplayLoadType,
                };
                // The placeholders are marked clean so only the combined row's state decides
                // whether a save is needed.
                placeholder.AcceptChanges();
                newRow.PerTypeLoads.Add(placeholder);
            }
            newRow.NameChanged += OnRowNameChanged;

            newRow.Order = PanelLoadsSource?.Count ?? 0;

            // persist the combined row to every selected family type
            SaveLoadRow(newRow);

            // add a row so the user sees it and can start entering loads
            PanelLoadsSource?.Add(newRow);
            SelectedLoad = newRow; // jump to the new row for immediate input
        }
        /// <summary>
        /// Runs on every rename. A name that matches another row, ignoring case, is replaced with a
        /// unique variant from EnsureUniqueName.
        /// </summary>
        private void OnRowNameChanged(LoadModel changedRow, string newName)
        {
            // Check if any OTHER row has the same name
            bool hasDuplicate = PanelLoadsSource.Any(x => x != changedRow && x.Name.Equals(newName, System.StringComparison.OrdinalIgnoreCase));

            if (hasDuplicate)
            {
                // Rename to a unique name to prevent the duplicate
                changedRow.Name = DMUtil.EnsureUniqueName(newName, 
                    PanelLoadsSource.Select(x => x.Name).ToList(), 1);
            }
        }
        private ICommand _cmdDeleteLoad;
        public ICommand CmdDeleteLoad
        {
            get
            {
                if (_cmdDeleteLoad == null)
                {
                    _cmdDeleteLoad = new RelayCommand(p => DoDeleteLoad());
                }
                return _cmdDeleteLoad;
            }
        }
        private bool CanDeleteLoad()
        {
            return false;
        }
        private void DoDeleteLoad()
        {
            if (SelectedLoad != null)
            {
                DeleteLoadRow(SelectedLoad);
            }
        }
        /// <summary>
        /// Removes the stored name, standby, alarm and order keys for each per-type copy of the
        /// row, then takes the row out of the grid and selects the first remaining row.
        /// </summary>
        public void DeleteLoadRow(LoadModel row)
        {
            if (row == null || SelectedFamilyTypes == null)
            {
                return;
            }

            using (Transaction t = new Transaction(Model.Doc, "Family Edit: Delete Load"))
            {
                t.Start();

                foreach (LoadModel typeRow in row.PerTypeLoads)
                {
                    if (typeRow.IndexType < 0 || typeRow.IndexLoad < 0)
                    {
                        continue;    // row was never persisted for this type
                    }
                    InfoFamily.RemoveString(DMFamilyLoad.GetFireKey(typeRow.IndexType, typeRow.IndexLoad, "Name"));
                    InfoFamily.RemoveDouble(DMFamilyLoad.GetFireKey(typeRow.IndexType, typeRow.IndexLoad, "Standby"));
                    InfoFamily.RemoveDouble(DMFamilyLoad.GetFireKey(typeRow.IndexType, typeRow.IndexLoad, "Alarm"));
                    InfoFamily.RemoveInt(DMFamilyLoad.GetFireKey(typeRow.IndexType, typeRow.IndexLoad, "Order"));
                }

                InfoFamily.SaveDuringTransaction();
                InfoFamily = null;
                t.Commit();
            }

            PanelLoadsSource?.Remove(row);
            UpdateLoadParam();
            SelectedLoad = PanelLoadsSource?.FirstOrDefault();
        }
        private bool? _dialogResult = null;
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
        private ICommand _cmdExit;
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
        /// Dirty rows are saved and the mounting parameter is synced before DialogResult closes the
        /// dialog. Changing that order could lose edits.
        /// </summary>
        private void DoExit()
        {
            // Flush any rows left in edit state before we close, so nothing is
            // lost if the user exits without clicking elsewhere first.
            SaveDirtyRows();
            ReconcileMounting();
            DialogResult = true;
        }
        private ICommand _cmdMoveUp;
        public ICommand CmdMoveUp
        {
            get
            {
                if (_cmdMoveUp == null)
                {
                    _cmdMoveUp = new RelayCommand(
                        p => DoMoveUp(),
                        c => CanMoveUp());
                }
                return _cmdMoveUp;
            }
        }
        /// <summary>
        /// Reordering is turned off for multi-type selections. Order is only stored when exactly
        /// one type is selected, so a move there would not be saved.
        /// </summary>
        private bool CanMoveUp()
        {
            return !HasSelectedMultipleTypes
                && SelectedLoad != null
                && PanelLoadsSource != null
                && PanelLoadsSource.IndexOf(SelectedLoad) > 0;
        }
        private void DoMoveUp()
        {
            if (SelectedLoad == null || PanelLoadsSource == null)
            {
                return;
            }
            int index = PanelLoadsSource.IndexOf(SelectedLoad);
            if (index <= 0)
            {
                return;   // already at top, or not found
            }

            // Order within one collection (no cross-type boundary to guard here)
            PanelLoadsSource.Move(index, index - 1);

            // Keep the selection on the moved row, and persist the new order
            RaisePropertyChanged("SelectedLoad");
            UpdateOrder();
        }
        private ICommand _cmdMoveDown;
        public ICommand CmdMoveDown
        {
            get
            {
                if (_cmdMoveDown == null)
                {
                    _cmdMoveDown = new RelayCommand(
                        p => DoMoveDown(),
                        c => CanMoveDown());
                }
                return _cmdMoveDown;
            }
        }
        private bool CanMoveDown()
        {
            return !HasSelectedMultipleTypes
                && SelectedLoad != null
                && PanelLoadsSource != null
                && PanelLoadsSource.IndexOf(SelectedLoad) < PanelLoadsSource.Count - 1;
        }
        private void DoMoveDown()
        {
            if (SelectedLoad == null || PanelLoadsSource == null)
            {
                return;
            }
            int index = PanelLoadsSource.IndexOf(SelectedLoad);
            if (index < 0 || index >= PanelLoadsSource.Count - 1)
            {
                return;   // already at bottom, or not found
            }

            // Order within one collection (no cross-type boundary to guard here)
            PanelLoadsSource.Move(index, index + 1);

            // Keep the selection on the moved row, and persist the new order
            RaisePropertyChanged("SelectedLoad");
            UpdateOrder();
        }
        /// <summary>
        /// Sets Order to the current grid position for every row. For example, after moving the
        /// third row up, the rows get 0, 1, 2 in their new order. This only updates the models. The
        /// stored order changes when rows are next saved.
        /// </summary>
        private void UpdateOrder()
        {
            // the combined Load Group rows are ordered by position in PanelLoadsSource
            if (PanelLoadsSource == null || PanelLoadsSource.Count == 0)
            {
                return;
            }
            foreach (LoadModel row in PanelLoadsSource)
            {
                row.Order = PanelLoadsSource.IndexOf(row);
            }
        }
        /// <summary>
        /// Saves every dirty row on exit and on selection change. The outer transaction is shared,
        /// and SaveLoadRow only starts its own when the document is modifiable.
        /// </summary>
        private void SaveDirtyRows()
        {
            // SaveLoadRow is only called for rows that are IsDirty. Open one
            // transaction for all of them rather than one per row.
            if (PanelLoadsSource == null || PanelLoadsSource.Count == 0)
            {
                return;
            }

            using (Transaction t = new Transaction(Model.Doc, "Family Edit: Save All Loads"))
            {
                t.Start();
                foreach (LoadModel row in PanelLoadsSource)
                {
                    if (row.IsDirty)
                    {
                        SaveLoadRow(row);
                    }
                }
                t.Commit();
            }
        }
        // Save a single Load row to each selected family type. 
        public void SaveLoadRow(LoadModel row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Name) || SelectedFamilyTypes == null)
            {
                return;
            }
            using (Transaction t = new Transaction(Model.Doc, "Family Edit: Save Load"))
            {
                bool started = t.StartIfModifiable(Model.Doc);
                foreach (LoadModel tLoad in row.PerTypeLoads)
                {
                    if (tLoad.IndexType < 0) { continue; }
                    if (tLoad.IndexLoad < 0) { tLoad.IndexLoad = DMFamilyLoad.GetNextAvailableFireIndex(InfoFamily, tLoad.IndexType); }
                    tLoad.Name = row.Name;
                    tLoad.StandbyLoad = row.StandbyLoad;
                    tLoad.AlarmLoad = row.AlarmLoad;

                    InfoFamily.SetString(DMFamilyLoad.GetFireKey(tLoad.IndexType, tLoad.IndexLoad, "Name"), row.Name);
                    // A null standby or alarm means the selected types disagree, and the
                    // comparison is false for null, so the stored values stay as they are.
                    // Negative values are skipped too.
                    if (row.StandbyLoad >= 0) InfoFamily.SetDouble(DMFamilyLoad.GetFireKey(tLoad.IndexType, tLoad.IndexLoad, "Standby"), row.StandbyLoad.Value);
                    if (row.AlarmLoad >= 0) InfoFamily.SetDouble(DMFamilyLoad.GetFireKey(tLoad.IndexType, tLoad.IndexLoad, "Alarm"), row.AlarmLoad.Value);

                    // Order is written only for a single-type selection. Several types can hold
                    // the same row at different positions.
                    if (!HasSelectedMultipleTypes)
                    {
                        int order = PanelLoadsSource.IndexOf(row);
                        InfoFamily.SetInt(DMFamilyLoad.GetFireKey(tLoad.IndexType, tLoad.IndexLoad, "Order"), order);
                    }
                }
                // The row is marked clean before the info is saved, so SaveDirtyRows does not save
                // it a second time.
                row.AcceptChanges();
                InfoFamily?.SaveDuringTransaction();
                InfoFamily = null;
                if (started) { t.CommitIfStarted(Model.Doc, true); }
            }

            UpdateLoadParam();
        }
        //
        // Write the summed loads to the family type parameters (useful for formula logic).
        // This is a different save than the other ones.  There is not a field associated with it on the UI
        // so we won't need to callback the UI to update the field after we make the change.
        private void UpdateLoadParam()
        {
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                double fireStandbyLoad = 0.0;
                double fireAlarmLoad = 0.0;
                foreach (LoadModel row in DMFamilyLoad.GetFirePanelLoads(InfoFamily, pli.ixFamilyType))
                {
                    fireStandbyLoad += row.StandbyLoad.GetValueOrDefault();
                    fireAlarmLoad += row.AlarmLoad.GetValueOrDefault();
                }

                UpdateParam(pli, DMP.SYVAREN_StandbyLoad, fireStandbyLoad);
                UpdateParam(pli, DMP.SYVAREN_AlarmLoad, fireAlarmLoad);
            }
        }
        /// <summary>
        /// A parameter that does not exist in the family is skipped. Setting CurrentType first is
        /// needed because FamilyManager.Set writes to the current type.
        /// </summary>
        private void UpdateParam(PanelListItem pli, System.Guid param, double value)
        {
            using (Transaction t = new Transaction(Model.Doc, "Update type parameter")) 
            {
                Autodesk.Revit.DB.FamilyManager familyManager = Model.Doc.FamilyManager;
                Autodesk.Revit.DB.FamilyParameter fp = familyManager.get_Parameter(param);

                if (fp == null) return;

                bool started = t.StartIfModifiable(Model.Doc);
                familyManager.CurrentType = pli.type;
                familyManager.Set(fp, value);
                t.CommitIfStarted(Model.Doc, started);
            }
        }
        public bool HasSelectedMultipleTypes 
        { 
            get => SelectedFamilyTypes != null && SelectedFamilyTypes.Count > 1;
        }
        private LoadModel _selectedLoad;
        public LoadModel SelectedLoad 
        { 
            get => _selectedLoad;
            set
            {
                _selectedLoad = value;
                RaisePropertyChanged("SelectedLoad");
            }
        }
        private Dictionary<string, List<LoadModel>> _panelLoadsAll;
        private ObservableCollection<LoadModel> _panelLoadsSource;
        public ObservableCollection<LoadModel> PanelLoadsSource
        {
            get => _panelLoadsSource; 
            set
            { 
                _panelLoadsSource = value;
                RaisePropertyChanged("PanelLoadsSource");
            }
        }
        // true when some load rows are not present on every selected family type
        private bool _hasHiddenRows = false;
        public bool HasHiddenRows
        {
            get => _hasHiddenRows;
            private set
            {
                if (_hasHiddenRows == value)
                {
                    return;
                }
                _hasHiddenRows = value;
                RaisePropertyChanged("HasHiddenRows");
            }
        }
        private int _hiddenRowsCount = 0;
        public int HiddenRowsCount
        {
            get => _hiddenRowsCount;
            private set
            {
                if (_hiddenRowsCount == value)
                {
                    return;
                }
                _hiddenRowsCount = value;
                RaisePropertyChanged("HiddenRowsCount");
            }
        }
        /// <summary>
        /// Builds the combined load grid. Rows are grouped by name across the selected types, and
        /// only names present on every type are kept. Values that differ become null, and an order
        /// that differs becomes -1. Devices get no grid at all.
        /// </summary>
        private void RefreshPanelLoads()
        {
            // clear what we may have for this case, we can always reset it later
            if (SelectedFamilyTypes == null || SelectedFamilyTypes.Count == 0 || IsDevice)
            {
                PanelLoadsSource = null;
            }
            else
            {
                IgnoreSave_UpdatingField = true;

                // Group all load rows from every selected family type by NAME, so the
                // grid shows one combined row per Load Group.
                _panelLoadsAll = new Dictionary<string, List<LoadModel>>();
                bool hasHidden = false;
                foreach (PanelListItem pli in SelectedFamilyTypes)
                {
                    List<LoadModel> loads = DMFamilyLoad.GetFirePanelLoads(InfoFamily, pli.ixFamilyType);
                    foreach (LoadModel mWork in loads)
                    {
                        if (!_panelLoadsAll.ContainsKey(mWork.Name))
                        {
                            _panelLoadsAll[mWork.Name] = new List<LoadModel>();
                        }
                        _panelLoadsAll[mWork.Name].Add(mWork);
                    }
                }
                // combine per-type rows by name; keep only rows present for EVERY
                // selected family type, and collapse identical values to one number
                ObservableCollection<LoadModel> allLoads = new ObservableCollection<LoadModel>();
                foreach (KeyValuePair<string, List<LoadModel>> kvp in _panelLoadsAll)
                {
                    // A name that appears a different number of times from the type count is
                    // hidden. Two rows with the same name on one type can also hide it or wrongly
                    // match the count.
                    if (kvp.Value.Count != SelectedFamilyTypes.Count)
                    {
                        hasHidden = true;
                        continue; // row missing on one or more types - not editable as one row
                    }
                    LoadModel first = kvp.Value[0];
                    LoadModel combined = new LoadModel(first.Name, 0, 0, -1, -1, 0, DMUnitType.AMPERES)
                    {
                        StandbyLoad = kvp.Value.All(x => x.StandbyLoad == first.StandbyLoad) ? first.StandbyLoad : (double?)null,
                        AlarmLoad = kvp.Value.All(x => x.AlarmLoad == first.AlarmLoad) ? first.AlarmLoad : (double?)null,
                        // common Order only when every selected type agrees; else -1
                        Order = kvp.Value.All(x => x.Order == first.Order) ? first.Order : -1,
                        PerTypeLoads = kvp.Value,
                        DisplayUnitType = DisplayLoadType,
                    };
                    combined.NameChanged += OnRowNameChanged;
                    combined.AcceptChanges();
                    allLoads.Add(combined);
                }

                if (allLoads.Count > 0)
                {
                    // Order by the common Order value; rows with no common Order
                    // (mixed/-1) sort last; tie-break on Name using the natural comparer
                    // so "Load 10" comes after "Load 2" instead of before it.
                    using (DMUtil.NaturalComparer natural = new DMUtil.NaturalComparer())
                    {
                        // A real order sorts first. Rows with -1 use int.MaxValue, so they go
                        // last. Ties are sorted by natural name order.
                        List<LoadModel> sortedList = allLoads
                            .OrderBy(x => x.Order < 0 ? int.MaxValue : x.Order)
                            .ThenBy(x => x.Name, natural)
                            .ToList();
                        allLoads = new ObservableCollection<LoadModel>(sortedList);
                    }
                    SelectedLoad = allLoads.FirstOrDefault();
                }
                else
                {
                    SelectedLoad = null;
                }

                HasHiddenRows = hasHidden;
                PanelLoadsSource = allLoads;

                IgnoreSave_UpdatingField = false;
            }
        }
        // Don't want to load this value for Device because it requires use of Wire logic
        // and its not allowed on devices
        public bool PanelLoadsIsVisible
        {
            get => !IsDevice;
        }
        // --------------------------------------
        // -- Code: SystemVoltage and Other Voltages
        // --
        // --------------------------------------
        private double _dSystemVoltage;
        private bool _systemVoltageTextIsVisible { get; set; }
        public bool SystemVoltageTextIsVisible
        {
            get
            {
                return _systemVoltageTextIsVisible;
            }
            set
            {
                _systemVoltageTextIsVisible = value;
                RaisePropertyChanged("SystemVoltageTextIsVisible");
            }
        }
        private bool _systemVoltageSharedParamIsVisible { get; set; }
        public bool SystemVoltageSharedParamIsVisible
        {
            get
            {
                return _systemVoltageSharedParamIsVisible;
            }
            set
            {
                _systemVoltageSharedParamIsVisible = value;
                RaisePropertyChanged("SystemVoltageSharedParamIsVisible");
            }
        }
        private bool _systemVoltageTextIsFocused { get; set; }
        public bool SystemVoltageTextIsFocused
        {
            get => _systemVoltageTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField)
                {
                    return;
                }
                if (_systemVoltageTextIsFocused == value)
                {
                    _systemVoltageTextIsFocused = !value;
                    RaisePropertyChanged("SystemVoltageTextIsFocused");
                }
                _systemVoltageTextIsFocused = value;
                RaisePropertyChanged("SystemVoltageTextIsFocused");
            }
        }
        public bool SystemVoltageSharedParamIsEnabled
        {
            get => true;
        }
        private string _systemVoltageSelectedItem;
        public string SystemVoltageSelectedItem
        {
            get => _systemVoltageSelectedItem;
            set => SetSystemVoltageSelectedItem(value);
        }
        /// <summary>
        /// Same-value assignments return early, so pushing an unchanged selection never saves or
        /// moves focus. Custom shows the text box, parameter mode shows the picker, and the project
        /// option hides both.
        /// </summary>
        private void SetSystemVoltageSelectedItem(string value)
        {
            if (_systemVoltageSelectedItem == value)
            {
                return;
            }
            _systemVoltageSelectedItem = value;

            // only changes the pulldown UI
            if (value == "Custom")
            {
                // Custom: show the manual voltage textbox, ready for input
                SystemVoltageTextIsVisible = true;
                SystemVoltageTextIsFocused = true;
                SystemVoltageSharedParamIsVisible = false;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                // Shared param: swap the textbox for the shared-param picker.
                // The picker object stays null until the user picks a parameter -
                // SharedParameterText getter handles null by showing nothing.
                SystemVoltageTextIsVisible = false;
                SystemVoltageSharedParamIsVisible = true;
                // Only a user switch into parameter mode clears the bound parameter. A refresh
                // keeps the stored name so it can be resolved and shown.
                if (!IgnoreSave_UpdatingField)
                {
                    // an explicit user selection resets any picked parameter
                    _systemVoltageSharedParameterClassObject = null;
                    RaisePropertyChanged("SystemVoltageSharedParameterText");
                    SaveField(SystemVoltageSharedParameterSave, "");
                }
            }
            else
            {
                // project options: hide both the textbox and the picker
                SystemVoltageTextIsVisible = false;
                SystemVoltageSharedParamIsVisible = false;
            }

            // added because setting TextIsFocused back to false will not cause
            // the UI to update - same reinforcement as the circuit type combo
            RaisePropertyChanged("SystemVoltageSelectedItem");
            // The mode is saved after any reset of the parameter name above.
            SaveField(SystemVoltageSave, value);

        }
        // this collection will represent the ObsCol used in the xaml to populate the DropDown
        // even if empty this item must exist and be pupulated with an ObsCol
        private ObservableCollection<string> _systemVoltageItemSource = new ObservableCollection<string>();
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public ObservableCollection<string> SystemVoltageItemSource
        {
            get;
        }
        // this needs to remain a member
        private string GetSystemVoltagePulldownItemFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return _sUseProjectOptionSetting;
            }
            // iDefault is passed as the fallback, so a type that was never stored reads as the
            // project option.
            int iSelection = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSystemVoltage, FamilyFields.Values.iDefault);
            if (iSelection == FamilyFields.Values.iDefault)
            {
                return _sUseProjectOptionSetting;
            }
            else if (iSelection == FamilyFields.Values.iUseSharedParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            return "Custom";
        }
        private string GetSystemVoltageFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return "";
            }
            double dSelection = InfoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dSystemVoltage);
            // Printed with up to four decimal places and trailing zeros removed. For example, 24.0
            // gives "24" and 20.41666 gives "20.4167". The multi-type comparison below therefore
            // treats values that differ only past four places as equal.
            return dSelection.ToString("0.####");
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RefreshSystemVoltages()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return;
            }

            // guard against re-entering while a refresh is already running
            if (IgnoreSave_UpdatingField)
            {
                return;
            }
            IgnoreSave_UpdatingField = true;
            try
            {

            _systemVoltageItemSource.Clear();
            _systemVoltageItemSource.Add(_sUseProjectOptionSetting);   // ---Disable setting
            _systemVoltageItemSource.Add(FamilyOptions.sSharedParameter_UseParameter);   // ---Use shared parameter
            _systemVoltageItemSource.Add("Custom");   // ---Use custom setting

            string uiValue = GetSystemVoltagePulldownItemFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetSystemVoltagePulldownItemFromInfo(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                uiValue = EditMultiUtil.Varies;

                _systemVoltageItemSource.Insert(0, EditMultiUtil.Varies);

            }
            // The backing field is set directly, so a refresh does not go through the mode setter
            // or reset the parameter.
            _systemVoltageSelectedItem = uiValue;
            RaisePropertyChanged("SystemVoltageSelectedItem");

            SystemVoltageTextIsVisible = false;
            if (uiValue == "Custom")
            {
                SystemVoltageTextIsVisible = true;
                SystemVoltageSharedParamIsVisible = false;

                // deal with custom values of types
                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                string systemVoltage = GetSystemVoltageFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetSystemVoltageFromInfo(x) == systemVoltage))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    systemVoltage = EditMultiUtil.Varies;
                }
                // this action will cause the UI to evaluate the xaml for the textbox
                SystemVoltageText = systemVoltage;
            }
            else if (uiValue == FamilyOptions.sSharedParameter_UseParameter)
            {
                SystemVoltageTextIsVisible = false;
                SystemVoltageSharedParamIsVisible = true;

                string paramName = InfoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sSystemVoltage_SharedParameter);
                // The stored names must match exactly on all selected types before they are
                // resolved. Otherwise the picker shows Varies.
                if (SelectedFamilyTypes.All(x => (InfoFamily.GetString(x.ixFamilyType, FamilyFields.sSystemVoltage_SharedParameter) == paramName)))
                {
                    DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                    List<FamilyType> types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    pc.doc = Model.Doc;
                    pc.savedSharedParameterString = paramName;
                    pc.typeList = types;
                    _systemVoltageSharedParameterClassObject = new DMSharedParameterClass(pc);
                    // once this is reinforced, force the UI to update to that new value
                    RaisePropertyChanged("SystemVoltageSharedParameterText");
                }
                else
                {
                    // if its not an easily derived situation then we show the user
                    // that the selected types vary
                    DMSharedParameterClass dmSharedParameterClass = new DMSharedParameterClass();
                    dmSharedParameterClass.Name = EditMultiUtil.Varies;
                    dmSharedParameterClass.SetValueToVaries();
                    _systemVoltageSharedParameterClassObject = dmSharedParameterClass;
                    RaisePropertyChanged("SystemVoltageSharedParameterText");
                }
            }
            }
            finally
            {
                IgnoreSave_UpdatingField = false;
            }
        }

        // SystemVoltageText 
        private string _systemVoltageText { get; set; }
        public string SystemVoltageText
        {
            get
            {
                return _systemVoltageText;
            }
            set
            {
                // Input is reduced to a positive number before comparing. When the stripped text
                // equals the current one, only a change notification is raised, so the box shows
                // the cleaned text without saving.
                value = DMUtil.StripToPositiveNumber(value);
                if (_systemVoltageText == value)
                {
                    RaisePropertyChanged("SystemVoltageText");
                }
                else
                {
                    _systemVoltageText = value;
                    RaisePropertyChanged("SystemVoltageText");
                    SaveField(SystemVoltageTextSave, value);
                }
            }
        }
        private void SystemVoltageInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetSystemVoltagePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, SystemVoltageSave, outvalue);
        }
        // called before SelectionChanged
        // this is also calle by children fields
        private void SystemVoltageSave(PanelListItem pli, string value)
        {
            int num = FamilyFields.Values.iDefault;
            if (value == "Custom")
            {
                num = FamilyFields.Values.iCustom;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                num = FamilyFields.Values.iUseSharedParameter;
            }
            // updates internal index value for quick retrieval later
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iSystemVoltage, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private void SystemVoltageTextInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetSystemVoltageFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, SystemVoltageTextSave, outvalue);
        }
        // called before SelectionChanged
        private void SystemVoltageTextSave(PanelListItem pli, string value)
        {
            // sanity check - an empty value is never saved
            if (value == "")
            {
                return;
            }
            // simple case because no prefix or postfix to remove
            // updates internal index value for quick retrieval later
            InfoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dSystemVoltage, Math.Abs(Convert.ToDouble(value)));
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private void SystemVoltageSharedParameterSave(PanelListItem pli, string value)
        {
            // A null type item is ignored. SaveField only passes selected types.
            if (pli == null)
            {
                return;
            }
            InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sSystemVoltage_SharedParameter, value);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private DMSharedParameterClass _systemVoltageSharedParameterClassObject { get; set; }
        public string SystemVoltageSharedParameterText
        {
            // Shows nothing until a parameter is resolved or picked.
            get
            {
                if (_systemVoltageSharedParameterClassObject == null) return "";
                return _systemVoltageSharedParameterClassObject.DialogDisplay;
            }
        }
        private ICommand _systemVoltageSharedParameterCommand;
        public ICommand SystemVoltageSharedParameterCommand
        {
            get
            {
                if (_systemVoltageSharedParameterCommand == null)
                {
                    _systemVoltageSharedParameterCommand = new RelayCommand(p => SystemVoltageSharedParameter());
                }
                return _systemVoltageSharedParameterCommand;
            }
        }
        /// <summary>
        /// Opens the parameter picker and saves the picked parameter's name for every selected
        /// type. Cancelling the picker leaves the current binding as it is, and any error is shown
        /// in a message box.
        /// </summary>
        private void SystemVoltageSharedParameter()
        {
            try
            {
                // filter currently-selected parameter out of list
                SelectSharedParamModel vm = new SelectSharedParamModel(Model.Doc,
                    _systemVoltageSharedParameterClassObject?.Name);
                SelectSharedParamViewModel spvm = new SelectSharedParamViewModel(vm);
                SelectSharedParamView sp = new SelectSharedParamView(spvm);
                if (sp.ShowDialog() ?? false)
                {
                    _systemVoltageSharedParameterClassObject = vm.SelectedParameter;
                    RaisePropertyChanged("SystemVoltageSharedParameterText");
                    SaveField(SystemVoltageSharedParameterSave, _systemVoltageSharedParameterClassObject.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error selecting shared parameter: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private double _dStartingVoltage;
        private bool _startingVoltageTextIsVisible { get; set; }
        public bool StartingVoltageTextIsVisible
        {
            get
            {
                return _startingVoltageTextIsVisible;
            }
            set
            {
                _startingVoltageTextIsVisible = value;
                RaisePropertyChanged("StartingVoltageTextIsVisible");
            }
        }
        private bool _startingVoltageTextIsFocused { get; set; }
        public bool StartingVoltageTextIsFocused
        {
            get => _startingVoltageTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField)
                {
                    return;
                }
                if (_startingVoltageTextIsFocused == value)
                {
                    _startingVoltageTextIsFocused = !value;
                    RaisePropertyChanged("StartingVoltageTextIsFocused");
                }
                _startingVoltageTextIsFocused = value;
                RaisePropertyChanged("StartingVoltageTextIsFocused");
            }
        }
        private string _startingVoltageSelectedItem;
        public string StartingVoltageSelectedItem
        {
            get => _startingVoltageSelectedItem;
            // Works the same way as SetSystemVoltageSelectedItem, for the starting voltage fields.
            set
            {
                if (_startingVoltageSelectedItem == value)
                {
                    return;
                }
                _startingVoltageSelectedItem = value;

                if (value == "Custom")
                {
                    StartingVoltageTextIsVisible = true;
                    StartingVoltageTextIsFocused = true;
                    StartingVoltageSharedParamIsVisible = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    StartingVoltageTextIsVisible = false;
                    StartingVoltageSharedParamIsVisible = true;
                    if (!IgnoreSave_UpdatingField)
                    {
                        _startingVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged("StartingVoltageSharedParameterText");
                        SaveField(StartingVoltageSharedParameterSave, "");
                    }
                }
                else
                {
                    StartingVoltageTextIsVisible = false;
                    StartingVoltageSharedParamIsVisible = false;
                }

                RaisePropertyChanged("StartingVoltageSelectedItem");
                SaveField(StartingVoltageSave, value);
            }
        }
        private ObservableCollection<string> _startingVoltageItemSource = new ObservableCollection<string>();
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public ObservableCollection<string> StartingVoltageItemSource
        {
            get;
        }
        // this needs to remain a member
        private string GetStartingVoltagePulldownItemFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return _sUseProjectOptionSetting;
            }
            int iSelection = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iCircuitStartVoltage, FamilyFields.Values.iDefault);
            if (iSelection == FamilyFields.Values.iDefault)
            {
                return _sUseProjectOptionSetting;
            }
            else if (iSelection == FamilyFields.Values.iUseSharedParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            return "Custom";
        }
        private string GetStartingVoltageFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return "";
            }
            double dSelection = InfoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dCircuitStartVoltage);
            return dSelection.ToString("0.####");
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RefreshStartingVoltages()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return;
            }

            // guard against re-entering while a refresh is already running
            if (IgnoreSave_UpdatingField)
            {
                return;
            }
            IgnoreSave_UpdatingField = true;
            try
            {

            _startingVoltageItemSource.Clear();
            _startingVoltageItemSource.Add(_sUseProjectOptionSetting);   // ---Disable setting
            _startingVoltageItemSource.Add(FamilyOptions.sSharedParameter_UseParameter);   // ---Use shared parameter
            _startingVoltageItemSource.Add("Custom");   // ---Use custom setting


            string uiValue = GetStartingVoltagePulldownItemFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetStartingVoltagePulldownItemFromInfo(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                uiValue = EditMultiUtil.Varies;

                _startingVoltageItemSource.Insert(0, EditMultiUtil.Varies);

            }
            // Unlike the system voltage refresh, this goes through the setter. The flag is set, so
            // the setter skips the parameter reset and the save, but it still updates visibility.
            StartingVoltageSelectedItem = uiValue;

            StartingVoltageTextIsVisible = false;
            if (uiValue == "Custom")
            {
                StartingVoltageTextIsVisible = true;
                StartingVoltageSharedParamIsVisible = false;

                // deal with custom values of types
                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                string startingVoltage = GetStartingVoltageFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetStartingVoltageFromInfo(x) == startingVoltage))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    startingVoltage = EditMultiUtil.Varies;
                }
                // this action will cause the UI to evaluate the xaml for the textbox
                StartingVoltageText = startingVoltage;
            }
            else if (uiValue == FamilyOptions.sSharedParameter_UseParameter)
            {
                StartingVoltageTextIsVisible = false;
                StartingVoltageSharedParamIsVisible = true;

                string paramName = InfoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sCircuitStartVoltage_SharedParameter);
                if (SelectedFamilyTypes.All(x => (InfoFamily.GetString(x.ixFamilyType, FamilyFields.sCircuitStartVoltage_SharedParameter) == paramName)))
                {
                    DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                    List<FamilyType> types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    pc.doc = Model.Doc;
                    pc.savedSharedParameterString = paramName;
                    pc.typeList = types;
                    _startingVoltageSharedParameterClassObject = new DMSharedParameterClass(pc);
                    // once this is reinforced, force the UI to update to that new value
                    RaisePropertyChanged("StartingVoltageSharedParameterText");
                }
                else
                {
                    // if its not an easily derived situation then we show the user
                    // that the selected types vary
                    DMSharedParameterClass dmSharedParameterClass = new DMSharedParameterClass();
                    dmSharedParameterClass.Name = EditMultiUtil.Varies;
                    dmSharedParameterClass.SetValueToVaries();
                    _startingVoltageSharedParameterClassObject = dmSharedParameterClass;
                    RaisePropertyChanged("StartingVoltageSharedParameterText");
                }
            }
            }
            finally
            {
                IgnoreSave_UpdatingField = false;
            }
        }

        // StartingVoltageText 
        private string _startingVoltageText { get; set; }
        public string StartingVoltageText
        {
            get
            {
                return _startingVoltageText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                if (_startingVoltageText == value)
                {
                    RaisePropertyChanged("StartingVoltageText");
                }
                else
                {
                    _startingVoltageText = value;
                    RaisePropertyChanged("StartingVoltageText");
                    SaveField(StartingVoltageTextSave, value);
                }
            }
        }
        private void StartingVoltageInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetStartingVoltagePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, StartingVoltageSave, outvalue);
        }
        // called before SelectionChanged
        // this is also calle by children fields
        private void StartingVoltageSave(PanelListItem pli, string value)
        {
            int num = FamilyFields.Values.iDefault;
            if (value == "Custom")
            {
                num = FamilyFields.Values.iCustom;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                num = FamilyFields.Values.iUseSharedParameter;
            }
            // updates internal index value for quick retrieval later
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iCircuitStartVoltage, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private void StartingVoltageTextInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetStartingVoltageFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, StartingVoltageTextSave, outvalue);
        }
        // called before SelectionChanged
        private void StartingVoltageTextSave(PanelListItem pli, string value)
        {
            // sanity check - an empty value is never saved
            if (value == "")
            {
                return;
            }
            // simple case because no prefix or postfix to remove
            // updates internal index value for quick retrieval later
            InfoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dCircuitStartVoltage, Math.Abs(Convert.ToDouble(value)));
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private DMSharedParameterClass _startingVoltageSharedParameterClassObject { get; set; }
        public string StartingVoltageSharedParameterText
        {
            get
            {
                if (_startingVoltageSharedParameterClassObject == null) return "";
                return _startingVoltageSharedParameterClassObject.DialogDisplay;
            }
        }
        private ICommand _startingVoltageSharedParameterCommand;
        public ICommand StartingVoltageSharedParameterCommand
        {
            get
            {
                if (_startingVoltageSharedParameterCommand == null)
                {
                    _startingVoltageSharedParameterCommand = new RelayCommand(p => StartingVoltageSharedParameter());
                }
                return _startingVoltageSharedParameterCommand;
            }
        }
        private void StartingVoltageSharedParameter()
        {
            try
            {
                // filter currently-selected parameter out of list
                SelectSharedParamModel vm = new SelectSharedParamModel(Model.Doc,
                    _startingVoltageSharedParameterClassObject?.Name);
                SelectSharedParamViewModel spvm = new SelectSharedParamViewModel(vm);
                SelectSharedParamView sp = new SelectSharedParamView(spvm);
                if (sp.ShowDialog() ?? false)
                {
                    _startingVoltageSharedParameterClassObject = vm.SelectedParameter;
                    RaisePropertyChanged("StartingVoltageSharedParameterText");
                    SaveField(StartingVoltageSharedParameterSave, _startingVoltageSharedParameterClassObject.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error selecting shared parameter: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void StartingVoltageSharedParameterSave(PanelListItem pli, string value)
        {
            if (pli == null)
            {
                return;
            }
            InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sCircuitStartVoltage_SharedParameter, value);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private bool _startingVoltageSharedParamIsVisible { get; set; }
        public bool StartingVoltageSharedParamIsVisible
        {
            get
            {
                return _startingVoltageSharedParamIsVisible;
            }
            set
            {
                _startingVoltageSharedParamIsVisible = value;
                RaisePropertyChanged("StartingVoltageSharedParamIsVisible");
            }
        }
        public bool StartingVoltageSharedParamIsEnabled
        {
            get => true;
        }
        private double _dCircuitMinVoltage;
        private bool _minVoltageTextIsVisible { get; set; }
        public bool MinVoltageTextIsVisible
        {
            get
            {
                return _minVoltageTextIsVisible;
            }
            set
            {
                _minVoltageTextIsVisible = value;
                RaisePropertyChanged("MinVoltageTextIsVisible");
            }
        }
        private bool _minVoltageTextIsFocused { get; set; }
        public bool MinVoltageTextIsFocused
        {
            get => _minVoltageTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField)
                {
                    return;
                }
                if (_minVoltageTextIsFocused == value)
                {
                    _minVoltageTextIsFocused = !value;
                    RaisePropertyChanged("MinVoltageTextIsFocused");
                }
                _minVoltageTextIsFocused = value;
                RaisePropertyChanged("MinVoltageTextIsFocused");
            }
        }
        private string _minVoltageSelectedItem;
        public string MinVoltageSelectedItem
        {
            get => _minVoltageSelectedItem;
            // Works the same way as SetSystemVoltageSelectedItem, for the minimum voltage fields.
            set
            {
                if (_minVoltageSelectedItem == value)
                {
                    return;
                }
                _minVoltageSelectedItem = value;

                if (value == "Custom")
                {
                    MinVoltageTextIsVisible = true;
                    MinVoltageTextIsFocused = true;
                    MinVoltageSharedParamIsVisible = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MinVoltageTextIsVisible = false;
                    MinVoltageSharedParamIsVisible = true;
                    if (!IgnoreSave_UpdatingField)
                    {
                        _minVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged("MinVoltageSharedParameterText");
                        SaveField(MinVoltageSharedParameterSave, "");
                    }
                }
                else
                {
                    MinVoltageTextIsVisible = false;
                    MinVoltageSharedParamIsVisible = false;
                }

                RaisePropertyChanged("MinVoltageSelectedItem");
                SaveField(MinVoltageSave, value);
            }
        }
        private ObservableCollection<string> _minVoltageItemSource = new ObservableCollection<string>();
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        public ObservableCollection<string> MinVoltageItemSource
        {
            get;
        }
        // this needs to remain a member
        private string GetMinVoltagePulldownItemFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return _sUseProjectOptionSetting;
            }
            int iSelection = InfoFamily.GetInt(pli.ixFamilyType, FamilyFields.iCircuitMinVoltage, FamilyFields.Values.iDefault);
            if (iSelection == FamilyFields.Values.iDefault)
            {
                return _sUseProjectOptionSetting;
            }
            else if (iSelection == FamilyFields.Values.iUseSharedParameter)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            return "Custom";
        }
        private string GetMinVoltageFromInfo(PanelListItem pli)
        {
            if (pli == null)
            {
                return "";
            }
            double dSelection = InfoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dCircuitMinVoltage);
            return dSelection.ToString("0.####");
        }
        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void RefreshMinVoltages()
        {
            if (SelectedFamilyTypes.Count == 0)
            {
                return;
            }

            // guard against re-entering while a refresh is already running
            if (IgnoreSave_UpdatingField)
            {
                return;
            }
            IgnoreSave_UpdatingField = true;
            try
            {

            _minVoltageItemSource.Clear();
            _minVoltageItemSource.Add(_sUseProjectOptionSetting);   // ---Disable setting
            _minVoltageItemSource.Add(FamilyOptions.sSharedParameter_UseParameter);   // ---Use shared parameter
            _minVoltageItemSource.Add("Custom");   // ---Use custom setting
            

            string uiValue = GetMinVoltagePulldownItemFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetMinVoltagePulldownItemFromInfo(x) == uiValue))
            {
                // deliver an unsaveable value (when Multiple family types are selected)
                // and if they are no all internally derived as the same then its considered
                // impossible to save (this is why we display the value "VariesValue" on the
                // UI as well - so the user has some insight into the problem - this is done
                // in all cases for every member
                uiValue = EditMultiUtil.Varies;

                _minVoltageItemSource.Insert(0, EditMultiUtil.Varies);

            }
            // Goes through the setter, as the starting voltage refresh does. The refresh flag
            // stops any save.
            MinVoltageSelectedItem = uiValue;

            MinVoltageTextIsVisible = false;
            if (uiValue == "Custom")
            {
                MinVoltageTextIsVisible = true;
                MinVoltageSharedParamIsVisible = false;

                // deal with custom values of types
                // Since we are MultiTypeSafe we run through this mess of a check
                // thats ok, this doesn't slow it down when choosing a single type
                string minVoltage = GetMinVoltageFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetMinVoltageFromInfo(x) == minVoltage))
                {
                    // deliver an unsaveable value (when Multiple family types are selected)
                    // and if they are no all internally derived as the same then its considered
                    // impossible to save (this is why we display the value "VariesValue" on the
                    // UI as well - so the user has some insight into the problem - this is done
                    // in all cases for every member
                    minVoltage = EditMultiUtil.Varies;
                }
                // this action will cause the UI to evaluate the xaml for the textbox
                MinVoltageText = minVoltage;
            }
            else if (uiValue == FamilyOptions.sSharedParameter_UseParameter)
            {
                MinVoltageTextIsVisible = false;
                MinVoltageSharedParamIsVisible = true;

                string paramName = InfoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sCircuitMinVoltage_SharedParameter);
                if (SelectedFamilyTypes.All(x => (InfoFamily.GetString(x.ixFamilyType, FamilyFields.sCircuitMinVoltage_SharedParameter) == paramName)))
                {
                    DMSharedParameterClass.ParameterClass pc = new DMSharedParameterClass.ParameterClass();
                    List<FamilyType> types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    pc.doc = Model.Doc;
                    pc.savedSharedParameterString = paramName;
                    pc.typeList = types;
                    _minVoltageSharedParameterClassObject = new DMSharedParameterClass(pc);
                    // once this is reinforced, force the UI to update to that new value
                    RaisePropertyChanged("MinVoltageSharedParameterText");
                }
                else
                {
                    // if its not an easily derived situation then we show the user
                    // that the selected types vary
                    DMSharedParameterClass dmSharedParameterClass = new DMSharedParameterClass();
                    dmSharedParameterClass.Name = EditMultiUtil.Varies;
                    dmSharedParameterClass.SetValueToVaries();
                    _minVoltageSharedParameterClassObject = dmSharedParameterClass;
                    RaisePropertyChanged("MinVoltageSharedParameterText");
                }
            }
            }
            finally
            {
                IgnoreSave_UpdatingField = false;
            }
        }

        // MinVoltageText 
        private string _minVoltageText { get; set; }
        public string MinVoltageText
        {
            get
            {
                return _minVoltageText;
            }
            set
            {
                value = DMUtil.StripToPositiveNumber(value);
                if (_minVoltageText == value)
                {
                    RaisePropertyChanged("MinVoltageText");
                }
                else
                {
                    _minVoltageText = value;
                    RaisePropertyChanged("MinVoltageText");
                    SaveField(MinVoltageTextSave, value);
                }
            }
        }
        private void MinVoltageInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetMinVoltagePulldownItemFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, MinVoltageSave, outvalue);
        }
        // called before SelectionChanged
        // this is also calle by children fields
        private void MinVoltageSave(PanelListItem pli, string value)
        {
            int num = FamilyFields.Values.iDefault;
            if (value == "Custom")
            {
                num = FamilyFields.Values.iCustom;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                num = FamilyFields.Values.iUseSharedParameter;
            }
            // updates internal index value for quick retrieval later
            InfoFamily.SetInt(pli.ixFamilyType, FamilyFields.iCircuitMinVoltage, num);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private void MinVoltageTextInitValue(PanelListItem pli)
        {
            // ----------------------------
            // --- Get UI Value - This updates UI
            // ----------------------------
            string outvalue = GetMinVoltageFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, MinVoltageTextSave, outvalue);
        }
        // called before SelectionChanged
        private void MinVoltageTextSave(PanelListItem pli, string value)
        {
            // sanity check - an empty value is never saved
            if (value == "")
            {
                return;
            }
            // simple case because no prefix or postfix to remove
            // updates internal index value for quick retrieval later
            InfoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dCircuitMinVoltage, Math.Abs(Convert.ToDouble(value)));
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        private DMSharedParameterClass _minVoltageSharedParameterClassObject { get; set; }
        public string MinVoltageSharedParameterText
        {
            get
            {
                if (_minVoltageSharedParameterClassObject == null) return "";
                return _minVoltageSharedParameterClassObject.DialogDisplay;
            }
        }
        private ICommand _minVoltageSharedParameterCommand;
        public ICommand MinVoltageSharedParameterCommand
        {
            get
            {
                if (_minVoltageSharedParameterCommand == null)
                {
                    _minVoltageSharedParameterCommand = new RelayCommand(p => MinVoltageSharedParameter());
                }
                return _minVoltageSharedParameterCommand;
            }
        }
        private void MinVoltageSharedParameter()
        {
            try
            {
                // filter currently-selected parameter out of list
                SelectSharedParamModel vm = new SelectSharedParamModel(Model.Doc,
                    _minVoltageSharedParameterClassObject?.Name);
                SelectSharedParamViewModel spvm = new SelectSharedParamViewModel(vm);
                SelectSharedParamView sp = new SelectSharedParamView(spvm);
                if (sp.ShowDialog() ?? false)
                {
                    _minVoltageSharedParameterClassObject = vm.SelectedParameter;
                    RaisePropertyChanged("MinVoltageSharedParameterText");
                    SaveField(MinVoltageSharedParameterSave, _minVoltageSharedParameterClassObject.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error selecting shared parameter: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Belongs to a PropmtView in SyvarenEditFamilyFirePanel
        private void MinVoltageSharedParameterSave(PanelListItem pli, string value)
        {
            if (pli == null)
            {
                return;
            }
            InfoFamily.SetString(pli.ixFamilyType, FamilyFields.sCircuitMinVoltage_SharedParameter, value);
            InfoFamily.SaveDuringTransaction();
            InfoFamily = null;
        }
        public bool MinVoltageSharedParamIsEnabled
        {
            get => true;
        }
        private bool _minVoltageSharedParamIsVisible { get; set; }
        public bool MinVoltageSharedParamIsVisible
        {
            get
            {
                return _minVoltageSharedParamIsVisible;
            }
            set
            {
                _minVoltageSharedParamIsVisible = value;
                RaisePropertyChanged("MinVoltageSharedParamIsVisible");
            }
        }
        // --------------------------------------
        // -- Code: Revit Text read-throughs - Description, Model, Manufacturer, Type Comments,
        // -- Mounting, Enclosure and Note
        // --------------------------------------
        // Each field reads and writes the family-TYPE parameter on every selected type.
        // A parameter that is missing, read-only or driven by a formula is never edited.
        private const BuiltInParameter DescriptionParam = (BuiltInParameter)(-1010103);
        private const BuiltInParameter ModelParam = (BuiltInParameter)(-1010109);
        private const BuiltInParameter ManufacturerParam = (BuiltInParameter)(-1010108);
        private const BuiltInParameter TypeCommentsParam = (BuiltInParameter)(-1010105);
        private const BuiltInParameter MountingParam = (BuiltInParameter)(-1140081);
        private const BuiltInParameter EnclosureParam = (BuiltInParameter)(-1140083);

        // Reads use the FamilyManager.get_Parameter overloads wrapped in a try/catch,
        // so a type that simply lacks one of these parameters returns null.
        private FamilyParameter GetFamilyParam(Guid sharedParamGuid)
        {
            try
            {
                return Model.Doc.FamilyManager.get_Parameter(sharedParamGuid);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns "" when the parameter is missing or nothing is selected, the shared text when
        /// every selected type agrees, and Varies otherwise. A null value is treated as "".
        /// </summary>
        private string GetTypeStringForAll(Guid sharedParamGuid)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            if (fp == null || SelectedFamilyTypes.Count == 0)
            {
                return "";
            }
            string first = SelectedFamilyTypes[0].type.AsString(fp) ?? "";
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                if ((pli.type.AsString(fp) ?? "") != first) { return EditMultiUtil.Varies; }
            }
            return first;
        }
        private bool IsTypeParamReadOnly(Guid sharedParamGuid)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            return fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula;
        }
        /// <summary>
        /// Writes one text value to every selected type, skipping types that already hold it. The
        /// family's current type is restored afterwards, so this edit does not change the type the
        /// user is looking at.
        /// </summary>
        private void SetTypeStringForAll(Guid sharedParamGuid, string transactionLabel, string value)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula)
            {
                return;
            }
            if (SelectedFamilyTypes.Count == 0) { return; }
            // Writing back the Varies text would stamp that marker onto every type, so it is
            // ignored.
            if (value == EditMultiUtil.Varies) { return; } // never clobber all types with a blank
            string outvalue = value ?? "";

            using (Transaction t = new Transaction(Model.Doc, "Update " + transactionLabel))
            {
                t.Start();
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyType originalType = fm.CurrentType;
                try
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        if ((pli.type.AsString(fp) ?? "") == outvalue) { continue; }
                        fm.CurrentType = pli.type;
                        fm.Set(fp, outvalue);
                    }
                }
                finally
                {
                    if (originalType != null) { fm.CurrentType = originalType; }
                }
                t.Commit();
            }
        }

        // =======================================================================
        // Revit Description / Model / Manufacturer / Type Comments — read-through
        // =======================================================================
        public string RevitDescriptionText
        {
            get { return GetTypeStringForAll(DescriptionParam); }
            set { SetTypeStringForAll(DescriptionParam, "Description", value); }
        }
        public bool RevitDescriptionIsEnabled { get => !IsTypeParamReadOnly(DescriptionParam); }
        public string RevitDescriptionTooltip { get => GetReadOnlyTooltip(GetFamilyParam(DescriptionParam)); }

        public string RevitModelText
        {
            get { return GetTypeStringForAll(ModelParam); }
            set { SetTypeStringForAll(ModelParam, "Model", value); }
        }
        public bool RevitModelIsEnabled { get => !IsTypeParamReadOnly(ModelParam); }
        public string RevitModelTooltip { get => GetReadOnlyTooltip(GetFamilyParam(ModelParam)); }

        public string RevitManufacturerText
        {
            get { return GetTypeStringForAll(ManufacturerParam); }
            set { SetTypeStringForAll(ManufacturerParam, "Manufacturer", value); }
        }
        public bool RevitManufacturerIsEnabled { get => !IsTypeParamReadOnly(ManufacturerParam); }
        public string RevitManufacturerTooltip { get => GetReadOnlyTooltip(GetFamilyParam(ManufacturerParam)); }

        public string RevitTypeCommentsText
        {
            get { return GetTypeStringForAll(TypeCommentsParam); }
            set { SetTypeStringForAll(TypeCommentsParam, "Type Comments", value); }
        }
        public bool RevitTypeCommentsIsEnabled { get => !IsTypeParamReadOnly(TypeCommentsParam); }
        public string RevitTypeCommentsTooltip { get => GetReadOnlyTooltip(GetFamilyParam(TypeCommentsParam)); }

        public string RevitMountingText
        {
            get { return GetTypeStringForAll(MountingParam); }
            set { SetMountingMirrored(value); }
        }
        public bool RevitMountingIsEnabled { get => !IsTypeParamReadOnly(MountingParam); }
        public string RevitMountingTooltip { get => GetReadOnlyTooltip(GetFamilyParam(MountingParam)); }

        // Writes the Mounting text to BOTH the built-in Mounting parameter and the
        // SYVAREN_Mounting parameter, keeping the two in step.
        private void SetMountingMirrored(string value)
        {
            if (value == EditMultiUtil.Varies) { return; }
            if (SelectedFamilyTypes.Count == 0) { return; }
            string outvalue = value ?? "";
            FamilyParameter mark = GetFamilyParam(MountingParam);
            FamilyParameter mirror = GetFamilyParam(DMP.SYVAREN_Mounting);

            using (Transaction t = new Transaction(Model.Doc, "Update Mounting"))
            {
                t.Start();
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyType originalType = fm.CurrentType;
                try
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        fm.CurrentType = pli.type;
                        WriteIfWritable(pli.type, mark, outvalue, fm);
                        WriteIfWritable(pli.type, mirror, outvalue, fm);
                    }
                }
                finally
                {
                    if (originalType != null) { fm.CurrentType = originalType; }
                }
                t.Commit();
            }
        }

        // Re-syncs SYVAREN_Mounting with the current built-in Mounting value on every
        // selected type when the editor exits. The built-in value wins.
        private void ReconcileMounting()
        {
            if (SelectedFamilyTypes.Count == 0) { return; }
            FamilyParameter mark = GetFamilyParam(MountingParam);
            FamilyParameter mirror = GetFamilyParam(DMP.SYVAREN_Mounting);
            if (mark == null || mirror == null) { return; }
            if (mirror.IsReadOnly || mirror.IsDeterminedByFormula) { return; }

            using (Transaction t = new Transaction(Model.Doc, "Sync SYVAREN_Mounting"))
            {
                t.Start();
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyType originalType = fm.CurrentType;
                try
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        string markVal = pli.type.AsString(mark) ?? "";
                        string mirrorVal = pli.type.AsString(mirror) ?? "";
                        if (markVal == mirrorVal) { continue; }
                        fm.CurrentType = pli.type;
                        fm.Set(mirror, markVal);
                    }
                }
                finally
                {
                    if (originalType != null) { fm.CurrentType = originalType; }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Expects the caller to have set fm.CurrentType to this type already, because Set writes
        /// to the current type.
        /// </summary>
        private void WriteIfWritable(FamilyType type, FamilyParameter fp, string newValue, FamilyManager fm)
        {
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula) { return; }
            if ((type.AsString(fp) ?? "") == newValue) { return; }
            fm.Set(fp, newValue);
        }

        public string RevitEnclosureText
        {
            get { return GetTypeStringForAll(EnclosureParam); }
            set { SetTypeStringForAll(EnclosureParam, "Enclosure", value); }
        }
        public bool RevitEnclosureIsEnabled { get => !IsTypeParamReadOnly(EnclosureParam); }
        public string RevitEnclosureTooltip { get => GetReadOnlyTooltip(GetFamilyParam(EnclosureParam)); }

        public string SyvarenNoteText
        {
            get { return GetTypeStringForAll(DMP.SYVAREN_Note); }
            set { SetTypeStringForAll(DMP.SYVAREN_Note, "Note", value); }
        }
        public bool SyvarenNoteIsEnabled { get => !IsTypeParamReadOnly(DMP.SYVAREN_Note); }
        public string SyvarenNoteTooltip { get => GetReadOnlyTooltip(GetFamilyParam(DMP.SYVAREN_Note)); }

        // Reason-specific read-only tooltips: no tooltip when editable.
        private string GetReadOnlyTooltip(FamilyParameter fp)
        {
            if (fp == null) { return "This parameter is not defined on this family."; }
            if (fp.IsDeterminedByFormula) { return "This value is set by a Revit formula and cannot be edited here."; }
            if (fp.IsReadOnly) { return "This parameter is read-only (likely associated to a parent family parameter)."; }
            return null;
        }
        // An unresolved built-in parameter returns null rather than throwing.
        private FamilyParameter GetFamilyParam(BuiltInParameter bip)
        {
            try
            {
                return Model.Doc.FamilyManager.get_Parameter(bip);
            }
            catch
            {
                return null;
            }
        }
        private string GetTypeStringForAll(BuiltInParameter bip)
        {
            FamilyParameter fp = GetFamilyParam(bip);
            if (fp == null || SelectedFamilyTypes.Count == 0)
            {
                return "";
            }
            string first = SelectedFamilyTypes[0].type.AsString(fp) ?? "";
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                if ((pli.type.AsString(fp) ?? "") != first) { return EditMultiUtil.Varies; }
            }
            return first;
        }
        private bool IsTypeParamReadOnly(BuiltInParameter bip)
        {
            FamilyParameter fp = GetFamilyParam(bip);
            // null fp (unresolved BuiltIn) is treated as read-only, never a target
            return fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula;
        }
        /// <summary>
        /// Same write path as the GUID overload, for built-in parameters.
        /// </summary>
        private void SetTypeStringForAll(BuiltInParameter bip, string transactionLabel, string value)
        {
            FamilyParameter fp = GetFamilyParam(bip);
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula)
            {
                return;
            }
            if (SelectedFamilyTypes.Count == 0) { return; }
            if (value == EditMultiUtil.Varies) { return; } // never clobber all types with a blank
            string outvalue = value ?? "";

            using (Transaction t = new Transaction(Model.Doc, "Update " + transactionLabel))
            {
                t.Start();
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyType originalType = fm.CurrentType;
                try
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        if ((pli.type.AsString(fp) ?? "") == outvalue) { continue; }
                        fm.CurrentType = pli.type;
                        fm.Set(fp, outvalue);
                    }
                }
                finally
                {
                    if (originalType != null) { fm.CurrentType = originalType; }
                }
                t.Commit();
            }
        }
        // --------------------------------------
        // -- Code: Rename Type / Copy Family Settings
        // --
        // --------------------------------------
        // Renames the single currently-selected family type inline with Revit's
        // native rename, so the rename event handling keeps the stored data mapped.
        public bool copySettingsIsEnabled { get; set; }
        public bool CopySettingsIsEnabled
        {
            get => copySettingsIsEnabled;
            set
            {
                copySettingsIsEnabled = value;
                RaisePropertyChanged("CopySettingsIsEnabled");
            }
        }
        private bool CanCopySettings()
        {
            // tied to the same boolean the UI already uses to hide this control
            return CopySettingsIsEnabled;
        }
        private ICommand _copySettingsCommand;
        public ICommand CopySettingsCommand
        {
            get
            {
                if (_copySettingsCommand == null)
                {
                    _copySettingsCommand = new RelayCommand(
                        p => CopySettings(),
                        f => CanCopySettings());
                }
                return _copySettingsCommand;
            }
        }

        private ICommand _renameTypeCommand;
        public ICommand RenameTypeCommand
        {
            get
            {
                if (_renameTypeCommand == null)
                {
                    _renameTypeCommand = new RelayCommand(
                        p => RenameType(),
                        f => RenameTypeIsEnabled);
                }
                return _renameTypeCommand;
            }
        }
        public bool RenameTypeIsEnabled
        {
            // single-type only - disabled while a multi-type selection exists
            get => SelectedFamilyTypes.Count == 1;
        }
        /// <summary>
        /// Only one type can be renamed at a time. Sibling names are passed in so the dialog can
        /// reject a collision, and the family name is passed so it can warn about a type that
        /// shares it.
        /// </summary>
        public void RenameType()
        {
            if (SelectedFamilyTypes.Count == 1)
            {
                PanelListItem pli = SelectedFamilyTypes.First();
                string currentName = pli.Name;

                // Collect names of every OTHER type - a rename must not collide with
                // existing sibling type names either, and excluding our own would
                // cause a false-positive "name already exists."
                List<string> otherTypeNames = new List<string>();
                foreach (PanelListItem item in FamilyTypeListItemSource)
                {
                    if (item != pli)
                    {
                        otherTypeNames.Add(item.Name);
                    }
                }
                string currentFamilyName = ZallaNix.Utilities.Shared.EditFamilyShared.ResolveFamilyName(Model.Doc);
                RenameView rv = new RenameView("Rename Type", currentName, otherTypeNames, "", "", currentFamilyName,
                    "The type name you entered is the same as the family name, which will cause Revit to " +
                    "discard the type the next time you edit the family. Choose a different name.");
                if (!(rv.ShowDialog() ?? false))
                {
                    return;
                }
                RenameViewModel renameViewModel = rv.DataContext as RenameViewModel;
                // A name that, once trimmed, is the same as the current name does nothing.
                string newName = renameViewModel.TextName.Trim();
                if (newName == currentName)
                {
                    return;
                }

                using (Transaction t = new Transaction(Model.Doc, "Rename Family Type"))
                {
                    t.Start();
                    Model.Doc.FamilyManager.CurrentType = pli.type;
                    Model.Doc.FamilyManager.RenameCurrentType(newName);
                    t.Commit();
                }
                // Stored settings follow a renamed type only through the DocumentChanged handler
                // set up at startup. Without it, the stored data stays under the old name, so the
                // user is warned.
                if (!Main.bStartupComplete)
                {
                    DMUtil.MessageBox("FireBIM is side-loaded, so this type rename will not be recorded correctly.",
                        "Because FireBIM was side-loaded for testing, OnStartup did not run and its Revit event " +
                        "handlers are not active. The DocumentChanged event that normally detects a family-type " +
                        "rename is therefore not connected.\n\n" +
                        "As a result, this rename will NOT update the internal type name-to-index map, so the " +
                        "FireBIM settings stored for this type will still point at the old name and will appear " +
                        "lost or orphaned.\n\n" +
                        "This is only a side-loading limitation. To properly test type renaming, do a full " +
                        "(normal) load of FireBIM and restart Revit instead of side-loading.");
                }

                // SelectionChanged re-evaluates everything regardless of what's selected.
                pli.Name = newName;
                InfoFamily = null; // force re-fetch of the ElementInfo keyed by type name
                SelectionChanged();
            }
        }

        // Copies the stored settings, the load list and the type text parameters from
        // one family type to every selected family type.
        public void CopySettings()
        {
            // build a list of family types that aren't in the Selected list yet
            List<PanelListItem> selectFrom = new List<PanelListItem>();
            foreach (PanelListItem pli in FamilyTypeListItemSource)
            {
                if (!SelectedFamilyTypes.Any(x => x.type == pli.type))
                {
                    selectFrom.Add(pli);
                }
            }

            // bring up select from list
            SelectFromListModel vm = new SelectFromListModel();
            SelectFromListViewModel slvm = new SelectFromListViewModel(vm);
            slvm.TheList = new List<object>(selectFrom);
            // Assumes at least one type is not selected. The copy command is disabled when every
            // type is selected, which guarantees this.
            slvm.ActiveItem = slvm.TheList[0];
            SelectFromList sfl = new SelectFromList("Copy Settings", "Select Family Type to copy settings from:", "CopySettings", slvm);
            if (!(sfl.ShowDialog() ?? false))
            {
                return;
            }

            // get the selected family type to copy from
            PanelListItem selectedPanelListItem = vm.Item as PanelListItem;
            if (selectedPanelListItem == null)
            {
                return;
            }

            // now copy the settings from the selected type to the selected types
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                CopyFamilyTypeSettings(selectedPanelListItem, pli);
            }

            SelectionChanged();
        }
        /// <summary>
        /// Copies the stored fields, replaces the target's load list with the source's, and copies
        /// the editable type parameters, all inside one transaction. InfoFamily is cleared
        /// afterwards so later reads see the copied data.
        /// </summary>
        private void CopyFamilyTypeSettings(PanelListItem from, PanelListItem to)
        {
            int ixFrom = from.ixFamilyType;
            int ixTo = to.ixFamilyType;

            using (Transaction t = new Transaction(Model.Doc, "Copy family settings"))
            {
                t.Start();

                DMElementInfo info = ElementInfo.GetFamilyInfo(Model.Doc.OwnerFamily);
                info.SetInt(ixTo, FamilyFields.iRiserFamily0, info.GetInt(ixFrom, OneLineDiagram.OneLineFieldName.iRiserFamily0));
                info.SetString(ixTo, FamilyFields.sRiserFamily0, info.GetString(ixFrom, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                info.SetString(ixTo, FamilyFields.sRiserType0, info.GetString(ixFrom, OneLineDiagram.OneLineFieldName.sRiserType0));
                info.SetInt(ixTo, FamilyFields.iShowOnOneLine, info.GetInt(ixFrom, FamilyFields.iShowOnOneLine));
                info.SetInt(ixTo, FamilyFields.iStandbyTime, info.GetInt(ixFrom, FamilyFields.iStandbyTime));
                info.SetDouble(ixTo, FamilyFields.dStandbyTime, info.GetDouble(ixFrom, FamilyFields.dStandbyTime));
                info.SetString(ixTo, FamilyFields.sStandbyTime_SharedParameter, info.GetString(ixFrom, FamilyFields.sStandbyTime_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iAlarmTime, info.GetInt(ixFrom, FamilyFields.iAlarmTime));
                info.SetDouble(ixTo, FamilyFields.dAlarmTime, info.GetDouble(ixFrom, FamilyFields.dAlarmTime));
                info.SetString(ixTo, FamilyFields.sAlarmTime_SharedParameter, info.GetString(ixFrom, FamilyFields.sAlarmTime_SharedParameter));
                // Backup-battery safety factor
                info.SetInt(ixTo, FamilyFields.iBatterySafetyFactor, info.GetInt(ixFrom, FamilyFields.iBatterySafetyFactor));
                info.SetDouble(ixTo, FamilyFields.dBatterySafetyFactor, info.GetDouble(ixFrom, FamilyFields.dBatterySafetyFactor));
                info.SetString(ixTo, FamilyFields.sBatterySafetyFactor_SharedParameter, info.GetString(ixFrom, FamilyFields.sBatterySafetyFactor_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iSystemVoltage, info.GetInt(ixFrom, FamilyFields.iSystemVoltage, FamilyFields.Values.iDefault));
                info.SetDouble(ixTo, FamilyFields.dSystemVoltage, info.GetDouble(ixFrom, FamilyFields.dSystemVoltage));
                info.SetString(ixTo, FamilyFields.sSystemVoltage_SharedParameter, info.GetString(ixFrom, FamilyFields.sSystemVoltage_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iCircuitStartVoltage, info.GetInt(ixFrom, FamilyFields.iCircuitStartVoltage, FamilyFields.Values.iDefault));
                info.SetDouble(ixTo, FamilyFields.dCircuitStartVoltage, info.GetDouble(ixFrom, FamilyFields.dCircuitStartVoltage));
                info.SetString(ixTo, FamilyFields.sCircuitStartVoltage_SharedParameter, info.GetString(ixFrom, FamilyFields.sCircuitStartVoltage_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iCircuitMinVoltage, info.GetInt(ixFrom, FamilyFields.iCircuitMinVoltage, FamilyFields.Values.iDefault));
                info.SetDouble(ixTo, FamilyFields.dCircuitMinVoltage, info.GetDouble(ixFrom, FamilyFields.dCircuitMinVoltage));
                info.SetString(ixTo, FamilyFields.sCircuitMinVoltage_SharedParameter, info.GetString(ixFrom, FamilyFields.sCircuitMinVoltage_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iCircuitClass, info.GetInt(ixFrom, FamilyFields.iCircuitClass, FamilyFields.Values.iDefault));
                info.SetInt(ixTo, FamilyFields.iCircuitType, info.GetInt(ixFrom, FamilyFields.iCircuitType, FamilyFields.Values.iDefault));
                info.SetString(ixTo, FamilyFields.sCircuitType, info.GetString(ixFrom, FamilyFields.sCircuitType));
                info.SetInt(ixTo, FamilyFields.iDeviceDescription, info.GetInt(ixFrom, FamilyFields.iDeviceDescription, FamilyFields.Values.iDefault));
                info.SetString(ixTo, FamilyFields.sDeviceDescription, info.GetString(ixFrom, FamilyFields.sDeviceDescription));
                info.SetString(ixTo, FamilyFields.sDeviceDescription_SharedParameter, info.GetString(ixFrom, FamilyFields.sDeviceDescription_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iSpeaker, info.GetInt(ixFrom, FamilyFields.iSpeaker, FamilyFields.Values.iDefault));
                info.SetInt(ixTo, FamilyFields.iSpeakerWattage, info.GetInt(ixFrom, FamilyFields.iSpeakerWattage, FamilyFields.Values.iDefault));
                info.SetDouble(ixTo, FamilyFields.dSpeakerWattage, info.GetDouble(ixFrom, FamilyFields.dSpeakerWattage));
                info.SetString(ixTo, FamilyFields.sSpeakerWattage_SharedParameter, info.GetString(ixFrom, FamilyFields.sSpeakerWattage_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iStrobe, info.GetInt(ixFrom, FamilyFields.iStrobe));
                info.SetInt(ixTo, FamilyFields.iStrobeCandelaRating, info.GetInt(ixFrom, FamilyFields.iStrobeCandelaRating));
                info.SetDouble(ixTo, FamilyFields.dStrobeCandelaRating, info.GetDouble(ixFrom, FamilyFields.dStrobeCandelaRating));
                info.SetString(ixTo, FamilyFields.sStrobeCandelaRating_SharedParameter, info.GetString(ixFrom, FamilyFields.sStrobeCandelaRating_SharedParameter));

                // --- Load List ---
                // read the source type's loads, clear the target type's loads and
                // write the source loads under the target type's own indexes
                List<LoadModel> loads = DMFamilyLoad.GetFirePanelLoads(info, ixFrom);
                // The target's loads are cleared before the copies are written, so each copy gets
                // a fresh index starting from the lowest free slot. Loads copied here carry no
                // order key, and null values are stored as 0.
                int cleared = DMFamilyLoad.RemoveFireLoads(Model.Doc, info, ixTo);
                foreach (LoadModel load in loads)
                {
                    int ixLoad = DMFamilyLoad.GetNextAvailableFireIndex(info, ixTo);
                    info.SetString(DMFamilyLoad.GetFireKey(ixTo, ixLoad, "Name"), load.Name);
                    info.SetDouble(DMFamilyLoad.GetFireKey(ixTo, ixLoad, "Standby"), load.StandbyLoad.GetValueOrDefault());
                    info.SetDouble(DMFamilyLoad.GetFireKey(ixTo, ixLoad, "Alarm"), load.AlarmLoad.GetValueOrDefault());
                }

                // --- Type parameters ---
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyType originalType = fm.CurrentType;
                try
                {
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(DescriptionParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(ModelParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(ManufacturerParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(TypeCommentsParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(MountingParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(EnclosureParam));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(DMP.SYVAREN_Mounting));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(DMP.SYVAREN_Note));
                }
                finally
                {
                    if (originalType != null) { fm.CurrentType = originalType; }
                }

                info.SaveDuringTransaction();

                t.Commit();
                InfoFamily = null;
            }
        }
        /// <summary>
        /// Missing, read-only and formula-driven parameters are skipped, as are values that already
        /// match. The caller is responsible for restoring CurrentType.
        /// </summary>
        private void CopyTypeParamInTransaction(FamilyType from, FamilyType to, FamilyParameter fp)
        {
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula) { return; }
            string fromV = from.AsString(fp) ?? "";
            string toV = to.AsString(fp) ?? "";
            if (fromV == toV) { return; }
            Model.Doc.FamilyManager.CurrentType = to;
            Model.Doc.FamilyManager.Set(fp, fromV);
        }
        private void LoadDocumentSettings(Document doc)
        {
            // The load labels show the document's current unit abbreviation, so they match the
            // unit the values are displayed in.
            DisplayLoadType = DmUnitUtils.GetRevitDisplayType(doc, SpecTypeId.Current);
            string loadString = DmUnitUtils.GetAbbreviation(DisplayLoadType);

            StandbyLoadLabel = $"Standby Load ({loadString})";
            AlarmLoadLabel = $"Alarm Load ({loadString})";
        }
        private double GetAmpsDisplayFromValue(double value)
        {
            return DmUnitUtils.GetAmpsDisplayFromSaveValue(DisplayLoadType, value);
        }
        private double GetAmpsValueFromDisplay(double value)
        {
            return DmUnitUtils.GetAmpsSaveValueFromDisplay(DisplayLoadType, value);
        }
        // --------------------------------------
        // -- Code: Visibility
        // --
        // -------------------------------------- 
        private void DeviceTypeUpdateVisibility()
        {
            // updates for the text label, only depends on family type
            RaisePropertyChanged("DeviceTypeSelectedItem");
            RaisePropertyChanged("CircuitTypeIsVisible");
        }
        public void SetSelectedFamilyType()
        {
            _selectedFamilyTypes = new List<PanelListItem>();
            foreach (PanelListItem pli in FamilyTypeListItemSource)
            {
                if (pli.IsSelected)
                {
                    _selectedFamilyTypes.Add(pli);
                }
            }
        }
        /// <summary>
        /// The main refresh. It does nothing until WPF has loaded. It saves dirty rows first,
        /// because they belong to the old selection, then snapshots the new selection, clears the
        /// cached lists, notifies every binding and reloads the loads and voltages.
        /// </summary>
        public void SelectionChanged()
        {
            if (!isWPFLoaded)
            {
                return; // avoids activity resulting from changes in _fm too early in load
            }
            // Flush any rows still in edit state before the selection changes.
            SaveDirtyRows();

            SetSelectedFamilyType();

            // A fresh dictionary is needed before InitState_Load, which only adds to it.
            InitState_dict = new Dictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>>();
            InitState_Load();

            DeviceTypeUpdateVisibility();

            // With every type selected, there is no source left to copy from.
            if (SelectedFamilyTypes.Count == FamilyTypeListItemSource.Count)
            {
                CopySettingsIsEnabled = false;
            }
            else
            {
                CopySettingsIsEnabled = true;
            }
            RaisePropertyChanged("RenameTypeIsEnabled");
            // clear cache and repopulate everything
            _riserGroupItemSource = null;
            _riserGraphicItemSource = null;
            _riserTypeItemSource = null;
            _circuitClassItemSource = null;
            _circuitTypeItemSource = null;
            // This doesn't fire thousands of times on a single click event - in general this is opitimized
            RaisePropertyChanged(string.Empty);
            RefreshPulldowns();
        }
        private void RefreshPulldowns()
        { 
            RefreshPanelLoads();
            RefreshSystemVoltages();
            RefreshStartingVoltages();
            RefreshMinVoltages();
        }
        // Builds the list of valid family types, marks the family as a fire family
        // and selects the first type.
        public void LoadFamilyTypeList()
        {
            List<PanelListItem> items = new List<PanelListItem>();
            Family family = Model.Doc.OwnerFamily;
            FamilyClass = new FamilyClassifier(family);
            DeviceTypeSelectedItem = GetTypeFromFamily();

            using (Transaction t = new Transaction(Model.Doc, "Update Family Info"))
            {
                t.Start();
                DMElementInfo sharedInfo = ElementInfoShared.GetSharedFamilyInfo(family);
                if (sharedInfo != null)
                {
                    sharedInfo.SetBool(SharedFamilyFields.bIsFire, true);
                    sharedInfo.SaveDuringTransaction();
                }
                t.Commit();
            }

            foreach (FamilyType type in Model.Doc.FamilyManager.Types)
            {
                PanelListItem pli = new PanelListItem(type, family);
                if (pli.IsValidType)
                {
                    items.Add(pli);
                }
            }

            using (DMUtil.NaturalComparer natural = new DMUtil.NaturalComparer())
            {
                items.Sort(natural);
            }

            if (items.Count > 0)
            {
                items[0].IsSelected = true;
            }
            _familyTypeListItemSource = new ObservableCollection<PanelListItem>(items);
        }
        #endregion
    }
}
