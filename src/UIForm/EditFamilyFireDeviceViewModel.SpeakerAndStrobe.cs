/*
 * Lets the user edit fire-device settings for every selected family type at once: the battery
 * safety factor shared parameter, whether the device is a speaker and its wattage, and whether it
 * is a strobe and its candela rating. Each combo list is built lazily from the stored family info.
 * A single selected value is shown when all selected types agree, otherwise EditMultiUtil.Varies
 * is shown, and IgnoreSave_UpdatingField is held while that sync runs. Public setters pass the new
 * value to SaveField with a per-type save callback that writes into the shared infoFamily field
 * and commits it. The speaker and strobe setters then recompute the Revit parameter on each
 * selected type.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;
using ZallaNix.UIForm.Custom;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase
    {
        #region Battery Safety Factor

        /// <summary>
        /// Visibility flag for the battery safety factor text; the setter always raises change
        /// notification, even when the value is the same.
        /// </summary>
        public bool BatterySafetyFactorTextIsVisible
        {
            get
            {
                return batterySafetyFactorTextIsVisible;
            }
            set
            {
                batterySafetyFactorTextIsVisible = value; RaisePropertyChanged("BatterySafetyFactorTextIsVisible");
            }
        }

        /// <summary>
        /// Parameter chosen in the picker dialog; it stays null until a pick succeeds, and the
        /// display text then falls back to an empty string.
        /// </summary>
        private DMSharedParameterClass batterySafetyFactorSharedParameterClassObject { get; set; }
        /// <summary>
        /// Read-only text for the view; it only refreshes when code raises its change notification,
        /// as the picker handler does after a pick.
        /// </summary>
        public string BatterySafetyFactorSharedParameterText
        {
            get
            {
                if (batterySafetyFactorSharedParameterClassObject == null) return "";
                else return batterySafetyFactorSharedParameterClassObject.DialogDisplay;
            }
        }

        /// <summary>
        /// Always enabled; there is no condition under which the picker button is disabled.
        /// </summary>
        public bool BatterySafetyFactorSharedParameterIsEnabled
        {
            get => true;
        }
        public ICommand BatterySafetyFactorSharedParameter_Click { get; set; }
        public void BatterySafetyFactorSharedParameter(object obj)
        {
            // batterySafetyFactorSharedParameterClassObject may still be null here, since nothing
            // shown here sets it before the first pick.
            var modelSelect = new SelectSharedParamModel(Model.Doc, batterySafetyFactorSharedParameterClassObject?.Name ?? "");
            // The view model and view wrap the same modelSelect instance, so the choice made in
            // the dialog is read back from modelSelect after it closes.
            var viewModelSelect = new SelectSharedParamViewModel(modelSelect);
            var viewSelect = new SelectSharedParamView(viewModelSelect);

            // ShowDialog returns a nullable bool; only an explicit true commits, so cancel (false)
            // and null both leave the stored parameter unchanged.
            if (viewSelect.ShowDialog() == true)
            {
                // Store the new object before raising the notification, so the text getter reads
                // the new DialogDisplay.
                batterySafetyFactorSharedParameterClassObject = modelSelect.SelectedParameter;
                RaisePropertyChanged("BatterySafetyFactorSharedParameterText");
                // The Name is passed as the value, but the save callback writes the object's
                // SaveString from the field instead.
                SaveField(BatterySafetyFactorSharedParameterSave, batterySafetyFactorSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Save callback run once for each selected type: it ignores its value argument and writes
        /// the current parameter's SaveString to this type's index. It commits with
        /// SaveDuringTransaction and then clears the shared infoFamily field.
        /// </summary>
        void BatterySafetyFactorSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetString(pli.ixFamilyType, FamilyFields.sBatterySafetyFactor_SharedParameter, batterySafetyFactorSharedParameterClassObject.SaveString);
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }

        #endregion

        #region Speaker Wattage

        /// <summary>
        /// Shown only for device families, following IsDevice.
        /// </summary>
        public bool IsSpeakerIsVisible
        {
            get => IsDevice;
        }

        /// <summary>
        /// Built once and cached; because the builder returns null when nothing is selected, the
        /// cache stays empty in that case and the list is rebuilt on the next read.
        /// </summary>
        public List<string> IsSpeakerItemSource
        {
            get
            {
                if (isSpeakerItemSource == null)
                {
                    isSpeakerItemSource = GetIsSpeakerItemSource();
                }
                return isSpeakerItemSource;
            }
        }

        /// <summary>
        /// Builds the Yes/No list and syncs the selected item with the stored flags of all selected
        /// types.
        /// </summary>
        private List<string> GetIsSpeakerItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;

            // Raised while the field is synced from stored data; the focus setters in this file
            // return early while it is set.
            IgnoreSave_UpdatingField = true;
            var r = new List<string>() { "Yes", "No" };

            string selectedItem = GetIsSpeakerFromInfo(FirstSelectedPanelListItem);
            // Example: three types stored Yes, Yes, No differ from the first, so the selection
            // becomes Varies and the list becomes Varies, Yes, No.
            if (!SelectedFamilyTypes.All(x => GetIsSpeakerFromInfo(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                r.Insert(0, EditMultiUtil.Varies);
            }

            // Writes the backing field directly instead of going through the setter, so syncing
            // the display never saves or updates parameters.
            _isSpeakerSelectedItem = selectedItem;
            RaisePropertyChanged("IsSpeakerSelectedItem");

            IgnoreSave_UpdatingField = false;

            return r;
        }

        public string IsSpeakerSelectedItem
        {
            get => _isSpeakerSelectedItem;
            set => SetIsSpeakerSelectedItem(value);
        }

        /// <summary>
        /// Order matters: the value is saved to every selected type first, then visibility is
        /// re-evaluated from the stored flags, then the speaker power parameter is recomputed from
        /// the same stored data.
        /// </summary>
        private void SetIsSpeakerSelectedItem(string value)
        {
            _isSpeakerSelectedItem = value;
            SaveField(IsSpeakerSave, value);
            RaisePropertyChanged("IsSpeakerSelectedItem");
            // SpeakerWattageIsVisible reads iSpeaker from infoFamily, so it is raised only after
            // SaveField has written the new flag.
            RaisePropertyChanged("SpeakerWattageIsVisible");

            UpdateSpeakerWattageParam();
        }

        /// <summary>
        /// Records the type's current Yes/No as its initial state together with the save callback
        /// that applies it.
        /// </summary>
        private void IsSpeakerInitValue(PanelListItem pli)
        {
            string strIsSpeaker = GetIsSpeakerFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, IsSpeakerSave, strIsSpeaker);
        }

        /// <summary>
        /// Any value other than exactly "Yes" is stored as iNo.
        /// </summary>
        private void IsSpeakerSave(PanelListItem pli, string value)
        {
            int isSpeaker = FamilyFields.Values.iNo;
            if (value == "Yes")
            {
                isSpeaker = FamilyFields.Values.iYes;
            }

            infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iSpeaker, isSpeaker);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;

        }

        /// <summary>
        /// Only iNo maps to "No"; every other stored integer, including values that are neither iNo
        /// nor iYes, displays as "Yes".
        /// </summary>
        private string GetIsSpeakerFromInfo(PanelListItem pli)
        {
            int isSpeaker = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSpeaker);
            if (isSpeaker == FamilyFields.Values.iNo)
            {
                return "No";
            }
            return "Yes";
        }

        /// <summary>
        /// True only when every selected type stores exactly iYes, so a type whose stored value is
        /// neither iNo nor iYes shows "Yes" in the combo yet hides the wattage row. With no
        /// selection, All returns true and the result follows IsDevice alone.
        /// </summary>
        public bool SpeakerWattageIsVisible
        {
            get
            {
                return (IsDevice && SelectedFamilyTypes.All(x => infoFamily.GetInt(x.ixFamilyType, FamilyFields.iSpeaker) == FamilyFields.Values.iYes));
            }
        }

        public bool speakerWattageTextIsEnabled { get; set; }
        /// <summary>
        /// Enable flag for the custom wattage text box; the setter always notifies, so the view
        /// stays in step with GetSpeakerWattageItemSource and the selection setter.
        /// </summary>
        public bool SpeakerWattageTextIsEnabled
        {
            get => speakerWattageTextIsEnabled;
            set
            {
                speakerWattageTextIsEnabled = value;
                RaisePropertyChanged("SpeakerWattageTextIsEnabled");
            }
        }

        private bool speakerWattageTextIsFocused { get; set; }
        /// <summary>
        /// Ignored during a sync. If the requested value equals the current one, the flag is first
        /// flipped and notified, then set back and notified again, so asking for focus twice in a
        /// row still sends a change the binding can react to.
        /// </summary>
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

        /// <summary>
        /// Always enabled, like the other picker controls here.
        /// </summary>
        public bool SpeakerWattageComboBoxIsEnabled
        {
            get => true;
        }

        /// <summary>
        /// Maps the stored wattage index to its combo text; any index not listed, including
        /// iCustom, falls through to "Custom".
        /// </summary>
        private string GetSpeakerWattageFromInfo(PanelListItem pli)
        {
            int index = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSpeakerWattage);

            if (index == FamilyFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            else if (index == FamilyFields.Values.iSpeaker_eighthW) return "1/8";
            else if (index == FamilyFields.Values.iSpeaker_quarterW) return "1/4";
            else if (index == FamilyFields.Values.iSpeaker_halfW) return "1/2";
            else if (index == FamilyFields.Values.iSpeaker_1W) return "1";
            else if (index == FamilyFields.Values.iSpeaker_2W) return "2";
            else return "Custom";
        }

        /// <summary>
        /// Formats with "0.##", so 0.125 becomes "0.13" and 2.0 becomes "2"; comparisons between
        /// types use these rounded strings.
        /// </summary>
        private string GetSpeakerWattageWattsFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dSpeakerWattage).ToString("0.##");
        }

        /// <summary>
        /// Cached once built; an empty selection yields an empty non-null list, which is cached
        /// too.
        /// </summary>
        public List<string> SpeakerWattageItemSource
        {
            get
            {
                if (speakerWattageItemSource == null)
                {
                    speakerWattageItemSource = GetSpeakerWattageItemSource();
                }
                return speakerWattageItemSource;
            }
        }

        /// <summary>
        /// List order: the standard wattages, then the use-shared-parameter option, then "Custom",
        /// with Varies placed first when the types disagree.
        /// </summary>
        private List<string> GetSpeakerWattageItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return new List<string>();

            IgnoreSave_UpdatingField = true;
            var r = new List<string>(FamilyOptions.sSpeaker_wattages);
            r.Add(FamilyOptions.sSharedParameter_UseParameter);
            r.Add("Custom");

            string selectedItem = GetSpeakerWattageFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetSpeakerWattageFromInfo(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                r.Insert(0, EditMultiUtil.Varies);
            }

            // Set through the backing field, so no save or parameter update happens while syncing.
            speakerWattageSelectedItem = selectedItem;
            RaisePropertyChanged("SpeakerWattageSelectedItem");

            // Reset both the text and shared-parameter panels; only the Custom or shared-parameter
            // branch below turns one back on, so Varies or a preset leaves both hidden.
            SpeakerWattageTextIsVisible = false;
            SpeakerWattageTextIsEnabled = false;
            SpeakerWattageSharedParameterIsVisible = false;
            if (selectedItem == "Custom")
            {
                SpeakerWattageTextIsVisible = true;
                SpeakerWattageTextIsEnabled = true;
                SpeakerWattageSharedParameterIsVisible = false;
                
                string speakerWattage = GetSpeakerWattageWattsFromInfo(FirstSelectedPanelListItem);
                // Custom values are compared as formatted text, so 0.501 and 0.499 both read "0.5"
                // and count as equal, while 0.5 and 0.75 give Varies.
                if (!SelectedFamilyTypes.All(x => GetSpeakerWattageWattsFromInfo(x) == speakerWattage))
                {
                    speakerWattage = EditMultiUtil.Varies;
                }
                // Assigned to the backing field so the text is not stripped or saved during sync.
                speakerWattageText = speakerWattage;
                RaisePropertyChanged("SpeakerWattageText");
            }

            if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
            {
                SpeakerWattageTextIsVisible = false;
                SpeakerWattageTextIsEnabled = false;
                SpeakerWattageSharedParameterIsVisible = true;
                string sharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sSpeakerWattage_SharedParameter);
                // When every type stores the same shared parameter string, one object is built
                // over all selected types; otherwise a placeholder named Varies is shown.
                if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, FamilyFields.sSpeakerWattage_SharedParameter) == sharedParameter))
                {
                    var dm = new DMSharedParameterClass.ParameterClass();
                    var lsList = SelectedFamilyTypes.Select(x => x.type).ToList();

                    dm.doc = Model.Doc;
                    dm.savedSharedParameterString = sharedParameter;
                    dm.typeList = lsList;
                    speakerWattageSharedParameterClassObject = new DMSharedParameterClass(dm);
                    RaisePropertyChanged("SpeakerWattageSharedParameterText");
                }
                else
                {
                    speakerWattageSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                    // The placeholder's value is set to Varies so its DialogDisplay shows the
                    // mixed state rather than a real parameter.
                    speakerWattageSharedParameterClassObject.SetValueToVaries();
                    RaisePropertyChanged("SpeakerWattageSharedParameterText");
                }
            }

            IgnoreSave_UpdatingField = false;

            return r;
        }

        private string speakerWattageText { get; set; }
        public string SpeakerWattageText
        {
            get => speakerWattageText;
            set => SetSpeakerWattageText(value);
        }

        /// <summary>
        /// The input is reduced to a positive number first; the cleaned text is what gets saved,
        /// shown and used in the recalculation.
        /// </summary>
        private void SetSpeakerWattageText(string value)
        {
            value = DMUtil.StripToPositiveNumber(value);
            speakerWattageText = value;
            SaveField(SpeakerWattageTextSave, value);
            RaisePropertyChanged("SpeakerWattageText");

            UpdateSpeakerWattageParam();
        }

        private string speakerWattageSelectedItem { get; set; }
        public string SpeakerWattageSelectedItem
        {
            get => speakerWattageSelectedItem;
            set => SetSpeakerWattageSelectedItem(value);
        }

        /// <summary>
        /// Saves first, then switches which input is visible, then notifies and recomputes power,
        /// so the recalculation sees the new stored index.
        /// </summary>
        private void SetSpeakerWattageSelectedItem(string value)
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
                // Goes through the focus setter, whose toggle makes sure the view receives a
                // change even if focus was already requested.
                SpeakerWattageTextIsFocused = true;
            }
            else
            {
                SpeakerWattageTextIsVisible = false;
                SpeakerWattageTextIsEnabled = false;
                SpeakerWattageSharedParameterIsVisible = false;
            }
            RaisePropertyChanged("SpeakerWattageSelectedItem");

            UpdateSpeakerWattageParam();
        }

        /// <summary>
        /// For each selected type, works out the speaker power in watts from stored data: 0 unless
        /// iSpeaker is iYes. A custom index reads the stored double, the shared-parameter index
        /// parses the parameter's value with atof, and a preset index maps to its fixed wattage.
        /// Because it reads infoFamily, callers run it after SaveField has stored the new value.
        /// </summary>
        private void UpdateSpeakerWattageParam()
        {
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                double val = 0;
                int isSpeaker = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSpeaker);
                if (isSpeaker == FamilyFields.Values.iNo || isSpeaker == FamilyFields.Values.iYes)
                {
                    if (isSpeaker == FamilyFields.Values.iYes)
                    {
                        int wattage = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iSpeakerWattage);

                        // Example: index iCustom with dSpeakerWattage 0.75 gives val 0.75 before
                        // the unit conversion.
                        if (wattage == FamilyFields.Values.iCustom)
                        {
                            val = infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dSpeakerWattage);
                        }
                        else if (wattage == FamilyFields.Values.iUseSharedParameter)
                        {
                            string saveString = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sSpeakerWattage_SharedParameter);
                            var dm = new DMSharedParameterClass.ParameterClass();
                            dm.doc = Model.Doc;
                            dm.savedSharedParameterString = saveString;
                            // Built for this single type, so each type gets its own parameter
                            // value rather than a shared one.
                            dm.typeList = new List<FamilyType>() { pli.type };
                            DMSharedParameterClass dsp = new DMSharedParameterClass(dm);                            
                            val = DMUtil.atof(dsp.Value);
                        }
                        else
                        {
                            // A preset index that matches none of these comparisons leaves val at
                            // 0.
                            if (wattage == FamilyFields.Values.iSpeaker_eighthW) val = 0.125;
                            if (wattage == FamilyFields.Values.iSpeaker_quarterW) val = 0.25;
                            if (wattage == FamilyFields.Values.iSpeaker_halfW) val = 0.5;
                            if (wattage == FamilyFields.Values.iSpeaker_1W) val = 1.0;
                            if (wattage == FamilyFields.Values.iSpeaker_2W) val = 2.0;
                        }
                    }
                }
                // Converts the watts to Revit internal units before writing, so a type that is not
                // a speaker is written as 0.
                val = UnitUtils.ConvertToInternalUnits(val, UnitTypeId.Watts);
                UpdateParam(pli, DMP.SYVAREN_SpeakerPower, val);
            }
        }

        /// <summary>
        /// Registers the type's current wattage choice, as combo text, for the selection save
        /// callback.
        /// </summary>
        private void SpeakerWattageInitValue(PanelListItem pli)
        {
            string strSpeaker = GetSpeakerWattageFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, SpeakerWattageSave, strSpeaker);
        }

        private void SpeakerWattageTextInitValue(PanelListItem pli)
        {
            double decSpeaker = infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dSpeakerWattage);
            // Uses the same "0.##" format as GetSpeakerWattageWattsFromInfo, so the initial text
            // matches what the view shows.
            InitFamilyTypeState_Add(pli.type, SpeakerWattageTextSave, decSpeaker.ToString("0.##"));
        }

        /// <summary>
        /// A null value returns before any write. Any string that is not a preset or the
        /// use-shared-parameter option, including "Custom", is stored as iCustom.
        /// </summary>
        private void SpeakerWattageSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            int candelaIndex = FamilyFields.Values.iCustom;
            if (value == "1/8") candelaIndex = FamilyFields.Values.iSpeaker_eighthW;
            if (value == "1/4") candelaIndex = FamilyFields.Values.iSpeaker_quarterW;
            if (value == "1/2") candelaIndex = FamilyFields.Values.iSpeaker_halfW;
            if (value == "1") candelaIndex = FamilyFields.Values.iSpeaker_1W;
            if (value == "2") candelaIndex = FamilyFields.Values.iSpeaker_2W;
            if (value == FamilyOptions.sSharedParameter_UseParameter) candelaIndex = FamilyFields.Values.iUseSharedParameter;


            infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iSpeakerWattage, candelaIndex);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;

        }

        /// <summary>
        /// A null value returns before any write. The absolute value of the parsed number is
        /// stored, so the saved wattage is never negative.
        /// </summary>
        private void SpeakerWattageTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo infoFamily = pli.InfoFamilyClassObject.Info;
            double candelaRating = System.Math.Abs(DMUtil.atof(value));
            this.infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dSpeakerWattage, candelaRating);

            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;

        }

        /// <summary>
        /// Visibility of the shared-parameter picker row; set by the item-source builder and the
        /// selection setter.
        /// </summary>
        private bool speakerWattageSharedParameterIsVisible { get; set; }
        public bool SpeakerWattageSharedParameterIsVisible
        {
            get
            {
                return speakerWattageSharedParameterIsVisible;
            }
            set
            {
                speakerWattageSharedParameterIsVisible = value; RaisePropertyChanged("SpeakerWattageSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Visibility of the custom wattage text box, switched together with the picker row so that
        /// at most one is on after each update.
        /// </summary>
        private bool speakerWattageTextIsVisible { get; set; }
        public bool SpeakerWattageTextIsVisible
        {
            get
            {
                return speakerWattageTextIsVisible;
            }
            set
            {
                speakerWattageTextIsVisible = value; RaisePropertyChanged("SpeakerWattageTextIsVisible");
            }
        }

        /// <summary>
        /// Set by the item-source builder in shared-parameter mode or by the picker, so it can hold
        /// the Varies placeholder.
        /// </summary>
        private DMSharedParameterClass speakerWattageSharedParameterClassObject { get; set; }
        public string SpeakerWattageSharedParameterText
        {
            get
            {
                if (speakerWattageSharedParameterClassObject == null) return "";
                else return speakerWattageSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool SpeakerWattageSharedParameterIsEnabled
        {
            get => true;
        }
        public ICommand SpeakerWattageSharedParameter_Click { get; set; }
        public void SpeakerWattageSharedParameter(object obj)
        {
            // Opens the picker preselected with the current parameter name. The shared-parameter
            // object may still be null when the item source was not built in shared-parameter
            // mode.
            var modelSelect = new SelectSharedParamModel(Model.Doc, speakerWattageSharedParameterClassObject?.Name ?? "");
            var viewModelSelect = new SelectSharedParamViewModel(modelSelect);
            var viewSelect = new SelectSharedParamView(viewModelSelect);

            // Only a confirmed pick saves; cancelling keeps the previous object and stored string.
            if (viewSelect.ShowDialog() == true)
            {
                speakerWattageSharedParameterClassObject = modelSelect.SelectedParameter;
                RaisePropertyChanged("SpeakerWattageSharedParameterText");
                // The save must come before the recalculation, because UpdateSpeakerWattageParam
                // reads the stored shared parameter string for each type.
                SaveField(SpeakerWattageSharedParameterSave, speakerWattageSharedParameterClassObject.Name);
                UpdateSpeakerWattageParam();
            }
        }

        /// <summary>
        /// Like the battery callback, this ignores value and writes the field's SaveString for each
        /// selected type, then commits and clears infoFamily.
        /// </summary>
        private void SpeakerWattageSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetString(pli.ixFamilyType, FamilyFields.sSpeakerWattage_SharedParameter, speakerWattageSharedParameterClassObject.SaveString);
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }

        #endregion

        #region Strobe Candela Rating

        /// <summary>
        /// Strobe controls follow the same device-only visibility as the speaker controls.
        /// </summary>
        public bool IsStrobeIsVisible
        {
            get => IsDevice;
        }

        /// <summary>
        /// Cached like the speaker list; an empty selection returns null, so the list is rebuilt on
        /// the next read.
        /// </summary>
        public List<string> IsStrobeItemSource
        {
            get
            {
                if (isStrobeItemSource == null)
                {
                    isStrobeItemSource = GetIsStrobeItemSource();
                }
                return isStrobeItemSource;
            }
        }

        /// <summary>
        /// Yes/No builder for the strobe flag, using the same Varies rule as the speaker builder.
        /// </summary>
        private List<string> GetIsStrobeItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return null;

            IgnoreSave_UpdatingField = true;
            var r = new List<string>() { "Yes", "No" };

            string selectedItem = GetIsStrobeFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetIsStrobeFromInfo(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                r.Insert(0, EditMultiUtil.Varies);
            }

            // Backing field set directly, so syncing the display neither saves nor updates the
            // candela parameter.
            _isStrobeSelectedItem = selectedItem;
            RaisePropertyChanged("IsStrobeSelectedItem");

            IgnoreSave_UpdatingField = false;

            return r;
        }

        public string IsStrobeSelectedItem
        {
            get => _isStrobeSelectedItem;
            set => SetIsStrobeSelectedItem(value);
        }

        /// <summary>
        /// Saves the flag to every selected type before raising StrobeCandelaRatingIsVisible, which
        /// reads those stored flags, and then recomputes the candela parameter.
        /// </summary>
        private void SetIsStrobeSelectedItem(string value)
        {
            _isStrobeSelectedItem = value;
            SaveField(IsStrobeSave, value);
            RaisePropertyChanged("IsStrobeSelectedItem");
            RaisePropertyChanged("StrobeCandelaRatingIsVisible");

            UpdateStrobeCandelaRatingParam();
        }

        private void IsStrobeInitValue(PanelListItem pli)
        {
            string strIsStrobe = GetIsStrobeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, IsStrobeSave, strIsStrobe);
        }

        /// <summary>
        /// Any value other than exactly "Yes" is stored as iNo for the strobe flag.
        /// </summary>
        private void IsStrobeSave(PanelListItem pli, string value)
        {
            int isStrobe = FamilyFields.Values.iNo;
            if (value == "Yes")
            {
                isStrobe = FamilyFields.Values.iYes;
            }

            infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iStrobe, isStrobe);

            infoFamily.SaveDuringTransaction();
            infoFamily = null;

        }

        /// <summary>
        /// Only iNo displays as "No"; any other stored integer displays as "Yes".
        /// </summary>
        private string GetIsStrobeFromInfo(PanelListItem pli)
        {
            int isStrobe = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iStrobe);
            if (isStrobe == FamilyFields.Values.iNo)
            {
                return "No";
            }
            return "Yes";
        }

        /// <summary>
        /// True only when every selected type stores exactly iYes for iStrobe; an empty selection
        /// leaves only the IsDevice check.
        /// </summary>
        public bool StrobeCandelaRatingIsVisible
        {
            get
            {
                return (IsDevice && SelectedFamilyTypes.All(x => infoFamily.GetInt(x.ixFamilyType, FamilyFields.iStrobe) == FamilyFields.Values.iYes));
            }
        }

        public bool strobeCandelaRatingTextIsEnabled { get; set; }
        /// <summary>
        /// The setter always notifies, keeping the text box enable state in step with the builder
        /// and the selection setter.
        /// </summary>
        public bool StrobeCandelaRatingTextIsEnabled
        {
            get => strobeCandelaRatingTextIsEnabled;
            set
            {
                strobeCandelaRatingTextIsEnabled = value;
                RaisePropertyChanged("StrobeCandelaRatingTextIsEnabled");
            }
        }

        private bool strobeCandelaRatingTextIsFocused { get; set; }
        /// <summary>
        /// Ignored during a sync; an equal value is flipped and notified before being restored, so
        /// repeated focus requests still reach the view.
        /// </summary>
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
        /// Maps the stored candela index to its combo text; unmatched indexes, including iCustom,
        /// become "Custom".
        /// </summary>
        private string GetStrobeCandelaRatingFromInfo(PanelListItem pli)
        {
            int index = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iStrobeCandelaRating);

            if (index == FamilyFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            else if (index == FamilyFields.Values.iStrobe_15) return "15";
            else if (index == FamilyFields.Values.iStrobe_30) return "30";
            else if (index == FamilyFields.Values.iStrobe_60) return "60";
            else if (index == FamilyFields.Values.iStrobe_75) return "75";
            else if (index == FamilyFields.Values.iStrobe_95) return "95";
            else if (index == FamilyFields.Values.iStrobe_110) return "110";
            else if (index == FamilyFields.Values.iStrobe_115) return "115";
            else if (index == FamilyFields.Values.iStrobe_135) return "135";
            else if (index == FamilyFields.Values.iStrobe_150) return "150";
            else if (index == FamilyFields.Values.iStrobe_177) return "177";
            else if (index == FamilyFields.Values.iStrobe_185) return "185";
            else return "Custom";
        }

        /// <summary>
        /// Rounded to two decimals with "0.##", and these strings are compared when checking
        /// whether the selected types agree.
        /// </summary>
        private string GetStrobeCandelaRatingCandelasFromInfo(PanelListItem pli)
        {
            return infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dStrobeCandelaRating).ToString("0.##");
        }

        /// <summary>
        /// Cached after the first build; an empty selection caches an empty list.
        /// </summary>
        public List<string> StrobeCandelaRatingItemSource
        {
            get
            {
                if (strobeCandelaRatingItemSource == null)
                {
                    strobeCandelaRatingItemSource = GetStrobeCandelaRatingItemSource();
                }
                return strobeCandelaRatingItemSource;
            }
        }

        /// <summary>
        /// List order: standard ratings, then the use-shared-parameter option, then "Custom", with
        /// Varies in front when the selected types disagree.
        /// </summary>
        private List<string> GetStrobeCandelaRatingItemSource()
        {
            if (SelectedFamilyTypes.Count == 0) return new List<string>();

            IgnoreSave_UpdatingField = true;
            var r = new List<string>(FamilyOptions.sStrobe_ratings);
            r.Add(FamilyOptions.sSharedParameter_UseParameter);
            r.Add("Custom");

            string selectedItem = GetStrobeCandelaRatingFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetStrobeCandelaRatingFromInfo(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                r.Insert(0, EditMultiUtil.Varies);
            }

            strobeCandelaRatingSelectedItem = selectedItem;
            RaisePropertyChanged("StrobeCandelaRatingSelectedItem");

            // Both inputs are hidden first; only a Custom or shared-parameter selection shows one
            // again.
            StrobeCandelaRatingTextIsVisible = false;
            StrobeCandelaRatingTextIsEnabled = false;
            StrobeCandelaRatingSharedParameterIsVisible = false;
            if (selectedItem == "Custom")
            {
                StrobeCandelaRatingTextIsVisible = true;
                StrobeCandelaRatingTextIsEnabled = true;
                StrobeCandelaRatingSharedParameterIsVisible = false;

                string strobeCandelaRating = GetStrobeCandelaRatingCandelasFromInfo(FirstSelectedPanelListItem);
                // Example: stored ratings 15 and 15 give the text "15", while 15 and 30 give
                // Varies.
                if (!SelectedFamilyTypes.All(x => GetStrobeCandelaRatingCandelasFromInfo(x) == strobeCandelaRating))
                {
                    strobeCandelaRating = EditMultiUtil.Varies;
                }
                // Assigned to the backing field, so the synced text skips stripping, saving and
                // recalculation.
                strobeCandelaRatingText = strobeCandelaRating;
                RaisePropertyChanged("StrobeCandelaRatingText");
            }

            if (selectedItem == FamilyOptions.sSharedParameter_UseParameter)
            {
                StrobeCandelaRatingTextIsVisible = false;
                StrobeCandelaRatingTextIsEnabled = false;
                StrobeCandelaRatingSharedParameterIsVisible = true;
                string sharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sStrobeCandelaRating_SharedParameter);
                // Matching shared parameter strings on all types give one object over all the
                // types; otherwise a Varies placeholder is shown.
                if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, FamilyFields.sStrobeCandelaRating_SharedParameter) == sharedParameter))
                {
                    var dm = new DMSharedParameterClass.ParameterClass();
                    var lsList = SelectedFamilyTypes.Select(x => x.type).ToList();

                    dm.doc = Model.Doc;
                    dm.savedSharedParameterString = sharedParameter;
                    dm.typeList = lsList;
                    strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass(dm);
                    RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                }
                else
                {
                    strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                    strobeCandelaRatingSharedParameterClassObject.SetValueToVaries();
                    RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                }
            }

            IgnoreSave_UpdatingField = false;

            return r;
        }

        private string strobeCandelaRatingText { get; set; }
        public string StrobeCandelaRatingText
        {
            get => strobeCandelaRatingText;
            set => SetStrobeCandelaRatingText(value);
        }

        /// <summary>
        /// The text is stripped to a positive number, then stored, saved to each type, notified,
        /// and used to recompute the candela parameter.
        /// </summary>
        private void SetStrobeCandelaRatingText(string value)
        {
            value = DMUtil.StripToPositiveNumber(value);
            strobeCandelaRatingText = value;
            SaveField(StrobeCandelaRatingTextSave, value);
            RaisePropertyChanged("StrobeCandelaRatingText");

            UpdateStrobeCandelaRatingParam();
        }

        private string strobeCandelaRatingSelectedItem { get; set; }
        public string StrobeCandelaRatingSelectedItem
        {
            get => strobeCandelaRatingSelectedItem;
            set => SetStrobeCandelaRatingSelectedItem(value);
        }

        /// <summary>
        /// Saves the choice before switching inputs and recalculating, so the recalculation reads
        /// the new stored index.
        /// </summary>
        private void SetStrobeCandelaRatingSelectedItem(string value)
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
                // Goes through the focus setter's toggle so the text box is focused even if focus
                // was already requested.
                StrobeCandelaRatingTextIsFocused = true;
            }
            else
            {
                StrobeCandelaRatingTextIsVisible = false;
                StrobeCandelaRatingTextIsEnabled = false;
                StrobeCandelaRatingSharedParameterIsVisible = false;
            }
            RaisePropertyChanged("StrobeCandelaRatingSelectedItem");

            UpdateStrobeCandelaRatingParam();
        }


        #endregion

    }

}
