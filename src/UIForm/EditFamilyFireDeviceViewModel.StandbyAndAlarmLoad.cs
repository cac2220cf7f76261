/*
 * Drives the standby-load, alarm-load and standby-time fields of the fire device family editor for
 * a set of selected family types. Each load field builds its option list once from stored
 * connector data, and inserts a Varies entry when the selected types disagree. The chosen option
 * decides whether a numeric text box, a shared-parameter picker or neither is shown. Edits pass
 * through SaveField into per-type save callbacks that write into infoFamily, and each edit then
 * recomputes a per-type load total across the connectors named in connectorLoadsSource and writes
 * it with UpdateParam. Standby time is visible only when IsDevice is false, the reverse of alarm
 * load.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Shared;
using ICommand = System.Windows.Input.ICommand;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase
    {
        /// <summary>
        /// STANDBY LOAD TEXT
        /// </summary>
        public List<string> StandbyLoadItemSource
        {
            // The first read builds the list and, as a side effect, sets the selected option, the
            // visibility flags and the text or shared-parameter display. Later reads return the
            // cached list without recomputing, so those side effects run only once unless the
            // cached field is cleared elsewhere.
            get
            {
                if( standbyLoadItemSource == null )
                {
                    standbyLoadItemSource = GetStandbyLoadItemSource();
                }
                return standbyLoadItemSource;
            }
        }
        /// <summary>
        /// Reads the standby-load option of FirstSelectedPanelListItem and compares it with every
        /// selected type. The agreed option, or Varies, then chooses which inputs are shown and
        /// fills the matching text or shared-parameter object.
        /// </summary>
        List<string> GetStandbyLoadItemSource()
        {
            List<string> coll = new List<string>()
            {
                FamilyOptions.sSharedParameter_StandardInput,
                FamilyOptions.sSharedParameter_UseParameter
            };

            //if multiple values, add varies.
            string selectedItem = GetStandbyLoadFromInfo(FirstSelectedPanelListItem);
            // For example, with three selected types where two use standard input and one uses a
            // shared parameter, All is false. The list becomes Varies, standard input, use
            // parameter, and the selected item becomes Varies.
            if( SelectedFamilyTypes.All(x => GetStandbyLoadFromInfo(x) == selectedItem) == false )
            {
                selectedItem = EditMultiUtil.Varies;
                coll.Insert(0, EditMultiUtil.Varies);
            }

            // Assigns the backing field rather than the property. The property setter would run
            // SaveField and UpdateStandbyLoadParam, which would push this displayed value back
            // into every type while the form is only loading.
            standbyLoadSelectedItem = selectedItem;
            RaisePropertyChanged(nameof(StandbyLoadSelectedItem));

            // With differing options both inputs are hidden, so nothing can be typed until the
            // user picks a concrete option.
            if( selectedItem == EditMultiUtil.Varies )
            {
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadSharedParameterIsVisible = false;
            }

            if( selectedItem == FamilyOptions.sSharedParameter_StandardInput )
            {
                StandbyLoadTextIsVisible = true;
                StandbyLoadTextIsEnabled = true;
                StandbyLoadSharedParameterIsVisible = false;

                string standbyLoad = GetStandbyLoadAmpsFromInfo(FirstSelectedPanelListItem);
                if( SelectedFamilyTypes.All(x => GetStandbyLoadAmpsFromInfo(x) == standbyLoad) == false )
                {
                    standbyLoad = EditMultiUtil.Varies;
                }

                // Set through the field so that loading the amount does not trigger
                // SetStandbyLoadText and its save.
                standbyLoadText = standbyLoad;
                RaisePropertyChanged(nameof(StandbyLoadText));
            }

            if( selectedItem == FamilyOptions.sSharedParameter_UseParameter )
            {
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadSharedParameterIsVisible = true;

                string standbyLoad_SharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, ixFamilyConnector, FamilyFields.sStandbyLoad_SharedParameter);
                // When every selected type stores the same shared-parameter string, one object is
                // built over all of their FamilyTypes. Otherwise a placeholder named Varies, with
                // its value set to varies, is shown in its place.
                if( SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ixFamilyConnector, FamilyFields.sStandbyLoad_SharedParameter) == standbyLoad_SharedParameter) == true )
                {
                    DMSharedParameterClass.ParameterClass param = new DMSharedParameterClass.ParameterClass();
                    List<FamilyType> fTypes = SelectedFamilyTypes.Select(x => x.type).ToList();
                    param.doc = Model.Doc;
                    param.savedSharedParameterString = standbyLoad_SharedParameter;
                    param.typeList = fTypes;
                    standbyLoadSharedParameterClassObject = new DMSharedParameterClass(param);
                    RaisePropertyChanged(nameof(StandbyLoadSharedParameterText));
                } else
                {
                    DMSharedParameterClass paramSP = new DMSharedParameterClass();
                    paramSP.Name = EditMultiUtil.Varies;
                    paramSP.SetValueToVaries();
                    standbyLoadSharedParameterClassObject = paramSP;
                    RaisePropertyChanged(nameof(StandbyLoadSharedParameterText));
                }

            }

            return coll;
        }

        string standbyLoadText { get; set; }
        public string StandbyLoadText
        {
            get { return standbyLoadText; }
            set { SetStandbyLoadText(value); }
        }
        /// <summary>
        /// A null or empty value is ignored, so clearing the box keeps the previous amount. The
        /// cleaned value is saved to every selected type before UpdateStandbyLoadParam runs,
        /// because the recompute reads the amounts back from infoFamily.
        /// </summary>
        void SetStandbyLoadText(string value)
        {
            if( string.IsNullOrEmpty(value) )return;

            value = DMUtil.StripToPositiveNumber(value);

            standbyLoadText = value;
            SaveField(StandbyLoadTextSave, value);
            RaisePropertyChanged(nameof(StandbyLoadText));

            UpdateStandbyLoadParam();
        }

        string standbyLoadSelectedItem { get; set; }
        public string StandbyLoadSelectedItem
        {
            get { return standbyLoadSelectedItem; }
            set { SetStandbyLoadSelectedItem(value); }
        }
        /// <summary>
        /// Applies a new standby-load option. It saves the option for every type, switches the
        /// visible inputs and recomputes the totals.
        /// </summary>
        void SetStandbyLoadSelectedItem(string value)
        {
            if( string.IsNullOrEmpty(value) )return;
            // Choosing the option that is already selected does nothing.
            if( value == standbyLoadSelectedItem ) return;

            standbyLoadSelectedItem = value;
            SaveField(StandbyLoadSave, value);

            if( value == FamilyOptions.sSharedParameter_UseParameter )
            {
                RaisePropertyChanged(nameof(StandbyLoadSharedParameterText));
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                // Starts from an empty shared-parameter object, so the display shows that object's
                // DialogDisplay until the user picks a parameter.
                standbyLoadSharedParameterClassObject = new DMSharedParameterClass();
                StandbyLoadSharedParameterIsVisible = true;
            }
            else if( value == FamilyOptions.sSharedParameter_StandardInput )
            {
                StandbyLoadTextIsVisible = true;
                StandbyLoadSharedParameterIsVisible = false;
                StandbyLoadTextIsEnabled = true;
                RaisePropertyChanged(nameof(StandbyLoadTextIsEnabled));

                // The box shows 0 through the backing field only. No StandbyLoadTextSave runs
                // here, so the stored amount keeps whatever StandbyLoadSave left in it.
                standbyLoadText = "0";
                RaisePropertyChanged(nameof(StandbyLoadText));

                // Setting focus goes through the toggle in the focus setter, so the text box is
                // focused even if the flag was already true.
                StandbyLoadTextIsFocused = true;
            }
            else
            {
                // Reached for any other value, such as Varies. Both inputs are hidden.
                StandbyLoadTextIsVisible = false;
                StandbyLoadTextIsEnabled = false;
                StandbyLoadSharedParameterIsVisible = false;
            }

            RaisePropertyChanged(nameof(StandbyLoadSelectedItem));
            UpdateStandbyLoadParam();

        }

        /// <summary>
        /// Recomputes the standby load of each selected type as the sum over every connector named
        /// in connectorLoadsSource, then writes it to DMP.SYVAREN_StandbyLoad.
        /// </summary>
        void UpdateStandbyLoadParam()
        {
            List<ZallaNix.Utilities.Shared.CustomConnectorLoad> connectors;
            bool success;
            connectors = ZallaNix.Utilities.Shared.CustomConnectorLoadHelper.GetFamilyConnectors(Model.Doc, out success);
            // The connector list from the document serves only as this guard. The loop below walks
            // connectorLoadsSource, not these connectors.
            if( connectors == null || connectors.Count == 0 ) return;

            foreach( PanelListItem pli in SelectedFamilyTypes )
            {

               // Reset for each type, so totals never carry over between types.
               double standByLoadAmps = 0;

                foreach(string connectorName in connectorLoadsSource)
                {
                    int ix = infoFamily.GetIxFamilyConnector(connectorName);
                    int standbyLoadOption = infoFamily.GetInt(pli.ixFamilyType, ix, FamilyFields.iStandbyLoad);

                   if(standbyLoadOption == FamilyFields.Values.iUseSharedParameter)
                   { 

                   string sharedParam = infoFamily.GetString(pli.ixFamilyType, ix, FamilyFields.sStandbyLoad_SharedParameter);
                   DMSharedParameterClass.ParameterClass param = new DMSharedParameterClass.ParameterClass();
                   param.doc = Model.Doc;
                   param.savedSharedParameterString = sharedParam;
                   // The type list holds only this type, so sp.Value is this type's own parameter
                   // value and not a combined one.
                   param.typeList = new List<FamilyType>() { pli.type };
                   DMSharedParameterClass sp = new DMSharedParameterClass(param);
                   standByLoadAmps += DMUtil.atof(sp.Value);
                   } 
                   else
                   {
                    // Adds the stored double as is, without the GetAmpsDisplayFromValue conversion
                    // used for display.
                    standByLoadAmps += infoFamily.GetDouble(pli.ixFamilyType, ix, FamilyFields.dStandbyLoad);

                   }

                }

                // For example, a connector with a stored 0.5 and another whose shared parameter
                // parses to 0.25 give 0.75 for this type.
                UpdateParam(pli, DMP.SYVAREN_StandbyLoad, standByLoadAmps );

            }
        }
        
        /// <summary>
        /// Records this type's current standby-load option against StandbyLoadSave through
        /// InitFamilyTypeState_Add.
        /// </summary>
        void StandbyLoadInitValue(PanelListItem pli)
        {
            string standbyLoad = GetStandbyLoadFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, StandbyLoadSave, standbyLoad);
        }

        /// <summary>
        /// Records the display amount as text. "0.####" keeps up to four decimals without trailing
        /// zeros, so 2 becomes "2" and 1.23456 becomes "1.2346".
        /// </summary>
        void StandbyLoadTextInitValue(PanelListItem pli)
        {
            double valueDouble = GetAmpsDisplayFromValue(infoFamily.GetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dStandbyLoad));
            InitFamilyTypeState_Add(pli.type, StandbyLoadTextSave, valueDouble.ToString("0.####"));
        }

        /// <summary>
        /// Writes the option for one type at the connector ixFamilyConnector. Choosing the shared
        /// parameter zeroes the stored amount. Any other value stores standard input and clears the
        /// shared-parameter string, so a record keeps data only for its active source.
        /// </summary>
        void StandbyLoadSave(PanelListItem pli, string value)
        {
            if( value == FamilyOptions.sSharedParameter_UseParameter )
            {
                infoFamily.SetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iStandbyLoad, FamilyFields.Values.iUseSharedParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dStandbyLoad, 0);
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iStandbyLoad, FamilyFields.Values.iStandardInput);
                infoFamily.SetString(pli.ixFamilyType, ixFamilyConnector, FamilyFields.sStandbyLoad_SharedParameter, "");
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        void StandbyLoadTextSave(PanelListItem pli, string value)
        {
            // The text is parsed and made non-negative, so "-2.5" is stored from 2.5.
            // GetAmpsValueFromDisplay then turns the display amount back into the stored form that
            // GetAmpsDisplayFromValue reads from.
            double valueDouble = GetAmpsValueFromDisplay(System.Math.Abs(DMUtil.atof(value)));
            infoFamily.SetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dStandbyLoad, valueDouble);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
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
                RaisePropertyChanged(nameof(StandbyLoadSharedParameterIsVisible));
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
                RaisePropertyChanged(nameof(StandbyLoadTextIsVisible));
            }
        }

        DMSharedParameterClass standbyLoadSharedParameterClassObject { get; set; }
        /// <summary>
        /// Returns an empty string until a shared-parameter object has been assigned, and otherwise
        /// returns that object's DialogDisplay.
        /// </summary>
        public string StandbyLoadSharedParameterText
        {
            get
            {
                if( standbyLoadSharedParameterClassObject == null )
                    return "";

                return standbyLoadSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool StandbyLoadSharedParameterIsEnabled => true;
        public ICommand StandbyLoadSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker seeded with the current object's Name. It reads that
        /// field without a null check, so it relies on the field being set; the shown paths that
        /// make the picker visible assign it in the same step.
        /// </summary>
        public void StandbyLoadSharedParameter(object obj)
        {
            SelectSharedParamModel dialogModel
                = new SelectSharedParamModel(Model.Doc, standbyLoadSharedParameterClassObject.Name);

            SelectSharedParamViewModel dialogViewModel
                = new SelectSharedParamViewModel(dialogModel);

            SelectSharedParamView dialogWindow
                 = new SelectSharedParamView(dialogViewModel);

            // A null dialog result counts as cancel, and nothing changes.
            bool x = dialogWindow.ShowDialog() ?? false;
            if( x == true )
            {
                standbyLoadSharedParameterClassObject = dialogModel.SelectedParameter;
                RaisePropertyChanged(nameof(StandbyLoadSharedParameterText));
                // The field must be assigned before SaveField. StandbyLoadSharedParameterSave
                // writes the field's SaveString, not the name passed in.
                SaveField(StandbyLoadSharedParameterSave, standbyLoadSharedParameterClassObject.Name);

                UpdateStandbyLoadParam();
            }
        }

        void StandbyLoadSharedParameterSave(PanelListItem pli, string value)
        {
            // The value argument is not used. Every selected type gets the SaveString of the
            // single shared object.
            infoFamily.SetString(pli.ixFamilyType, ixFamilyConnector, FamilyFields.sStandbyLoad_SharedParameter, standbyLoadSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }



        /// <summary>
        /// ALARM LOAD TEXT
        /// </summary>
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
        /// <summary>
        /// Alarm load is shown only for devices, while standby time uses the negation, so exactly
        /// one of the two groups is visible.
        /// </summary>
        public bool AlarmLoadIsVisible { get => IsDevice; }
        public bool alarmLoadTextIsEnabled { get; set; }
        public bool AlarmLoadTextIsEnabled
        {
            get
            {
                return alarmLoadTextIsEnabled;
            }
            set
            {
                alarmLoadTextIsEnabled = value;
                RaisePropertyChanged(nameof(AlarmLoadTextIsEnabled));
            }
        }

        //Make sure textbox loses focus when setting it not visible.
        bool alarmLoadTextIsFocused { get; set; }
        /// <summary>
        /// Focus is driven through a binding, so the flag must change for the view to act on it.
        /// </summary>
        public bool AlarmLoadTextIsFocused
        {
            get
            {
                return alarmLoadTextIsFocused;
            }
            set
            {
                // While the option lists are being built the flag is set, and focus requests are
                // dropped.
                if( IgnoreSave_UpdatingField ) return;

                // When the new value equals the current one, the opposite value is raised first
                // and then the real value. For example, setting true while already true notifies
                // false and then true, so the view re-applies focus.
                if( alarmLoadTextIsFocused == value )
                {
                    alarmLoadTextIsFocused = !value;
                    RaisePropertyChanged(nameof(AlarmLoadTextIsFocused));
                }

                alarmLoadTextIsFocused = value;
                RaisePropertyChanged(nameof(AlarmLoadTextIsFocused));
            }
        }

        public bool AlarmLoadComboBoxIsEnabled => true;

        /// <summary>
        /// Maps the stored alarm-load option to its display text. Any value other than shared
        /// parameter or speaker power reads as standard input.
        /// </summary>
        string GetAlarmLoadFromInfo(PanelListItem pli)
        {
            int iStandbyLoad = infoFamily.GetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iAlarmLoad);
            if( iStandbyLoad == FamilyFields.Values.iUseSharedParameter )
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (iStandbyLoad == FamilyFields.Values.iBasedOnSpeakerPower )
            {
                return FamilyOptions.sSharedParameter_BasedOnSpeakerPower;
            }
            else
                return FamilyOptions.sSharedParameter_StandardInput;
        }

        string GetAlarmLoadAmpsFromInfo(PanelListItem pli)
        {
            // A null item yields "0" instead of failing.
            if( pli == null )
            {
                return "0";
            }

            // The amount goes through GetAmpsDisplayFromValue and is formatted to at most four
            // decimals. This string is what the multi-select comparison uses.
            return GetAmpsDisplayFromValue(infoFamily.GetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dAlarmLoad)).ToString("0.####");
        }

        public List<string> AlarmLoadItemSource
        {
            get
            {
                if( alarmLoadItemSource == null )
                {
                    alarmLoadItemSource = GetAlarmLoadItemSource();
                }
                return alarmLoadItemSource;
            }
        }

        /// <summary>
        /// Builds the alarm-load list the same way as the standby list, with a third option based
        /// on speaker power. IgnoreSave_UpdatingField is held true for the whole build so that
        /// setters reached from here skip their work, such as the focus setter.
        /// </summary>
        public List<string> GetAlarmLoadItemSource()
        {
            IgnoreSave_UpdatingField = true;
            List<string> coll = new List<string>()
            {
                FamilyOptions.sSharedParameter_StandardInput,
                FamilyOptions.sSharedParameter_UseParameter,
                FamilyOptions.sSharedParameter_BasedOnSpeakerPower
            };

            //if multiple values, add varies.
            string selectedItem = GetAlarmLoadFromInfo(FirstSelectedPanelListItem);
            // For example, if one type uses speaker power and another uses standard input, Varies
            // is inserted at the front of the list and selected.
            if( SelectedFamilyTypes.All(x => GetAlarmLoadFromInfo(x) == selectedItem) == false )
            {
                selectedItem = EditMultiUtil.Varies;
                coll.Insert(0, EditMultiUtil.Varies);
            }

            alarmLoadSelectedItem = selectedItem;
            RaisePropertyChanged(nameof(AlarmLoadSelectedItem));

            if( selectedItem == EditMultiUtil.Varies )
            {
                alarmLoadSelectedItem = selectedItem; 
                RaisePropertyChanged(nameof(AlarmLoadSelectedItem));
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = false;
            }

            if( selectedItem == FamilyOptions.sSharedParameter_StandardInput )
            {
                AlarmLoadTextIsVisible = true;
                AlarmLoadTextIsEnabled = true;
                AlarmLoadSharedParameterIsVisible = false;

                string alarmLoad = GetAlarmLoadAmpsFromInfo(FirstSelectedPanelListItem);
                // Amounts are compared as formatted strings. Display values 1.23451 and 1.23449
                // both format as "1.2345" and count as equal, so Varies is not shown.
                if( SelectedFamilyTypes.All(x => GetAlarmLoadAmpsFromInfo(x) == alarmLoad) == false )
                {
                    alarmLoad = EditMultiUtil.Varies;
                }

                alarmLoadText = alarmLoad;
                RaisePropertyChanged(nameof(AlarmLoadText));
            }

            if( selectedItem == FamilyOptions.sSharedParameter_UseParameter )
            {
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = true;

                string alarmLoad_SharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter);
                // With one shared string across all types, a single object is built over their
                // FamilyTypes. Otherwise a placeholder named Varies is used.
                if( SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter) == alarmLoad_SharedParameter) == true )
                {
                    //set with sharedParamString;
                    DMSharedParameterClass.ParameterClass param = new DMSharedParameterClass.ParameterClass();
                    List<FamilyType> fTypes = SelectedFamilyTypes.Select(x => x.type).ToList();
                    param.doc = Model.Doc;
                    param.savedSharedParameterString = alarmLoad_SharedParameter;
                    param.typeList = fTypes;
                    alarmLoadSharedParameterClassObject = new DMSharedParameterClass(param);
                    RaisePropertyChanged(nameof(AlarmLoadSharedParameterText));
                }
                else
                {
                    DMSharedParameterClass paramSP = new DMSharedParameterClass();
                    paramSP.Name = EditMultiUtil.Varies; 
                    paramSP.SetValueToVaries();
                    alarmLoadSharedParameterClassObject = paramSP;
                    RaisePropertyChanged(nameof(AlarmLoadSharedParameterText));
                }
            }

                // Speaker-power load has no input of its own, so both the box and the picker are
                // hidden.
                if (selectedItem == FamilyOptions.sSharedParameter_BasedOnSpeakerPower)
            {
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = false;
            }

            // Cleared only after every branch has run, so focus changes made during the build are
            // ignored.
            IgnoreSave_UpdatingField = false;
            return coll;
        }

        string alarmLoadText { get; set; }
        public string AlarmLoadText
        {
            get { return alarmLoadText; }
            set { SetAlarmLoadText(value); }
        }
        /// <summary>
        /// Same flow as the standby text. Empty input is ignored, and the value is saved to every
        /// type before UpdateAlarmLoadParam reads it back.
        /// </summary>
        void SetAlarmLoadText(string value)
        {
            if( string.IsNullOrEmpty(value) )return;

            value = DMUtil.StripToPositiveNumber(value);

            alarmLoadText = value;
            SaveField(AlarmLoadTextSave, value);
            RaisePropertyChanged(nameof(AlarmLoadText));

            UpdateAlarmLoadParam();
        }


        string alarmLoadSelectedItem { get; set; }
        public string AlarmLoadSelectedItem
        {
            get { return alarmLoadSelectedItem; }
            set { SetAlarmLoadSelectedItem(value); }
        }

        /// <summary>
        /// Applies a new alarm-load option. A repeat of the current option, or an empty one,
        /// returns at once, so nothing is saved and no recompute runs.
        /// </summary>
        void SetAlarmLoadSelectedItem(string value)
        {
            if( string.IsNullOrEmpty(value) ) return;
            if( value == alarmLoadSelectedItem ) return;

            alarmLoadSelectedItem = value;
            SaveField(AlarmLoadSave, value);

            if( value == FamilyOptions.sSharedParameter_UseParameter)
            {
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = true;
                alarmLoadSharedParameterClassObject = new DMSharedParameterClass();
                RaisePropertyChanged(nameof(AlarmLoadSharedParameterText));
            }
            else if( value == FamilyOptions.sSharedParameter_StandardInput )
            {
                AlarmLoadTextIsVisible = true;
                AlarmLoadSharedParameterIsVisible = false;
                AlarmLoadTextIsEnabled = true;
                RaisePropertyChanged(nameof(AlarmLoadTextIsEnabled));

                // The box shows 0 through the field only, and no amount is saved here.
                alarmLoadText = "0";
                RaisePropertyChanged(nameof(AlarmLoadText));

                AlarmLoadTextIsFocused = true;
            }
            else
            {
                // Covers speaker power and Varies. Neither input is shown.
                AlarmLoadTextIsVisible = false;
                AlarmLoadTextIsEnabled = false;
                AlarmLoadSharedParameterIsVisible = false;
            }

            RaisePropertyChanged(nameof(AlarmLoadSelectedItem));
            UpdateAlarmLoadParam();
        }


        /// <summary>
        /// Sums the alarm load of every connector in connectorLoadsSource for each selected type,
        /// then writes it to DMP.SYVAREN_AlarmLoad. Shared-parameter connectors add their parsed
        /// value for that type only, and others add the stored double unconverted.
        /// </summary>
        void UpdateAlarmLoadParam()
        {
            List<ZallaNix.Utilities.Shared.CustomConnectorLoad> connectors;
            bool success;
            connectors = ZallaNix.Utilities.Shared.CustomConnectorLoadHelper.GetFamilyConnectors(Model.Doc, out success);
            if( connectors == null || connectors.Count == 0 ) return;

            foreach( PanelListItem pli in SelectedFamilyTypes )
            {

                double alarmLoadAmps = 0;

                foreach(string connectorName in connectorLoadsSource)
                {
                    int ix = infoFamily.GetIxFamilyConnector(connectorName);

                    int alarmLoadOption = infoFamily.GetInt(pli.ixFamilyType, ix, FamilyFields.iAlarmLoad);

                    if(alarmLoadOption == FamilyFields.Values.iUseSharedParameter)
                    {
                        string sharedParam = infoFamily.GetString(pli.ixFamilyType, ix, FamilyFields.sAlarmLoad_SharedParameter);
                       DMSharedParameterClass.ParameterClass param = new DMSharedParameterClass.ParameterClass();
                       param.doc = Model.Doc;
                       param.savedSharedParameterString = sharedParam;
                       param.typeList = new List<FamilyType>() { pli.type };
                       DMSharedParameterClass sp = new DMSharedParameterClass(param);
                       alarmLoadAmps += DMUtil.atof(sp.Value);
                    }
                    else
                    {
                        alarmLoadAmps += infoFamily.GetDouble(pli.ixFamilyType, ix, FamilyFields.dAlarmLoad);
                    }

                }


                UpdateParam(pli, DMP.SYVAREN_AlarmLoad, alarmLoadAmps );
            }

        }

        /// <summary>
        /// Registers this type's starting alarm-load option with its save callback AlarmLoadSave.
        /// </summary>
        void AlarmLoadInitValue(PanelListItem pli)
        {
            string alarmLoad = GetAlarmLoadFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, AlarmLoadSave, alarmLoad);
        }

        /// <summary>
        /// Registers the starting display amount, formatted to at most four decimals.
        /// </summary>
        void AlarmLoadTextInitValue(PanelListItem pli)
        {
            double valueDouble = GetAmpsDisplayFromValue(infoFamily.GetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dAlarmLoad));
            InitFamilyTypeState_Add(pli.type, AlarmLoadTextSave, valueDouble.ToString("0.####"));
        }

        /// <summary>
        /// Writes the alarm option for one type. Shared parameter zeroes the amount, speaker power
        /// zeroes the amount and clears the shared string, and any other value stores standard
        /// input and clears the shared string.
        /// </summary>
        void AlarmLoadSave(PanelListItem pli, string value)
        {
            if( value == FamilyOptions.sSharedParameter_UseParameter )
            {
                infoFamily.SetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iAlarmLoad, FamilyFields.Values.iUseSharedParameter);
                infoFamily.SetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dAlarmLoad, 0);
            }
            else if(value == FamilyOptions.sSharedParameter_BasedOnSpeakerPower )
            {
               infoFamily.SetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iAlarmLoad, FamilyFields.Values.iBasedOnSpeakerPower);
               infoFamily.SetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dAlarmLoad, 0);
                infoFamily.SetString(pli.ixFamilyType, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter, "");
            }
            else
            {
                infoFamily.SetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iAlarmLoad, FamilyFields.Values.iStandardInput);
                infoFamily.SetString(pli.ixFamilyType, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter, "");
            }

            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Parses the text, takes its absolute value and converts it from display to stored form
        /// before writing dAlarmLoad for this type.
        /// </summary>
        void AlarmLoadTextSave(PanelListItem pli, string value)
        {
            double valueDouble = GetAmpsValueFromDisplay(System.Math.Abs(DMUtil.atof(value)));
            infoFamily.SetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dAlarmLoad, valueDouble);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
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
                RaisePropertyChanged(nameof(AlarmLoadSharedParameterIsVisible));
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
                RaisePropertyChanged(nameof(AlarmLoadTextIsVisible));
            }
        }

        DMSharedParameterClass alarmLoadSharedParameterClassObject { get; set; }
        public string AlarmLoadSharedParameterText
        {
            get
            {
                    if (alarmLoadSharedParameterClassObject == null)
                                        return "";

                return alarmLoadSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool AlarmLoadSharedParameterIsEnabled => true;
        public ICommand AlarmLoadSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the picker seeded with the current object's Name. On OK the chosen parameter
        /// replaces the object, it is saved for every type, and the totals are recomputed.
        /// </summary>
        public void AlarmLoadSharedParameter(object obj)
        {
            SelectSharedParamModel dialogModel
                = new SelectSharedParamModel(Model.Doc, alarmLoadSharedParameterClassObject.Name);

            SelectSharedParamViewModel dialogViewModel
                = new SelectSharedParamViewModel(dialogModel);

            SelectSharedParamView dialogWindow
                 = new SelectSharedParamView(dialogViewModel);

            // A dialog closed without a result is treated as cancel.
            bool x = dialogWindow.ShowDialog() ?? false;
            if( x == true )
            {
                alarmLoadSharedParameterClassObject = dialogModel.SelectedParameter;
                RaisePropertyChanged(nameof(AlarmLoadSharedParameterText));
                SaveField(AlarmLoadSharedParameterSave, alarmLoadSharedParameterClassObject.Name);

                UpdateAlarmLoadParam();
            }
        }

        /// <summary>
        /// Ignores value and writes the SaveString of the shared object, so the object must be
        /// assigned before SaveField calls this.
        /// </summary>
        void AlarmLoadSharedParameterSave(PanelListItem pli, string value)
        {
            infoFamily.SetString(pli.ixFamilyType, ixFamilyConnector, FamilyFields.sAlarmLoad_SharedParameter, alarmLoadSharedParameterClassObject.SaveString);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }



        //Make sure textbox loses focus when setting it not visible.
       public bool StandbyTimeIsVisible => !IsDevice;
       /// <summary>
       /// Plain auto-property that raises no change notification when set.
       /// </summary>
       public bool StandbyTimeTextIsEnabled { get; set; }
       bool standbyTimeTextIsFocused { get; set; }
        /// <summary>
        /// Same toggle as the alarm focus flag: an unchanged value is flipped and raised before the
        /// real value, and requests are dropped while IgnoreSave_UpdatingField is set.
        /// </summary>
        public bool StandbyTimeTextIsFocused
        {
            get
            {
                return standbyTimeTextIsFocused;
            }
            set
            {
                if( IgnoreSave_UpdatingField ) return;

                if( standbyTimeTextIsFocused == value )
                {
                    standbyTimeTextIsFocused = !value;
                    RaisePropertyChanged(nameof(StandbyTimeTextIsFocused));
                }

                standbyTimeTextIsFocused = value;
                RaisePropertyChanged(nameof(StandbyTimeTextIsFocused));
            }
        }

        public bool StandbyTimeComboBoxIsEnabled => true;

        string GetStandbyTimeFromInfo(PanelListItem pli)
        {
           // Standby time is read per family type, with no connector index, unlike the load
           // fields.
           int ixStandByTime = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iStandbyTime);

            // Only the shared-parameter value maps to its own option, and every other stored value
            // reads as standard input.
            if( ixStandByTime == FamilyFields.Values.iUseSharedParameter )
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            return FamilyOptions.sSharedParameter_StandardInput;
        }

        string GetStandbyTimeAmpsFromInfo(PanelListItem pli)
        {
           // Formats the raw stored double to at most four decimals, without the
           // GetAmpsDisplayFromValue conversion the load amounts use.
           return infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dStandbyTime).ToString("0.####");
        }

        /// <summary>
        /// Built on first read by GetStandbyTimeItemSource and cached in _standbyTimeItemSource.
        /// </summary>
        public List<string> StandbyTimeItemSource
        {
            get
            {
                if( _standbyTimeItemSource == null )
                {
                    _standbyTimeItemSource = GetStandbyTimeItemSource();
                }
                return _standbyTimeItemSource;
            }
        }
    }
}
