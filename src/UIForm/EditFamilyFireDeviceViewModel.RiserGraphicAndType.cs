/*
 * Builds the combo-box lists, selections and enabled/visible flags for a multi-selection family
 * editor: segment type, the riser group → riser graphic → riser type chain, circuit class and
 * standby load. Each list is derived by reading a stored field for every selected family type.
 * When the values disagree, a Varies entry is placed at the top and selected; when they agree, the
 * shared value is selected. Riser lists are cached in backing fields and rebuilt by their getters
 * once set to null, so picking a group or graphic clears the lower levels and they rebuild from
 * the new choice. Selected-item setters hand the value to SaveField with a save method that writes
 * the field into infoFamily, saves during the transaction and then clears infoFamily.
 */
using System.Collections.Generic;
using static ZallaNix.UIForm.EditFamilyFireDeviceViewModel;
using ZallaNix.Utilities;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Shared;
using System.Diagnostics.Tracing;
using System;
using System.Linq;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm {
    public partial class EditFamilyFireDeviceViewModel :NotifyDataErrorInfoBase {
        #region Riser-Type Combo Box

        // Segment Type
        private List<string> GetSegmentTypeItemSource() {
            // With nothing selected it returns null before the flag is raised, so the combo gets
            // no list and no selection changes.
            if (SelectedFamilyTypes.Count == 0)
                return null;

            // Notifies the graphic combo first, because every branch below is chosen from
            // SegmentGraphicSelectedItem.
            _ = RaisePropertyChanged("SegmentGraphicItemSource");

            // The flag stays raised while SegmentTypeSelectedItem is assigned from stored data
            // below, and every branch lowers it before returning.
            IgnoreSave_UpdatingField = true;

            List<string> list = new List<string>();
            // A project-option or Varies graphic names no concrete family, so the type list
            // collapses to that single entry and the combo is disabled.
            if (SegmentGraphicSelectedItem == _sUseProjectOptionSetting) {
                list.Add(_sUseProjectOptionSetting);
                SegmentTypeSelectedItem = _sUseProjectOptionSetting;
                SegmentTypeIsEnabled = false;

                IgnoreSave_UpdatingField = false;
                return list;
            }
            else if (SegmentGraphicSelectedItem == EditMultiUtil.Varies) {
                list.Add(EditMultiUtil.Varies);
                SegmentTypeSelectedItem = EditMultiUtil.Varies;
                SegmentTypeIsEnabled = false;
                IgnoreSave_UpdatingField = false;
                return list;
            }
            else {
                SegmentTypeIsEnabled = true;

                // A graphic label missing from FeederSegmentLabelToFamily leaves the list empty;
                // the fallbacks below still give the combo an entry.
                if (Model.FeederSegmentLabelToFamily.TryGetValue(SegmentGraphicSelectedItem, out var family)) {
                    list.AddRange(OneLineDiagram.FeederGraphics.TypeList(family, Model.Doc).ToArray());
                }
                
                // The first selected item's stored type is compared with every selected family
                // type, and one mismatch turns the selection into Varies.
                string type = GetSegmentTypeFromInfo(FirstSelectedPanelListItem);
                bool isVaries = !SelectedFamilyTypes.All(x => GetSegmentTypeFromInfo(x) == type);

                if (isVaries) {
                    type = EditMultiUtil.Varies;
                    if (!list.Contains(EditMultiUtil.Varies)) {
                        list.Insert(0, EditMultiUtil.Varies);
                    }
                }

                // An empty stored type falls back to the graphic label itself.
                if (string.IsNullOrEmpty(type)) {
                    type = SegmentGraphicSelectedItem;
                }

                // Keeps a concrete selection listable. For example, if no family matched and all
                // items store "X", the list becomes ["X"]; in the Varies case the list already
                // holds Varies.
                if (type != EditMultiUtil.Varies && list.Count == 0) {
                    list.Add(type);
                }

                // At this point the list cannot be empty, so list[0] is valid. A stored type the
                // family no longer offers is replaced, e.g. list ["T1","T2"] with stored "Old"
                // selects "T1".
                if (!list.Contains(type)) {
                    type = list[0];
                }

                SegmentTypeSelectedItem = type;
                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        /// <summary>
        /// Every assignment, including those made by the builder above while the flag is raised,
        /// passes through SaveField with SegmentTypeSave.
        /// </summary>
        public string SegmentTypeSelectedItem {
            get {
                return segmentTypeSelectedItem;
            } set {
                segmentTypeSelectedItem = value;
                SaveField(SegmentTypeSave, value);
                _ = RaisePropertyChanged("SegmentTypeSelectedItem");
            }
        }

        private bool segmentTypeIsEnabled { get; set; }
        public bool SegmentTypeIsEnabled {
            get {
                return segmentTypeIsEnabled;
            } set {
                segmentTypeIsEnabled = value;
                _ = RaisePropertyChanged("SegmentTypeIsEnabled");
            }
        }

        /// <summary>
        /// These compare against the two sentinel entries that disable the riser graphic and riser
        /// type combos.
        /// </summary>
        private bool IsVaries(string value) => value == EditMultiUtil.Varies;
        private bool IsProjectOption(string value) => value == _sUseProjectOptionSetting;

        #endregion

        #region Graphic

        /// <summary>
        /// Chooses the device or panel group list by IsDevice.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.Group> OneLineGroups {
            get => IsDevice ? _model.oneLineGroupsDevice : _model.oneLineGroupsPanel;
        }

        /// <summary>
        /// Maps a family type's stored riser family to a group name. A null item or iRiserFamily0
        /// of 0 gives the project option. A file found among oneLineOneLines whose GroupId matches
        /// a group gives that group's Name. Anything else gives sCustomGraphicGroup.
        /// </summary>
        private string GetRiserGroupFromInstance(PanelListItem pli) {
            if (pli == null) {
                return _sUseProjectOptionSetting;
            }

            var iRiserFamily = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0);
            if (iRiserFamily == 0) {
                return _sUseProjectOptionSetting;
            } else {
                string sRiserFamily = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
                if (_model.oneLineOneLines.Any(x => x.File == sRiserFamily)) {
                    var oneLine = _model.oneLineOneLines.First(x => x.File == sRiserFamily);
                    if (OneLineGroups.Any(x => x.Id == oneLine.GroupId)) {
                        return OneLineGroups.First(x => x.Id == oneLine.GroupId).Name;
                    } else {
                        return sCustomGraphicGroup;
                    }
                } else {
                    return sCustomGraphicGroup;
                }
            }
        }

        /// <summary>
        /// Built on first read; building also sets riserGroupSelectedItem and the graphic and type
        /// flags as side effects.
        /// </summary>
        public List<string> RiserGroupItemSource {
            get {
                if (_riserGroupItemSource == null) {
                    _riserGroupItemSource = GetRiserGroupItemSource();
                }
                return _riserGroupItemSource;
            }
        }
        /// <summary>
        /// The list is the group names with the project-option entry at index 0. For example,
        /// groups ["G1","G2"] with mismatched selections give [Varies, project option, "G1", "G2"].
        /// </summary>
        private List<string> GetRiserGroupItemSource() {
            IgnoreSave_UpdatingField = true;

            var oneLineGroups = _model.oneLineGroupsPanel;
            if (IsDevice) {
                oneLineGroups = _model.oneLineGroupsDevice;
            }

            var itemSource = oneLineGroups.Select(x => x.Name).ToList();
            itemSource.Insert(0, _sUseProjectOptionSetting);

            string type = GetRiserGroupFromInstance(FirstSelectedPanelListItem);
            bool isVaries = !SelectedFamilyTypes.All(x => GetRiserGroupFromInstance(x) == type);
            // On mismatch the backing field is written directly, bypassing
            // SetRiserGroupSelectedItem, so loading neither resets nor saves the graphic and type;
            // both stay visible but disabled.
            if (isVaries) {
                riserGroupSelectedItem = EditMultiUtil.Varies;
                _ = RaisePropertyChanged("RiserGroupSelectedItem");

                RiserGraphicIsVisible = true;
                RiserGraphicIsEnabled = false;

                RiserTypeIsVisible = true;
                riserTypeIsEnabled = false;

                IgnoreSave_UpdatingField = false;

                itemSource.Insert(0, EditMultiUtil.Varies);
                return itemSource;
            } else {
                RiserGraphicIsVisible = true;
                RiserGraphicIsEnabled = true;

                RiserTypeIsVisible = true;
                RiserTypeIsEnabled = true;

                // A shared project-option group disables the graphic and type combos, which were
                // enabled just above.
                if (type == _sUseProjectOptionSetting) {
                    RiserGraphicIsVisible = true;
                    RiserGraphicIsEnabled = false;

                    RiserTypeIsVisible = true;
                    RiserTypeIsEnabled = false;
                }

                // A name not in the list, such as sCustomGraphicGroup, is inserted at index 1,
                // right after the project-option entry, so the combo can show it.
                if (!itemSource.Contains(type)) {
                    itemSource.Insert(1, type);
                }

                // Also written to the backing field directly so the load does not trigger the
                // save-and-reset cascade.
                riserGroupSelectedItem = type; 
                _ = RaisePropertyChanged("RiserGroupSelectedItem");

                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        private string riserGroupSelectedItem { get; set; }
        public string RiserGroupSelectedItem {
            get => riserGroupSelectedItem;
            set => SetRiserGroupSelectedItem(value);
        }

        /// <summary>
        /// Null or empty values are ignored. A sentinel collapses both lower combos to that single
        /// disabled entry. A concrete group saves its first one-line's name as the graphic and that
        /// family's first type, then clears both lower caches and selects the first rebuilt
        /// graphic.
        /// </summary>
        private void SetRiserGroupSelectedItem(string value) {
            if (string.IsNullOrEmpty(value)) return;

            riserGroupSelectedItem = value;
            _ = RaisePropertyChanged("RiserGroupSelectedItem");

            if (IsVaries(value) || IsProjectOption(value)) {
                SetRiserGraphicState(new List<string>() { value }, value, false, true);
                SetRiserTypeState(new List<string>() { value }, value, false, true);
            } else {
                // GetOneLines resolves the group from riserGroupSelectedItem, which was assigned
                // above, so these are the new group's one-lines.
                var firstOneLine = GetOneLines().FirstOrDefault(); 
                if (firstOneLine != null) {
                    SaveField(RiserGraphicSave, firstOneLine.Name);

                    var allTypes = OneLineDiagram.EquipmentGraphics.TypeList(firstOneLine.File, Model.Doc);
                    if (allTypes.Count > 0) {
                        SaveField(RiserTypeSave, allTypes.First());
                    }
                }

                // Null item sources clear both caches so their getters rebuild. The "" selection
                // is dropped by the graphic setter's empty check, while the type backing field is
                // set to "".
                SetRiserGraphicState(null, "", true, true);
                SetRiserTypeState(null, "", true, true);

                // The backing field is non-null here only if a binding re-read
                // RiserGraphicItemSource after the notification above; otherwise "" is passed and
                // ignored by the setter.
                RiserGraphicSelectedItem = _riserGraphicItemSource == null ? "" : _riserGraphicItemSource.FirstOrDefault();
            }
        }

        /// <summary>
        /// The selection goes through the public setter, so a non-empty value is saved and also
        /// clears the type cache.
        /// </summary>
        private void SetRiserGraphicState(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible) {
            RiserGraphicIsEnabled = isEnabled;
            RiserGraphicIsVisible = isVisible;
            _riserGraphicItemSource = itemSource;
            RiserGraphicSelectedItem = selectedItem;
            _ = RaisePropertyChanged("RiserGraphicItemSource");
        }

        /// <summary>
        /// Unlike SetRiserGraphicState, this writes the backing field directly, so the type
        /// selection is notified but not passed to SaveField.
        /// </summary>
        private void SetRiserTypeState(List<string> itemSource, string selectedItem, bool isEnabled, bool isVisible) {
            RiserTypeIsEnabled = isEnabled;
            RiserTypeIsVisible = isVisible;
            _riserTypeItemSource = itemSource;
            riserTypeSelectedItem = selectedItem;
            RaisePropertyChanged("RiserTypeSelectedItem");
            RaisePropertyChanged("RiserTypeItemSource");
        }

        /// <summary>
        /// A null selection falls back to the first group. Sentinel or custom names match no group
        /// and give null, as does an empty group list.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup() {
            var oneLineGroups = _model.oneLineGroupsPanel;
            if (IsDevice) {
                oneLineGroups = _model.oneLineGroupsDevice;
            }

            if (oneLineGroups == null || oneLineGroups.Count == 0) {
                return null;
            }

            if (riserGroupSelectedItem == null) {
                return oneLineGroups.FirstOrDefault();
            }

            var selectedRiserGroup = oneLineGroups.FirstOrDefault(x => x.Name == riserGroupSelectedItem);
            return selectedRiserGroup;
        }

        /// <summary>
        /// When no group resolves, each one-line's GroupId is compared with null.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.OneLine> GetOneLines() {
            var selectedRiserGroup = GetSelectedRiserGroup();
            return _model.oneLineOneLines.Where(x => x.GroupId == selectedRiserGroup?.Id).ToList();
        }

        private bool riserGraphicIsEnabled { get; set; }
        public bool RiserGraphicIsEnabled {
            get => riserGraphicIsEnabled;
            set {
                riserGraphicIsEnabled = value;
                _ = RaisePropertyChanged("RiserGraphicIsEnabled");
            }
        }
        
        private bool riserGraphicIsVisible { get; set; }
        public bool RiserGraphicIsVisible {
            get => riserGraphicIsVisible;
            set {
                riserGraphicIsVisible = value;
                _ = RaisePropertyChanged("RiserGraphicIsVisible");
            }
        }

        /// <summary>
        /// Expects a non-null item, because it is dereferenced directly. Values 0 or 2 read as the
        /// project option. Otherwise the stored file is shown as its one-line Name if the current
        /// group contains it, else as the raw file string.
        /// </summary>
        private string GetRiserGraphicFromInfo(PanelListItem pli) {
            var iRiserFamily0 = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0);
            if (iRiserFamily0 == 0 || iRiserFamily0 == 2) {
                return _sUseProjectOptionSetting;
            } else {
                string sRiserFamily0 = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
                if (GetOneLines().Any(x => x.File == sRiserFamily0)) {
                    var oneLine = GetOneLines().First(x => x.File == sRiserFamily0);
                    return oneLine.Name;
                } else return infoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserFamily0);
            }
        }

        /// <summary>
        /// A null value means "rebuild on next read"; the setters in this region null it to force
        /// that.
        /// </summary>
        private List<string> _riserGraphicItemSource { get; set; }
        public List<string> RiserGraphicItemSource {
            get {
                if (_riserGraphicItemSource == null) {
                    _riserGraphicItemSource = GetRiserGraphicItemSource();
                }
                return _riserGraphicItemSource;
            }
        }
        /// <summary>
        /// The group list is built first because it sets riserGroupSelectedItem, which picks the
        /// branch below.
        /// </summary>
        private List<string> GetRiserGraphicItemSource() {
            if (_riserGroupItemSource == null) {
                _riserGroupItemSource = GetRiserGroupItemSource();
            }

            if (SelectedFamilyTypes.Count == 0)
                return null;

            IgnoreSave_UpdatingField = true;
            
            // Both sentinel branches return the field that SetRiserGraphicState has just assigned.
            if (riserGroupSelectedItem == EditMultiUtil.Varies) {
                SetRiserGraphicState(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);
                SetRiserTypeState(new List<string>() { EditMultiUtil.Varies }, EditMultiUtil.Varies, false, true);

                IgnoreSave_UpdatingField = false;
                return _riserGraphicItemSource;
            }
            else if (riserGroupSelectedItem == _sUseProjectOptionSetting) {
                SetRiserGraphicState(new List<string>() { _sUseProjectOptionSetting }, _sUseProjectOptionSetting, false, true);
                SetRiserTypeState(new List<string>() { _sUseProjectOptionSetting }, _sUseProjectOptionSetting, false, true);

                IgnoreSave_UpdatingField = false;
                return _riserGraphicItemSource;
            }
            else {
                // Names come only from the selected group's one-lines. A stored file outside the
                // group is not added unless the group has none, in which case the raw value
                // becomes the only entry.
                var itemSource = GetOneLines().Select(x => x.Name).ToList();
                string type = GetRiserGraphicFromInfo(FirstSelectedPanelListItem);
                bool isVaries = !SelectedFamilyTypes.All(x => GetRiserGraphicFromInfo(x) == type);
                if (isVaries) {
                    type = EditMultiUtil.Varies;
                    itemSource.Insert(0, EditMultiUtil.Varies);
                }

                if (type != EditMultiUtil.Varies && itemSource.Count == 0) {
                    itemSource.Add(type);
                }

                // The backing field is written directly, so loading does not save the graphic or
                // reset the type.
                riserGraphicSelectedItem = type;
                _ = RaisePropertyChanged("RiserGraphicSelectedItem");
                IgnoreSave_UpdatingField = false;
                return itemSource;
            }
        }

        public string RiserGraphicSelectedItem {
            get => riserGraphicSelectedItem;
            set => SetRiserGraphicSelectedItem(value);
        }

        /// <summary>
        /// A user pick saves the graphic, drops the cached type list and, for a one-line in the
        /// current group, sets the type to the family's default and runs the family-exists check.
        /// </summary>
        private void SetRiserGraphicSelectedItem(string value) {
            if (string.IsNullOrEmpty(value)) return;

            riserGraphicSelectedItem = value;
            SaveField(RiserGraphicSave, value);
            _ = RaisePropertyChanged("RiserGraphicSelectedItem");

            // The type combo rebuilds from the new graphic on its next read.
            _riserTypeItemSource = null;
            RaisePropertyChanged("RiserTypeItemSource");

            // Skips the project option and any name outside the current group, such as Varies.
            if (RiserGraphicSelectedItem != _sUseProjectOptionSetting &&
                GetOneLines().Any(x => x.Name == value)) {
                var oneLine = GetOneLines().First(x => x.Name == value);

                // Assigned through the setter, so the default type is saved as well.
                RiserTypeSelectedItem = OneLineDiagram.GetDefaultTypeFromFamily(oneLine.File, Model.Doc);

                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, oneLine.File,
                        OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        /// <summary>
        /// Empty and sentinel selections do nothing. Otherwise the check uses the one-line's file,
        /// or the selected text itself when no one-line in the group has that name.
        /// </summary>
        public void CheckIfRiserGraphicExists() {
            if (string.IsNullOrEmpty(riserGraphicSelectedItem)) return;
            if (IsVaries(riserGraphicSelectedItem) || IsProjectOption(riserGraphicSelectedItem)) { }
            else {
                var oneLine = GetOneLines().FirstOrDefault(x => x.Name == riserGraphicSelectedItem);
                var fileName = riserGraphicSelectedItem;
                if (oneLine != null) {
                    fileName = oneLine.File;
                }

                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Model.Doc, fileName,
                        OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }
        #endregion

        #region Type

        /// <summary>
        /// Returns the stored sRiserType0 string as is, with no sentinel mapping.
        /// </summary>
        private string GetRiserTypeFromInfo(PanelListItem pli) {
            var sRiserType = infoFamily.GetString(pli.ixFamilyType, FamilyFields.sRiserType0);
            return sRiserType;
        }

        private bool riserTypeIsVisible { get; set; }
        public bool RiserTypeIsVisible {
            get => riserTypeIsVisible;
            set {
                riserTypeIsVisible = value;
                _ = RaisePropertyChanged("RiserTypeIsVisible");
            }
        }
       
        private List<string> _riserTypeItemSource { get; set; }
        public List<string> RiserTypeItemSource {
            get {
                if (_riserTypeItemSource == null) {
                    _riserTypeItemSource = GetRiserTypeItemSource();
                }
                return _riserTypeItemSource;
            }
        }

        private void RiserTypeInitValue(PanelListItem pli) {
            var selectedItem = GetRiserTypeFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, RiserTypeSave, selectedItem);
        }

        /// <summary>
        /// Writes sRiserType0, saves during the transaction and clears infoFamily; RiserGraphicSave
        /// and CircuitClassSave follow the same steps.
        /// </summary>
        private void RiserTypeSave(PanelListItem pli, string value) {
            infoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserType0, value);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Notifies the graphic combo when its cache is empty, because the branch below depends on
        /// RiserGraphicSelectedItem.
        /// </summary>
        private List<string> GetRiserTypeItemSource() {
            if (_riserGraphicItemSource == null) {
                _ = RaisePropertyChanged("RiserGraphicItemSource");
            }

            if (SelectedFamilyTypes.Count == 0)
                return null;

            IgnoreSave_UpdatingField = true;
            List<string> list = new List<string>();

            // A project-option or Varies graphic has no family to list types from, so the list is
            // that single disabled entry.
            if (RiserGraphicSelectedItem == _sUseProjectOptionSetting) {
                list.Add(_sUseProjectOptionSetting);
                RiserTypeSelectedItem = _sUseProjectOptionSetting;
                RiserTypeIsEnabled = false;

                IgnoreSave_UpdatingField = false;
                return list;
            } else if (RiserGraphicSelectedItem == EditMultiUtil.Varies) {
                list.Add(EditMultiUtil.Varies);
                RiserTypeSelectedItem = EditMultiUtil.Varies;
                RiserTypeIsEnabled = false;

                IgnoreSave_UpdatingField = false;
                return list;
            }
            else {
                RiserTypeIsEnabled = true;
                // Types come from the graphic's family only when that name belongs to the current
                // group; otherwise the list starts empty.
                if (GetOneLines().Any(x => x.Name == RiserGraphicSelectedItem)) {

                    var oneLine = GetOneLines().First(x => x.Name == RiserGraphicSelectedItem);
                    list.AddRange(OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, Model.Doc).ToArray());
                }

                string type = GetRiserTypeFromInfo(FirstSelectedPanelListItem);
                bool isVaries = !SelectedFamilyTypes.All(x => GetRiserTypeFromInfo(x) == type);

                if (isVaries) {
                    type = EditMultiUtil.Varies; 
                    if (!list.Contains(EditMultiUtil.Varies)) {
                        list.Insert(0, EditMultiUtil.Varies);
                    }
                } 
                
                // An empty stored type falls back to the graphic name.
                if (string.IsNullOrEmpty(type)) {
                    type = RiserGraphicSelectedItem;
                }

                // Makes sure a concrete selection has an entry when the family listed no types.
                if (type != EditMultiUtil.Varies && list.Count == 0) {
                    list.Add(type);
                }

                // The list is non-empty here. A stale stored type is replaced by the first entry,
                // e.g. ["Standard","Heavy"] with stored "Old" selects "Standard".
                if (!list.Contains(type)) {
                    type = list[0];
                }

                // Set through the setter, so it is passed to SaveField while the flag is still
                // raised.
                RiserTypeSelectedItem = type;
                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        public string RiserTypeSelectedItem {
            get => riserTypeSelectedItem;
            set => SetRiserTypeSelectedItem(value);
        }

        /// <summary>
        /// Null or empty values are dropped, which is how SetRiserTypeState and the graphic setter
        /// avoid saving a blank type.
        /// </summary>
        private void SetRiserTypeSelectedItem(string value) {
            if (string.IsNullOrEmpty(value)) return;

            riserTypeSelectedItem = value;
            SaveField(RiserTypeSave, value);
            _ = RaisePropertyChanged("RiserTypeSelectedItem");
        }

        private bool riserTypeIsEnabled { get; set; }
        public bool RiserTypeIsEnabled {
            get {
                return riserTypeIsEnabled;
            } set {
                riserTypeIsEnabled = value;
                _ = RaisePropertyChanged("RiserTypeIsEnabled");
            }
        }

        private void RiserGraphicInitValue(PanelListItem pli) {
            var selectedItem = GetRiserGraphicFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, RiserGraphicSave, selectedItem);
        }

        /// <summary>
        /// The project option stores flag 0 and an empty file. Any other value stores flag 1 and
        /// the file of the matching one-line, or the value itself when no one-line has that name;
        /// GetRiserGraphicFromInfo turns the file back into the name.
        /// </summary>
        private void RiserGraphicSave(PanelListItem pli, string value) {
            if (value == _sUseProjectOptionSetting) {
                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0, 0);
                infoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserFamily0, "");
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            } else {
                string sRiserFamily0 = value;
                if (GetOneLines().Any(x => x.Name == value)) {
                    var oneLine = GetOneLines().First(x => x.Name == value);
                    sRiserFamily0 = oneLine.File;
                }

                infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iRiserFamily0, 1);
                infoFamily.SetString(pli.ixFamilyType, FamilyFields.sRiserFamily0, sRiserFamily0);
                infoFamily.SaveDuringTransaction();
                infoFamily = null;
            }
        }

        #endregion

        #region Circuit Class

        /// <summary>
        /// Not cached: every read rebuilds the fixed list [project option, "A", "B"], prepending
        /// Varies on mismatch, and reassigns CircuitClassSelectedItem.
        /// </summary>
        public List<string> CircuitClassItemSource {
            get {
                if (SelectedFamilyTypes.Count == 0)
                    return null;

                IgnoreSave_UpdatingField = true;

                List<string> list = new List<string>() { _sUseProjectOptionSetting, "A", "B" };

                string type = GetCircuitClassFromInfo(FirstSelectedPanelListItem);
                bool isVaries = !SelectedFamilyTypes.All(x => GetCircuitClassFromInfo(x) == type);
                if (isVaries) {
                    type = EditMultiUtil.Varies;
                    list.Insert(0, EditMultiUtil.Varies);
                }

                // Set through the setter while the flag is raised, like the other loaders.
                CircuitClassSelectedItem = type;
                IgnoreSave_UpdatingField = false;
                return list;
            }
        }

        public string CircuitClassSelectedItem {
            get {
                return _circuitClassSelectedItem;
            } set {
                _circuitClassSelectedItem = value;
                SaveField(CircuitClassSave, value);
                _ = RaisePropertyChanged("CircuitClassSelectedItem");
            }
        }

        private void CircuitClassInitValue(PanelListItem pli) {
            var selectedItem = GetCircuitClassFromInfo(pli);
            InitFamilyTypeState_Add(pli.type, CircuitClassSave, selectedItem);
        }

        /// <summary>
        /// "A" and "B" map to their class values; anything else, including the project option or
        /// Varies, stores iDefault.
        /// </summary>
        private void CircuitClassSave(PanelListItem pli, string value) {
            var iCircuitClass = FamilyFields.Values.iDefault;
            if (value == "A") {
                iCircuitClass = FamilyFields.Values.iCircuitClass_A;
            }
            if (value == "B") {
                iCircuitClass = FamilyFields.Values.iCircuitClass_B;
            }

            infoFamily.SetInt(pli.ixFamilyType, FamilyFields.iCircuitClass, iCircuitClass);
            infoFamily.SaveDuringTransaction();
            infoFamily = null;
        }

        /// <summary>
        /// Any stored value other than the two class values reads back as the project option, so
        /// iDefault round-trips to it.
        /// </summary>
        private string GetCircuitClassFromInfo(PanelListItem pli) {
            var iCircuitClass = infoFamily.GetInt(pli.ixFamilyType, FamilyFields.iCircuitClass);
            if (iCircuitClass == FamilyFields.Values.iCircuitClass_A) {
                return "A";
            } else if (iCircuitClass == FamilyFields.Values.iCircuitClass_B) {
                return "B";
            }
            return _sUseProjectOptionSetting;
        }

        #endregion

        #region Standby Load 
        public string StandbyLoadLabel {
            get => _standbyLoadLabel;
            set {
                _standbyLoadLabel = value;
                _ = RaisePropertyChanged("StandbyLoadLabel");
            }
        }

        /// <summary>
        /// Shown only for devices.
        /// </summary>
        public bool StandbyLoadIsVisible {
            get => IsDevice;
        }


        public bool standbyLoadTextIsEnabled { get; set; }
        public bool StandbyLoadTextIsEnabled {
            get => standbyLoadTextIsEnabled;
            set {
                standbyLoadTextIsEnabled = value;
                _ = RaisePropertyChanged("StandbyLoadTextIsEnabled");
            }
        }

        
        /// <summary>
        /// Ignored while the flag is raised. If the value already matches, it is first flipped and
        /// notified, so a binding sees a change; for example, true→true emits false and then true.
        /// </summary>
        private bool standbyLoadTextIsFocused { get; set; }
        public bool StandbyLoadTextIsFocused {
            get => standbyLoadTextIsFocused;
            set {
                if (IgnoreSave_UpdatingField) return;
                if (standbyLoadTextIsFocused == value) {
                    standbyLoadTextIsFocused = !value;
                    _ = RaisePropertyChanged("StandbyLoadTextIsFocused");
                }
                standbyLoadTextIsFocused = value;
                _ = RaisePropertyChanged("StandbyLoadTextIsFocused");
            }
        }

        /// <summary>
        /// Always enabled.
        /// </summary>
        public bool StandbyLoadComboBoxIsEnabled {
            get => true;
        }

        /// <summary>
        /// Reads iStandbyLoad on connector ixFamilyConnector. iUseSharedParameter selects the
        /// use-parameter option, while a null item or any other value selects standard input.
        /// </summary>
        private string GetStandbyLoadFromInfo(PanelListItem pli) {
            if (pli != null &&
                infoFamily.GetInt(pli.ixFamilyType, ixFamilyConnector, FamilyFields.iStandbyLoad) == FamilyFields.Values.iUseSharedParameter) {
                return FamilyOptions.sSharedParameter_UseParameter;
            } else return FamilyOptions.sSharedParameter_StandardInput;
        }
        /// <summary>
        /// A null item gives "0". Otherwise the stored dStandbyLoad is converted by
        /// GetAmpsDisplayFromValue and formatted with up to four decimals and no trailing zeros,
        /// e.g. 2.5 → "2.5", 1.23456 → "1.2346", 3 → "3".
        /// </summary>
        private string GetStandbyLoadAmpsFromInfo(PanelListItem pli) {
            if (pli == null) {
                return "0";
            }

            var ampsValue = GetAmpsDisplayFromValue(infoFamily.GetDouble(pli.ixFamilyType, ixFamilyConnector, FamilyFields.dStandbyLoad));

            return ampsValue.ToString("0.####");
        }

        #endregion
    }
}
