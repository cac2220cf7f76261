/*
 * Edits the per-type settings of a family-editor view model: strobe candela ratings, six text type
 * parameters, type renaming, copying settings between family types, and renaming connectors.
 * Strobe values travel from the dropdown and text box through the Save handlers into infoFamily's
 * per-type fields, and UpdateStrobeCandelaRatingParam then writes the resolved number into a Revit
 * parameter. The text type parameters are read and written directly through the family manager
 * across all selected types in one transaction, with a sentinel marking mixed values. Most write
 * paths switch FamilyManager.CurrentType to the type being changed and restore it afterwards.
 * After writing, the save handlers, copy and rename paths clear infoFamily, and rename and copy
 * then call SelectionChanged to refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Shared;
using ElectricalSystemType = Autodesk.Revit.DB.Electrical.ElectricalSystemType;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase
    {
        #region Strobe Candela Rating

        /// <summary>
        /// Recomputes the strobe output rating for every selected family type from the stored
        /// settings and writes it to the SYVAREN strobe output parameter. The result is 0 unless
        /// iStrobe is Yes, so a type marked No, or holding any other iStrobe value, gets 0 written
        /// rather than being skipped.
        /// </summary>
        private void UpdateStrobeCandelaRatingParam()
        {
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                // Starts at 0 so that every path that finds no rating still writes a definite
                // value.
                double dStrobeCandelaRating = 0;
                int iStrobe = this.infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iStrobe);
                if (iStrobe == FamilyFields.Values.iNo
                    || iStrobe == FamilyFields.Values.iYes)
                {
                    if (iStrobe == FamilyFields.Values.iYes)
                    {
                        int iStrobeCandelaRating = this.infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iStrobeCandelaRating);
                        if (iStrobeCandelaRating == FamilyFields.Values.iCustom)
                        {
                            // A custom rating uses the number typed into the text box, which
                            // StrobeCandelaRatingTextSave stores as an absolute value.
                            dStrobeCandelaRating = this.infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dStrobeCandelaRating);
                        }
                        else if (iStrobeCandelaRating == FamilyFields.Values.iUseSharedParameter)
                        {
                            // The shared-parameter path resolves the value by building a parameter
                            // descriptor scoped to this one family type and reading its Value as
                            // text, which atof turns into the number written below.
                            string sharedParameterName = this.infoFamily.GetString(pli.ixFamilyType, FamilyFields.sStrobeCandelaRating_SharedParameter);

                            DMSharedParameterClass.ParameterClass paramClassObj = new DMSharedParameterClass.ParameterClass();
                            paramClassObj.doc = this.Model.Doc;
                            paramClassObj.savedSharedParameterString = sharedParameterName;
                            // Limiting typeList to this type makes the lookup report this type's
                            // value rather than one shared across the selection.
                            paramClassObj.typeList = new List<FamilyType> { pli.type };

                            DMSharedParameterClass DialogClassObj = new DMSharedParameterClass(paramClassObj);
                            dStrobeCandelaRating = DMUtil.atof(DialogClassObj.Value);
                        }
                        else
                        {
                            // Preset options map one-to-one to fixed numbers; for example
                            // iStrobe_75 writes 75. A rating index that matches none of these
                            // presets leaves the value at 0.
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_15) dStrobeCandelaRating = 15;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_30) dStrobeCandelaRating = 30;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_60) dStrobeCandelaRating = 60;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_75) dStrobeCandelaRating = 75;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_95) dStrobeCandelaRating = 95;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_110) dStrobeCandelaRating = 110;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_115) dStrobeCandelaRating = 115;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_135) dStrobeCandelaRating = 135;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_150) dStrobeCandelaRating = 150;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_177) dStrobeCandelaRating = 177;
                            if (iStrobeCandelaRating == FamilyFields.Values.iStrobe_185) dStrobeCandelaRating = 185;
                        }
                    }
                }
                // Runs for every selected type, including those whose strobe is off, so a type
                // switched from Yes to No has its output rating reset to 0.
                UpdateParam(pli, DMP.SYVAREN_StrobeOutputRating, dStrobeCandelaRating);
            }
        }

        /// <summary>
        /// Seeds the dropdown's per-type initial state with the option string stored in infoFamily,
        /// registering StrobeCandelaRatingSave as the handler that will persist a change for that
        /// type.
        /// </summary>
        private void StrobeCandelaRatingInitValue(PanelListItem pli)
        {
            string sSelect = GetStrobeCandelaRatingFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, StrobeCandelaRatingSave, sSelect);
        }
        /// <summary>
        /// Seeds the custom-rating text box per type; "0.##" drops trailing zeros and keeps at most
        /// two decimals, so 177.0 shows as "177" and 15.5 as "15.5".
        /// </summary>
        private void StrobeCandelaRatingTextInitValue(PanelListItem pli)
        {
            double dValue = this.infoFamily.GetDouble(pli.ixFamilyType, FamilyFields.dStrobeCandelaRating);
            InitFamilyTypeState_Add(pli.type, StrobeCandelaRatingTextSave, dValue.ToString("0.##"));
        }

        /// <summary>
        /// Maps the chosen dropdown text back to a stored rating index for one family type. A null
        /// value means the dropdown was hidden, so nothing is written.
        /// </summary>
        private void StrobeCandelaRatingSave(PanelListItem pli, string value)
        {
            if (value == null)
            {
                // control that defines this dropdown is not visible, skip over saving because there is nothing to save
            }
            else
            {
                // Any text that matches no preset and is not the shared-parameter option falls
                // through to iCustom, so an unexpected string is stored as a custom rating rather
                // than rejected.
                int ix = FamilyFields.Values.iCustom;
                if (value == "15") ix = FamilyFields.Values.iStrobe_15;
                if (value == "30") ix = FamilyFields.Values.iStrobe_30;
                if (value == "60") ix = FamilyFields.Values.iStrobe_60;
                if (value == "75") ix = FamilyFields.Values.iStrobe_75;
                if (value == "95") ix = FamilyFields.Values.iStrobe_95;
                if (value == "110") ix = FamilyFields.Values.iStrobe_110;
                if (value == "115") ix = FamilyFields.Values.iStrobe_115;
                if (value == "135") ix = FamilyFields.Values.iStrobe_135;
                if (value == "150") ix = FamilyFields.Values.iStrobe_150;
                if (value == "177") ix = FamilyFields.Values.iStrobe_177;
                if (value == "185") ix = FamilyFields.Values.iStrobe_185;
                if (value == FamilyOptions.sSharedParameter_UseParameter) ix = FamilyFields.Values.iUseSharedParameter;

                // Stores the index and saves within the caller's transaction; infoFamily is then
                // set to null, as in the other save handlers of this file.
                this.infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iStrobeCandelaRating, ix);
                this.infoFamily.SaveDuringTransaction();
                this.infoFamily = null;
            }
        }

        /// <summary>
        /// Stores the custom candela number for one family type; null means the text box was hidden
        /// and nothing is saved.
        /// </summary>
        private void StrobeCandelaRatingTextSave(PanelListItem pli, string value)
        {
            if (value == null)
            {
                // control that defines this dropdown is not visible, skip over saving because there is nothing to save
            }
            else
            {
                // The absolute value means a typed "-30" is stored as 30.
                this.infoFamily.SetDouble(pli.ixFamilyType, FamilyFields.dStrobeCandelaRating, System.Math.Abs(DMUtil.atof(value)));
                this.infoFamily.SaveDuringTransaction();
                this.infoFamily = null;
            }
        }

        private bool strobeCandelaRatingSharedParameterIsVisible { get; set; }
        /// <summary>
        /// Raises PropertyChanged on each set, even when the value is unchanged, so bindings for
        /// the shared-parameter controls re-evaluate every time.
        /// </summary>
        public bool StrobeCandelaRatingSharedParameterIsVisible
        {
            get => strobeCandelaRatingSharedParameterIsVisible;
            set
            {
                strobeCandelaRatingSharedParameterIsVisible = value;
                RaisePropertyChanged("StrobeCandelaRatingSharedParameterIsVisible");
            }
        }

        private bool strobeCandelaRatingTextIsVisible { get; set; }
        /// <summary>
        /// Visibility of the custom-rating text box; like the flag above, it notifies on every
        /// assignment.
        /// </summary>
        public bool StrobeCandelaRatingTextIsVisible
        {
            get => strobeCandelaRatingTextIsVisible;
            set
            {
                strobeCandelaRatingTextIsVisible = value;
                RaisePropertyChanged("StrobeCandelaRatingTextIsVisible");
            }
        }

        /// <summary>
        /// Holds the shared parameter chosen in the picker dialog; its Name seeds the next dialog,
        /// its DialogDisplay feeds the label, and its SaveString is persisted per type.
        /// </summary>
        private DMSharedParameterClass strobeCandelaRatingSharedParameterClassObject { get; set; }

        /// <summary>
        /// Returns an empty string until a shared parameter has been chosen, so the label binding
        /// never receives null.
        /// </summary>
        public string StrobeCandelaRatingSharedParameterText
        {
            get
            {
                if (strobeCandelaRatingSharedParameterClassObject == null) return "";
                return strobeCandelaRatingSharedParameterClassObject.DialogDisplay;
            }
        }

        public bool StrobeCandelaRatingSharedParameterIsEnabled => true;   // Always enabled because we are inside of the if statement StrobeCandelaRatingSharedParameterIsVisible

        public ICommand StrobeCandelaRatingSharedParameter_Click { get; set; }

        /// <summary>
        /// Opens the shared-parameter picker, pre-selecting the current parameter's name or none,
        /// and applies the choice only when the dialog returns true.
        /// </summary>
        public void StrobeCandelaRatingSharedParameter(object obj)
        {
            // strobeCandelaRatingSharedParameterClassObject may still be null here.
            SelectSharedParamModel model = new SelectSharedParamModel(Model.Doc, this.strobeCandelaRatingSharedParameterClassObject?.Name ?? "");
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);
            bool? dialogResult = view.ShowDialog();

            if (dialogResult.GetValueOrDefault())
            {
                // Order matters: the object must be replaced before saving, because the save
                // handler reads SaveString from this field rather than from the value it is
                // passed.
                this.strobeCandelaRatingSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("StrobeCandelaRatingSharedParameterText");
                SaveField(StrobeCandelaRatingSharedParameterSave, this.strobeCandelaRatingSharedParameterClassObject.Name);
                // Recomputes the output rating immediately so the Revit parameter reflects the
                // newly chosen shared parameter.
                UpdateStrobeCandelaRatingParam();
            }
        }

        /// <summary>
        /// Ignores the value argument and writes the chosen object's SaveString, so it must only
        /// run after strobeCandelaRatingSharedParameterClassObject has been set.
        /// </summary>
        private void StrobeCandelaRatingSharedParameterSave(PanelListItem pli, string value)
        {
            this.infoFamily.SetString(pli.ixFamilyType, FamilyFields.sStrobeCandelaRating_SharedParameter, this.strobeCandelaRatingSharedParameterClassObject.SaveString);
            this.infoFamily.SaveDuringTransaction();
            this.infoFamily = null;
        }
        #endregion


        #region Family Type Parameter Edits

        // --------- Description ---------
        public string RevitDescriptionText
        {
            get
            {
                return GetTypeStringForAll(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            }
            set
            {
                SetTypeStringForAll(BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", value);
            }
        }

        /// <summary>
        /// Disabled when the parameter is missing, read-only or formula-driven, which are the same
        /// conditions under which SetTypeStringForAll ignores writes.
        /// </summary>
        public bool RevitDescriptionIsEnabled => !IsTypeParamReadOnly(BuiltInParameter.ALL_MODEL_DESCRIPTION);

        /// <summary>
        /// Gives the reason for the disabled state, or null when the field is editable.
        /// </summary>
        public string RevitDescriptionTooltip => GetReadOnlyTooltip(GetFamilyParam(BuiltInParameter.ALL_MODEL_DESCRIPTION));

        // --------- Model ---------

        public string RevitModelText
        {
            get
            {
                return GetTypeStringForAll(BuiltInParameter.ALL_MODEL_MODEL);
            }
            set
            {
                SetTypeStringForAll(BuiltInParameter.ALL_MODEL_MODEL, "Model", value);
            }
        }

        public bool RevitModelIsEnabled => !IsTypeParamReadOnly(BuiltInParameter.ALL_MODEL_MODEL);

        public string RevitModelTooltip => GetReadOnlyTooltip(GetFamilyParam(BuiltInParameter.ALL_MODEL_MODEL));

        // --------- Manufacturer ---------

        public string RevitManufacturerText
        {
            get
            {
                return GetTypeStringForAll(BuiltInParameter.ALL_MODEL_MANUFACTURER);
            }
            set
            {
                SetTypeStringForAll(BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer", value);
            }
        }

        public bool RevitManufacturerIsEnabled => !IsTypeParamReadOnly(BuiltInParameter.ALL_MODEL_MANUFACTURER);

        public string RevitManufacturerTooltip => GetReadOnlyTooltip(GetFamilyParam(BuiltInParameter.ALL_MODEL_MANUFACTURER));

        // --------- Type Comments ---------

        public string RevitTypeCommentsText
        {
            get
            {
                return GetTypeStringForAll(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            }
            set
            {
                SetTypeStringForAll(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments", value);
            }
        }

        public bool RevitTypeCommentsIsEnabled => !IsTypeParamReadOnly(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);

        public string RevitTypeCommentsTooltip => GetReadOnlyTooltip(GetFamilyParam(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS));

        // --------- SYVAREN Mounting ---------

        public string SyvarenMountingText
        {
            get
            {
                return GetTypeStringForAll(DMP.SYVAREN_Mounting);
            }
            set
            {
                SetTypeStringForAll(DMP.SYVAREN_Mounting, "Mounting", value);
            }
        }

        public bool SyvarenMountingIsEnabled => !IsTypeParamReadOnly(DMP.SYVAREN_Mounting);

        public string SyvarenMountingTooltip => GetReadOnlyTooltip(GetFamilyParam(DMP.SYVAREN_Mounting));

        // --------- SYVAREN Note ---------

        public string SyvarenNoteText
        {
            get
            {
                return GetTypeStringForAll(DMP.SYVAREN_Note);
            }
            set
            {
                SetTypeStringForAll(DMP.SYVAREN_Note, "Note", value);
            }
        }

        public bool SyvarenNoteIsEnabled => !IsTypeParamReadOnly(DMP.SYVAREN_Note);

        public string SyvarenNoteTooltip => GetReadOnlyTooltip(GetFamilyParam(DMP.SYVAREN_Note));

        // --------- Helpers ---------

        /// <summary>
        /// Returns the message to show as a tooltip when this parameter's edit control is disabled,
        /// or null if the control is editable.
        /// </summary>
        private string GetReadOnlyTooltip(FamilyParameter fp)
        {
            // Checks run in order, so a parameter that is both formula-driven and read-only
            // reports the formula message.
            if (fp == null) return "This parameter is not defined on this family.";
            if (fp.IsDeterminedByFormula) return "This value is set by a Revit formula and cannot be edited here.";
            if (fp.IsReadOnly) return "This parameter is read-only (likely associated to a parent family parameter).";
            return null;
        }

        /// <summary>
        /// Any exception from the family manager lookup is swallowed and reported as null, which
        /// callers treat as an undefined, non-editable parameter.
        /// </summary>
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

        /// <summary>
        /// Same lookup keyed by a shared parameter's GUID, with the same null-on-failure rule.
        /// </summary>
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

        private string GetTypeStringForAll(BuiltInParameter bip)
        {
            FamilyParameter fp = GetFamilyParam(bip);
            return GetTypeStringForAll(fp);
        }

        private string GetTypeStringForAll(Guid sharedParamGuid)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            return GetTypeStringForAll(fp);
        }

        /// <summary>
        /// Returns the current string value of a family parameter across all selected family types.
        /// If the value is not the same across all selected family types, EditMultiUtil.Varies is returned.
        /// </summary>
        private string GetTypeStringForAll(FamilyParameter fp)
        {
            // With no parameter or no selection the field shows blank rather than the mixed-value
            // marker.
            if (fp == null || SelectedFamilyTypes.Count == 0) return "";

            // Null and empty strings are treated as equal, so a type with no value and a type with
            // "" do not count as differing. For example, values "A", "A", "B" return
            // EditMultiUtil.Varies, while "A", "A" return "A".
            string first = SelectedFamilyTypes[0].type.AsString(fp) ?? "";
            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                string cur = pli.type.AsString(fp) ?? "";
                if (cur != first) return EditMultiUtil.Varies;
            }
            return first;
        }

        /// <summary>
        /// True when the given built-in family type parameter cannot be edited.
        /// Covers both bound-read-only parameters and parameters driven by a Revit family formula.
        /// </summary>
        private bool IsTypeParamReadOnly(BuiltInParameter bip)
        {
            // A missing parameter counts as read-only, so its edit control is disabled.
            FamilyParameter fp = GetFamilyParam(bip);
            return fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula;
        }

        /// <summary>
        /// True when the given shared family parameter cannot be edited.
        /// Covers both bound-read-only parameters and parameters driven by a Revit family formula.
        /// </summary>
        private bool IsTypeParamReadOnly(Guid sharedParamGuid)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            return fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula;
        }

        /// <summary>
        /// Resolves a built-in parameter and delegates to the FamilyParameter overload; the label
        /// becomes part of the transaction name "Update &lt;label&gt;".
        /// </summary>
        private void SetTypeStringForAll(BuiltInParameter bip, string transactionLabel, string value)
        {
            FamilyParameter fp = GetFamilyParam(bip);
            SetTypeStringForAll(fp, transactionLabel, value);
        }

        private void SetTypeStringForAll(Guid sharedParamGuid, string transactionLabel, string value)
        {
            FamilyParameter fp = GetFamilyParam(sharedParamGuid);
            SetTypeStringForAll(fp, transactionLabel, value);
        }

        /// <summary>
        /// Sets the given string family parameter to the given value on every selected family type,
        /// within a single transaction.  Does nothing if the value is unchanged across all selected
        /// family types (additive multi-edit behavior).
        /// </summary>
        private void SetTypeStringForAll(FamilyParameter fp, string transactionLabel, string value)
        {
            // Silently ignores writes to parameters that cannot be edited, matching the IsEnabled
            // checks that disable their controls.
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula) return;
            if (SelectedFamilyTypes.Count == 0) return;
            // If the text box still shows the mixed-value marker, the user has not typed a new
            // value, so nothing is overwritten.
            if (value == EditMultiUtil.Varies) return;

            // A null value is written as an empty string, consistent with how reads treat null.
            string val = value ?? "";

            using (Transaction tx = new Transaction(Model.Doc, "Update " + transactionLabel))
            {
                tx.Start();
                FamilyManager fm = Model.Doc.FamilyManager;
                // FamilyManager.Set acts on the current type, so the loop switches CurrentType per
                // family type; the original is remembered to restore afterwards.
                FamilyType original = fm.CurrentType;
                try
                {
                    foreach (PanelListItem pli in SelectedFamilyTypes)
                    {
                        // Types that already hold the value are skipped, so only differing types
                        // are changed.
                        if ((pli.type.AsString(fp) ?? "") == val) continue;
                        fm.CurrentType = pli.type;
                        fm.Set(fp, val);
                    }
                }
                finally
                {
                    // Restores the user's current type even if a Set throws; the exception then
                    // leaves the using block without Commit.
                    if (original != null) fm.CurrentType = original;
                }
                tx.Commit();
            }
        }

        #endregion

        #region Rename Type

        /// <summary>
        /// The command is created once and cached in _renameTypeCommand; its CanExecute follows
        /// RenameTypeIsEnabled.
        /// </summary>
        public ICommand RenameTypeCommand
        {
            get
            {
                if (_renameTypeCommand == null)
                {
                    _renameTypeCommand = new RelayCommand(
                        param => RenameType(),
                        f => RenameTypeIsEnabled
                        );
                }

                return _renameTypeCommand;
            }
        }

        public bool renameTypeIsEnabled{ get; set; }
        /// <summary>
        /// Renaming applies only to a single selected type.
        /// </summary>
        public bool RenameTypeIsEnabled
        {
            get => SelectedFamilyTypes.Count == 1;
        }

        /// <summary>
        /// Renames the single selected family type through a dialog, then updates the list item and
        /// refreshes the view.
        /// </summary>
        public void RenameType()
        {
            if (SelectedFamilyTypes.Count != 1)
            {
                return;
            }

            PanelListItem pli = SelectedFamilyTypes.First();
            string oldName = pli.Name;

            // Collects every other type's name as taken; the renamed type is excluded so the
            // dialog does not reject its own current name.
            List<string> taken = new List<string>();
            foreach (PanelListItem other in FamilyTypeListItemSource)
            {
                if (other == pli) continue;
                taken.Add(other.Name);
            }

            // The family name is passed with its warning because the dialog is given that a type
            // named like the family is discarded by Revit the next time the family is edited.
            string familyName = EditFamilyShared.ResolveFamilyName(Model.Doc);

            RenameView view = new RenameView(
                "Rename Type",
                oldName,
                taken,
                "",
                "",
                familyName,
                "The type name you entered is the same as the family name, which will cause Revit to discard the type the next time you edit the family. Choose a different name."
            );

            bool? dialogResult = view.ShowDialog();
            if (!dialogResult.GetValueOrDefault()) return;

            RenameViewModel vm = view.DataContext as RenameViewModel;
            // The name is trimmed before comparison, so "Type A " renamed to "Type A" counts as
            // unchanged and does nothing.
            string newName = vm.TextName.Trim();
            if (newName == oldName) return;

            using (Transaction t = new Transaction(Model.Doc, "Rename Family Type"))
            {
                t.Start();
                // RenameCurrentType acts on the current type, so the target type is made current
                // first.
                Model.Doc.FamilyManager.CurrentType = pli.type;
                Model.Doc.FamilyManager.RenameCurrentType(newName);
                t.Commit();
            }
            // The DocumentChanged event will be fired, to hook into this change and update
            // the dictionary of names and table of indexes.

            if (!Main.bStartupComplete)
            {
                // When startup did not complete, the rename still happens, but the user is told
                // the stored settings will stay keyed to the old name.
                DMUtil.MessageBox(
                "FireBIM is side-loaded, so this type rename will not be recorded correctly.",
                "Because FireBIM was side-loaded for testing, OnStartup did not run and its Revit event handlers are not active. The DocumentChanged event that normally detects a family-type rename is therefore not connected.\n\nAs a result, this rename will NOT update the internal type name-to-index map, so the FireBIM settings stored for this type will still point at the old name and will appear lost or orphaned.\n\nThis is only a side-loading limitation. To properly test type renaming, do a full (normal) load of FireBIM and restart Revit instead of side-loading."
                );
            }

            // The list item is updated directly so the panel shows the new name before
            // SelectionChanged refreshes the rest.
            pli.Name = newName;
            infoFamily = null;

            // Refresh.
            SelectionChanged();
        }
        #endregion

        #region Copy Settings

        /// <summary>
        /// Backing flag for the Copy Settings button; UpdateCopySettingsEnabled sets it from the
        /// selection.
        /// </summary>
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

        /// <summary>
        /// Copying needs at least one unselected type as a source, so the button is disabled when
        /// every type is selected; CopySettings indexes the first entry of that source list.
        /// </summary>
        public void UpdateCopySettingsEnabled()
        {
            if (SelectedFamilyTypes.Count == FamilyTypeListItemSource.Count)
            {
                CopySettingsIsEnabled = false;
            }
            else
            {
                CopySettingsIsEnabled = true;
            }
        }


        private bool CanCopySettings()
        {
            return CopySettingsIsEnabled;
        }

        /// <summary>
        /// Cached command whose CanExecute follows CopySettingsIsEnabled.
        /// </summary>
        public ICommand CopySettingsCommand
        {
            get
            {
                if (_copySettingsCommand == null)
                {
                    _copySettingsCommand = new RelayCommand(
                        p => CopySettings(), f => CanCopySettings()
                        );
                }

                return _copySettingsCommand;
            }
        }

        /// <summary>
        /// Lets the user pick one unselected family type and copies its settings onto every
        /// selected type, then refreshes.
        /// </summary>
        public void CopySettings()
        {
            List<PanelListItem> TheList = new List<PanelListItem>();

            foreach (PanelListItem pli in this.FamilyTypeListItemSource)
            {
                // Candidates are the types not currently selected, compared by FamilyType
                // reference rather than list item.
                if (!this.SelectedFamilyTypes.Any(x => x.type == pli.type))
                {
                    TheList.Add(pli);
                }
            }

            SelectFromListModel model = new SelectFromListModel();

            SelectFromListViewModel vmTheList = new SelectFromListViewModel(model);
            vmTheList.TheList = new List<object>(TheList);
            // Pre-selects the first candidate; this relies on the list being non-empty, which the
            // enabled rule provides.
            vmTheList.ActiveItem = vmTheList.TheList[0];

            SelectFromList view = new SelectFromList("Copy Settings", "Select Family Type to copy settings from:", "CopySettings", vmTheList);
            bool? result = view.ShowDialog();

            if (!result.GetValueOrDefault()) return;

            // Proceeds only when the dialog returned a PanelListItem.
            if (!(model.Item is PanelListItem from)) return;

            foreach (PanelListItem pli in this.SelectedFamilyTypes)
            {
                // Each target type is copied in its own transaction, so the undo history gets one
                // entry per target.
                CopyFamilyTypeSettings(from, pli);
            }

            // Refresh
            SelectionChanged();
        }

        /// <summary>
        /// Copies every stored device setting and the six text type parameters from one family type
        /// to another inside a single transaction. It loads its own element info from the owner
        /// family and saves it before committing.
        /// </summary>
        private void CopyFamilyTypeSettings(PanelListItem from, PanelListItem to)
        {
            int ixFrom = from.ixFamilyType;
            int ixTo = to.ixFamilyType;

            using (Transaction t = new Transaction(Model.Doc, "Copy dm loads"))
            {
                t.Start();
                DMElementInfo info = ElementInfo.GetFamilyInfo(Model.Doc.OwnerFamily);
                // The riser fields are read using the OneLineFieldName keys and written using the
                // FamilyFields keys.
                info.SetInt(ixTo, FamilyFields.iRiserFamily0, info.GetInt(ixFrom, OneLineDiagram.OneLineFieldName.iRiserFamily0));
                info.SetString(ixTo, FamilyFields.sRiserFamily0, info.GetString(ixFrom, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                info.SetString(ixTo, FamilyFields.sRiserType0, info.GetString(ixFrom, OneLineDiagram.OneLineFieldName.sRiserType0));

                // Each setting is kept as a group of selector index, custom number and
                // shared-parameter string; copying the whole group keeps the three consistent with
                // each other.
                info.SetInt(ixTo, FamilyFields.iShowOnOneLine, info.GetInt(ixFrom, FamilyFields.iShowOnOneLine));
                info.SetInt(ixTo, FamilyFields.iStandbyTime, info.GetInt(ixFrom, FamilyFields.iStandbyTime));
                info.SetDouble(ixTo, FamilyFields.dStandbyTime, info.GetDouble(ixFrom, FamilyFields.dStandbyTime));
                info.SetString(ixTo, FamilyFields.sStandbyTime_SharedParameter, info.GetString(ixFrom, FamilyFields.sStandbyTime_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iAlarmTime, info.GetInt(ixFrom, FamilyFields.iAlarmTime));
                info.SetDouble(ixTo, FamilyFields.dAlarmTime, info.GetDouble(ixFrom, FamilyFields.dAlarmTime));
                info.SetString(ixTo, FamilyFields.sAlarmTime_SharedParameter, info.GetString(ixFrom, FamilyFields.sAlarmTime_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iBatterySafetyFactor, info.GetInt(ixFrom, FamilyFields.iBatterySafetyFactor));
                info.SetDouble(ixTo, FamilyFields.dBatterySafetyFactor, info.GetDouble(ixFrom, FamilyFields.dBatterySafetyFactor));
                info.SetString(ixTo, FamilyFields.sBatterySafetyFactor_SharedParameter, info.GetString(ixFrom, FamilyFields.sBatterySafetyFactor_SharedParameter));
                info.SetInt(ixTo, FamilyFields.iCircuitClass, info.GetInt(ixFrom, FamilyFields.iCircuitClass));
                info.SetInt(ixTo, FamilyFields.iDeviceDescription, info.GetInt(ixFrom, FamilyFields.iDeviceDescription));
                info.SetString(ixTo, FamilyFields.sDeviceDescription, info.GetString(ixFrom, FamilyFields.sDeviceDescription));
                info.SetString(ixTo, FamilyFields.sDeviceDescription_SharedParameter, info.GetString(ixFrom, FamilyFields.sDeviceDescription_SharedParameter));

                info.SetInt(ixTo, FamilyFields.iSpeaker, info.GetInt(ixFrom, FamilyFields.iSpeaker));
                info.SetInt(ixTo, FamilyFields.iSpeakerWattage, info.GetInt(ixFrom, FamilyFields.iSpeakerWattage));
                info.SetDouble(ixTo, FamilyFields.dSpeakerWattage, info.GetDouble(ixFrom, FamilyFields.dSpeakerWattage));
                info.SetString(ixTo, FamilyFields.sSpeakerWattage_SharedParameter, info.GetString(ixFrom, FamilyFields.sSpeakerWattage_SharedParameter));

                info.SetInt(ixTo, FamilyFields.iStrobe, info.GetInt(ixFrom, FamilyFields.iStrobe));
                info.SetInt(ixTo, FamilyFields.iStrobeCandelaRating, info.GetInt(ixFrom, FamilyFields.iStrobeCandelaRating));
                info.SetDouble(ixTo, FamilyFields.dStrobeCandelaRating, info.GetDouble(ixFrom, FamilyFields.dStrobeCandelaRating));
                info.SetString(ixTo, FamilyFields.sStrobeCandelaRating_SharedParameter, info.GetString(ixFrom, FamilyFields.sStrobeCandelaRating_SharedParameter));

                // Connector loads are stored per connector, so each connector name is resolved to
                // its stored index and its standby and alarm groups are copied at that index.
                foreach (string s in this.connectorLoadsSource)
                {
                    int ix = info.GetIxFamilyConnector(s);
                    info.SetInt(ixTo, ix, FamilyFields.iStandbyLoad, info.GetInt(ixFrom, ix, FamilyFields.iStandbyLoad));
                    info.SetDouble(ixTo, ix, FamilyFields.dStandbyLoad, info.GetDouble(ixFrom, ix, FamilyFields.dStandbyLoad));
                    info.SetString(ixTo, ix, FamilyFields.sStandbyLoad_SharedParameter, info.GetString(ixFrom, ix, FamilyFields.sStandbyLoad_SharedParameter));

                    info.SetInt(ixTo, ix, FamilyFields.iAlarmLoad, info.GetInt(ixFrom, ix, FamilyFields.iAlarmLoad));
                    info.SetDouble(ixTo, ix, FamilyFields.dAlarmLoad, info.GetDouble(ixFrom, ix, FamilyFields.dAlarmLoad));
                    info.SetString(ixTo, ix, FamilyFields.sAlarmLoad_SharedParameter, info.GetString(ixFrom, ix, FamilyFields.sAlarmLoad_SharedParameter));
                }

                // Copy type-parameter strings (description, model, manufacturer, type comments, Mounting, Note)
                FamilyManager fm = Model.Doc.FamilyManager;
                // CopyTypeParamInTransaction switches the current type, so the user's type is
                // restored in finally.
                FamilyType originalType = fm.CurrentType;
                try
                {
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(BuiltInParameter.ALL_MODEL_DESCRIPTION));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(BuiltInParameter.ALL_MODEL_MODEL));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(BuiltInParameter.ALL_MODEL_MANUFACTURER));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(DMP.SYVAREN_Mounting));
                    CopyTypeParamInTransaction(from.type, to.type, GetFamilyParam(DMP.SYVAREN_Note));
                }
                finally
                {
                    if (originalType != null) fm.CurrentType = originalType;
                }

                // The element info is saved before Commit so its changes are part of the same
                // transaction.
                info.SaveDuringTransaction();
                t.Commit();
                infoFamily = null;
            }
        }

        /// <summary>
        /// Must run inside an open transaction; it changes FamilyManager.CurrentType and leaves
        /// restoring it to the caller. Non-editable parameters and equal values (null treated as
        /// empty) are skipped.
        /// </summary>
        private void CopyTypeParamInTransaction(FamilyType from, FamilyType to, FamilyParameter fp)
        {
            if (fp == null || fp.IsReadOnly || fp.IsDeterminedByFormula) return;
            string s = from.AsString(fp) ?? "";
            string cur = to.AsString(fp) ?? "";
            if (s == cur) return;
            Model.Doc.FamilyManager.CurrentType = to;
            Model.Doc.FamilyManager.Set(fp, s);
        }

        #endregion

        #region Connector/Objects Section

        /// <summary>
        /// Cached rename command; CanExecute always returns true, and RenameConnectorClick guards
        /// against having no connector selected.
        /// </summary>
        public ICommand CmdRenameConnector
        {
            get
            {
                if (_cmdRenameConnector == null)
                {
                    _cmdRenameConnector = new RelayCommand(
                        p => RenameConnectorClick(),
                        a => CanRenameConnectorClick()
                    );
                }

                return _cmdRenameConnector;
            }
        }

        private bool CanRenameConnectorClick()
        {
            return true;
        }

        /// <summary>
        /// Renames the selected connector's description in the family and moves its stored index
        /// from the old name to the new one.
        /// </summary>
        private void RenameConnectorClick()
        {
            if (string.IsNullOrEmpty(selectedConnectorLoad)) return;

            string oldName = selectedConnectorLoad;
            // Every other connector name counts as taken, so the dialog blocks duplicates.
            List<string> taken = ConnectorLoadsSource
                .Where(x => x != selectedConnectorLoad && !string.Equals(x, selectedConnectorLoad))
                .Select(x => x)
                .ToList();

            string warning =
                "Warning: Have you inserted instances of this family in a project?" + "\n\n"
                + "If you rename this connector and reload the family, any changes made to it on those instances will be lost.";

            RenameView view = new RenameView(
                "Rename Connector",
                oldName,
                taken,
                warning,
                "",
                null,
                null
            );

            bool? dialogResult = view.ShowDialog();
            if (!dialogResult.GetValueOrDefault()) return;

            RenameViewModel vm = view.DataContext as RenameViewModel;
            if (vm == null) return;

            string newName = vm.TextName.Trim();
            // Blank or unchanged names are ignored after trimming.
            if (string.IsNullOrEmpty(newName) || newName == oldName) return;

            List<CustomConnectorLoad> connectors = CustomConnectorLoadHelper.GetFamilyConnectors(Model.Doc, out _);
            // The connector is located by matching its ToString text to the displayed name; if
            // none matches or it has no element, nothing changes.
            CustomConnectorLoad target = connectors?.FirstOrDefault(c => c.ToString() == oldName);
            if (target?.ConnectorElement == null) return;

            int ix = infoFamily.GetIxFamilyConnector(oldName);

            // Stored data is remapped only when the description rename reports success, so a
            // failed rename leaves the index map alone.
            if (CustomConnectorLoadHelper.RenameDescription(target.ConnectorElement, newName))
            {
                // Only connectors that already have a stored index above 0 need remapping: the
                // name-to-index key moves from old to new name, and the index-to-name entry is
                // updated to point at the new name.
                if (ix > 0)
                {
                    infoFamily.RemoveInt(ElementInfo.DMFamily.ConnectorName(oldName));
                    infoFamily.SetInt(ElementInfo.DMFamily.ConnectorName(newName), ix);
                    infoFamily.SetString("FamilyConnector:" + ix.ToString(), newName);
                    // Save is used here with its own label instead of SaveDuringTransaction.
                    infoFamily.Save("Rename connector");
                    infoFamily = null;
                }

                // Resets the cached index and list so both are rebuilt from the renamed data on
                // next access.
                _ixFamilyConnector = -1;
                connectorLoadsSource = null;
                RaisePropertyChanged("ConnectorLoadsSource");

                // The backing field is set directly so the load fields are not re-initialised;
                // only the binding is notified.
                selectedConnectorLoad = newName;
                RaisePropertyChanged("SelectedConnectorLoad");
            }
        }

        private void RefreshSelectedConnector()
        {
            string sSelect = SelectedConnectorLoad;
            SelectedConnectorLoad = null;
            SelectedConnectorLoad = sSelect;
        }

        public string LoadsLabel
        {
            get => _loadsLabel;
            set
            {
                _loadsLabel = value;
                RaisePropertyChanged("LoadsLabel");
            }
        }

        /// <summary>
        /// Selecting a connector re-seeds the standby and alarm load fields for every selected
        /// type; see SetSelectedConnectorLoad.
        /// </summary>
        public string SelectedConnectorLoad
        {
            get => selectedConnectorLoad;
            set => SetSelectedConnectorLoad(value);
        }

        private void SetSelectedConnectorLoad(string value)
        {
            // Null, empty and unchanged values are ignored, so reassigning the current name does
            // no work.
            if (string.IsNullOrEmpty(value)) return;
            if (this.selectedConnectorLoad == value) return;

            this.selectedConnectorLoad = value;
            RaisePropertyChanged("SelectedConnectorLoad");

            // Resolves the connector's stored index first, because the load init methods below
            // read settings at that index.
            this._ixFamilyConnector = infoFamily.GetIxFamilyConnector(this.selectedConnectorLoad);

            foreach (PanelListItem pli in SelectedFamilyTypes)
            {
                StandbyLoadInitValue(pli);
                StandbyLoadTextInitValue(pli);
                AlarmLoadInitValue(pli);
                AlarmLoadTextInitValue(pli);
            }

            // Fresh shared-parameter objects and null item sources ensure the load dropdowns are
            // rebuilt for the new connector rather than showing the previous one's lists.
            standbyLoadSharedParameterClassObject = new DMSharedParameterClass();
            standbyLoadItemSource = null;
            RaisePropertyChanged("StandbyLoadItemSource");

            alarmLoadSharedParameterClassObject = new DMSharedParameterClass();
            alarmLoadItemSource = null;
            RaisePropertyChanged("AlarmLoadItemSource");
        }

        /// <summary>
        /// Lazily resolves the stored index of the selected connector; -1 marks it as not yet
        /// resolved and stays -1 while no connector is selected.
        /// </summary>
        private int ixFamilyConnector
        {
            get
            {
                if (this._ixFamilyConnector == -1 && !string.IsNullOrEmpty(this.selectedConnectorLoad))
                {
                    this._ixFamilyConnector = this.infoFamily.GetIxFamilyConnector(this.selectedConnectorLoad);
                }
                return this._ixFamilyConnector;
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

        /// <summary>
        /// Builds the connector name list on first access and caches it until a rename sets the
        /// field back to null.
        /// </summary>
        public List<string> ConnectorLoadsSource
        {
            get
            {
                if (this.connectorLoadsSource == null)
                {
                    this.connectorLoadsSource = GetConnectorLoadsSource();
                }

                return this.connectorLoadsSource;
            }
        }

        #endregion
    }
}
