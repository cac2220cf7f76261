/*
 * Edits fire-alarm settings stored on a Revit family document for one or more selected family
 * types at once. Values are read from a cached family info object (infoFamily) and offered as list
 * and selected-item properties. The lists show a "Varies" entry when the selected types disagree.
 * Values are written back through SaveField, which runs a save delegate for each selected type
 * inside one transaction group. InitState_Load records each type's starting value per save
 * delegate, so that saving "Varies" puts each type back to its own value. The
 * IgnoreSave_UpdatingField flag suppresses saves while list getters set their selected items, and
 * the Mcp_ methods let callers read and bind fields by a string key.
 */
#region Header

using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

#endregion

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase
    {

        /// <summary>
        /// Starts as amperes and is replaced in the constructor by the document's display unit for
        /// current.
        /// </summary>
        private DMUnitType _displayLoadType = DMUnitType.AMPERES;
        string sCustomGraphicGroup = "Custom Graphic";
        private List<string> _riserGroupItemSource = null;
        private List<string> standbyLoadItemSource = null;
        private List<string> alarmLoadItemSource = null;
        private List<string> _standbyTimeItemSource = null;
        private List<string> _alarmTimeItemSource = null;
        private List<string> _batterySafetyFactorItemSource = null;
        private List<string> isSpeakerItemSource = null;
        private List<string> speakerWattageItemSource = null;
        private List<string> isStrobeItemSource = null;
        private List<string> strobeCandelaRatingItemSource = null;

        private const string _showOnOneLineDefault = "Default (No)";
        private const string _sCustomGraphicGroup = "Custom Graphic";

        public bool isWPFLoaded { get; set; } = false;

        private string _loadsLabel = "Loads";
        private int _ixFamilyConnector = -1;
        private bool _connectorLoadIsEnabled = false;
        private List<string> connectorLoadsSource = null;

        private string segmentTypeSelectedItem;
        private string riserGraphicSelectedItem;
        private string riserTypeSelectedItem;
        private string _circuitClassSelectedItem;
        private string _standbyLoadLabel;
        private string _alarmLoadLabel;
        private string _isSpeakerSelectedItem;
        private string _isStrobeSelectedItem;
        private ICommand _renameTypeCommand;
        private ICommand _copySettingsCommand;
        private ICommand _cmdRenameConnector;
        private string selectedConnectorLoad;

        /// <summary>
        /// Order matters: the unit type is read first so both load labels carry its abbreviation
        /// (for an abbreviation "A" the standby label becomes "Standby Load (A):"). Model is
        /// created before LoadFamilyTypeList because Model.Doc is where every other member of this
        /// class reads the document from. The commands are wired last.
        /// </summary>
        public EditFamilyFireDeviceViewModel(Document doc)
        {
            DisplayLoadType = DmUnitUtils.GetRevitDisplayType(doc, SpecTypeId.Current);
            var abbrev = DmUnitUtils.GetAbbreviation(DisplayLoadType);

            StandbyLoadLabel = "Standby Load (" + abbrev + "):";
            AlarmLoadLabel = "Alarm Load (" + abbrev + "):";

            Model = new EditFamilyFireDeviceDataModel(doc);

            LoadFamilyTypeList();

            StandbyLoadSharedParameter_Click = new RelayCommand(StandbyLoadSharedParameter);
            AlarmLoadSharedParameter_Click = new RelayCommand(AlarmLoadSharedParameter);
            StandbyTimeSharedParameter_Click = new RelayCommand(StandbyTimeSharedParameter);
            AlarmTimeSharedParameter_Click = new RelayCommand(AlarmTimeSharedParameter);
            BatterySafetyFactorSharedParameter_Click = new RelayCommand(BatterySafetyFactorSharedParameter);
            SpeakerWattageSharedParameter_Click = new RelayCommand(SpeakerWattageSharedParameter);
            StrobeCandelaRatingSharedParameter_Click = new RelayCommand(StrobeCandelaRatingSharedParameter);
        }

        private DMElementInfo _sharedFamilyInfo;
        /// <summary>
        /// Read once from the owner family on first access and kept for the life of the view model;
        /// nothing here clears it, unlike infoFamily, which is reset after each save.
        /// </summary>
        public DMElementInfo SharedFamilyInfo
        {
            get
            {
                if (_sharedFamilyInfo == null)
                {
                    _sharedFamilyInfo = ElementInfoShared.GetSharedFamilyInfo(Model.Doc.OwnerFamily);
                }

                return _sharedFamilyInfo;
            }
        }

        /// <summary>
        /// False when no shared family info exists, so such a family counts as neither an
        /// electrical nor a data project.
        /// </summary>
        public bool IsElecProject
        {
            get
            {
                if (SharedFamilyInfo != null)
                {
                    return SharedFamilyInfo.GetBool(SharedFamilyFields.bIsElec);
                }
                else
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
                else
                    return false;
            }
        }



        private ObservableCollection<string> _errors;
        /// <summary>
        /// SaveField checks this and refuses to write anything while any error is listed.
        /// </summary>
        public bool HasErrors
        {
            get { return Errors.Count > 0; }
        }
        /// <summary>
        /// Created on first access with a handler that raises HasErrors on every add or remove, so
        /// bindings to HasErrors refresh without each caller notifying them.
        /// </summary>
        public ObservableCollection<string> Errors
        {
            get
            {
                if (_errors == null)
                {
                    _errors = new ObservableCollection<string>();
                    _errors.CollectionChanged += (s, e) =>
                    {
                        RaisePropertyChanged("HasErrors");
                    };
                }

                return _errors;
            }
        }

        private Dictionary<string, string> RiserGraphicsLabelToFamily { get; set; }
        private Dictionary<string, string> RiserGraphicsFamilyToLabel { get; set; }

        /// <summary>
        /// The revit unit type that is used to display values in the UI.
        /// All internal values are handled in units of amps.
        /// </summary>
        public DMUnitType DisplayLoadType
        {
            get { return _displayLoadType; }
            set
            {
                _displayLoadType = value;
            }
        }

        private EditFamilyFireDeviceDataModel _model;
        public EditFamilyFireDeviceDataModel Model
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// Cached family info for the owner family. Each save method sets it to null after
        /// SaveDuringTransaction, so the next read reloads it from the family and sees what was
        /// just written.
        /// </summary>
        private DMElementInfo _infoFamilyCached;
        private DMElementInfo infoFamily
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


        private ObservableCollection<PanelListItem> _familyTypeListItemSource { get; set; }
        public ObservableCollection<PanelListItem> FamilyTypeListItemSource { get { return _familyTypeListItemSource; } }

        /// <summary>
        /// True while a list getter assigns its selected item from stored data; SaveField returns
        /// at once while it is set, so filling the UI writes nothing to the family.
        /// </summary>
        bool IgnoreSave_UpdatingField { get; set; }
        internal void Mcp_ClearUpdatingFieldFlag() => IgnoreSave_UpdatingField = false;

        /// <summary>
        /// Binds one field to an existing family or shared parameter by name. The flag is cleared
        /// first so the save below is not skipped. The name is resolved against the types of every
        /// selected item, and an empty resolved Name throws before anything changes. Each case
        /// switches the field to the use-parameter option, keeps the resolved object and saves the
        /// name for all selected types. An unknown key throws only after the name has resolved, so
        /// a bad name is reported before a bad key.
        /// </summary>
        internal void Mcp_SetSharedParamName(string fieldKey, string name)
        {
            Mcp_ClearUpdatingFieldFlag();
            var pc = new DMSharedParameterClass.ParameterClass
            {
                doc = Model.Doc,
                savedSharedParameterString = name,
                typeList = SelectedFamilyTypes.Select(x => x.type).ToList()
            };
            var sp = new DMSharedParameterClass(pc);
            if (string.IsNullOrEmpty(sp.Name))
                throw new ArgumentException(
                    "No shared or family parameter named '" + name + "' exists in this family document. Add the parameter to the family first (Revit: Family Types), then bind the field to it.");
            switch (fieldKey)
            {
                case "standbyLoad":
                    StandbyLoadSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    standbyLoadSharedParameterClassObject = sp;
                    SaveField(StandbyLoadSharedParameterSave, name);
                    break;
                case "alarmLoad":
                    AlarmLoadSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    alarmLoadSharedParameterClassObject = sp;
                    SaveField(AlarmLoadSharedParameterSave, name);
                    break;
                case "standbyTime":
                    StandbyTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    standbyTimeSharedParameterClassObject = sp;
                    SaveField(StandbyTimeSharedParameterSave, name);
                    break;
                case "alarmTime":
                    AlarmTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    alarmTimeSharedParameterClassObject = sp;
                    SaveField(AlarmTimeSharedParameterSave, name);
                    break;
                case "batterySafetyFactor":
                    BatterySafetyFactorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    batterySafetyFactorSharedParameterClassObject = sp;
                    SaveField(BatterySafetyFactorSharedParameterSave, name);
                    break;
                case "speakerWattage":
                    SpeakerWattageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    speakerWattageSharedParameterClassObject = sp;
                    SaveField(SpeakerWattageSharedParameterSave, name);
                    break;
                case "strobeCandelaRating":
                    StrobeCandelaRatingSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    strobeCandelaRatingSharedParameterClassObject = sp;
                    SaveField(StrobeCandelaRatingSharedParameterSave, name);
                    break;
                default:
                    throw new ArgumentException("Unknown shared-parameter field '" + fieldKey + "'.");
            }
        }

        /// <summary>
        /// Reads only the first selected type, so with several types selected their stored names
        /// are not compared. Load fields are keyed by the connector index as well, the rest by type
        /// alone. Returns "" for no selection, an unknown key or nothing stored.
        /// </summary>
        internal string Mcp_GetSharedParamName(string fieldKey)
        {
            var pli = FirstSelectedPanelListItem;
            if (pli == null) return "";
            var t = pli.ixFamilyType;
            string raw = fieldKey switch
            {
                "standbyLoad" => infoFamily.GetString(t, ixFamilyConnector, FamilyFields.sStandbyLoad_SharedParameter),
                "alarmLoad" => infoFamily.GetString(t, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter),
                "standbyTime" => infoFamily.GetString(t, FamilyFields.sStandbyTime_SharedParameter),
                "alarmTime" => infoFamily.GetString(t, FamilyFields.sAlarmTime_SharedParameter),
                "batterySafetyFactor" => infoFamily.GetString(t, FamilyFields.sBatterySafetyFactor_SharedParameter),
                "speakerWattage" => infoFamily.GetString(t, FamilyFields.sSpeakerWattage_SharedParameter),
                "strobeCandelaRating" => infoFamily.GetString(t, FamilyFields.sStrobeCandelaRating_SharedParameter),
                _ => "",
            };
            if (string.IsNullOrEmpty(raw)) return "";
            // The stored string is resolved to a parameter name when possible; an empty resolved
            // name or any exception falls back to the stored string itself.
            try
            {
                var pc = new DMSharedParameterClass.ParameterClass
                {
                    doc = Model.Doc,
                    savedSharedParameterString = raw,
                    typeList = SelectedFamilyTypes.Select(x => x.type).ToList()
                };
                var sp = new DMSharedParameterClass(pc);
                return string.IsNullOrEmpty(sp.Name) ? raw : sp.Name;
            }
            catch
            {
                return raw;
            }
        }

        /// <summary>
        /// Returns the one load value, in amps, that all selected types share on the current
        /// connector. Returns null for an unknown key, an empty selection, any type using a shared
        /// parameter or speaker power, or two values differing by more than 1e-12. For example,
        /// 0.05 and 0.05 give 0.05, while 0.05 and 0.06 give null.
        /// </summary>
        internal double? Mcp_LoadAmps(string fieldKey)
        {
            string iKey, dKey;
            switch (fieldKey)
            {
                case "standbyLoad": iKey = FamilyFields.iStandbyLoad; dKey = FamilyFields.dStandbyLoad; break;
                case "alarmLoad": iKey = FamilyFields.iAlarmLoad; dKey = FamilyFields.dAlarmLoad; break;
                default: return null;
            }
            double? first = null;
            foreach (var pli in SelectedFamilyTypes)
            {
                int mode = infoFamily.GetInt(pli.ixFamilyType, ixFamilyConnector, iKey);
                // A single type in either computed mode makes the whole answer null, even if the
                // others hold plain numbers.
                if (mode == FamilyFields.Values.iUseSharedParameter || mode == FamilyFields.Values.iBasedOnSpeakerPower)
                    return null;
                double v = infoFamily.GetDouble(pli.ixFamilyType, ixFamilyConnector, dKey);
                if (!first.HasValue) first = v;
                else if (Math.Abs(first.Value - v) > 1e-12) return null;
            }
            return first;
        }

        /// <summary>
        /// Answers for the first selected type only; other selected types may be in a different
        /// mode.
        /// </summary>
        internal bool Mcp_IsSharedParamMode(string fieldKey)
        {
            var pli = FirstSelectedPanelListItem;
            if (pli == null) return false;
            var t = pli.ixFamilyType;
            return fieldKey switch
            {
                "standbyLoad" => infoFamily.GetInt(t, ixFamilyConnector, FamilyFields.iStandbyLoad) == FamilyFields.Values.iUseSharedParameter,
                "alarmLoad" => infoFamily.GetInt(t, ixFamilyConnector, FamilyFields.iAlarmLoad) == FamilyFields.Values.iUseSharedParameter,
                "standbyTime" => infoFamily.GetInt(t, FamilyFields.iStandbyTime) == FamilyFields.Values.iUseSharedParameter,
                "alarmTime" => infoFamily.GetInt(t, FamilyFields.iAlarmTime) == FamilyFields.Values.iUseSharedParameter,
                "batterySafetyFactor" => infoFamily.GetInt(t, FamilyFields.iBatterySafetyFactor) == FamilyFields.Values.iUseSharedParameter,
                "speakerWattage" => infoFamily.GetInt(t, FamilyFields.iSpeakerWattage) == FamilyFields.Values.iUseSharedParameter,
                "strobeCandelaRating" => infoFamily.GetInt(t, FamilyFields.iStrobeCandelaRating) == FamilyFields.Values.iUseSharedParameter,
                _ => false,
            };
        }

        /// <summary>
        /// Starting value per family type and per save delegate, filled by InitState_Load and read
        /// when "Varies" is saved. Delegates made from the same method group on this instance
        /// compare equal, so a fresh DeviceTypeSave delegate finds the entry added with an earlier
        /// one.
        /// </summary>
        private IDictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>> InitState_dict { get; set; }



        /// <summary>
        /// Must run before any SaveField with "Varies", since that path reads the values stored
        /// here; a type with no entry gets "". For each selected type the info keys are first
        /// loaded under type-prefixed names, then every field's current value is recorded.
        /// </summary>
        void InitState_Load()
        {
            foreach (var pli in SelectedFamilyTypes)
            {
                pli.GetInfoFamily(UpdateTypeKeyListForixFamilyType(DictFamilyTypeKeyList, pli));

                DeviceTypeInitValue(pli);

                ShowOnSingleLineInitValue(pli);
                RiserGraphicInitValue(pli);
                RiserTypeInitValue(pli);
                SegmentGraphicInitValue(pli);
                SegmentTypeInitValue(pli);

                StandbyLoadInitValue(pli);
                StandbyLoadTextInitValue(pli);
                AlarmLoadInitValue(pli);
                AlarmLoadTextInitValue(pli);
                StandbyTimeInitValue(pli);
                StandbyTimeTextInitValue(pli);
                AlarmTimeInitValue(pli);
                AlarmTimeTextInitValue(pli);
                BatterySafetyFactorInitValue(pli);
                BatterySafetyFactorTextInitValue(pli);

                IsSpeakerInitValue(pli);
                SpeakerWattageInitValue(pli);
                SpeakerWattageTextInitValue(pli);

                IsStrobeInitValue(pli);
                StrobeCandelaRatingInitValue(pli);
                StrobeCandelaRatingTextInitValue(pli);
            }
        }

        /// <summary>
        /// A new dictionary on every read; keys are the per-type fields to load, values the types
        /// they are stored as.
        /// </summary>
        Dictionary<string, Type> DictFamilyTypeKeyList
        {
            get
            {
                var dict = new Dictionary<string, Type>
                {
                    [FamilyFields.iShowOnOneLine] = typeof(int),
                    [OneLineDiagram.OneLineFieldName.iOneLineFamily0] = typeof(int),
                    [OneLineDiagram.OneLineFieldName.sOneLineFamily0] = typeof(string),
                    [OneLineDiagram.OneLineFieldName.sOneLineType0] = typeof(string),
                };
                return dict;
            }
        }

        /// <summary>
        /// Prefixes each key with the type index and "::", so one type's fields don't collide with
        /// another's. For example, index 3 and key K give "3::K". The value types are copied
        /// unchanged.
        /// </summary>
        Dictionary<string, Type> UpdateTypeKeyListForixFamilyType(Dictionary<string, Type> dict, PanelListItem pli)
        {
            var outputDict = new Dictionary<string, Type>();
            foreach (var kvp in dict)
            {
                outputDict[pli.ixFamilyType.ToString() + "::" + kvp.Key] = kvp.Value;
            }

            return outputDict;
        }

        /// <summary>
        /// Sets one family parameter, found by GUID, for the item's type, and returns without
        /// starting the transaction when the family has no such parameter. CurrentType is switched
        /// first because FamilyManager.Set writes to the current type. isStarted pairs the two
        /// calls so the transaction is committed only when this method started it.
        /// </summary>
        void UpdateParam(PanelListItem pli, System.Guid param, double value)
        {
            using (Transaction t = new Transaction(Model.Doc, SetFamilyConnectorLoad.sTransactionName))
            {
                FamilyManager fm = Model.Doc.FamilyManager;
                FamilyParameter fp = fm.get_Parameter(param);
                if (null == fp)
                {
                    return;
                }

                bool isStarted = t.StartIfModifiable(Model.Doc);
                fm.CurrentType = pli.type;
                fm.Set(fp, value);
                t.CommitIfStarted(Model.Doc, isStarted);
            }
        }

        /// <summary>
        /// Save changes for a specific field and value.
        /// </summary>
        /// <param name="savefunc"></param>
        /// <param name="value"></param>
        void SaveField(Action<PanelListItem, string> savefunc, string value)
        {
            // During setup know the values are valid and should not saved at all. Avoids unnecessary transactions.
            if (IgnoreSave_UpdatingField) return;

            // Can't save if there are errors.
            if (HasErrors) return;

            // After Assimilate the group makes all per-type writes one undo step. If Revit refuses
            // to start it, the save is dropped with no error or message.
            using (TransactionGroup tg = new TransactionGroup(Model.Doc, "Family Edit:" + Model.Doc.PathName))
            {
                try
                {
                    tg.Start();
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    return;
                }


                using (Transaction t = new Transaction(Model.Doc, "Family Edit:" + Model.Doc.PathName))
                {

                    t.Start();

                    // Types shown as "Varies", say A=Yes and B=No, get Yes and No back again on a
                    // "Varies" save rather than the literal text; any other value is written to
                    // every selected type alike.
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {

                        /// Actually save the value.
                        if (value != EditMultiUtil.Varies)
                        {
                            savefunc(pli, value);
                        }

                        /// If the value is 'varies' then dispatch each type's initial value.
                        if (value == EditMultiUtil.Varies)
                        {
                            savefunc(pli, InitFamilyTypeState_Value(pli.type, savefunc));
                        }
                    }

                    t.Commit();
                }

                tg.Assimilate();
            }
        }

        /// <summary>
        /// Creates the inner map for a type on first use; a second value for the same type and
        /// delegate overwrites the first. InitState_dict must already hold a dictionary.
        /// </summary>
        void InitFamilyTypeState_Add(FamilyType type, Action<PanelListItem, string> savefunc, string value)
        {
            if (!InitState_dict.ContainsKey(type))
            {
                InitState_dict[type] = new Dictionary<Action<PanelListItem, string>, string>();
            }
            InitState_dict[type][savefunc] = value;
        }
        /// <summary>
        /// Returns "" when the type or the delegate has no recorded value, and that "" is what the
        /// save delegate then receives.
        /// </summary>
        string InitFamilyTypeState_Value(FamilyType type, Action<PanelListItem, string> savefunc)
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

        /// <summary>
        /// Display text for deferring to project options; the segment graphic saves it as radio
        /// value 0 with an empty family name.
        /// </summary>
        private const string _sUseProjectOptionSetting = "Use project options setting";

        #region ItemSource & SelectedItem & Visibility
        public FamilyClassifier FamilyClass { get; set; }
        /// <summary>
        /// True when FamilyClass is null or not a panel; the segment controls show only when this
        /// is false.
        /// </summary>
        bool IsDevice => FamilyClass?.IsOtherPanel != true;

        /// <summary>
        /// Reading this list also sets DeviceTypeSelectedItem from the family with saves
        /// suppressed, so binding the list fills the selection. The selection can be text outside
        /// the two-item list, such as a fire-device subcategory description.
        /// </summary>
        public List<string> DeviceTypeItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return null;
                IgnoreSave_UpdatingField = true;

                var list = new List<string>() { "Fire Alarm Device", "Fire Alarm Panel" };

                DeviceTypeSelectedItem = GetTypeFromFamily();

                IgnoreSave_UpdatingField = false;
                return list;
            }
        }
        private string deviceTypeSelectedItem;
        public string DeviceTypeSelectedItem
        {
            get
            {
                return deviceTypeSelectedItem;
            }
            set
            {
                deviceTypeSelectedItem = value;
                SaveField(DeviceTypeSave, value);
                // After the save, visibility is refreshed and the speaker and strobe visibility
                // properties are raised so their bindings re-read them.
                DeviceTypeUpdateVisibility();
                RaisePropertyChanged("IsSpeakerIsVisible");
                RaisePropertyChanged("SpeakerWattageIsVisible");
                RaisePropertyChanged("IsStrobeIsVisible");
                RaisePropertyChanged("StrobeCandelaRatingIsVisible");
            }
        }
        void DeviceTypeInitValue(PanelListItem pli)
        {
            string sDeviceType = GetTypeFromFamily();
            InitFamilyTypeState_Add(pli.type, DeviceTypeSave, sDeviceType);
        }
        /// <summary>
        /// Any text other than "Fire Alarm Device", in any case, maps to 64. That includes "Unknown
        /// Device" and the QuaveBex message.
        /// </summary>
        int GetDeviceType(string sDeviceType)
        {
            if (sDeviceType.Equals("Fire Alarm Device", StringComparison.OrdinalIgnoreCase))
            {
                return 32;
            }
            return 64;
        }
        /// <summary>
        /// Writes a family-level field, not one per type, so with several types selected the same
        /// value is written once per type. The cache is then dropped so the next read reloads it.
        /// </summary>
        void DeviceTypeSave(PanelListItem pli, string value)
        {
            int iDeviceType = GetDeviceType(value);
            infoFamily.SetInt(FamilyFields.iDeviceType, iDeviceType);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Maps the family classifier to display text. Null gives "Unknown Device", a panel gives
        /// "Fire Alarm Panel", and a fire device gives its subcategory description. Data devices
        /// and unknown kinds add an entry to Errors on every call, which sets HasErrors and stops
        /// SaveField from writing anything.
        /// </summary>
        string GetTypeFromFamily()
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
                    return FamilyClass.FireDeviceSubCategory.GetDescription();

                }
                else if (FamilyClass.IsDataDevice)
                {
                    Errors.Add("Wrong app");
                    return "This device is supported in QuaveBex";
                }
                else
                {
                    Errors.Add("Unknown device");
                    return "Unknown Device";
                }
            }
        }

        #region ShowOnSingleLine

        /// <summary>
        /// Offers Yes and No; if any selected type differs from the first, "Varies" is inserted at
        /// the top and selected. For example, three types Yes, Yes, No give Varies, Yes, No with
        /// Varies selected. Saves are suppressed while the selection is assigned.
        /// </summary>
        public List<string> ShowOnSingleLineItemSource
        {
            get
            {
                if (SelectedFamilyTypes.Count == 0) return null;

                IgnoreSave_UpdatingField = true;

                List<string> list = new List<string>() { "Yes", "No" };
                var selectedItem = GetShowOnSingleLineFromInfo(FirstSelectedPanelListItem);

                if (!SelectedFamilyTypes.All(x => GetShowOnSingleLineFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }

                ShowOnSingleLineSelectedItem = selectedItem;

                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        private string _showOnSingleLineSelectedItem;
        public string ShowOnSingleLineSelectedItem
        {
            get
            {
                return _showOnSingleLineSelectedItem;
            }
            set
            {
                _showOnSingleLineSelectedItem = value;
                SaveField(ShowOnSingleLineSave, value);
                RaisePropertyChanged("ShowOnSingleLineSelectedItem");
            }
        }

        /// <summary>
        /// Null when nothing is selected, so callers check for that before reading type data.
        /// </summary>
        PanelListItem FirstSelectedPanelListItem => SelectedFamilyTypes.Count > 0 ? SelectedFamilyTypes.First() : null;
        private List<PanelListItem> _selectedFamilyTypes { get; set; }
        /// <summary>
        /// Created empty on first read, so callers can check Count without a null test.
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

        void ShowOnSingleLineInitValue(PanelListItem pli)
        {
            string initValue = GetShowOnSingleLineFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, ShowOnSingleLineSave, initValue);
        }
        /// <summary>
        /// Yes and No map to their stored values; any other text, including an empty recorded
        /// value, stores the default value.
        /// </summary>
        void ShowOnSingleLineSave(PanelListItem pli, string value)
        {
            int iNewValue = FamilyFields.Values.iDefault;
            if (value == "Yes")
            {
                iNewValue = FamilyFields.Values.iYes;
            }
            if (value == "No")
            {
                iNewValue = FamilyFields.Values.iNo;
            }
            infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iShowOnOneLine, iNewValue);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// A stored default or any unrecognised value reads as "Yes", so only an explicit No shows
        /// No.
        /// </summary>
        string GetShowOnSingleLineFromInfo(PanelListItem pli)
        {
            int iValue = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iShowOnOneLine);
            if (iValue == FamilyFields.Values.iYes)
            {
                return "Yes";
            }
            else if (iValue == FamilyFields.Values.iNo)
            {
                return "No";
            }
            else return "Yes";
        }

        #endregion


        /// <summary>
        /// Segment settings apply to panels only, so both flags are the inverse of IsDevice.
        /// </summary>
        public bool SegmentTypeIsVisible
        {
            get
            {
                return !IsDevice;
            }
        }
        public bool SegmentGraphicIsVisible
        {
            get
            {
                return !IsDevice;
            }
        }

        /// <summary>
        /// Radio values 0, 2 and default, or an empty stored name, read as the project option.
        /// Otherwise the stored family name is shown by its label from
        /// Model.FeederSegmentFamilyToLabel, or as the raw name when it has no label.
        /// SegmentGraphicSave writes the reverse mapping.
        /// </summary>
        string GetSegmentGraphicFromInfo(PanelListItem pli)
        {
            int iSegmentFamilyRadio = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSegmentFamily);
            if (iSegmentFamilyRadio == 0 || iSegmentFamilyRadio == 2 || iSegmentFamilyRadio == FamilyFields.Values.iDefault)
            {
                return _sUseProjectOptionSetting;
            }
            else
            {
                string label = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sSegmentFamily);

                if (string.IsNullOrEmpty(label))
                {
                    return _sUseProjectOptionSetting;
                }
                else
                {
                    string value;
                    if (Model.FeederSegmentFamilyToLabel.TryGetValue(label, out value))
                    {
                        return value;
                    }
                    else
                        return label;
                }
            }
        }


        private List<string> _segmentGraphicItemSource { get; set; }
        /// <summary>
        /// Built on first read and then kept; building it also assigns SegmentGraphicSelectedItem.
        /// </summary>
        public List<string> SegmentGraphicItemSource
        {
            get
            {
                if (_segmentGraphicItemSource == null)
                {
                    _segmentGraphicItemSource = GetSegmentGraphicItemSource();
                }
                return _segmentGraphicItemSource;
            }
        }
        /// <summary>
        /// Labels are sorted, with the project option placed first and "Varies" above it when the
        /// selected types disagree. Returns null for an empty selection, which leaves the cache
        /// empty so the next read tries again.
        /// </summary>
        private List<string> GetSegmentGraphicItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;
            IgnoreSave_UpdatingField = true;

            List<string> list = new List<string>(Model.FeederSegmentLabelToFamily.Keys.ToArray());
            list.Sort();
            list.Insert(0, _sUseProjectOptionSetting);

            var selectedItem = GetSegmentGraphicFromInfo(FirstSelectedPanelListItem);

            if (!SelectedFamilyTypes.All(x => GetSegmentGraphicFromInfo(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                list.Insert(0, EditMultiUtil.Varies);
            }

            if (selectedItem != EditMultiUtil.Varies && list.Count == 0)
            {
                list.Add(selectedItem);
            }

            SegmentGraphicSelectedItem = selectedItem;
            IgnoreSave_UpdatingField = false;
            return list;
        }

        private string segmentGraphicSelectedItem;
        public string SegmentGraphicSelectedItem
        {
            get
            {
                return segmentGraphicSelectedItem;
            }
            set
            {
                segmentGraphicSelectedItem = value;
                SaveField(SegmentGraphicSave, value);
                RaisePropertyChanged("SegmentGraphicSelectedItem");

                // Only a user change clears the segment type list so it rebuilds. For a mapped
                // label it also sets the segment type to that family's default type. During list
                // setup the flag skips this, so loading the graphic does not overwrite the stored
                // type.
                if (IgnoreSave_UpdatingField == false)
                {
                    _segmentTypeItemSource = null;
                    RaisePropertyChanged("SegmentTypeItemSource");

                    string sFamilyName;
                    if (SegmentGraphicSelectedItem != _sUseProjectOptionSetting && Model.FeederSegmentLabelToFamily.TryGetValue(value, out sFamilyName))
                    {
                        SegmentTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(sFamilyName, Model.Doc);
                    }
                }
            }
        }

        void SegmentGraphicInitValue(PanelListItem pli)
        {
            string initValue = GetSegmentGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, SegmentGraphicSave, initValue);
        }

        /// <summary>
        /// The project option stores radio 0 and an empty name. Any other label becomes its family
        /// name through Model.FeederSegmentLabelToFamily, or is kept as given when unmapped. It is
        /// stored with radio 1, which GetSegmentGraphicFromInfo reads back as a specific family.
        /// </summary>
        void SegmentGraphicSave(PanelListItem pli, string value)
        {
            if (value == _sUseProjectOptionSetting)
            {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iSegmentFamily, 0);
                infoFamily.SetString(pli.ixFamilyType, FamilyFields.sSegmentFamily, "");
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
            else
            {
                string label;
                if (!Model.FeederSegmentLabelToFamily.TryGetValue(value, out label))
                {
                    label = value;
                }

                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iSegmentFamily, 1);
                infoFamily.SetString(pli.ixFamilyType, FamilyFields.sSegmentFamily, label);
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }



        /// <summary>
        /// Returns the stored type name as is, possibly empty; no label mapping applies here.
        /// </summary>
        string GetSegmentTypeFromInfo(PanelListItem pli)
        {
            string initValue = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sSegmentType);
            return initValue;
        }

        private List<string> _segmentTypeItemSource { get; set; }
        /// <summary>
        /// When the graphic list has not been built, raising its change notice prompts bindings to
        /// read it, which also sets the selected graphic; the type list is then built once and
        /// cached.
        /// </summary>
        public List<string> SegmentTypeItemSource
        {
            get
            {
                if (_segmentGraphicItemSource == null)
                {
                    RaisePropertyChanged("SegmentGraphicItemSource");
                }
                if (_segmentTypeItemSource == null)
                {
                    _segmentTypeItemSource = GetSegmentTypeItemSource();
                }
                return _segmentTypeItemSource;
            }
        }

        void SegmentTypeInitValue(PanelListItem pli)
        {
            string initValue = GetSegmentTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, SegmentTypeSave, initValue);
        }

        /// <summary>
        /// Stores the type name under this item's type index and drops the cache.
        /// </summary>
        void SegmentTypeSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, FamilyFields.sSegmentType, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        #endregion

    }
}
