/*
 * Builds the multi-panel editing state for fire panel family loads and for standby and alarm time.
 * RefreshFamilyLoads groups each selected panel's load rows by name and keeps only the names found
 * on every panel, blanking any field the panels disagree on. Standby and alarm time use parallel
 * code: each item-source getter reads every panel's stored mode (-1 Default, 3 Use Parameter, 0
 * Custom) and its value, turns any disagreement into Varies, and sets the selected item, text and
 * visibility flags while IgnoreSave_UpdatingField is true. User edits go through SaveField to
 * per-panel save callbacks, and init methods record each panel's starting value with
 * InitPanelState_Add.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
namespace ZallaNix.UIForm {
  public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase {

    /// <summary>
    /// Rebuilds FamilyLoadsSource from scratch on each call. For example, panel A has loads Smoke
    /// and Horn and panel B has only Smoke: only a Smoke row appears. If Smoke has quantity 4 on A
    /// and 6 on B but the same standby load, the row shows that standby load and a null quantity.
    /// </summary>
    private void RefreshFamilyLoads() {
      // quick‑outs
      if (!IsWPFLoaded || SelectedPanels == null || SelectedPanels.Count == 0) {
        FamilyLoadsSource = null;
        return;
      }

      IgnoreSave_UpdatingField = true;
      // Keyed by load name. Each list gets one entry per load occurrence found across the selected
      // panels, in panel order.
      _familyLoadsAll = new Dictionary<string, List<LoadModel>>();

      // ① accumulate loads for each family across **all** selected panels -------
      foreach (var pli in SelectedPanels) {
        var famInfo = GetFamilyInfo(pli);
        var panInfo = GetPanelInfo(pli);

        // The type index is looked up in the family info under a key built from the instance's
        // symbol name. It then picks which type's loads the family info returns.
        int iType = famInfo.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
        List<LoadModel> loads = DMFamilyLoad.GetFirePanelLoads(famInfo, iType);

        foreach (var load in loads) {
          string keyRoot = load.GetFireFamilyKeyPrefix("Quantity");
          // Quantity is per panel rather than per family type. It is read from the panel info
          // under a key derived from the load, and falls back to 0 when absent.
          load.Quantity = panInfo.GetInt(keyRoot, 0);

          if (!_familyLoadsAll.ContainsKey(load.Name))
            _familyLoadsAll[load.Name] = new List<LoadModel>();

          _familyLoadsAll[load.Name].Add(load);
        }
      }

      // ② build unified rows ------------------------------------------------------
      var merged = new ObservableCollection<LoadModel>();
      foreach (var kvp in _familyLoadsAll) {
        // Drops names whose entry count differs from the number of selected panels, so a row is
        // only editable when every panel has it.
        if (kvp.Value.Count != SelectedPanels.Count) continue;

        LoadModel first = kvp.Value[0];

        // Each field keeps the shared value only when every entry matches the first. Otherwise it
        // becomes null, or -1 for Order, which the sort below treats as unordered.
        LoadModel unified = new LoadModel(first.Name) {
          StandbyLoad = kvp.Value.All(x => x.StandbyLoad == first.StandbyLoad) ? first.StandbyLoad : null,
          AlarmLoad = kvp.Value.All(x => x.AlarmLoad == first.AlarmLoad) ? first.AlarmLoad : null,
          Quantity = kvp.Value.All(x => x.Quantity == first.Quantity) ? first.Quantity : null,
          Order = kvp.Value.All(x => x.Order == first.Order) ? first.Order : -1,
        };

        // The per-panel LoadModels stay attached behind the unified row. Unit display follows the
        // current DisplayLoadType.
        unified.PerTypeLoads = kvp.Value;
        unified.DisplayUnitType = DisplayLoadType;

        // The rename handler is attached and AcceptChanges is called only after every field is
        // filled in.
        unified.NameChanged += OnFamilyRowNameChanged;
        unified.AcceptChanges();
        merged.Add(unified);
      }

      if (merged.Count > 0) {
        // The comparer is disposed by the using block once the ordered list has been built.
        using (var nat = new DMUtil.NaturalComparer()) {
          var ordered = merged
              .OrderBy(x => x.Order < 0 ? int.MaxValue : x.Order)
              .ThenBy(x => x.Name, nat)
              .ToList();

          merged = new ObservableCollection<LoadModel>(ordered);
        }

        // The first row in sorted order becomes the selection, or null when no name is shared by
        // all panels.
        SelectedFamilyLoad = merged.FirstOrDefault();
      } else {
        SelectedFamilyLoad = null;
      }

      FamilyLoadsSource = merged;
      // Cleared only after the source and the selection are both assigned.
      IgnoreSave_UpdatingField = false;
    }


    private void OnFamilyRowNameChanged(LoadModel changedRow, string newName) {
      // Collision is tested case-insensitively against every other row. On a clash,
      // EnsureUniqueName gets the full list of current names, so the row is renamed rather than
      // left duplicated.
      if (FamilyLoadsSource.Any(x => x != changedRow &&
                 x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))) {
        changedRow.Name = DMUtil.EnsureUniqueName(
            newName,
            FamilyLoadsSource.Select(x => x.Name).ToList());
      }
    }


    public bool StandbyTimeTextIsEnabled {
      get; set;
    }


    private bool standbyTimeTextIsFocused {
      get; set;
    }

    /// <summary>
    /// Used only to push focus into the text box. Values set while IgnoreSave_UpdatingField is true
    /// are dropped, so a programmatic refresh never steals focus.
    /// </summary>
    public bool StandbyTimeTextIsFocused {
      get {
        return standbyTimeTextIsFocused;
      }
      set {
        if (IgnoreSave_UpdatingField)
          return;

        // When the stored value already equals the request, it is flipped and announced first.
        // Setting true while already true raises false and then true, so the view sees a real
        // change and refocuses.
        if (standbyTimeTextIsFocused == value) {
          // This is a defensive programming that in case this gets out of sync with the UI
          // It is difficult to test this
          standbyTimeTextIsFocused = !value;
          RaisePropertyChanged("StandbyTimeTextIsFocused");
        }
        standbyTimeTextIsFocused = value;
        RaisePropertyChanged("StandbyTimeTextIsFocused");
        // only use this to focus field
      }
    }

    public bool StandbyTimeComboBoxIsEnabled {
      get {
        return true;
      }
    }

    /// <summary>
    /// Returns the family type's standby time formatted "0.##", so 24 shows as "24" and 24.5 as
    /// "24.5". When the type is set to use a shared parameter, its DialogDisplay replaces the
    /// number. If building the shared parameter throws, the numeric text is kept.
    /// </summary>
    private string GetStandbyTimeDefaultDisplay(PanelListItem pli) {
      var dmei_family = GetFamilyInfo(pli);
      int iType = dmei_family.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
      var iStandbyTime = dmei_family.GetInt(iType, FamilyFields.iStandbyTime);
      var sStandbyTime = dmei_family.GetDouble(iType, FamilyFields.dStandbyTime).ToString("0.##");
      if (iStandbyTime == FamilyFields.Values.iUseSharedParameter) {
        var sSharedParameterSaveString = dmei_family.GetString(iType, FamilyFields.sStandbyTime_SharedParameter);
        try {
          var svd = new DMSharedParameterClass(pli.fi, sSharedParameterSaveString);
          sStandbyTime = svd.DialogDisplay;
        } catch { }
      }

      return sStandbyTime;
    }

    /// <summary>
    /// Returns the panel's mode label and outputs its value text. Mode 3 gives the shared parameter
    /// label with the parameter's display. Mode -1 gives "Default" with the value read from the
    /// family info at the instance's type index. Any other stored mode gives "Custom" with the
    /// panel's own number.
    /// </summary>
    private string GetStandbyTimeDisplay(PanelListItem pli, out string sStandbyTime_CustomText) {
      var dmei_panel = GetPanelInfo(pli);
      var iStandbyTime = dmei_panel.GetInt(PanelFields.iStandbyTime);
      var standbyTimeSelectedItem = "Custom";
      sStandbyTime_CustomText = dmei_panel.GetDouble(PanelFields.dStandbyTime).ToString("0.##");
      if (iStandbyTime == 3) {
        standbyTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
        var sSharedParameterSaveString = dmei_panel.GetString(PanelFields.sStandbyTime_SharedParameter);
        try {
          var svd = new DMSharedParameterClass(pli.fi, sSharedParameterSaveString);
          sStandbyTime_CustomText = svd.DialogDisplay;
        } catch { }
      }

      if (iStandbyTime == -1) {
        standbyTimeSelectedItem = "Default";
        var iType = GetFamilyInfo(pli).GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
        sStandbyTime_CustomText = GetFamilyInfo(pli).GetDouble(iType, PanelFields.dStandbyTime).ToString("0.##");
      }

      return standbyTimeSelectedItem;
    }

    /// <summary>
    /// The getter has side effects. Besides returning the combo items, it sets
    /// StandbyTimeSelectedItem, StandbyTimeText, the visibility flags and the shared parameter
    /// object from the current selection. With no panels selected it returns an empty list and
    /// touches nothing.
    /// </summary>
    public List<string> StandbyTimeItemSource {
      get {
        if (SelectedPanels.Count == 0)
          return new List<string>();

        IgnoreSave_UpdatingField = true;

        /**
         * Standby Time (DropDown)
         *
         * Value saved as  ->
         * Default              -1
         * Use Parameter        3
         * Custom               0
         *
         * If the selected panels differ, it's "Varies"
         * **/

        // Part 1
        string defaultDescription = GetStandbyTimeDefaultDisplay(FirstSelectedPanelListItem);
        // Every panel, including the first, is compared with the first panel's default text. Any
        // mismatch makes the default entry read Varies before FamilyDefault wraps it.
        if (SelectedPanels.Any(x => GetStandbyTimeDefaultDisplay(x) != defaultDescription)) {
          defaultDescription = EditMultiUtil.Varies;
        }
        defaultDescription = ElementInfo.DMFamily.FamilyDefault(defaultDescription);

        // Order matters: index 0 is the wrapped default label, which the Default branch below
        // selects with First().
        List<string> standbyTimeItemSource = new List<string> {
          defaultDescription,
          FamilyOptions.sSharedParameter_UseParameter,
          "Custom"
        };

        // Part 2
        var standbyTimeSelectedDescription = GetStandbyTimeDisplay(FirstSelectedPanelListItem, out string sStandbyTime_CustomText);
        // Mode and value text collapse to Varies independently. Two Custom panels at 24 and 48
        // keep "Custom" as the mode but get Varies as the text. The first panel is compared with
        // itself, which changes nothing.
        foreach (var pli in SelectedPanels) {
          string localStandbyTimeSelectedDescription = GetStandbyTimeDisplay(pli, out string localStandbyTimeCustomText);
          if (standbyTimeSelectedDescription != localStandbyTimeSelectedDescription)
            standbyTimeSelectedDescription = EditMultiUtil.Varies;

          if (sStandbyTime_CustomText != localStandbyTimeCustomText)
            sStandbyTime_CustomText = EditMultiUtil.Varies;

        }


        // Varies goes in at index 0 so the combo has an item matching the selected value.
        if (standbyTimeSelectedDescription == EditMultiUtil.Varies) {
          standbyTimeItemSource.Insert(0, EditMultiUtil.Varies);
          StandbyTimeSelectedItem = EditMultiUtil.Varies;
          StandbyTimeText = EditMultiUtil.Varies;
          // Visibility is set after StandbyTimeSelectedItem because its setter already adjusts
          // these flags. These assignments override what the setter chose.
          StandbyTimeTextIsVisible = false;
          StandbyTimeSharedParameterIsVisible = false;
          IgnoreSave_UpdatingField = false;
          return standbyTimeItemSource;
        } else if (standbyTimeSelectedDescription == "Default") {
          // The panel reports "Default", but the list holds the FamilyDefault-wrapped label. So
          // the first item is selected, and the text box stays visible to show the family value.
          StandbyTimeSelectedItem = standbyTimeItemSource.First();
          StandbyTimeText = sStandbyTime_CustomText;
          StandbyTimeTextIsVisible = true;
          StandbyTimeSharedParameterIsVisible = false;
          IgnoreSave_UpdatingField = false;
          return standbyTimeItemSource;
        } else if (standbyTimeSelectedDescription == FamilyOptions.sSharedParameter_UseParameter) {
          StandbyTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
          StandbyTimeTextIsVisible = false;
          StandbyTimeSharedParameterIsVisible = true;
          string sStandbyTime_SharedParameter = GetPanelInfo(FirstSelectedPanelListItem).GetString(PanelFields.sStandbyTime_SharedParameter);
          // Panels whose shared parameter save strings all match get a real object built from the
          // first selected instance. Otherwise a placeholder named Varies is used, with its value
          // set to varies.
          if (SelectedPanels.All(x => GetPanelInfo(x).GetString(PanelFields.sStandbyTime_SharedParameter) == sStandbyTime_SharedParameter)) {
            standbyTimeSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sStandbyTime_SharedParameter);
            RaisePropertyChanged("StandbyTimeSharedParameterText");
          } else {
            standbyTimeSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
            standbyTimeSharedParameterClassObject.SetValueToVaries();
            RaisePropertyChanged("StandbyTimeSharedParameterText");
          }
          IgnoreSave_UpdatingField = false;
          return standbyTimeItemSource;
        } else {
          StandbyTimeSelectedItem = "Custom";
          StandbyTimeTextIsVisible = true;
          StandbyTimeSharedParameterIsVisible = false;
          StandbyTimeText = sStandbyTime_CustomText;
          IgnoreSave_UpdatingField = false;
          return standbyTimeItemSource;
        }
      }
    }




    private string standbyTimeText {
      get; set;
    }

    public string StandbyTimeText {
      get {
        return standbyTimeText;
      }
      // StripToPositiveNumber runs before storing, so the field, the change notice and the save
      // all get the stripped text.
      set {
        // Strips non numerical values
        value = DMUtil.StripToPositiveNumber(value);
        standbyTimeText = value;
        RaisePropertyChanged("StandbyTimeText");

        // Queues StandbyTimeTextSave through SaveField with the stripped value.
        SaveField(StandbyTimeTextSave, value);
      }
    }

    private string standbyTimeSelectedItem {
      get; set;
    }



    public string StandbyTimeSelectedItem {
      get {
        return standbyTimeSelectedItem;
      }
      // Saves first, then updates the visibility flags. Use Parameter shows the shared parameter
      // control. Custom shows, enables and focuses the text box. Anything else, including Default
      // and Varies, hides both.
      set {
        standbyTimeSelectedItem = value;
        SaveField(StandbyTimeSave, value);

        if (value == FamilyOptions.sSharedParameter_UseParameter) {
          StandbyTimeTextIsVisible = false;
          StandbyTimeSharedParameterIsVisible = true;
        } else if (value == "Custom") {
          StandbyTimeTextIsVisible = true;
          StandbyTimeSharedParameterIsVisible = false;
          StandbyTimeTextIsEnabled = true;
          RaisePropertyChanged("StandbyTimeTextIsEnabled");
          // The focus setter ignores this while IgnoreSave_UpdatingField is set, so focus only
          // moves when the user picks Custom.
          StandbyTimeTextIsFocused = true;
        } else {
          StandbyTimeTextIsVisible = false;
          StandbyTimeSharedParameterIsVisible = false;
        }

        RaisePropertyChanged("StandbyTimeSelectedItem");
      }
    }

    /// <summary>
    /// Records each panel's starting mode label with InitPanelState_Add. The text from
    /// GetStandbyTimeDisplay is unused here.
    /// </summary>
    private void StandbyTimeInitValue(PanelListItem pli) {
      string standbyTimeSelectedItem = GetStandbyTimeDisplay(pli, out string sStandbyTime_CustomText);
      InitPanelState_Add(pli.fi, StandbyTimeSave, standbyTimeSelectedItem);
    }

    /// <summary>
    /// Same lookup as StandbyTimeInitValue, but only the value text is recorded, and it is paired
    /// with StandbyTimeTextSave.
    /// </summary>
    private void StandbyTimeTextInitValue(PanelListItem pli) {
      GetStandbyTimeDisplay(pli, out string sStandbyTime_CustomText);
      InitPanelState_Add(pli.fi, StandbyTimeTextSave, sStandbyTime_CustomText);
    }


    /// <summary>
    /// Maps the label back to the stored mode: Use Parameter gives 3, Custom gives 0, and every
    /// other label gives -1, the Default mode. A null value writes nothing.
    /// </summary>
    private void StandbyTimeSave(PanelListItem pli, string value) {
      if (value == null)
        return;

      var dmei = GetPanelInfo(pli);
      int iStandbyTime = -1;
      if (value == FamilyOptions.sSharedParameter_UseParameter) {
        iStandbyTime = 3;
      }
      if (value == "Custom") {
        iStandbyTime = 0;
      }
      // Writes during the current transaction, then calls RemovePanelInfo for this panel.
      dmei.SetInt(PanelFields.iStandbyTime, iStandbyTime);
      dmei.SaveDuringTransaction();
      RemovePanelInfo(pli);
    }

    private void StandbyTimeTextSave(PanelListItem pli, string value) {
      if (value == null)
        return;

      var dmei = GetPanelInfo(pli);
      // The text is parsed with DMUtil.atof before being written as the panel's standby time.
      dmei.SetDouble(PanelFields.dStandbyTime, DMUtil.atof(value));
      dmei.SaveDuringTransaction();
      RemovePanelInfo(pli);
    }


    private bool standbyTimeSharedParameterIsVisible {
      get; set;
    }
    public bool StandbyTimeSharedParameterIsVisible {
      get {
        return standbyTimeSharedParameterIsVisible;
      }
      set {
        standbyTimeSharedParameterIsVisible = value;
        RaisePropertyChanged("StandbyTimeSharedParameterIsVisible");
      }
    }


    private bool standbyTimeTextIsVisible {
      get; set;
    }
    public bool StandbyTimeTextIsVisible {
      get {
        return standbyTimeTextIsVisible;
      }
      set {
        standbyTimeTextIsVisible = value;
        RaisePropertyChanged("StandbyTimeTextIsVisible");
      }
    }


    private DMSharedParameterClass standbyTimeSharedParameterClassObject {
      get; set;
    }

    /// <summary>
    /// Empty while no shared parameter object is set, for example before any panel in Use Parameter
    /// mode has been loaded.
    /// </summary>
    public string StandbyTimeSharedParameterText {
      get {
        if (standbyTimeSharedParameterClassObject == null)
          return "";

        return standbyTimeSharedParameterClassObject.DialogDisplay;
      }
    }

    /// <summary>
    /// Follows SharedParameterButtonIsEnabled instead of keeping its own state.
    /// </summary>
    public bool StandbyTimeSharedParameterIsEnabled {
      get {
        return SharedParameterButtonIsEnabled;
      }
    }

    public ICommand StandbyTimeSharedParameter_Click {
      get; set;
    }

    /// <summary>
    /// Opens the parameter picker seeded with the current save string, or "" when there is none. On
    /// OK it takes the chosen parameter, refreshes the text, and saves the parameter name through
    /// SaveField. Cancelling leaves everything unchanged.
    /// </summary>
    public void StandbyTimeSharedParameter(object obj) {
      var m = new SelectSharedParamModel(Doc, FirstSelectedFamilyInstance, standbyTimeSharedParameterClassObject?.SaveString ?? "");
      var vm = new SelectSharedParamViewModel(m);
      var view = new SelectSharedParamView(vm);
      if (view.ShowDialog() == true) {

        standbyTimeSharedParameterClassObject = m.SelectedParameter;
        RaisePropertyChanged("StandbyTimeSharedParameterText");

        SaveField(StandbyTimeSharedParameterSave, standbyTimeSharedParameterClassObject.Name);
      }
    }

    /// <summary>
    /// The value argument is not used. Every panel receives the save string of the parameter
    /// currently held in standbyTimeSharedParameterClassObject.
    /// </summary>
    private void StandbyTimeSharedParameterSave(PanelListItem pli, string value) {
      var dmei = GetPanelInfo(pli);
      dmei.SetString(PanelFields.sStandbyTime_SharedParameter, standbyTimeSharedParameterClassObject.SaveString);
      dmei.SaveDuringTransaction();
      RemovePanelInfo(pli);
    }


    public bool AlarmTimeTextIsEnabled {
      get; set;
    }


    private bool alarmTimeTextIsFocused {
      get; set;
    }

    /// <summary>
    /// Same focus toggle as StandbyTimeTextIsFocused, for the alarm time box. It is ignored during
    /// programmatic updates, and a repeated value is flipped first so the view sees a change.
    /// </summary>
    public bool AlarmTimeTextIsFocused {
      get {
        return alarmTimeTextIsFocused;
      }
      set {
        if (IgnoreSave_UpdatingField)
          return;

        if (alarmTimeTextIsFocused == value) {
          // This is a defensive programming that in case this gets out of sync with the UI
          // It is difficult to test this
          alarmTimeTextIsFocused = !value;
          RaisePropertyChanged("AlarmTimeTextIsFocused");
        }
        alarmTimeTextIsFocused = value;
        RaisePropertyChanged("AlarmTimeTextIsFocused");
        // only use this to focus field
      }
    }

    public bool AlarmTimeComboBoxIsEnabled {
      get {
        return true;
      }
    }

    /// <summary>
    /// Alarm counterpart of GetStandbyTimeDefaultDisplay. It uses the family type's alarm time,
    /// formatted "0.##", unless the type uses a shared parameter, whose display then replaces the
    /// number.
    /// </summary>
    private string GetAlarmTimeDefaultDisplay(PanelListItem pli) {
      var dmei_family = GetFamilyInfo(pli);
      int iType = dmei_family.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));

      var iAlarmTime = dmei_family.GetInt(iType, FamilyFields.iAlarmTime);
      var sAlarmTime = dmei_family.GetDouble(iType, FamilyFields.dAlarmTime).ToString("0.##");
      if (iAlarmTime == FamilyFields.Values.iUseSharedParameter) {
        var sSharedParameterSaveString = dmei_family.GetString(iType, FamilyFields.sAlarmTime_SharedParameter);
        try {
          var svd = new DMSharedParameterClass(pli.fi, sSharedParameterSaveString);
          sAlarmTime = svd.DialogDisplay;
        } catch { }
      }

      return sAlarmTime;
    }

    /// <summary>
    /// Mode 3 gives the shared parameter label, -1 gives "Default" with the family value at the
    /// instance's type index, and anything else gives "Custom" with the panel's alarm time.
    /// </summary>
    private string GetAlarmTimeDisplay(PanelListItem pli, out string sAlarmTime_CustomText) {
      var dmei_panel = GetPanelInfo(pli);
      var iAlarmTime = dmei_panel.GetInt(PanelFields.iAlarmTime);
      var AlarmTimeSelectedItem = "Custom";
      sAlarmTime_CustomText = dmei_panel.GetDouble(PanelFields.dAlarmTime).ToString("0.##");
      if (iAlarmTime == 3) {
        AlarmTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
        var sSharedParameterSaveString = dmei_panel.GetString(PanelFields.sAlarmTime_SharedParameter);
        try {
          var svd = new DMSharedParameterClass(pli.fi, sSharedParameterSaveString);
          sAlarmTime_CustomText = svd.DialogDisplay;
        } catch { }
      }

      if (iAlarmTime == -1) {
        AlarmTimeSelectedItem = "Default";
        var iType = GetFamilyInfo(pli).GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
        sAlarmTime_CustomText = GetFamilyInfo(pli).GetDouble(iType, PanelFields.dAlarmTime).ToString("0.##");
      }

      return AlarmTimeSelectedItem;
    }

    /// <summary>
    /// Mirrors StandbyTimeItemSource with the alarm fields. It builds the combo items and, as a
    /// side effect, sets AlarmTimeSelectedItem, AlarmTimeText, the visibility flags and
    /// alarmTimeSharedParameterClassObject while IgnoreSave_UpdatingField is true.
    /// </summary>
    public List<string> AlarmTimeItemSource {
      get {
        if (SelectedPanels.Count == 0)
          return new List<string>();

        IgnoreSave_UpdatingField = true;

        /**
         * Alarm Time (DropDown)
         *
         * Value saved as  ->
         * Default              -1
         * Use Parameter        3
         * Custom               0
         *
         * If the selected panels differ, it's "Varies"
         * **/

        // Part 1
        string defaultDescription = GetAlarmTimeDefaultDisplay(FirstSelectedPanelListItem);
        // One panel with a different family default makes the default label read Varies for the
        // whole selection.
        if (SelectedPanels.Any(x => GetAlarmTimeDefaultDisplay(x) != defaultDescription)) {
          defaultDescription = EditMultiUtil.Varies;
        }
        defaultDescription = ElementInfo.DMFamily.FamilyDefault(defaultDescription);

        List<string> AlarmTimeItemSource = new List<string> {
          defaultDescription,
          FamilyOptions.sSharedParameter_UseParameter,
          "Custom"
        };

        // Part 2
        var AlarmTimeSelectedDescription = GetAlarmTimeDisplay(FirstSelectedPanelListItem, out string sAlarmTime_CustomText);
        // The mode and the value text are checked separately. Matching modes with different
        // numbers still select that mode but show Varies as the text.
        foreach (var pli in SelectedPanels) {
          string localAlarmTimeSelectedDescription = GetAlarmTimeDisplay(pli, out string localAlarmTimeCustomText);
          if (AlarmTimeSelectedDescription != localAlarmTimeSelectedDescription)
            AlarmTimeSelectedDescription = EditMultiUtil.Varies;

          if (sAlarmTime_CustomText != localAlarmTimeCustomText)
            sAlarmTime_CustomText = EditMultiUtil.Varies;

        }


        if (AlarmTimeSelectedDescription == EditMultiUtil.Varies) {
          // Inserted first so that the Varies selection exists among the combo items.
          AlarmTimeItemSource.Insert(0, EditMultiUtil.Varies);
          AlarmTimeSelectedItem = EditMultiUtil.Varies;
          AlarmTimeText = EditMultiUtil.Varies;
          AlarmTimeTextIsVisible = false;
          AlarmTimeSharedParameterIsVisible = false;
          IgnoreSave_UpdatingField = false;
          return AlarmTimeItemSource;
        } else if (AlarmTimeSelectedDescription == "Default") {
          // Picks the wrapped family default label at index 0, because the list never holds the
          // plain text "Default".
          AlarmTimeSelectedItem = AlarmTimeItemSource.First();
          AlarmTimeText = sAlarmTime_CustomText;
          AlarmTimeTextIsVisible = true;
          AlarmTimeSharedParameterIsVisible = false;
          IgnoreSave_UpdatingField = false;
          return AlarmTimeItemSource;
        } else if (AlarmTimeSelectedDescription == FamilyOptions.sSharedParameter_UseParameter) {
          AlarmTimeSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
          AlarmTimeTextIsVisible = false;
          AlarmTimeSharedParameterIsVisible = true;
          string sAlarmTime_SharedParameter = GetPanelInfo(FirstSelectedPanelListItem).GetString(PanelFields.sAlarmTime_SharedParameter);
          // Only identical save strings on all panels produce a real parameter object from the
          // first instance. Otherwise a Varies placeholder is used.
          if (SelectedPanels.All(x => GetPanelInfo(x).GetString(PanelFields.sAlarmTime_SharedParameter) == sAlarmTime_SharedParameter)) {
            alarmTimeSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sAlarmTime_SharedParameter);
            RaisePropertyChanged("AlarmTimeSharedParameterText");
          } else {
            alarmTimeSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
            alarmTimeSharedParameterClassObject.SetValueToVaries();
            RaisePropertyChanged("AlarmTimeSharedParameterText");
          }
          IgnoreSave_UpdatingField = false;
          return AlarmTimeItemSource;
        } else {
          AlarmTimeSelectedItem = "Custom";
          AlarmTimeTextIsVisible = true;
          AlarmTimeSharedParameterIsVisible = false;
          AlarmTimeText = sAlarmTime_CustomText;
          IgnoreSave_UpdatingField = false;
          return AlarmTimeItemSource;
        }
      }
    }




    private string alarmTimeText {
      get; set;
    }

    public string AlarmTimeText {
      get {
        return alarmTimeText;
      }
      set {
        // Strips non numerical values
        value = DMUtil.StripToPositiveNumber(value);
        alarmTimeText = value;
        RaisePropertyChanged("AlarmTimeText");

        SaveField(AlarmTimeTextSave, value);
      }
    }

    private string alarmTimeSelectedItem {
      get; set;
    }



    public string AlarmTimeSelectedItem {
      get {
        return alarmTimeSelectedItem;
      }
      // Saves the label through AlarmTimeSave, then sets visibility. Only Custom enables and
      // focuses the text box. Default and Varies hide both inputs.
      set {
        alarmTimeSelectedItem = value;
        SaveField(AlarmTimeSave, value);

        if (value == FamilyOptions.sSharedParameter_UseParameter) {
          AlarmTimeTextIsVisible = false;
          AlarmTimeSharedParameterIsVisible = true;
        } else if (value == "Custom") {
          AlarmTimeTextIsVisible = true;
          AlarmTimeSharedParameterIsVisible = false;
          AlarmTimeTextIsEnabled = true;
          RaisePropertyChanged("AlarmTimeTextIsEnabled");
          AlarmTimeTextIsFocused = true;
        } else {
          AlarmTimeTextIsVisible = false;
          AlarmTimeSharedParameterIsVisible = false;
        }

        RaisePropertyChanged("AlarmTimeSelectedItem");
      }
    }

    /// <summary>
    /// Records each panel's initial alarm mode label for AlarmTimeSave.
    /// </summary>
    private void AlarmTimeInitValue(PanelListItem pli) {
      string AlarmTimeSelectedItem = GetAlarmTimeDisplay(pli, out string sAlarmTime_CustomText);
      InitPanelState_Add(pli.fi, AlarmTimeSave, AlarmTimeSelectedItem);
    }

    /// <summary>
    /// Records each panel's initial alarm value text for AlarmTimeTextSave.
    /// </summary>
    private void AlarmTimeTextInitValue(PanelListItem pli) {
      GetAlarmTimeDisplay(pli, out string sAlarmTime_CustomText);
      InitPanelState_Add(pli.fi, AlarmTimeTextSave, sAlarmTime_CustomText);
    }


    /// <summary>
    /// Use Parameter gives 3, Custom gives 0, and any other label, including the wrapped default,
    /// gives -1. A null value is skipped.
    /// </summary>
    private void AlarmTimeSave(PanelListItem pli, string value) {
      if (value == null)
        return;

      var dmei = GetPanelInfo(pli);
      int iAlarmTime = -1;
      if (value == FamilyOptions.sSharedParameter_UseParameter) {
        iAlarmTime = 3;
      }
      if (value == "Custom") {
        iAlarmTime = 0;
      }
      dmei.SetInt(PanelFields.iAlarmTime, iAlarmTime);
      dmei.SaveDuringTransaction();
      RemovePanelInfo(pli);
    }

    /// <summary>
    /// Parses the text with DMUtil.atof, writes it as the panel's alarm time, saves, then calls
    /// RemovePanelInfo for this panel.
    /// </summary>
    private void AlarmTimeTextSave(PanelListItem pli, string value) {
      if (value == null)
        return;

      var dmei = GetPanelInfo(pli);
      dmei.SetDouble(PanelFields.dAlarmTime, DMUtil.atof(value));
      dmei.SaveDuringTransaction();
      RemovePanelInfo(pli);
    }


    private bool alarmTimeSharedParameterIsVisible {
      get; set;
    }
    public bool AlarmTimeSharedParameterIsVisible {
      get {
        return alarmTimeSharedParameterIsVisible;
      }
      set {
        alarmTimeSharedParameterIsVisible = value;
        RaisePropertyChanged("AlarmTimeSharedParameterIsVisible");
      }
    }


    private bool alarmTimeTextIsVisible {
      get; set;
    }
    public bool AlarmTimeTextIsVisible {
      get {
        return alarmTimeTextIsVisible;
      }
      set {
        alarmTimeTextIsVisible = value;
        RaisePropertyChanged("AlarmTimeTextIsVisible");
      }
    }


    private DMSharedParameterClass alarmTimeSharedParameterClassObject {
      get; set;
    }

    /// <summary>
    /// Returns "" until an alarm shared parameter object is assigned, otherwise its DialogDisplay.
    /// </summary>
    public string AlarmTimeSharedParameterText {
      get {
        if (alarmTimeSharedParameterClassObject == null)
          return "";

        return alarmTimeSharedParameterClassObject.DialogDisplay;
      }
    }

    public bool AlarmTimeSharedParameterIsEnabled {
      get {
        return SharedParameterButtonIsEnabled;
      }
    }

    public ICommand AlarmTimeSharedParameter_Click {
      get; set;
    }
  }
}
