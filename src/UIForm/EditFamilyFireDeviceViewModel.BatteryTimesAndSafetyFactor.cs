/*
 * View-model bindings for three battery settings of the selected family types: standby time, alarm
 * time and battery safety factor. Each setting is either a typed number or a link to a shared
 * parameter. Each one follows the same cycle. A lazily built combo list reads the stored mode of
 * every selected type and collapses to Varies when they disagree, and it also primes the selected
 * item, the number text or the shared-parameter object. Setters pass a per-type writer to
 * SaveField, and the init methods register each type's starting value through
 * InitFamilyTypeState_Add. The writers store into the shared infoFamily store and call
 * SaveDuringTransaction.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Shared;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm {
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase {

        #region  ============================ В StandbyTime ================================
        /// <summary>
        /// Shows or hides the number text box for standby time. The setter raises a change
        /// notification on every assignment, even when the value is unchanged.
        /// </summary>
        public bool StandbyTimeTextIsVisible {
            get { return standbyTimeTextIsVisible; }
            set {
                standbyTimeTextIsVisible = value;
                RaisePropertyChanged(nameof(StandbyTimeTextIsVisible));
            }
        }
        /// <summary>
        /// Backing value for StandbyTimeTextIsVisible. Assign the public property instead, so that
        /// the view is notified.
        /// </summary>
        private bool standbyTimeTextIsVisible { get; set; }

        /// <summary>
        /// Builds the mode choices for the standby-time combo box and primes the bound state at the
        /// same time. It sets the selected item, the panel visibility, and either the number text
        /// or the shared-parameter object. With no selected family types it returns an empty list
        /// and touches nothing else. Example: if three selected types store UseParameter,
        /// UseParameter and StandardInput, the result is Varies. The list becomes Varies,
        /// StandardInput, UseParameter, and both panels are hidden.
        /// </summary>
        private List<string> GetStandbyTimeItemSource() {
            if (SelectedFamilyTypes.Count == 0) return new List<string>();
            // The flag stays set while the fields below are primed from stored data. The focus
            // setters in this class return early while it is set.
            IgnoreSave_UpdatingField = true;
            var source = new List<string>() { FamilyOptions.sSharedParameter_StandardInput, FamilyOptions.sSharedParameter_UseParameter };
            var result = GetStandbyTimeFromInfo(FirstSelectedPanelListItem);
            // Every selected type is compared with the first one, so a single disagreement is
            // enough to make the result Varies. Varies goes to the front of the list so it shows
            // as the first choice.
            if (!SelectedFamilyTypes.All(x => GetStandbyTimeFromInfo(x) == result)) {
                result = EditMultiUtil.Varies;
                source.Insert(0, EditMultiUtil.Varies);
            }
            // Writes the backing field directly rather than through StandbyTimeSelectedItem. The
            // setter would call SaveField and move focus, and neither should happen while stored
            // values are only being loaded.
            standbyTimeSelectedItem = result;
            RaisePropertyChanged(nameof(StandbyTimeSelectedItem));
            if (result == EditMultiUtil.Varies) {
                standbyTimeSelectedItem = result;
                RaisePropertyChanged(nameof(StandbyTimeSelectedItem));
                StandbyTimeTextIsVisible = false;
                StandbyTimeSharedParameterIsVisible = false;
            }
            // In either case display the input, so we can show Varies
            if (result == FamilyOptions.sSharedParameter_StandardInput) {
                StandbyTimeTextIsVisible = true;
                StandbyTimeSharedParameterIsVisible = false;
                // The numbers are compared as formatted strings, so types whose values format
                // identically count as equal.
                var standbyTimeAmps = GetStandbyTimeAmpsFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetStandbyTimeAmpsFromInfo(x) == standbyTimeAmps)) {
                    standbyTimeAmps = EditMultiUtil.Varies;
                }
                // Bypasses SetStandbyTimeText, so the text Varies or a loaded number is shown
                // without passing through SaveField.
                standbyTimeText = standbyTimeAmps;
                RaisePropertyChanged(nameof(StandbyTimeText));
            }
            if (result == FamilyOptions.sSharedParameter_UseParameter) {
                StandbyTimeTextIsVisible = false;
                StandbyTimeSharedParameterIsVisible = true;
                // Reads the saved shared-parameter string of the first selected type. A real
                // parameter object is built only when every selected type stores exactly the same
                // string.
                var standbyTime_SharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sStandbyTime_SharedParameter);
                if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, FamilyFields.sStandbyTime_SharedParameter) == standbyTime_SharedParameter)) {
                    // The parameter object is built from the current document, the saved string
                    // and the Revit type of every selected item.
                    var parameterClass = new DMSharedParameterClass.ParameterClass();
                    var family_Types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    parameterClass.doc = Model.Doc;
                    parameterClass.savedSharedParameterString = standbyTime_SharedParameter;
                    parameterClass.typeList = family_Types;
                    standbyTimeSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
                    RaisePropertyChanged(nameof(StandbyTimeSharedParameterText));
                } else {
                    // A placeholder object named Varies stands in when the types link to different
                    // shared parameters. This gives the display text something to show.
                    var dMSharedParameterClass = new DMSharedParameterClass();
                    dMSharedParameterClass.Name = EditMultiUtil.Varies;
                    dMSharedParameterClass.SetValueToVaries();
                    standbyTimeSharedParameterClassObject = dMSharedParameterClass;
                    RaisePropertyChanged(nameof(StandbyTimeSharedParameterText));
                }
            }
            IgnoreSave_UpdatingField = false;
            return source;
        }
        private string standbyTimeText { get; set; }
        public string StandbyTimeText {
            get { return standbyTimeText; }
            set { SetStandbyTimeText(value); }
        }
        /// <summary>
        /// Null or empty input is ignored. Clearing the box keeps the previous text and saves
        /// nothing.
        /// </summary>
        private void SetStandbyTimeText(string value) {
            if (String.IsNullOrEmpty(value)) return;
            standbyTimeText = value;
            // SaveField receives StandbyTimeTextSave as the per-type writer. That writer stores
            // the absolute value of the parsed number.
            SaveField(StandbyTimeTextSave, value);
            RaisePropertyChanged(nameof(StandbyTimeText));
        }
        private string standbyTimeSelectedItem { get; set; }
        public string StandbyTimeSelectedItem {
            get { return standbyTimeSelectedItem; }
            set { SetStandbyTimeSelectedItem(value); }
        }
        /// <summary>
        /// Records the chosen mode through SaveField, then switches which input is shown.
        /// StandardInput also enables the text box and sets the focus flag so the user can type
        /// straight away. Any other value, such as Varies, hides both the text box and the
        /// shared-parameter display.
        /// </summary>
        private void SetStandbyTimeSelectedItem(string value) {
            standbyTimeSelectedItem = value;
            SaveField(StandbyTimeSave, value);
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                StandbyTimeTextIsVisible = false;
                StandbyTimeSharedParameterIsVisible = true;
            } else if (value == FamilyOptions.sSharedParameter_StandardInput) {
                StandbyTimeTextIsVisible = true;
                StandbyTimeSharedParameterIsVisible = false;
                StandbyTimeTextIsEnabled = true;
                RaisePropertyChanged(nameof(StandbyTimeTextIsEnabled));
                StandbyTimeTextIsFocused = true;
            } else {
                StandbyTimeTextIsVisible = false;
                StandbyTimeSharedParameterIsVisible = false;
            }
            RaisePropertyChanged(nameof(StandbyTimeSelectedItem));
        }
        /// <summary>
        /// Registers a type's current standby mode, as UseParameter or StandardInput, paired with
        /// the writer that would store it back.
        /// </summary>
        private void StandbyTimeInitValue(PanelListItem pli) {
            var value = GetStandbyTimeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, StandbyTimeSave, value);
        }
        /// <summary>
        /// Registers a type's stored standby number as text, using up to four decimals. For
        /// example, 2.5 becomes 2.5, 24.0 becomes 24, and 1.123456 becomes 1.1235.
        /// </summary>
        private void StandbyTimeTextInitValue(PanelListItem pli) {
            var value = infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dStandbyTime);
            InitFamilyTypeState_Add(pli.type, StandbyTimeTextSave, value.ToString("0.####"));
        }
        /// <summary>
        /// Writes the mode flag for one family type. Choosing UseParameter also zeroes the stored
        /// number. Any other non-null value reaching here is stored as standard input and leaves
        /// the number as it was.
        /// </summary>
        private void StandbyTimeSave(PanelListItem pli, string value) {
            if (value == null) return;
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iStandbyTime, FamilyFields.Values.iUseSharedParameter);
                infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dStandbyTime, 0.0);
            } else {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iStandbyTime, FamilyFields.Values.iStandardInput);
            }
            // Saves inside the running transaction, then clears the shared infoFamily reference.
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Stores the absolute value of the parsed text, so a parsed -1.25 is saved as 1.25. Null
        /// is skipped.
        /// </summary>
        private void StandbyTimeTextSave(PanelListItem pli, string value) {
            if (value == null) return;
            var infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dStandbyTime, Math.Abs(DMUtil.atof(value)));
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        public bool StandbyTimeSharedParameterIsVisible {
            get { return standbyTimeSharedParameterIsVisible; }
            set {
                standbyTimeSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(StandbyTimeSharedParameterIsVisible));
            }
        }
        private bool standbyTimeSharedParameterIsVisible { get; set; }

        private DMSharedParameterClass standbyTimeSharedParameterClassObject { get; set; }

        /// <summary>
        /// Text shown for the linked shared parameter. It is empty until an object has been loaded
        /// or picked.
        /// </summary>
        public string StandbyTimeSharedParameterText {
            get {
                if (standbyTimeSharedParameterClassObject == null) return "";
                return standbyTimeSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool StandbyTimeSharedParameterIsEnabled { get { return true; } }
        /// <summary>
        /// Command bound to the button that opens the shared-parameter picker. It is assigned
        /// outside this file.
        /// </summary>
        public System.Windows.Input.ICommand StandbyTimeSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared-parameter picker with the current parameter name, or an empty name when
        /// nothing is linked yet. Only a dialog result of true applies the pick. Cancel, where
        /// ShowDialog returns false or null, changes nothing.
        /// </summary>
        public void StandbyTimeSharedParameter(object obj) {
            var model = new SelectSharedParamModel(Model.Doc, standbyTimeSharedParameterClassObject?.Name ?? "");
            var viewModel = new SelectSharedParamViewModel(model);
            var view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog() == true) {
                standbyTimeSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(StandbyTimeSharedParameterText));
                // The name is passed as the value, but StandbyTimeSharedParameterSave writes the
                // SaveString of the object just picked.
                SaveField(StandbyTimeSharedParameterSave, standbyTimeSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Writes the SaveString of the current standby shared-parameter object to the given family
        /// type. The value argument is not read.
        /// </summary>
        private void StandbyTimeSharedParameterSave(PanelListItem pli, string value) {
            var infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetString(pli.ixFamilyType, FamilyFields.sStandbyTime_SharedParameter, standbyTimeSharedParameterClassObject.SaveString);
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion // StandbyTime

        #region  ============================ В AlarmTime ================================

        /// <summary>
        /// Alarm time is offered only when the item is not a device.
        /// </summary>
        public bool AlarmTimeIsVisible => !IsDevice;
        public bool AlarmTimeTextIsEnabled { get; set; }
        /// <summary>
        /// Focus request for the alarm-time text box. If the flag already holds the requested
        /// value, it is flipped and announced first. This way the view sees a real change and takes
        /// focus again. Requests are ignored while the item source is being built.
        /// </summary>
        public bool AlarmTimeTextIsFocused {
            get { return alarmTimeTextIsFocused; }
            set {
                if (IgnoreSave_UpdatingField) return;
                // The only way to reset the field is to trick it.
                if (alarmTimeTextIsFocused == value) {
                    alarmTimeTextIsFocused = !value;
                    RaisePropertyChanged(nameof(AlarmTimeTextIsFocused));
                }
                alarmTimeTextIsFocused = value;
                RaisePropertyChanged(nameof(AlarmTimeTextIsFocused));
            }
        }
        private bool alarmTimeTextIsFocused { get; set; }
        public bool AlarmTimeComboBoxIsEnabled { get { return true; } }
        /// <summary>
        /// Maps the stored alarm-time mode to a combo label. Any stored integer other than
        /// iUseSharedParameter reads as standard input.
        /// </summary>
        private string GetAlarmTimeFromInfo(PanelListItem pli) {
            var iAlarmTime = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iAlarmTime);
            if (iAlarmTime == FamilyFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Formats the stored alarm time with up to two decimals. Values such as 2.001 and 2.004
        /// both become 2, so they count as equal when the selected types are compared.
        /// </summary>
        private string GetAlarmTimeAmpsFromInfo(PanelListItem pli) {
            return infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dAlarmTime).ToString("0.##");
        }
        /// <summary>
        /// The list is built on first read and then cached. The first read therefore also primes
        /// the selected item, the text and the shared-parameter object.
        /// </summary>
        public List<string> AlarmTimeItemSource {
            get {
                if (_alarmTimeItemSource == null) {
                    _alarmTimeItemSource = GetAlarmTimeItemSource();
                }
                return _alarmTimeItemSource;
            }
        }
        /// <summary>
        /// Same procedure as the standby-time list, using the alarm-time fields. It collapses to
        /// Varies on any disagreement in mode, in formatted number or in saved shared-parameter
        /// string.
        /// </summary>
        private List<string> GetAlarmTimeItemSource() {
            if (SelectedFamilyTypes.Count == 0) return new List<string>();
            IgnoreSave_UpdatingField = true;
            var source = new List<string>() { FamilyOptions.sSharedParameter_StandardInput, FamilyOptions.sSharedParameter_UseParameter };
            var result = GetAlarmTimeFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetAlarmTimeFromInfo(x) == result)) {
                result = EditMultiUtil.Varies;
                source.Insert(0, EditMultiUtil.Varies);
            }
            alarmTimeSelectedItem = result;
            RaisePropertyChanged(nameof(AlarmTimeSelectedItem));
            if (result == EditMultiUtil.Varies) {
                alarmTimeSelectedItem = result;
                RaisePropertyChanged(nameof(AlarmTimeSelectedItem));
                AlarmTimeTextIsVisible = false;
                AlarmTimeSharedParameterIsVisible = false;
            }
            // In either case display the input, so we can show Varies
            if (result == FamilyOptions.sSharedParameter_StandardInput) {
                AlarmTimeTextIsVisible = true;
                AlarmTimeSharedParameterIsVisible = false;
                var alarmTimeAmps = GetAlarmTimeAmpsFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetAlarmTimeAmpsFromInfo(x) == alarmTimeAmps)) {
                    alarmTimeAmps = EditMultiUtil.Varies;
                }
                alarmTimeText = alarmTimeAmps;
                RaisePropertyChanged(nameof(AlarmTimeText));
            }
            if (result == FamilyOptions.sSharedParameter_UseParameter) {
                AlarmTimeTextIsVisible = false;
                AlarmTimeSharedParameterIsVisible = true;
                var alarmTime_SharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sAlarmTime_SharedParameter);
                if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, FamilyFields.sAlarmTime_SharedParameter) == alarmTime_SharedParameter)) {
                    var parameterClass = new DMSharedParameterClass.ParameterClass();
                    var family_Types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    parameterClass.doc = Model.Doc;
                    parameterClass.savedSharedParameterString = alarmTime_SharedParameter;
                    parameterClass.typeList = family_Types;
                    alarmTimeSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
                    RaisePropertyChanged(nameof(AlarmTimeSharedParameterText));
                } else {
                    var dMSharedParameterClass = new DMSharedParameterClass();
                    dMSharedParameterClass.Name = EditMultiUtil.Varies;
                    dMSharedParameterClass.SetValueToVaries();
                    alarmTimeSharedParameterClassObject = dMSharedParameterClass;
                    RaisePropertyChanged(nameof(AlarmTimeSharedParameterText));
                }
            }
            IgnoreSave_UpdatingField = false;
            return source;
        }
        private string alarmTimeText { get; set; }
        public string AlarmTimeText {
            get { return alarmTimeText; }
            set { SetAlarmTimeText(value); }
        }
        /// <summary>
        /// Unlike the standby-time setter, this one has no empty-text check. Null or empty text is
        /// stored and passed to SaveField as it is.
        /// </summary>
        private void SetAlarmTimeText(string value) {
            alarmTimeText = value;
            SaveField(AlarmTimeTextSave, value);
            RaisePropertyChanged(nameof(AlarmTimeText));
        }
        private string alarmTimeSelectedItem { get; set; }
        public string AlarmTimeSelectedItem {
            get { return alarmTimeSelectedItem; }
            set { SetAlarmTimeSelectedItem(value); }
        }
        /// <summary>
        /// Saves the chosen alarm-time mode and then toggles the inputs. StandardInput enables and
        /// focuses the text box, and any other value, such as Varies, hides both inputs.
        /// </summary>
        private void SetAlarmTimeSelectedItem(string value) {
            alarmTimeSelectedItem = value;
            SaveField(AlarmTimeSave, value);
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                AlarmTimeTextIsVisible = false;
                AlarmTimeSharedParameterIsVisible = true;
            } else if (value == FamilyOptions.sSharedParameter_StandardInput) {
                AlarmTimeTextIsVisible = true;
                AlarmTimeSharedParameterIsVisible = false;
                AlarmTimeTextIsEnabled = true;
                RaisePropertyChanged(nameof(AlarmTimeTextIsEnabled));
                AlarmTimeTextIsFocused = true;
            } else {
                AlarmTimeTextIsVisible = false;
                AlarmTimeSharedParameterIsVisible = false;
            }
            RaisePropertyChanged(nameof(AlarmTimeSelectedItem));
        }
        /// <summary>
        /// Registers a type's current alarm-time mode together with AlarmTimeSave as its writer.
        /// </summary>
        private void AlarmTimeInitValue(PanelListItem pli) {
            var value = GetAlarmTimeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, AlarmTimeSave, value);
        }
        /// <summary>
        /// Registers a type's stored alarm time as text with up to two decimals. For example, 1.256
        /// becomes 1.26.
        /// </summary>
        private void AlarmTimeTextInitValue(PanelListItem pli) {
            var value = infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dAlarmTime);
            InitFamilyTypeState_Add(pli.type, AlarmTimeTextSave, value.ToString("0.##"));
        }
        /// <summary>
        /// Choosing UseParameter stores the shared-parameter flag and zeroes the number. Any other
        /// non-null value is stored as standard input.
        /// </summary>
        private void AlarmTimeSave(PanelListItem pli, string value) {
            if (value == null) return;
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iAlarmTime, FamilyFields.Values.iUseSharedParameter);
                infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dAlarmTime, 0.0);
            } else {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iAlarmTime, FamilyFields.Values.iStandardInput);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Stores the parsed number as it is, with no absolute value, so a parsed -3 is saved as
        /// -3.
        /// </summary>
        private void AlarmTimeTextSave(PanelListItem pli, string value) {
            if (value == null) return;
            var infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dAlarmTime, DMUtil.atof(value));
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        public bool AlarmTimeSharedParameterIsVisible {
            get { return alarmTimeSharedParameterIsVisible; }
            set {
                alarmTimeSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(AlarmTimeSharedParameterIsVisible));
            }
        }
        private bool alarmTimeSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Shows or hides the alarm-time text box. A change notification is raised on every
        /// assignment.
        /// </summary>
        public bool AlarmTimeTextIsVisible {
            get { return alarmTimeTextIsVisible; }
            set {
                alarmTimeTextIsVisible = value;
                RaisePropertyChanged(nameof(AlarmTimeTextIsVisible));
            }
        }
        private bool alarmTimeTextIsVisible { get; set; }
        private DMSharedParameterClass alarmTimeSharedParameterClassObject { get; set; }

        public string AlarmTimeSharedParameterText {
            get {
                if (alarmTimeSharedParameterClassObject == null) return "";
                return alarmTimeSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool AlarmTimeSharedParameterIsEnabled { get { return true; } }
        public System.Windows.Input.ICommand AlarmTimeSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the picker preloaded with the current alarm parameter name. On OK it stores the
        /// pick, refreshes the display text and saves.
        /// </summary>
        public void AlarmTimeSharedParameter(object obj) {
            var model = new SelectSharedParamModel(Model.Doc, alarmTimeSharedParameterClassObject?.Name ?? "");
            var viewModel = new SelectSharedParamViewModel(model);
            var view = new SelectSharedParamView(viewModel);
            if (view.ShowDialog() == true) {
                alarmTimeSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged(nameof(AlarmTimeSharedParameterText));
                SaveField(AlarmTimeSharedParameterSave, alarmTimeSharedParameterClassObject.Name);
            }
        }
        /// <summary>
        /// Writes the SaveString of the current alarm-time shared-parameter object. The value
        /// argument is not used.
        /// </summary>
        private void AlarmTimeSharedParameterSave(PanelListItem pli, string value) {
            var infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetString(pli.ixFamilyType, FamilyFields.sAlarmTime_SharedParameter, alarmTimeSharedParameterClassObject.SaveString);
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion // AlarmTime

        #region  ======================== В BatterySafetyFactor ============================

        /// <summary>
        /// The battery safety factor is offered only when the item is not a device, just like alarm
        /// time.
        /// </summary>
        public bool BatterySafetyFactorIsVisible => !IsDevice;
        public bool BatterySafetyFactorTextIsEnabled { get; set; }
        /// <summary>
        /// Uses the same flip-then-set technique as AlarmTimeTextIsFocused, so repeated focus
        /// requests still reach the view. Requests are ignored while loading.
        /// </summary>
        public bool BatterySafetyFactorTextIsFocused {
            get { return batterySafetyFactorTextIsFocused; }
            set {
                if (IgnoreSave_UpdatingField) return;
                // The only way to reset the field is to trick it.
                if (batterySafetyFactorTextIsFocused == value) {
                    batterySafetyFactorTextIsFocused = !value;
                    RaisePropertyChanged(nameof(BatterySafetyFactorTextIsFocused));
                }
                batterySafetyFactorTextIsFocused = value;
                RaisePropertyChanged(nameof(BatterySafetyFactorTextIsFocused));
            }
        }
        private bool batterySafetyFactorTextIsFocused { get; set; }
        public bool BatterySafetyFactorComboBoxIsEnabled { get { return true; } }
        /// <summary>
        /// Any stored integer other than iUseSharedParameter is read as standard input.
        /// </summary>
        private string GetBatterySafetyFactorFromInfo(PanelListItem pli) {
            var iBatterySafetyFactor = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iBatterySafetyFactor);
            if (iBatterySafetyFactor == FamilyFields.Values.iUseSharedParameter) return FamilyOptions.sSharedParameter_UseParameter;
            else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// Formats the stored safety factor with up to two decimals. For example, 1.25 stays 1.25
        /// and 1.0 becomes 1.
        /// </summary>
        private string GetBatterySafetyFactorAmpsFromInfo(PanelListItem pli) {
            return infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dBatterySafetyFactor).ToString("0.##");
        }
        /// <summary>
        /// Cached after the first read. Building it also primes the safety-factor selection and its
        /// inputs.
        /// </summary>
        public List<string> BatterySafetyFactorItemSource {
            get {
                if (_batterySafetyFactorItemSource == null) {
                    _batterySafetyFactorItemSource = GetBatterySafetyFactorItemSource();
                }
                return _batterySafetyFactorItemSource;
            }
        }
        /// <summary>
        /// Same Varies logic as the other two settings, applied to the battery safety factor
        /// fields.
        /// </summary>
        private List<string> GetBatterySafetyFactorItemSource() {
            if (SelectedFamilyTypes.Count == 0) return new List<string>();
            IgnoreSave_UpdatingField = true;
            var source = new List<string>() { FamilyOptions.sSharedParameter_StandardInput, FamilyOptions.sSharedParameter_UseParameter };
            var result = GetBatterySafetyFactorFromInfo(FirstSelectedPanelListItem);
            if (!SelectedFamilyTypes.All(x => GetBatterySafetyFactorFromInfo(x) == result)) {
                result = EditMultiUtil.Varies;
                source.Insert(0, EditMultiUtil.Varies);
            }
            batterySafetyFactorSelectedItem = result;
            RaisePropertyChanged(nameof(BatterySafetyFactorSelectedItem));
            if (result == EditMultiUtil.Varies) {
                batterySafetyFactorSelectedItem = result;
                RaisePropertyChanged(nameof(BatterySafetyFactorSelectedItem));
                BatterySafetyFactorTextIsVisible = false;
                BatterySafetyFactorSharedParameterIsVisible = false;
            }
            // In either case display the input, so we can show Varies
            if (result == FamilyOptions.sSharedParameter_StandardInput) {
                BatterySafetyFactorTextIsVisible = true;
                BatterySafetyFactorSharedParameterIsVisible = false;
                var batterySafetyFactorAmps = GetBatterySafetyFactorAmpsFromInfo(FirstSelectedPanelListItem);
                if (!SelectedFamilyTypes.All(x => GetBatterySafetyFactorAmpsFromInfo(x) == batterySafetyFactorAmps)) {
                    batterySafetyFactorAmps = EditMultiUtil.Varies;
                }
                batterySafetyFactorText = batterySafetyFactorAmps;
                RaisePropertyChanged(nameof(BatterySafetyFactorText));
            }
            if (result == FamilyOptions.sSharedParameter_UseParameter) {
                BatterySafetyFactorTextIsVisible = false;
                BatterySafetyFactorSharedParameterIsVisible = true;
                // All selected types must share this exact string. Otherwise the Varies
                // placeholder object is used.
                var batterySafetyFactor_SharedParameter = infoFamily.GetString(FirstSelectedPanelListItem.ixFamilyType, FamilyFields.sBatterySafetyFactor_SharedParameter);
                if (SelectedFamilyTypes.All(x => infoFamily.GetString(x.ixFamilyType, FamilyFields.sBatterySafetyFactor_SharedParameter) == batterySafetyFactor_SharedParameter)) {
                    var parameterClass = new DMSharedParameterClass.ParameterClass();
                    var family_Types = SelectedFamilyTypes.Select(x => x.type).ToList();
                    parameterClass.doc = Model.Doc;
                    parameterClass.savedSharedParameterString = batterySafetyFactor_SharedParameter;
                    parameterClass.typeList = family_Types;
                    batterySafetyFactorSharedParameterClassObject = new DMSharedParameterClass(parameterClass);
                    RaisePropertyChanged(nameof(BatterySafetyFactorSharedParameterText));
                } else {
                    var dMSharedParameterClass = new DMSharedParameterClass();
                    dMSharedParameterClass.Name = EditMultiUtil.Varies;
                    dMSharedParameterClass.SetValueToVaries();
                    batterySafetyFactorSharedParameterClassObject = dMSharedParameterClass;
                    RaisePropertyChanged(nameof(BatterySafetyFactorSharedParameterText));
                }
            }
            IgnoreSave_UpdatingField = false;
            return source;
        }
        private string batterySafetyFactorText { get; set; }
        public string BatterySafetyFactorText {
            get { return batterySafetyFactorText; }
            set { SetBatterySafetyFactorText(value); }
        }
        /// <summary>
        /// There is no empty-text check here. Every value is passed on to SaveField.
        /// </summary>
        private void SetBatterySafetyFactorText(string value) {
            batterySafetyFactorText = value;
            SaveField(BatterySafetyFactorTextSave, value);
            RaisePropertyChanged(nameof(BatterySafetyFactorText));
        }
        private string batterySafetyFactorSelectedItem { get; set; }
        public string BatterySafetyFactorSelectedItem {
            get { return batterySafetyFactorSelectedItem; }
            set { SetBatterySafetyFactorSelectedItem(value); }
        }
        /// <summary>
        /// Saves the mode and then switches the inputs. StandardInput enables and focuses the text
        /// box, and any other value hides both inputs.
        /// </summary>
        private void SetBatterySafetyFactorSelectedItem(string value) {
            batterySafetyFactorSelectedItem = value;
            SaveField(BatterySafetyFactorSave, value);
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                BatterySafetyFactorTextIsVisible = false;
                BatterySafetyFactorSharedParameterIsVisible = true;
            } else if (value == FamilyOptions.sSharedParameter_StandardInput) {
                BatterySafetyFactorTextIsVisible = true;
                BatterySafetyFactorSharedParameterIsVisible = false;
                BatterySafetyFactorTextIsEnabled = true;
                RaisePropertyChanged(nameof(BatterySafetyFactorTextIsEnabled));
                BatterySafetyFactorTextIsFocused = true;
            } else {
                BatterySafetyFactorTextIsVisible = false;
                BatterySafetyFactorSharedParameterIsVisible = false;
            }
            RaisePropertyChanged(nameof(BatterySafetyFactorSelectedItem));
        }
        /// <summary>
        /// Pairs a type's current safety-factor mode with BatterySafetyFactorSave.
        /// </summary>
        private void BatterySafetyFactorInitValue(PanelListItem pli) {
            var value = GetBatterySafetyFactorFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, BatterySafetyFactorSave, value);
        }
        /// <summary>
        /// Registers the stored safety factor as text with up to two decimals.
        /// </summary>
        private void BatterySafetyFactorTextInitValue(PanelListItem pli) {
            var value = infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dBatterySafetyFactor);
            InitFamilyTypeState_Add(pli.type, BatterySafetyFactorTextSave, value.ToString("0.##"));
        }
        /// <summary>
        /// Choosing UseParameter zeroes the stored factor. Any other non-null value marks the type
        /// as standard input.
        /// </summary>
        private void BatterySafetyFactorSave(PanelListItem pli, string value) {
            if (value == null) return;
            if (value == FamilyOptions.sSharedParameter_UseParameter) {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iBatterySafetyFactor, FamilyFields.Values.iUseSharedParameter);
                infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dBatterySafetyFactor, 0.0);
            } else {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iBatterySafetyFactor, FamilyFields.Values.iStandardInput);
            }
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }
        /// <summary>
        /// Stores the absolute value of the parsed factor, so a parsed -1.2 is saved as 1.2.
        /// </summary>
        private void BatterySafetyFactorTextSave(PanelListItem pli, string value) {
            if (value == null) return;
            var infoFamily = pli.InfoFamilyClassObject.Info;
            this.infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dBatterySafetyFactor, Math.Abs(DMUtil.atof(value)));
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }

        /// <summary>
        /// Shows or hides the safety-factor shared-parameter display, raising a change notification
        /// on every assignment.
        /// </summary>
        public bool BatterySafetyFactorSharedParameterIsVisible {
            get { return batterySafetyFactorSharedParameterIsVisible; }
            set {
                batterySafetyFactorSharedParameterIsVisible = value;
                RaisePropertyChanged(nameof(BatterySafetyFactorSharedParameterIsVisible));
            }
        }
        /// <summary>
        /// Backing value for BatterySafetyFactorTextIsVisible, which the item source and the
        /// selection setter switch on and off.
        /// </summary>
        private bool batterySafetyFactorTextIsVisible { get; set; }
        private bool batterySafetyFactorSharedParameterIsVisible { get; set; }
        #endregion // BatterySafetyFactor
    }
}
