/*
 * Drives the edit-panel view model's settings for the alarm-time shared parameter, battery safety
 * factor, circuit type and system voltage, plus the starting-voltage text visibility. Each setting
 * reads an integer option code and a value from panel info, and from family-type info for the
 * default. It turns them into combo-box lists, a selected item, text and visibility flags, and
 * uses EditMultiUtil.Varies when the selected panels disagree. The item-source getters and
 * RefreshSystemVoltages set IgnoreSave_UpdatingField while they push values into bound properties.
 * Setters hand SaveField a per-panel save method and a value, and the init methods register each
 * panel's starting value against those same save methods through InitPanelState_Add.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using static ZallaNix.Circuit;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
    public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
    {
        //===================================================
        // Alarm time
        //===================================================
        #region sAlarmTime_SharedParameter

        public void AlarmTimeSharedParameter(object obj)
        {
            // The current alarm-time choice, as its SaveString, preselects the dialog. The
            // null-conditional passes null when nothing has been chosen yet.
            SelectSharedParamModel thisSelectSharedParamModel = new SelectSharedParamModel(this.Doc, FirstSelectedFamilyInstance, this.alarmTimeSharedParameterClassObject?.SaveString);
            SelectSharedParamViewModel thisSelectSharedParamViewModel = new SelectSharedParamViewModel(thisSelectSharedParamModel);
            SelectSharedParamView thisSelectSharedParamView = new SelectSharedParamView(thisSelectSharedParamViewModel);

            // ShowDialog returns a nullable bool, so only an explicit true (OK) stores the
            // selection. Cancel or close keeps the old object and saves nothing.
            if (thisSelectSharedParamView.ShowDialog() == true)
            {
                this.alarmTimeSharedParameterClassObject = thisSelectSharedParamModel.SelectedParameter;
                RaisePropertyChanged("AlarmTimeSharedParameterText");
                // The name given to SaveField is ignored by AlarmTimeSharedParameterSave, which
                // reads SaveString from the field. The field must therefore be assigned before
                // this call.
                SaveField(AlarmTimeSharedParameterSave, alarmTimeSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Each save method follows the same order: read panel info, write the field,
        /// SaveDuringTransaction, then RemovePanelInfo for that panel. The write happens before the
        /// info is removed.
        /// </summary>
        private void AlarmTimeSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = GetPanelInfo(pli);
            info.SetString(PanelFields.sAlarmTime_SharedParameter, alarmTimeSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        #endregion

        //===================================================
        // Battery Safety Factor
        //===================================================
        #region Battery Safety Factor
        public bool BatterySafetyFactorTextIsEnabled { get; set; }

        //Check if Text box is focused to allow displaying only 3 digits unless clicked in box
        private bool batterySafetyFactorTextIsFocused { get; set; }

        /// <summary>
        /// Setting the same value again flips the field and raises twice. The binding therefore
        /// sees a real change, and a repeated request to focus the box still reaches the view.
        /// While IgnoreSave_UpdatingField is set, the setter does nothing, so item-source loading
        /// never moves focus.
        /// </summary>
        public bool BatterySafetyFactorTextIsFocused
        {
            get
            {
                return batterySafetyFactorTextIsFocused;
            }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (batterySafetyFactorTextIsFocused == value)//raise twice if it is the same
                {
                    batterySafetyFactorTextIsFocused = !value;
                    RaisePropertyChanged("BatterySafetyFactorTextIsFocused");
                }
                batterySafetyFactorTextIsFocused = value;
                RaisePropertyChanged("BatterySafetyFactorTextIsFocused");
            }
        }

        /// <summary>
        /// Always true. The battery safety factor combo box is never disabled by this view model.
        /// </summary>
        public bool BatterySafetyFactorComboBoxIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Finds the family type index from the symbol name, then reads that type's option code and
        /// numeric factor. "0.##" keeps at most two decimals: 1.0 gives "1", 1.2 gives "1.2", 1.257
        /// gives "1.26". For the shared-parameter option the parameter's DialogDisplay replaces the
        /// number. If building the parameter object throws, the numeric text is kept.
        /// </summary>
        private string GetBatterySafetyFactorDefaultDisplay(PanelListItem pli)
        {
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            int iType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));

            int iBatterySafetyFactorType = infoFamily.GetInt(iType, FamilyFields.iBatterySafetyFactor);
            string batterySafetyFactorTypeNameTextDefault = infoFamily.GetDouble(iType, FamilyFields.dBatterySafetyFactor).ToString("0.##");
            if (iBatterySafetyFactorType == FamilyFields.Values.iUseSharedParameter)
            {
                string sharedParameterText = infoFamily.GetString(iType, FamilyFields.sBatterySafetyFactor_SharedParameter);

                try
                {
                    DMSharedParameterClass thisSharedParameterClass = new DMSharedParameterClass(pli.fi, sharedParameterText);
                    batterySafetyFactorTypeNameTextDefault = thisSharedParameterClass.DialogDisplay;
                }
                catch
                { }
            }
            return batterySafetyFactorTypeNameTextDefault;
        }
        // Combined single method
        private string GetBatterySafetyFactorDisplay(PanelListItem pli, out string sBatterySafetyFactor_CustomText)
        {
            // Panel option codes map as follows: 3 gives the shared-parameter label, -1 gives
            // "Default", and any other code gives "Custom". The out text starts as the panel's
            // stored factor, and a branch may replace it with the parameter display or the family
            // value.
            DMElementInfo info = GetPanelInfo(pli);
            int opt = info.GetInt(PanelFields.iBatterySafetyFactor);

            string display = "Custom";
            sBatterySafetyFactor_CustomText = info.GetDouble(PanelFields.dBatterySafetyFactor).ToString("0.##");

            if (opt == 3)
            {
                display = FamilyOptions.sSharedParameter_UseParameter;
                string sSharedParameterText = info.GetString(PanelFields.sBatterySafetyFactor_SharedParameter);
                try
                {
                    DMSharedParameterClass sp = new DMSharedParameterClass(pli.fi, sSharedParameterText);
                    sBatterySafetyFactor_CustomText = sp.DialogDisplay;
                }
                catch { }
            }
            else if (opt == -1)
            {
                display = "Default";
                // For "Default", the text comes from the family type's stored factor, so the box
                // shows the value the panel inherits.
                int iType = GetFamilyInfo(pli).GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                sBatterySafetyFactor_CustomText = GetFamilyInfo(pli).GetDouble(iType, PanelFields.dBatterySafetyFactor).ToString("0.##");
            }
            return display;
        }

        /// <summary>
        /// This getter does more than build the list. It also sets the selected item, text,
        /// visibility and shared-parameter object for the whole selection, so the combo box is
        /// refreshed by re-reading this property.
        /// </summary>
        public List<string> BatterySafetyFactorItemSource
        {
            get
            {
                // With no panels selected it returns an empty list and leaves the other properties
                // unchanged.
                if (SelectedPanels.Count == 0) return new List<string>();

                // The flag stays set until each return path below. While it is set, the focus
                // setters in this file return early.
                IgnoreSave_UpdatingField = true;

                string batterySafetyFactorDefault = GetBatterySafetyFactorDefaultDisplay(FirstSelectedPanelListItem);
                // The default label shows a single value only when every selected panel's family
                // default display matches the first panel's. Otherwise it becomes Varies before
                // FamilyDefault wraps it.
                if (!SelectedPanels.All(x => GetBatterySafetyFactorDefaultDisplay(x) == batterySafetyFactorDefault))
                {
                    batterySafetyFactorDefault = EditMultiUtil.Varies;
                }
                batterySafetyFactorDefault = ElementInfo.DMFamily.FamilyDefault(batterySafetyFactorDefault);

                // Base order: family-default label at index 0, shared parameter at 1, "Custom" at
                // 2. The Default branch below relies on the default label being first.
                List<string> listItemSource = new List<string>()
                {
                    batterySafetyFactorDefault,
                    FamilyOptions.sSharedParameter_UseParameter,
                    "Custom"
                };

                // The loop compares every panel, including the first, against the first panel's
                // results. The display and the text turn into Varies independently, so one can
                // vary while the other matches.
                string displayItem = GetBatterySafetyFactorDisplay(FirstSelectedPanelListItem, out string batterySafetyFactorText);
                foreach(var pli in SelectedPanels)
                {
                    string d = GetBatterySafetyFactorDisplay(pli, out string t);
                    if (displayItem != d) displayItem = EditMultiUtil.Varies;
                    if (batterySafetyFactorText != t) batterySafetyFactorText = EditMultiUtil.Varies;

                }


                // When the display varies, Varies is inserted at index 0 and selected. The list
                // becomes Varies, default, shared parameter, Custom, and both the text and
                // shared-parameter areas are hidden.
                if (displayItem == EditMultiUtil.Varies)
                {
                    listItemSource.Insert(0, EditMultiUtil.Varies);
                    BatterySafetyFactorSelectedItem = EditMultiUtil.Varies;

                    BatterySafetyFactorText = EditMultiUtil.Varies;
                    BatterySafetyFactorTextIsVisible = false;
                    BatterySafetyFactorSharedParameterIsVisible = false;

                    IgnoreSave_UpdatingField = false;
                    return listItemSource;
                }
                else if (displayItem == "Default")
                {
                    // First() here is the wrapped family-default label, because Varies was not
                    // inserted on this path.
                    BatterySafetyFactorSelectedItem = listItemSource.First();
                    BatterySafetyFactorText = batterySafetyFactorText;
                    BatterySafetyFactorTextIsVisible = true;
                    BatterySafetyFactorSharedParameterIsVisible = false;

                    IgnoreSave_UpdatingField = false;
                    return listItemSource;
                }
                else if (displayItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    BatterySafetyFactorSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                    BatterySafetyFactorTextIsVisible = false;
                    BatterySafetyFactorSharedParameterIsVisible = true;

                    // The shared-parameter object is built from the first panel's stored string
                    // only when all panels store the same string. Otherwise a placeholder named
                    // Varies with SetValueToVaries stands in, so the display shows Varies.
                    string sBatterySafetyFactor_SharedParameter = GetPanelInfo(FirstSelectedPanelListItem).GetString(PanelFields.sBatterySafetyFactor_SharedParameter);
                    if (SelectedPanels.All(x=> GetPanelInfo(x).GetString(PanelFields.sBatterySafetyFactor_SharedParameter) == sBatterySafetyFactor_SharedParameter))
                    {
                        batterySafetyFactorSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sBatterySafetyFactor_SharedParameter);
                        RaisePropertyChanged("BatterySafetyFactorSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass variesSharedParameter = new DMSharedParameterClass()
                        {
                            Name = EditMultiUtil.Varies
                        };
                        variesSharedParameter.SetValueToVaries();
                        batterySafetyFactorSharedParameterClassObject = variesSharedParameter;
                        RaisePropertyChanged("BatterySafetyFactorSharedParameterText");
                    }

                    IgnoreSave_UpdatingField = false;
                    return listItemSource;
                }

                // Any display not handled above reaches here; GetBatterySafetyFactorDisplay only
                // produces "Custom" in that case. The agreed text, or Varies, is shown in the
                // editable box.
                BatterySafetyFactorSelectedItem = "Custom";
                BatterySafetyFactorTextIsVisible = true;
                BatterySafetyFactorSharedParameterIsVisible = false;
                BatterySafetyFactorText = batterySafetyFactorText;

                IgnoreSave_UpdatingField = false;
                return listItemSource;
            }
        }

        //=======================================================
        // Text
        //=======================================================
        private string batterySafetyFactorText { get; set; }
        public string BatterySafetyFactorText
        {
            get
            {
              return   batterySafetyFactorText;
            }
            set
            {
                // Input is stripped before it is stored. The value is raised and handed to
                // SaveField on every set, even when unchanged.
                value = DMUtil.StripToPositiveNumber(value);
                batterySafetyFactorText = value;
                RaisePropertyChanged("BatterySafetyFactorText");
                SaveField(BatterySafetyFactorTextSave, value);
            }
        }


        //=======================================================
        // SelectedItem
        //=======================================================
        private string batterySafetyFactorSelectedItem { get; set; }
        public string BatterySafetyFactorSelectedItem
        {
            get
            {
                return batterySafetyFactorSelectedItem;
            }
            set
            {
                // The choice is handed to SaveField before the visibility flags change.
                // BatterySafetyFactorSave then converts it to an option code.
                batterySafetyFactorSelectedItem = value;
                SaveField(BatterySafetyFactorSave, value);
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    BatterySafetyFactorTextIsVisible = false;
                    BatterySafetyFactorSharedParameterIsVisible = true;
                }
                else if (value == "Custom")
                {
                    BatterySafetyFactorTextIsVisible = true;
                    BatterySafetyFactorSharedParameterIsVisible = false;

                    BatterySafetyFactorTextIsEnabled = true;
                    RaisePropertyChanged("BatterySafetyFactorTextIsEnabled");

                    // Asks the view to focus the text box after "Custom" is chosen. During
                    // item-source loading the focus setter ignores this because the flag is set.
                    BatterySafetyFactorTextIsFocused = true;

                }
                else
                {
                    // Every other value hides both editors, including the family-default label and
                    // Varies.
                    BatterySafetyFactorTextIsVisible = false;
                    BatterySafetyFactorSharedParameterIsVisible = false;

                }
                RaisePropertyChanged("BatterySafetyFactorSelectedItem");
            }
        }


        //=======================================================
        // Initialize and save methods
        //=======================================================
        private void BatterySafetyFactorInitValue(PanelListItem pli)
        {
            // Registers the panel's current combo display as the initial state for
            // BatterySafetyFactorSave. The out text is discarded here.
            string display = GetBatterySafetyFactorDisplay(pli, out string text);
            InitPanelState_Add(pli.fi, BatterySafetyFactorSave, display);
        }

        private void BatterySafetyFactorTextInitValue(PanelListItem pli )
        {
            string display = GetBatterySafetyFactorDisplay(pli, out string text);
            // Registers the current text, from the same display lookup, as the initial state for
            // BatterySafetyFactorTextSave.
            InitPanelState_Add(pli.fi, BatterySafetyFactorTextSave, text);
        }

        /// <summary>
        /// Converts the combo label to the stored code: shared-parameter label to 3, "Custom" to 0,
        /// and anything else to -1 (Default). A family-default label or Varies therefore both store
        /// -1.
        /// </summary>
        private void BatterySafetyFactorSave(PanelListItem pli, string value)
        {
            // A null value writes nothing and leaves panel info untouched.
            if (value == null) return;
            DMElementInfo info = GetPanelInfo(pli);

            int opt = -1;
            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                opt = 3;
            }
            if (value == "Custom")
            {
                opt = 0;
            }
            info.SetInt(PanelFields.iBatterySafetyFactor, opt);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        /// <summary>
        /// Save Battery Safety Factor text field
        /// </summary>
        /// <param name="pli"></param>
        /// <param name="value"></param>
        private void BatterySafetyFactorTextSave(PanelListItem pli, string value)
        {
            // Null is skipped. Otherwise the text is converted with DMUtil.atof and stored as the
            // panel's custom factor.
            if (value == null) return;
            DMElementInfo info = GetPanelInfo(pli);
            info.SetDouble(PanelFields.dBatterySafetyFactor, DMUtil.atof(value));
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion

        //=======================================================
        // Visibility
        //=======================================================
        private bool batterySafetyFactorSharedParameterIsVisible { get; set; }
        public bool BatterySafetyFactorSharedParameterIsVisible
        {
            get
            {
                return batterySafetyFactorSharedParameterIsVisible;
            }
            set
            {
                batterySafetyFactorSharedParameterIsVisible = value;
                RaisePropertyChanged("BatterySafetyFactorSharedParameterIsVisible");
            }
        }

        private bool batterySafetyFactorTextIsVisible { get; set; }
        public bool BatterySafetyFactorTextIsVisible
        {
            get
            {
                return batterySafetyFactorTextIsVisible;
            }
            set
            {
                batterySafetyFactorTextIsVisible = value;
                RaisePropertyChanged("BatterySafetyFactorTextIsVisible");
            }
        }

        #region Battery Safety Factor Shard Parameter
        private DMSharedParameterClass batterySafetyFactorSharedParameterClassObject { get; set; }
        /// <summary>
        /// Returns an empty string until a shared parameter object exists, either loaded by the
        /// item-source getter or picked in the dialog.
        /// </summary>
        public string BatterySafetyFactorSharedParameterText
        {
            get
            {
                if (batterySafetyFactorSharedParameterClassObject == null) return "";

                return batterySafetyFactorSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Enabled state follows SharedParameterButtonIsEnabled, which is declared elsewhere in the
        /// class.
        /// </summary>
        public bool BatterySafetyFactorSharedParameterIsEnabled
        {
            get => SharedParameterButtonIsEnabled;
        }

        public ICommand BatterySafetyFactorSharedParameter_Click { get; set; }
        public void BatterySafetyFactorSharedParameter(object obj)
        {
            // The current choice is passed as null when no shared parameter object exists yet.
            SelectSharedParamModel thisSelectSharedParamModel = new SelectSharedParamModel(this.Doc, FirstSelectedFamilyInstance, this.batterySafetyFactorSharedParameterClassObject?.SaveString);
            SelectSharedParamViewModel thisSelectSharedParamViewModel = new SelectSharedParamViewModel(thisSelectSharedParamModel);
            SelectSharedParamView thisSelectSharedParamView = new SelectSharedParamView(thisSelectSharedParamViewModel);

            // Only a confirmed dialog replaces the object, refreshes the display and saves.
            if (thisSelectSharedParamView.ShowDialog() == true)
            {
                this.batterySafetyFactorSharedParameterClassObject = thisSelectSharedParamModel.SelectedParameter;
                RaisePropertyChanged("BatterySafetyFactorSharedParameterText");
                // BatterySafetyFactorSharedParameterSave writes the field's SaveString, not the
                // name passed here.
                SaveField(BatterySafetyFactorSharedParameterSave, batterySafetyFactorSharedParameterClassObject.Name);
            }
        }

        private void BatterySafetyFactorSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo info = GetPanelInfo(pli);
            info.SetString(PanelFields.sBatterySafetyFactor_SharedParameter,batterySafetyFactorSharedParameterClassObject.SaveString);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        #endregion




        //=======================================================
        // Circuit Type
        //=======================================================
        private bool _circuitTypeIsEnabled { get; set; }
        /// <summary>
        /// Raises its change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool CircuitTypeIsEnabled
        {
            get => _circuitTypeIsEnabled;
            set
            {
                _circuitTypeIsEnabled = value; RaisePropertyChanged("CircuitTypeIsEnabled");
            }
        }

        /// <summary>
        /// Reads the circuit type from family-type info. The family default option, a null item, or
        /// a stored name outside list_of_names all fall back to sUseProjectOptions.
        /// </summary>
        private string GetCircuitTypeFromFamilyInfo(PanelListItem pli)
        {
            if (pli != null)
            {
                DMElementInfo info = GetFamilyInfo(pli);
                int type = info.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                int iCircuitType = info.GetInt(type, FamilyFields.iCircuitType);
                if (iCircuitType == FamilyFields.Values.iDefault)
                {
                    return sUseProjectOptions;
                }
                string sCircuitType = info.GetString(type, FamilyFields.sCircuitType);
                // Matching against list_of_names ignores case, so a family type that stores a name
                // with different casing still counts as a valid circuit type.
                if (Circuit.CircuitTypeServices.list_of_names.Contains(sCircuitType, StringComparer.OrdinalIgnoreCase))
                {
                    return sCircuitType;
                }
                return sUseProjectOptions;
            }
            else
                return sUseProjectOptions;
        }

        /// <summary>
        /// Panel codes map as follows: -1 gives "Default", 4 gives sUseProjectOptions, and any
        /// other code reads sCircuitType. A name not found in list_of_names is treated as
        /// "Default".
        /// </summary>
        private string GetCircuitTypeFromPanelInfo(PanelListItem pli)
        {
            DMElementInfo info = GetPanelInfo(pli);
            int iCircuitType = info.GetInt(PanelFields.iCircuitType);
            if (iCircuitType == -1)
            {
                return "Default";
            }
            else if (iCircuitType == 4)
            {
                return sUseProjectOptions;
            }
            else
            {
                string sCircuitType = info.GetString(PanelFields.sCircuitType);
                // This check uses default string equality, which is case-sensitive, unlike the
                // family lookup above.
                if (Circuit.CircuitTypeServices.list_of_names.Contains(sCircuitType))
                {
                    return sCircuitType;
                }
                else
                {
                    return "Default";
                }
            }
        }


        public List<string> CircuitTypeItemSource
        {
            get
            {
                // Returns null rather than an empty list when no family instance is selected.
                if (FirstSelectedFamilyInstance == null) return null;

                IgnoreSave_UpdatingField = true;

                string sFamilyDefault = GetCircuitTypeFromFamilyInfo(FirstSelectedPanelListItem);
                if (!SelectedPanels.All(x => GetCircuitTypeFromFamilyInfo(x) == sFamilyDefault))
                {
                    sFamilyDefault = EditMultiUtil.Varies;
                }
                sFamilyDefault = ElementInfo.DMFamily.FamilyDefault(sFamilyDefault);

                // A new list is built from list_of_names, so the inserts below do not change the
                // shared name list.
                List<string> lisItemSource = new List<string>(Circuit.CircuitTypeServices.list_of_names);
                // Resulting order: family-default label, sUseProjectOptions, then every circuit
                // type name. Varies may still be inserted ahead of them.
                lisItemSource.Insert(0, sFamilyDefault);
                lisItemSource.Insert(1, sUseProjectOptions);

                CircuitTypeIsEnabled = true;

                string sCircuitType = GetCircuitTypeFromPanelInfo(FirstSelectedPanelListItem);
                // When panels disagree, Varies is inserted at index 0 and selected.
                if (!SelectedPanels.All(x => GetCircuitTypeFromPanelInfo(x) == sCircuitType))
                {
                    lisItemSource.Insert(0, EditMultiUtil.Varies);
                    sCircuitType = EditMultiUtil.Varies;
                }
                // "Default" maps to lisItemSource[0]. That entry is the family-default label,
                // because Varies is inserted only when sCircuitType has already become Varies.
                if (sCircuitType == "Default")
                {
                    sCircuitType = lisItemSource[0];
                }
                // Assigning the selected item here also calls SaveField through the setter.
                CircuitTypeSelectedItem = sCircuitType;

                IgnoreSave_UpdatingField = false;
                return lisItemSource;
            }
        }
        public string CircuitTypeSelectedItem
        {
            get
            {
                return _circuitTypeSelectedItem;
            }
            set
            {
                _circuitTypeSelectedItem = value;
                // Every set is handed to SaveField, then raised, with no check for an unchanged
                // value.
                SaveField(CircuitTypeSave, value);
                RaisePropertyChanged("CircuitTypeSelectedItem");
            }
        }

        ///=======================================================
        // Initialize and save methods
        //=======================================================
        private void CircuitTypeInitValue(PanelListItem pli)
        {
            // For a panel stored as -1, the initial state is the wrapped family-default label
            // rather than "Default". This matches the item the combo box selects for that panel.
            string sCircuitType = GetCircuitTypeFromPanelInfo( pli);
            DMElementInfo info = GetPanelInfo(pli);
            if (info.GetInt(PanelFields.iCircuitType) == -1)
            {
                sCircuitType = ElementInfo.DMFamily.FamilyDefault(GetCircuitTypeFromFamilyInfo(pli));
            }

            InitPanelState_Add(pli.fi, CircuitTypeSave, sCircuitType);
        }


        /// <summary>
        /// Converts the combo label to a stored code: sUseProjectOptions to 4, a known circuit type
        /// name to 0 with that name, and anything else (the family-default label or Varies) to -1
        /// with an empty name.
        /// </summary>
        private void CircuitTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo info = GetPanelInfo(pli);

            int iCircuitType = -1;
            string sCircuitType = "";
            if (value == sUseProjectOptions)
            {
                iCircuitType = 4;
            }
            else
            if (Circuit.CircuitTypeServices.list_of_names.Contains(value))
            {
                iCircuitType = 0;
                sCircuitType = value;
            }
            // The name field is written on every save, so choosing a non-custom option clears any
            // previous circuit type name.
            info.SetInt(PanelFields.iCircuitType, iCircuitType);
            info.SetString(PanelFields.sCircuitType, sCircuitType);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }


        //=======================================================
        // Visibility
        //=======================================================

        //a text box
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

        //Shared Parameter dockpanel hide or show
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

        //Check if Text box is focused to allow displaying only 3 digits unless clicked in box
        private bool _systemVoltageTextIsFocused { get; set; }
        /// <summary>
        /// Uses the same double-raise as BatterySafetyFactorTextIsFocused, so a repeated focus
        /// request still reaches the view.
        /// </summary>
        public bool SystemVoltageTextIsFocused
        {
            get => _systemVoltageTextIsFocused;
            set
            {
                if (IgnoreSave_UpdatingField) return;
                if (_systemVoltageTextIsFocused == value)//raise twice if it is the same
                {
                    _systemVoltageTextIsFocused = !value;
                    RaisePropertyChanged("SystemVoltageTextIsFocused");
                }
                _systemVoltageTextIsFocused = value;
                RaisePropertyChanged("SystemVoltageTextIsFocused");
            }
        }

        //=======================================================
        // UI models
        //=======================================================

        public bool SystemVoltageSharedParamIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Setting the same value returns at once, with no change notification and no save. Setting
        /// a different value updates visibility, raises, then saves the choice last.
        /// </summary>
        public string SystemVoltageSelectedItem
        {
            get => _systemVoltageSelectedItem;
            set
            {
                if (_systemVoltageSelectedItem == value) { return; }
                _systemVoltageSelectedItem = value;
                if (value == "Custom")
                {
                    SystemVoltageTextIsVisible = true;
                    // Asks the view to focus the voltage box. This is ignored while
                    // IgnoreSave_UpdatingField is set during a refresh.
                    SystemVoltageTextIsFocused = true;
                    SystemVoltageSharedParamIsVisible = false;
                }
                else if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    SystemVoltageTextIsVisible = false;
                    SystemVoltageSharedParamIsVisible = true;
                    // Only a change made outside a refresh clears the chosen parameter and saves
                    // an empty shared-parameter name. Switching to this option therefore starts
                    // with no parameter until one is picked.
                    if (!IgnoreSave_UpdatingField)
                    {
                        _systemVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged("SystemVoltageSharedParameterText");
                        SaveField(SystemVoltageSharedParameterSave, "");
                    }
                }
                else
                {
                    SystemVoltageTextIsVisible = false;
                    SystemVoltageSharedParamIsVisible = false;
                }
                RaisePropertyChanged("SystemVoltageSelectedItem");
                // SystemVoltageSave converts this label to the panel's integer code.
                SaveField(SystemVoltageSave, value);
            }
        }

        public ObservableCollection<string> SystemVoltageItemSource { get; set; }

        #region systemvoltagephaseselection
        /// <summary>
        /// Static, so it works from a panel item alone. Callers that already hold family info can
        /// pass it to avoid another lookup. A null item, or an item with no family instance,
        /// returns an empty string.
        /// </summary>
        public static string GetSystemVoltageDisplayItemFromFamily(PanelListItem pli, DMElementInfo infoFamily = null)
            {
            if (pli == null) return "";

            FamilyInstance familyInstance = pli.fi;
            if (familyInstance != null)
            {
                if (infoFamily == null)
                {
                    infoFamily = ElementInfo.GetFamilyInfo(familyInstance);
                }
                int type = infoFamily.GetInt(ElementInfo.DMFamily.TypeName((familyInstance.Symbol.Name)));

                // A type with no stored option is read as the family default option, which takes
                // the project-voltage branch.
                int iSystemVoltageSelectedItem = infoFamily.GetInt(type, FamilyFields.iSystemVoltage, FamilyFields.Values.iDefault);
                if (iSystemVoltageSelectedItem == FamilyFields.Values.iCustom)// custom
                {
                    // "#.###" drops insignificant zeros, including the leading one: 120 gives
                    // "120" and 0.5 gives ".5".
                    return infoFamily.GetDouble(type, FamilyFields.dSystemVoltage).ToString("#.###");

                }
                else
                if (iSystemVoltageSelectedItem == FamilyFields.Values.iUseSharedParameter)//shared parameter
                {
                    string sSharedParameterText = infoFamily.GetString(type, FamilyFields.sSystemVoltage_SharedParameter);

                    try
                    {
                        DMSharedParameterClass thisSharedParameterClass = new DMSharedParameterClass(familyInstance, sSharedParameterText);
                        return thisSharedParameterClass.DialogDisplay;

                    }
                    catch
                    {
                        // If the shared parameter cannot be resolved on this instance, the raw
                        // stored parameter text is shown instead.
                        return sSharedParameterText;
                    }

                }
                else
                {


                    // Any option other than custom or shared parameter shows the voltage
                    // VoltageDrop reports for the project, with up to four decimals.
                    return VoltageDrop.GetSystemVoltageFromProject(familyInstance).ToString("#.####");

                }
            }
            else
                return "";
        }
        // for detailing gui combobox
        private string GetSystemVoltageSharedParamFromInstance(PanelListItem pli)
        {
            // Returns the stored shared-parameter name for the panel, which may be empty. A null
            // item returns sUseProjectOptions instead.
            if (pli == null) return sUseProjectOptions;
            DMElementInfo infoPanel = GetPanelInfo(pli);
            string savedSharedParamText = infoPanel.GetString(PanelFields.sSystemVoltage_SharedParameter);

            return savedSharedParamText;
        }

        private string GetSystemVoltagePulldownItemFromInstance( PanelListItem pli)
        {
            if (pli == null) return sUseProjectOptions;
            DMElementInfo infoPanel = GetPanelInfo(pli);

            // A missing code reads as -1. Codes map as follows: -1 gives "Default", 4 gives
            // project options, 3 gives the shared parameter, and any other code gives "Custom".
            int iSystemVoltageType = infoPanel.GetInt(PanelFields.iSystemVoltage, -1);
            if (iSystemVoltageType == -1)
            {
                return "Default";
            }
            else if (iSystemVoltageType == 4)
            {
                return sUseProjectOptions;
            }
            else if (iSystemVoltageType == 3)
            {
                return FamilyOptions.sSharedParameter_UseParameter;
            }
            else
            {
                return "Custom";
            }
        }

        /// <summary>
        /// Reads the family type's stored custom voltage with up to four decimals. A null item
        /// gives an empty string.
        /// </summary>
        private string GetSystemVoltageFromFamily(PanelListItem pli)
        {
            if (pli == null) return "";
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            int type = GetFamilyType(pli, infoFamily);
            return infoFamily.GetDouble(type, FamilyFields.dSystemVoltage).ToString("0.####");
        }

        /// <summary>
        /// Reads the panel's own stored voltage with up to four decimals. A null item gives an
        /// empty string.
        /// </summary>
        private string GetSystemVoltageFromInstance(PanelListItem pli)
        {
            if (pli == null) return "";
            DMElementInfo info = GetPanelInfo(pli);
            return info.GetDouble(PanelFields.dSystemVoltage).ToString("0.####");
        }
        /// <summary>
        /// Rebuilds the system voltage list, selection, text and shared-parameter display for the
        /// current selection. It returns without work when nothing is selected or a refresh is
        /// already running, so property setters it triggers cannot re-enter it.
        /// </summary>
        private void RefreshSystemVoltages()
        {
            if (this.SelectedPanels.IsNullOrEmpty()) return;
            if (IgnoreSave_UpdatingField) return;
            IgnoreSave_UpdatingField = true;

            try 
            { 
                // The collection is cleared and refilled in place rather than replaced.
                _systemVoltageItemSource.Clear();
                var familyDefault = GetSystemVoltageDisplayItemFromFamily(FirstSelectedPanelListItem);
                if (!SelectedPanels.All(x => GetSystemVoltageDisplayItemFromFamily(x) == familyDefault))
                {
                    familyDefault = EditMultiUtil.Varies;
                }
                familyDefault = ElementInfo.DMFamily.FamilyDefault(familyDefault);
                _systemVoltageItemSource.Add(familyDefault);
                _systemVoltageItemSource.Add(sUseProjectOptions);
                _systemVoltageItemSource.Add(FamilyOptions.sSharedParameter_UseParameter);
                _systemVoltageItemSource.Add("Custom");

                // The selection uses the pulldown code of each panel. Any disagreement selects
                // Varies and puts it at index 0.
                var selectedItem = GetSystemVoltagePulldownItemFromInstance(FirstSelectedPanelListItem);
                if (!SelectedPanels.All(x => GetSystemVoltagePulldownItemFromInstance(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    _systemVoltageItemSource.Insert(0, EditMultiUtil.Varies);
                }

                // "Default" resolves to index 0, which is the family-default label because Varies
                // was not inserted on this path.
                if (selectedItem == "Default")
                {
                    selectedItem = _systemVoltageItemSource[0];
                }
                // With the flag set, the setter still saves the choice and updates visibility, but
                // skips clearing the shared parameter and moving focus.
                SystemVoltageSelectedItem = selectedItem;

                SystemVoltageTextIsVisible = false;
                if (selectedItem == "Custom")
                {
                    SystemVoltageTextIsVisible = true;
                    SystemVoltageSharedParamIsVisible = false;
                    // Voltage text is loaded only for "Custom". Other choices leave
                    // SystemVoltageText as it was.
                    var systemVoltage = GetSystemVoltageFromInstance(FirstSelectedPanelListItem);
                    if (!SelectedPanels.All(x => GetSystemVoltageFromInstance(x) == systemVoltage))
                    {
                        systemVoltage = EditMultiUtil.Varies;
                    }
                    SystemVoltageText = systemVoltage;
                }
                else if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
                {
                    SystemVoltageTextIsVisible = false;
                    SystemVoltageSharedParamIsVisible = true;
                    var paramName = GetSystemVoltageSharedParamFromInstance(FirstSelectedPanelListItem);

                    // When the first panel has no parameter saved, the shared parameter display
                    // is cleared.
                    if (string.IsNullOrEmpty(paramName))
                    {
                        _systemVoltageSharedParameterClassObject = null;
                        RaisePropertyChanged("SystemVoltageSharedParameterText");
                        // Returning here still runs the finally block, so the flag is cleared.
                        return;
                    }

                    // A real parameter object is built only when all panels store the same name.
                    // Otherwise a Varies placeholder is shown.
                    if (SelectedPanels.All(x => GetSystemVoltageSharedParamFromInstance(x) == paramName))
                    {
                        _systemVoltageSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, paramName);
                        RaisePropertyChanged("SystemVoltageSharedParameterText");
                    }
                    else
                    {
                        DMSharedParameterClass variesSharedParameter = new DMSharedParameterClass()
                        {
                            Name = EditMultiUtil.Varies
                        };
                        variesSharedParameter.SetValueToVaries();
                        _systemVoltageSharedParameterClassObject = variesSharedParameter;
                        RaisePropertyChanged("SystemVoltageSharedParameterText");
                    }
                }
            }
            finally
            {

            // Clearing the flag in finally keeps later saves working even if building a parameter
            // object throws.
            IgnoreSave_UpdatingField = false;
            }
        }

        private string _systemVoltageText { get; set; }
        public string SystemVoltageText
        {
            get
            {
                return _systemVoltageText;
            }
            set
            {
                // An unchanged value is raised again, so the box shows the stripped text, but it
                // is not saved. Only a changed value is stored and handed to SaveField.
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


        /// <summary>
        /// Registers the panel's pulldown label, possibly "Default", as the initial state for
        /// SystemVoltageSave.
        /// </summary>
        private void SystemVoltageInitValue(PanelListItem pli)
        {
            string selectedItem = GetSystemVoltagePulldownItemFromInstance(pli);
            InitPanelState_Add(pli.fi, SystemVoltageSave, selectedItem);
        }

        private void SystemVoltageSave(PanelListItem pli, string value)
        {
            // Converts the label to a code: "Custom" to 0, shared parameter to 3, project options
            // to 4, and anything else to -1.
            int iSystemVoltage = -1;
            if (value == "Custom")
            {
                iSystemVoltage = 0;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                iSystemVoltage = 3;
            }
            else if (value == sUseProjectOptions)
            {
                iSystemVoltage = 4;
            }
            DMElementInfo info = GetPanelInfo(pli);
            info.SetInt(PanelFields.iSystemVoltage, iSystemVoltage);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        private void SystemVoltageTextInitValue(PanelListItem pli)
        {
            // Registers the panel's stored voltage text as the initial state for
            // SystemVoltageTextSave.
            string text = GetSystemVoltageFromInstance(pli);
            InitPanelState_Add(pli.fi, SystemVoltageTextSave, text);
        }

        private void SystemVoltageTextSave(PanelListItem pli, string value)
        {
            // An empty string saves nothing. Otherwise the absolute value is stored, so "-120" is
            // saved as 120.
            if (value == "") return;
            DMElementInfo info = GetPanelInfo(pli);
            info.SetDouble(PanelFields.dSystemVoltage, Math.Abs(DMUtil.atof(value)));
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        /// <summary>
        /// Stores the given name directly, unlike the battery save, which reads SaveString from a
        /// field. An empty string clears the stored parameter.
        /// </summary>
        private void SystemVoltageSharedParameterSave(PanelListItem pli, string value)
        {
            if (pli == null) return;
            DMElementInfo info = GetPanelInfo(pli);
            info.SetString(PanelFields.sSystemVoltage_SharedParameter, value);
            info.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        /// <summary>
        /// Shows an empty string while no parameter object is set, for example after the option is
        /// chosen but before a parameter is picked.
        /// </summary>
        public string SystemVoltageSharedParameterText
        {
            get
            {
                if (_systemVoltageSharedParameterClassObject == null) return "";

                return _systemVoltageSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// The command is created on first access and cached, so the binding always gets the same
        /// instance.
        /// </summary>
        public ICommand SystemVoltageSharedParameterCommand
        {
            get
            {
                if (_systemVoltageSharedParameterCommand == null)
                {
                    _systemVoltageSharedParameterCommand = new RelayCommand(param => SystemVoltageSharedParameter());
                }
                return _systemVoltageSharedParameterCommand;
            }
        }

        private void SystemVoltageSharedParameter()
        {
            try
            {
            // The current parameter's Name, not its SaveString, preselects the dialog here, and
            // the document comes from model.Doc.
            SelectSharedParamModel thisSelectSharedParamModel = new SelectSharedParamModel(model.Doc, FirstSelectedFamilyInstance, this._systemVoltageSharedParameterClassObject?.Name);
            SelectSharedParamViewModel thisSelectSharedParamViewModel = new SelectSharedParamViewModel(thisSelectSharedParamModel);
            SelectSharedParamView thisSelectSharedParamView = new SelectSharedParamView(thisSelectSharedParamViewModel);

            if (thisSelectSharedParamView.ShowDialog() == true)
            {
                this._systemVoltageSharedParameterClassObject = thisSelectSharedParamModel.SelectedParameter;
                RaisePropertyChanged("SystemVoltageSharedParameterText");
                // The saved value is the selected parameter's Name, which
                // SystemVoltageSharedParameterSave writes as is.
                SaveField(SystemVoltageSharedParameterSave, _systemVoltageSharedParameterClassObject.Name);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or showing the dialog, or from saving, is reported
                // in a message box instead of being thrown to the command caller.
                MessageBox.Show($"Error selecting shared parameter: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        #endregion

        //=======================================================
        // Visibility
        //=======================================================

        #region StartingVoltage

        private bool _startingVoltageTextIsVisible { get; set; }
        /// <summary>
        /// Raises its change notification on every set, so the view updates even when the value is
        /// unchanged.
        /// </summary>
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

        //Shared Parameter dockpanel hide or show
        private bool _startingVoltageSharedParamIsVisible { get; set; }

        #endregion
    }
}
