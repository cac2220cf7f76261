/*
 * Drives the three linked pick lists (group, graphic and type) that set the class A end-of-line
 * graphic on every selected circuit at once, and the group list for class B. Each circuit's choice
 * is stored in its circuit info as an integer code plus a string: -1 uses circuit type settings, 3
 * is none, 4 uses project options and 2 names a one-line family file. Item sources are built on
 * first read and cached in fields, then rebuilt by the setters. A setter stores the value, raises
 * change notifications, sets updateOneLine and writes through SaveField with a per-circuit save
 * callback. Choosing a group cascades into the graphic list, and choosing a graphic cascades into
 * the type list.
 */
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {

        #region   Class A End Of Line

        #region    Group

        /// <summary>
        /// Returns the group label a single circuit shows. The fixed codes map straight to their
        /// labels. Otherwise the stored family file is looked up among the model's one-lines, and
        /// the name of that one-line's group is returned.
        /// </summary>
        private string GetClassAEndOfLineGroupFromInstance(PanelListItem pli)
        {
            // Code 2, or any other value not listed here, falls through to the family-file lookup
            // below.
            switch (GetCircuitInfo(pli).GetInt(CircuitFields.iClassAEndOfLineGraphic))
            {
                case -1:
                    return EditMultiUtil.MakeDefault(sUseCircuitTypeSettings);
                case 3:
                    return sNone;
                case 4:
                    return sUseProjectOptions;
                default:
                    break;
            }

            // For example, a stored file that matches a one-line whose GroupId is 5 returns the
            // name of group 5. A file that matches no one-line, or a group id with no group, ends
            // in the project-options label.
            var sClassAEndOfLineFamily = GetCircuitInfo(pli).GetString(CircuitFields.sClassAEndOfLineGraphic);
            if (model.oneLineEndOfLineOneLines.Any(x => x.File == sClassAEndOfLineFamily))
            {
                var oneLine = model.oneLineEndOfLineOneLines.First(x => x.File == sClassAEndOfLineFamily);
                if (model.oneLineEndOfLineGroups.Any(x => x.Id == oneLine.GroupId))
                {
                    return model.oneLineEndOfLineGroups.First(x => x.Id == oneLine.GroupId).Name;
                }
            }
            return sUseProjectOptions;
        }
        /// <summary>
        /// The list is built once and then cached. The group setter does not reset it, while the
        /// graphic and type sources are reassigned there.
        /// </summary>
        public List<string> ClassAEndOfLineGroupItemSource
        {
            get
            {
                if (classAEndOfLineGroupItemSource == null) { classAEndOfLineGroupItemSource = GetClassAEndOfLineGroupItemSource(); }
                return classAEndOfLineGroupItemSource;
            }
        }
        private List<string> GetClassAEndOfLineGroupItemSource()
        {
            // With nothing selected there is no list. This returns null before any selected item
            // or enabled flag is set.
            if (SelectedCircuits.Count == 0) return null;

            // The list is built as [default circuit-type label, project options, group names...,
            // none]. With groups G1 and G2 this gives five entries.
            var lsItemSource = model.oneLineEndOfLineGroups.Select(x => x.Name).ToList();
            lsItemSource.Insert(0, sUseProjectOptions);
            lsItemSource.Insert(0, EditMultiUtil.MakeDefault(sUseCircuitTypeSettings));
            lsItemSource.Add(sNone);
            ClassAEndOfLineGroupIsEnabled = true;

            // The first selected circuit's label is the reference. If any selected circuit differs
            // from it, the shared value becomes Varies, which is placed at the front.
            var selectedItem = GetClassAEndOfLineGroupFromInstance(FirstSelectedPanelListItem);
            if (!SelectedCircuits.All(x => GetClassAEndOfLineGroupFromInstance(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lsItemSource.Insert(0, selectedItem);
            }
            
            // This writes the backing field directly rather than through the setter, so building
            // the list saves nothing to the circuits.
            classAEndOfLineGroupSelectedItem = selectedItem;
            RaisePropertyChanged("ClassAEndOfLineGroupSelectedItem");

            // A selected label missing from the list is put at index 2, just after the two leading
            // options.
            if (!lsItemSource.Contains(selectedItem))
            {
                lsItemSource.Insert(2, selectedItem);
            }

            // A default, none or varies group has no graphic or type to pick. Both lower lists
            // become one disabled entry that repeats the group label.
            if (EditMultiUtil.IsDefault(selectedItem) || EditMultiUtil.IsNone(selectedItem) || EditMultiUtil.IsVaries(selectedItem))
            {
                classAEndOfLineGraphicItemSource = new List<string>() { selectedItem };
                RaisePropertyChanged("ClassAEndOfLineGraphicItemSource");
                classAEndOfLineGraphicSelectedItem = selectedItem;
                RaisePropertyChanged("ClassAEndOfLineGraphicSelectedItem");
                ClassAEndOfLineGraphicIsEnabled = false;
                classAEndOfLineTypeItemSource = new List<string>() { selectedItem };
                RaisePropertyChanged("ClassAEndOfLineTypeItemSource");
                classAEndOfLineTypeSelectedItem = selectedItem;
                RaisePropertyChanged("ClassAEndOfLineTypeSelectedItem");
                ClassAEndOfLineTypeIsEnabled = false;
            }

            return lsItemSource;
        }
        public string ClassAEndOfLineGroupSelectedItem { get { return classAEndOfLineGroupSelectedItem; } set { SetClassAEndOfLineGroupSelectedItem(value); } }
        /// <summary>
        /// The field is set before anything is saved. Both GetClassAEndOfLineOneLines and the
        /// graphic save callback find one-lines through the currently selected group name.
        /// </summary>
        private void SetClassAEndOfLineGroupSelectedItem(string value)
        {
            classAEndOfLineGroupSelectedItem = value;
            RaisePropertyChanged("ClassAEndOfLineGroupSelectedItem");

            // Any change here marks the one-line diagram for update.
            updateOneLine = true;

            // A special group label is saved as the graphic itself: the graphic save maps default
            // to code -1 and none to code 3. The lower lists then collapse to that label.
            if (EditMultiUtil.IsVaries(value) || EditMultiUtil.IsDefault(value) || EditMultiUtil.IsNone(value))
            {
                SaveField(ClassAEndOfLineGraphicSave, value);
                classAEndOfLineGraphicItemSource = new List<string>() { value };
                RaisePropertyChanged("ClassAEndOfLineGraphicItemSource");
                classAEndOfLineGraphicSelectedItem = value;
                RaisePropertyChanged("ClassAEndOfLineGraphicSelectedItem");
                ClassAEndOfLineGraphicIsEnabled = false;
                classAEndOfLineTypeItemSource = new List<string>() { value };
                RaisePropertyChanged("ClassAEndOfLineTypeItemSource");
                classAEndOfLineTypeSelectedItem = value;
                RaisePropertyChanged("ClassAEndOfLineTypeSelectedItem");
                ClassAEndOfLineTypeIsEnabled = false;
                return;
            }

            // For a real group, the group's first one-line and the first type in its family are
            // saved as starting values. If the group holds no one-lines, nothing is saved here.
            var oneLine = GetClassAEndOfLineOneLines().FirstOrDefault();
            if (oneLine != null)
            {
                SaveField(ClassAEndOfLineGraphicSave, oneLine.Name);
                var typeList = OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, doc);
                if (typeList.Count > 0)
                {
                    SaveField(ClassAEndOfLineTypeSave, typeList.First());
                }
            }
            // The graphic list is rebuilt for the new group. Its first entry is assigned through
            // the public setter, which saves it and then cascades into the type list.
            classAEndOfLineGraphicItemSource = GetClassAEndOfLineGraphicItemSource();
            RaisePropertyChanged("ClassAEndOfLineGraphicItemSource");
            ClassAEndOfLineGraphicIsEnabled = true;
            ClassAEndOfLineGraphicSelectedItem = classAEndOfLineGraphicItemSource.FirstOrDefault();
            return;
        }
        /// <summary>
        /// Resolves the selected group name to a Group. It returns null when no groups exist, or
        /// when the name matches none of them, as with a special label. It returns the first group
        /// while nothing is selected.
        /// </summary>
        private Group GetSelectedClassAEndOfLineGroup()
        {
            var groups = model.oneLineEndOfLineGroups;

            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            if (classAEndOfLineGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }
            else
            {
                var group = groups.FirstOrDefault(x => x.Name == this.classAEndOfLineGroupSelectedItem);
                return group;
            }
        }
        /// <summary>
        /// Lists the one-lines whose GroupId equals the selected group's Id. Both the graphic list
        /// and the graphic save callback use this list, so both depend on the current group
        /// selection.
        /// </summary>
        private List<OneLine> GetClassAEndOfLineOneLines()
        {
            var selectedGroup = GetSelectedClassAEndOfLineGroup();
            // selectedGroup is null when there are no groups or when the selected name matches
            // none of them; then no one-lines are listed.
            if (selectedGroup == null) return new List<OneLine>();
            return model.oneLineEndOfLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }
        /// <summary>
        /// Backing flag for the graphic list's enabled state. The public property raises a change
        /// notification when it is set.
        /// </summary>
        private bool classAEndOfLineGraphicIsEnabled { get; set; }
        public bool ClassAEndOfLineGraphicIsEnabled
        {
            get { return classAEndOfLineGraphicIsEnabled; }
            set
            {
                classAEndOfLineGraphicIsEnabled = value;
                RaisePropertyChanged("ClassAEndOfLineGraphicIsEnabled");
            }
        }
        #endregion

        #region   Graphic

        /// <summary>
        /// Returns the graphic label one circuit shows. The fixed codes 4, 3 and -1 map to labels.
        /// Otherwise the stored family file is shown as its one-line's name.
        /// </summary>
        private string GetClassAEndOfLineGraphicDisplay(PanelListItem pli)
        {
            var info = GetCircuitInfo(pli);
            if (info.GetInt(CircuitFields.iClassAEndOfLineGraphic) == 4)
            {
                return sUseProjectOptions;
            }
            else if (info.GetInt(CircuitFields.iClassAEndOfLineGraphic) == 3)
            {
                return sNone;
            }
            else if (info.GetInt(CircuitFields.iClassAEndOfLineGraphic) == -1)
            {
                // Unlike the group mapping, this label is not wrapped with MakeDefault.
                return sUseCircuitTypeSettings;
            }

            var sClassAEndOfLineGraphic = info.GetString(CircuitFields.sClassAEndOfLineGraphic);

            // When no one-line has this file, the raw stored string is shown unchanged.
            var oneLine = model.oneLineEndOfLineOneLines.FirstOrDefault(x => x.File == sClassAEndOfLineGraphic);
            if (oneLine != null) { sClassAEndOfLineGraphic = oneLine.Name; }

            return sClassAEndOfLineGraphic;
        }
        public List<string> ClassAEndOfLineGraphicItemSource
        {
            get
            {
                if (classAEndOfLineGraphicItemSource == null) { classAEndOfLineGraphicItemSource = GetClassAEndOfLineGraphicItemSource(); }
                return classAEndOfLineGraphicItemSource;
            }
        }
        /// <summary>
        /// Builds the graphic list for the selected group and sets the shared selected graphic as a
        /// side effect.
        /// </summary>
        private List<string> GetClassAEndOfLineGraphicItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;
            if (FirstSelectedPanelListItem == null) return null;

            // A special group label is mirrored as the only graphic entry. The backing field is
            // set without a change notification.
            if (EditMultiUtil.IsVaries(classAEndOfLineGroupSelectedItem) || EditMultiUtil.IsDefault(classAEndOfLineGroupSelectedItem) || EditMultiUtil.IsNone(classAEndOfLineGroupSelectedItem))
            {
                classAEndOfLineGraphicSelectedItem = classAEndOfLineGroupSelectedItem;
                return new List<string>() { classAEndOfLineGraphicSelectedItem };
            }

            // The names of the one-lines in the selected group. A circuit whose displayed graphic
            // is not in this group can still be the selected item without appearing in the list.
            var lsItemSource = GetClassAEndOfLineOneLines().Select(x => x.Name).ToList();

            // For example, if one circuit shows "A" and another shows "B", the selection becomes
            // Varies and Varies is prepended to the list.
            var selectedItem = GetClassAEndOfLineGraphicDisplay(FirstSelectedPanelListItem);
            if (!SelectedCircuits.All(x => GetClassAEndOfLineGraphicDisplay(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lsItemSource.Insert(0, selectedItem);
            }
            ClassAEndOfLineGraphicIsEnabled = true;
            
            classAEndOfLineGraphicSelectedItem = selectedItem;
            RaisePropertyChanged("ClassAEndOfLineGraphicSelectedItem");
            return lsItemSource;
        }
        public string ClassAEndOfLineGraphicSelectedItem { get { return classAEndOfLineGraphicSelectedItem; } set { SetClassAEndOfLineGraphicSelectedItem(value); } }
        /// <summary>
        /// A null or empty value is ignored. For instance, the group setter passes null when the
        /// new group has no one-lines, and the graphic then stays as it was.
        /// </summary>
        private void SetClassAEndOfLineGraphicSelectedItem(string value)
        {
            if (String.IsNullOrEmpty(value)) return;
            updateOneLine = true;

            classAEndOfLineGraphicSelectedItem = value;
            RaisePropertyChanged("ClassAEndOfLineGraphicSelectedItem");

            SaveField(ClassAEndOfLineGraphicSave, value);
            // Saving happens before the type list is rebuilt. Assigning the first type through the
            // public setter saves that type to every selected circuit.
            classAEndOfLineTypeItemSource = GetClassAEndOfLineTypeItemSource();
            RaisePropertyChanged("ClassAEndOfLineTypeItemSource");
            ClassAEndOfLineTypeIsEnabled = true;
            ClassAEndOfLineTypeSelectedItem = classAEndOfLineTypeItemSource.FirstOrDefault();

            // For a concrete graphic, the document is checked for the family file behind the
            // chosen one-line name. Names not in the current group are skipped.
            if (!EditMultiUtil.IsDefault(value) && !EditMultiUtil.IsNone(value))
            {
                var oneLine = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == value);
                if (oneLine != null) { OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, oneLine.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL); }
            }
            return;
        }
        /// <summary>
        /// Records each circuit's current graphic label with its save callback, as that circuit's
        /// starting state.
        /// </summary>
        private void ClassAEndOfLineGraphicInitValue(PanelListItem pli)
        {
            InitCircuitState_Add(pli.es, ClassAEndOfLineGraphicSave, GetClassAEndOfLineGraphicDisplay(pli));
        }
        /// <summary>
        /// Writes one circuit's graphic choice. Default gives code -1 with an empty family, none
        /// gives code 3 with an empty family, and anything else gives code 2 with a family file.
        /// </summary>
        private void ClassAEndOfLineGraphicSave(PanelListItem pli, string value)
        {
            var info = GetCircuitInfo(pli);

            int intValue = -1;
            string sFamilyName = "";
            if (!EditMultiUtil.IsDefault(value) && !EditMultiUtil.IsNone(value))
            {
                intValue = 2;
                // The name is resolved only within the selected group. If it is not found there,
                // or its file is empty, the value itself is stored as the family.
                sFamilyName = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == value)?.File;
                if (sFamilyName is null || sFamilyName == "")
                {
                    sFamilyName = value;
                }
            }
            if (EditMultiUtil.IsNone(value))
            {
                intValue = 3;
            }

            info.SetInt(CircuitFields.iClassAEndOfLineGraphic, intValue);
            info.SetString(CircuitFields.sClassAEndOfLineGraphic, sFamilyName);

            // The info is saved inside the running transaction, and then the item's info is
            // released through RemoveCircuitInfo.
            info.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion

        #region    Type

        /// <summary>
        /// Backing flag for the type list's enabled state, read and written through
        /// ClassAEndOfLineTypeIsEnabled.
        /// </summary>
        private bool classAEndOfLineTypeIsEnabled { get; set; }
        public bool ClassAEndOfLineTypeIsEnabled
        {
            get { return classAEndOfLineTypeIsEnabled; }
            set
            {
                classAEndOfLineTypeIsEnabled = value;
                RaisePropertyChanged("ClassAEndOfLineTypeIsEnabled");
            }
        }

        /// <summary>
        /// Builds the type list for the selected graphic. It returns null when no circuits are
        /// selected.
        /// </summary>
        private List<string> GetClassAEndOfLineTypeItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            // Field saving is suspended while the list is built. Disposing the suspension at the
            // end of the using block ends it on every return path.
            using (var susp = SuspendFieldSave())
            {
                // A special graphic label, or a name that matches no one-line in the selected
                // group, is mirrored as the only type entry.
                if (EditMultiUtil.IsVaries(classAEndOfLineGraphicSelectedItem) || EditMultiUtil.IsDefault(classAEndOfLineGraphicSelectedItem) || EditMultiUtil.IsNone(classAEndOfLineGraphicSelectedItem))
                {
                    classAEndOfLineTypeSelectedItem = classAEndOfLineGraphicSelectedItem;
                    return new List<string>() { classAEndOfLineTypeSelectedItem };
                }

                var oneLine = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == classAEndOfLineGraphicSelectedItem);
                if (oneLine == null)
                {
                    classAEndOfLineTypeSelectedItem = classAEndOfLineGraphicSelectedItem;
                    return new List<string>() { classAEndOfLineTypeSelectedItem };
                }
                var fileName = oneLine.File;
                // The types come from the one-line's family file in the document.
                var typeList = OneLineDiagram.EquipmentGraphics.TypeList(fileName, doc);

                // Stored type strings are compared across the selected circuits. Any difference
                // makes Varies the selection and puts it first.
                var selectedItem = GetCircuitInfo(FirstSelectedPanelListItem).GetString(CircuitFields.sClassAEndOfLineType);
                if (!SelectedCircuits.All(x => GetCircuitInfo(x).GetString(CircuitFields.sClassAEndOfLineType) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    typeList.Insert(0, selectedItem);
                }

                ClassAEndOfLineTypeIsEnabled = true;
                classAEndOfLineTypeSelectedItem = selectedItem;
                RaisePropertyChanged("ClassAEndOfLineTypeSelectedItem");
                return typeList;
            }
        }
        public List<string> ClassAEndOfLineTypeItemSource
        {
            get
            {
                if (classAEndOfLineTypeItemSource == null) { classAEndOfLineTypeItemSource = GetClassAEndOfLineTypeItemSource(); }
                return classAEndOfLineTypeItemSource;
            }
        }
        public string ClassAEndOfLineTypeSelectedItem { get { return classAEndOfLineTypeSelectedItem; } set { SetClassAEndOfLineTypeSelectedItem(value); } }
        /// <summary>
        /// Unlike the graphic setter, this has no empty check. Every value, including null or
        /// Varies, is handed to SaveField.
        /// </summary>
        private void SetClassAEndOfLineTypeSelectedItem(string value)
        {
            classAEndOfLineTypeSelectedItem = value;
            updateOneLine = true;
            RaisePropertyChanged("ClassAEndOfLineTypeSelectedItem");
            SaveField(ClassAEndOfLineTypeSave, value);
        }
        /// <summary>
        /// A type is carried into the starting state only for circuits whose code is 2, that is,
        /// with a concrete graphic. All other circuits start with an empty string.
        /// </summary>
        private void ClassAEndOfLineTypeInitValue(PanelListItem pli)
        {
            var sType = "";
            if (GetCircuitInfo(pli).GetInt(CircuitFields.iClassAEndOfLineGraphic) == 2)
            {
                sType = GetCircuitInfo(pli).GetString(CircuitFields.sClassAEndOfLineType);
            }
            InitCircuitState_Add(pli.es, ClassAEndOfLineTypeSave, sType);
        }
        /// <summary>
        /// Writes only the type string. The graphic code and family are left to the graphic save.
        /// </summary>
        private void ClassAEndOfLineTypeSave(PanelListItem pli, string value)
        {
            var info = GetCircuitInfo(pli);
            
            info.SetString(CircuitFields.sClassAEndOfLineType, value);
            
            info.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion

        #endregion

        #region   Class B End Of Line
        #region    Group

        /// <summary>
        /// Backing flag for the class B group list's enabled state. It is set to true whenever that
        /// group list is built.
        /// </summary>
        private bool classBEndOfLineGroupIsEnabled { get; set; }
        public bool ClassBEndOfLineGroupIsEnabled
        {
            get { return classBEndOfLineGroupIsEnabled; }
            set
            {
                classBEndOfLineGroupIsEnabled = value;
                RaisePropertyChanged("ClassBEndOfLineGroupIsEnabled");
            }
        }

        

        /// <summary>
        /// Same mapping as for class A, but it reads the class B code and family fields of the
        /// circuit info.
        /// </summary>
        private string GetClassBEndOfLineGroupFromInstance(PanelListItem pli)
        {
            switch (GetCircuitInfo(pli).GetInt(CircuitFields.iClassBEndOfLineGraphic))
            {
                case -1:
                    return EditMultiUtil.MakeDefault(sUseCircuitTypeSettings);
                case 3:
                    return sNone;
                case 4:
                    return sUseProjectOptions;
                default:
                    break;
            }

            var sClassAEndOfLineFamily = GetCircuitInfo(pli).GetString(CircuitFields.sClassBEndOfLineGraphic);
            if (model.oneLineEndOfLineOneLines.Any(x => x.File == sClassAEndOfLineFamily))
            {
                var oneLine = model.oneLineEndOfLineOneLines.First(x => x.File == sClassAEndOfLineFamily);
                if (model.oneLineEndOfLineGroups.Any(x => x.Id == oneLine.GroupId))
                {
                    return model.oneLineEndOfLineGroups.First(x => x.Id == oneLine.GroupId).Name;
                }
            }
            return sUseProjectOptions;
        }

        public List<string> ClassBEndOfLineGroupItemSource
        {
            get
            {
                if (classBEndOfLineGroupItemSource == null) { classBEndOfLineGroupItemSource = GetClassBEndOfLineGroupItemSource(); }
                return classBEndOfLineGroupItemSource;
            }
        }

        /// <summary>
        /// Same layout and Varies handling as the class A group list, working on the class B fields
        /// and lists.
        /// </summary>
        private List<string> GetClassBEndOfLineGroupItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            var lsItemSource = model.oneLineEndOfLineGroups.Select(x => x.Name).ToList();
            lsItemSource.Insert(0, sUseProjectOptions);
            lsItemSource.Insert(0, EditMultiUtil.MakeDefault(sUseCircuitTypeSettings));
            lsItemSource.Add(sNone);
            ClassBEndOfLineGroupIsEnabled = true;

            var selectedItem = GetClassBEndOfLineGroupFromInstance(FirstSelectedPanelListItem);
            if (!SelectedCircuits.All(x => GetClassBEndOfLineGroupFromInstance(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                lsItemSource.Insert(0, selectedItem);
            }
            
            classBEndOfLineGroupSelectedItem = selectedItem;
            RaisePropertyChanged("ClassBEndOfLineGroupSelectedItem");

            if (!lsItemSource.Contains(selectedItem))
            {
                lsItemSource.Insert(2, selectedItem);
            }

            // A default, none or varies class B group collapses the class B graphic and type lists
            // to one disabled entry.
            if (EditMultiUtil.IsDefault(selectedItem) || EditMultiUtil.IsNone(selectedItem) || EditMultiUtil.IsVaries(selectedItem))
            {
                classBEndOfLineGraphicItemSource = new List<string>() { selectedItem };
                RaisePropertyChanged("ClassBEndOfLineGraphicItemSource");
                classBEndOfLineGraphicSelectedItem = selectedItem;
                RaisePropertyChanged("ClassBEndOfLineGraphicSelectedItem");
                ClassBEndOfLineGraphicIsEnabled = false;
                classBEndOfLineTypeItemSource = new List<string>() { selectedItem };
                RaisePropertyChanged("ClassBEndOfLineTypeItemSource");
                classBEndOfLineTypeSelectedItem = selectedItem;
                RaisePropertyChanged("ClassBEndOfLineTypeSelectedItem");
                ClassBEndOfLineTypeIsEnabled = false;
            }

            return lsItemSource;
        }

        public string ClassBEndOfLineGroupSelectedItem { get { return classBEndOfLineGroupSelectedItem; } set { SetClassBEndOfLineGroupSelectedItem(value); } }
        /// <summary>
        /// Same sequence as the class A group setter. The field is set first so that class B
        /// one-line lookups use the new group.
        /// </summary>
        private void SetClassBEndOfLineGroupSelectedItem(string value)
        {
            classBEndOfLineGroupSelectedItem = value;
            RaisePropertyChanged("ClassBEndOfLineGroupSelectedItem");

            updateOneLine = true;

            if (EditMultiUtil.IsVaries(value) || EditMultiUtil.IsDefault(value) || EditMultiUtil.IsNone(value))
            {
                SaveField(ClassBEndOfLineGraphicSave, value);
                classBEndOfLineGraphicItemSource = new List<string>() { value };
                RaisePropertyChanged("ClassBEndOfLineGraphicItemSource");
                classBEndOfLineGraphicSelectedItem = value;
                RaisePropertyChanged("ClassBEndOfLineGraphicSelectedItem");
                ClassBEndOfLineGraphicIsEnabled = false;
                classBEndOfLineTypeItemSource = new List<string>() { value };
                RaisePropertyChanged("ClassBEndOfLineTypeItemSource");
                classBEndOfLineTypeSelectedItem = value;
                RaisePropertyChanged("ClassBEndOfLineTypeSelectedItem");
                ClassBEndOfLineTypeIsEnabled = false;
                return;
            }

            // For a real group, its first one-line and that family's first type are saved before
            // the class B graphic list is rebuilt.
            var oneLine = GetClassBEndOfLineOneLines().FirstOrDefault();
            if (oneLine != null)
            {
                SaveField(ClassBEndOfLineGraphicSave, oneLine.Name);
                var typeList = OneLineDiagram.EquipmentGraphics.TypeList(oneLine.File, doc);
                if (typeList.Count > 0)
                {
                    SaveField(ClassBEndOfLineTypeSave, typeList.First());
                }
            }
            classBEndOfLineGraphicItemSource = GetClassBEndOfLineGraphicItemSource();
            RaisePropertyChanged("ClassBEndOfLineGraphicItemSource");
            ClassBEndOfLineGraphicIsEnabled = true;
            ClassBEndOfLineGraphicSelectedItem = classBEndOfLineGraphicItemSource.FirstOrDefault();
            return;
        }

        /// <summary>
        /// Resolves the class B group name in the same way as for class A: null with no groups or
        /// no match, and the first group when nothing is selected.
        /// </summary>
        private Group GetSelectedClassBEndOfLineGroup()
        {
            var groups = model.oneLineEndOfLineGroups;

            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            if (classBEndOfLineGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }
            else
            {
                var group = groups.FirstOrDefault(x => x.Name == this.classBEndOfLineGroupSelectedItem);
                return group;
            }
        }

        /// <summary>
        /// Returns an empty list when no class B group resolves, so callers' FirstOrDefault gives
        /// null.
        /// </summary>
        private List<OneLine> GetClassBEndOfLineOneLines()
        {
            var selectedGroup = GetSelectedClassBEndOfLineGroup();
            if (selectedGroup == null) return new List<OneLine>();
            return model.oneLineEndOfLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }
        #endregion

        #region   Graphic
        /// <summary>
        /// Backing flag for the class B graphic list's enabled state. It is cleared when a special
        /// group collapses that list.
        /// </summary>
        private bool classBEndOfLineGraphicIsEnabled { get; set; }
        public bool ClassBEndOfLineGraphicIsEnabled
        {
            get { return classBEndOfLineGraphicIsEnabled; }
            set
            {
                classBEndOfLineGraphicIsEnabled = value;
                RaisePropertyChanged("ClassBEndOfLineGraphicIsEnabled");
            }
        }
        #endregion
        #endregion
    }
}
