/*
 * Edits the one-line graphics settings of the selected circuits: a feeder segment group, graphic
 * and type chain; an end-of-line device label choice with its text; and a refresh of the
 * single-line diagram when the dialog closes. Each list getter reads the stored circuit values,
 * uses the first selected circuit's value, and turns it into Varies when any other selected
 * circuit differs. Each setter stores the backing field, raises the change, passes the value to
 * SaveField with a per-circuit save delegate, and may set updateOneLine. EndOfLineGraphics clears
 * updateOneLine, shows the modal, and afterwards UpdateOneLine redraws the selected circuits only
 * if a setter flagged a change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI.Selection;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        #region Public Properties

        #region One-Line

        /// <summary>
        /// True only while EndOfLineGraphics has the one-line modal open; it is set just before
        /// ShowDialog and cleared after it returns.
        /// </summary>
        public bool IsOneLineDialog { get; set; }

        #endregion //One-Line

        #region End-of-Line

        /// <summary>
        /// Lazily built on first read; later rebuilds assign the backing field directly rather than
        /// clearing it.
        /// </summary>
        public List<string> EolDeviceLabelItemSource
        {
            get
            {
                if (eolDeviceLabelItemSource == null)
                {
                    // Building the list also fills the label text and the selected item as side
                    // effects, so the text box and combo box are set on the first read of this
                    // property.
                    eolDeviceLabelItemSource = GetEolDeviceLabelItemSource();
                }

                return eolDeviceLabelItemSource;
            }
        }

        #endregion //End-of-Line

        #endregion //Public Properties

        #region Private Properties and Fields

        #region Feeder Segment Group

        /// <summary>
        /// Returns null with no selection; otherwise returns the group names with the Default entry
        /// at the front, and Varies ahead of that when the selected circuits disagree. For example,
        /// with one circuit in group "A" and one on default, the list becomes Varies, Default, then
        /// every group name, and Varies is selected.
        /// </summary>
        private List<string> GetFeederSegmentGroupItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            using (SuspendFieldSave())
            {
                var items = model.segmentOneLineGroups.Select(x => x.Name).ToList();
                items.Insert(0, $"Default ({sUseCircuitTypeSettings})");

                // Each circuit's group is found through its stored feeder family file, so a
                // circuit whose file is no longer in model.segmentOneLines counts as Default.
                var selectedItem = GetFeederSegmentGroupFromCircuit(FirstSelectedPanelListItem);

                if (!SelectedCircuits.All(x => GetFeederSegmentGroupFromCircuit(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }

                // The backing field is assigned, not the property, so
                // SetFeederSegmentGroupSelectedItem and its save do not run while the list is
                // built.
                feederSegmentGroupSelectedItem = selectedItem;
                RaisePropertyChanged(nameof(FeederSegmentGroupSelectedItem));

                // Default or Varies leaves no single group to pick graphics or types from, so both
                // lower combo boxes get that one entry and are disabled.
                if (IsDefault(selectedItem) || IsVaries(selectedItem))
                {
                    feederSegmentGraphicItemSource = new List<string>() { selectedItem };
                    RaisePropertyChanged(nameof(FeederSegmentGraphicItemSource));

                    feederSegmentGraphicSelectedItem = selectedItem;
                    RaisePropertyChanged(nameof(FeederSegmentGraphicSelectedItem));
                    FeederSegmentGraphicIsEnabled = false;

                    feederSegmentTypeItemSource = new List<string>() { selectedItem };
                    RaisePropertyChanged(nameof(FeederSegmentTypeItemSource));

                    feederSegmentTypeSelectedItem = selectedItem;
                    RaisePropertyChanged(nameof(FeederSegmentTypeSelectedItem));
                    FeederSegmentTypeIsEnabled = false;
                }

                return items;
            }
            
        }

        public string FeederSegmentGroupSelectedItem
        {
            get
            {
                return feederSegmentGroupSelectedItem;
            }
            set
            {
                SetFeederSegmentGroupSelectedItem(value);
            }
        }

        /// <summary>
        /// Selecting a group sets the two lower combo boxes. A concrete group reloads the graphic
        /// list and selects its first entry through the property, which in turn reloads the type
        /// list and selects its first type.
        /// </summary>
        private void SetFeederSegmentGroupSelectedItem(string value)
        {
            feederSegmentGroupSelectedItem = value;
            RaisePropertyChanged(nameof(FeederSegmentGroupSelectedItem));

            // Saves through FeederSegmentGraphicSave with the group name as the value. That
            // delegate writes -1 and an empty file unless a graphic in the selected group has that
            // same name.
            SaveField(FeederSegmentGraphicSave, value);

            // Any group change marks the diagram for a refresh once the dialog closes.
            updateOneLine = true;

            if (IsDefault(value) || IsVaries(value))
            {
                feederSegmentGraphicItemSource = new List<string>() { value };
                RaisePropertyChanged(nameof(FeederSegmentGraphicItemSource));

                feederSegmentGraphicSelectedItem = value;
                RaisePropertyChanged(nameof(FeederSegmentGraphicSelectedItem));
                FeederSegmentGraphicIsEnabled = false;

                feederSegmentTypeItemSource = new List<string>() { value };
                RaisePropertyChanged(nameof(FeederSegmentTypeItemSource));

                feederSegmentTypeSelectedItem = value;
                RaisePropertyChanged(nameof(FeederSegmentTypeSelectedItem));
                FeederSegmentTypeIsEnabled = false;
            }
            else
            {
                feederSegmentGraphicItemSource = GetFeederSegmentGraphicItemSource();
                RaisePropertyChanged(nameof(FeederSegmentGraphicItemSource));
                FeederSegmentGraphicIsEnabled = true;
                // Going through the property, not the field, runs the graphic setter, so the type
                // list and the family check follow at once.
                FeederSegmentGraphicSelectedItem = feederSegmentGraphicItemSource.FirstOrDefault();
            }
        }

        /// <summary>
        /// Lookup chain: a spare, a family flag of -1, an unknown family file, or a graphic whose
        /// GroupId matches no group all fall back to the Default label; only a complete match
        /// returns the group name.
        /// </summary>
        private string GetFeederSegmentGroupFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return $"Default ({sUseCircuitTypeSettings})";

            var ei = GetCircuitInfo(pli);
            var iFeederSegmentFamily = ei.GetInt(CircuitFields.iFeederSegmentFamily);

            if (iFeederSegmentFamily == -1)
            {
                return $"Default ({sUseCircuitTypeSettings})";
            }

            var sFeederSegmentFamily = ei.GetString(CircuitFields.sFeederSegmentFamily);

            var oneLine = model.segmentOneLines.FirstOrDefault(x => x.File == sFeederSegmentFamily);

            if (oneLine == null) return $"Default ({sUseCircuitTypeSettings})";

            var group = model.segmentOneLineGroups.FirstOrDefault(x => x.Id == oneLine.GroupId);

            if (group == null) return $"Default ({sUseCircuitTypeSettings})";

            return group.Name;
        }

        #endregion //Feeder Segment Group

        #region Feeder Segment Graphic

        /// <summary>
        /// Backing store for FeederSegmentGraphicIsEnabled; the public setter raises the change
        /// notification, this one does not.
        /// </summary>
        private bool feederSegmentGraphicIsEnabled { get; set; }

        public bool FeederSegmentGraphicIsEnabled
        {
            get { return feederSegmentGraphicIsEnabled; }
            set
            {
                feederSegmentGraphicIsEnabled = value;
                RaisePropertyChanged(nameof(FeederSegmentGraphicIsEnabled));
            }
        }

        /// <summary>
        /// Built once on first read; group changes replace the backing field directly.
        /// </summary>
        public List<string> FeederSegmentGraphicItemSource
        {
            get
            {
                if (feederSegmentGraphicItemSource == null)
                {
                    feederSegmentGraphicItemSource = GetFeederSegmentGraphicItemSource();
                }

                return feederSegmentGraphicItemSource;
            }
        }



        /// <summary>
        /// Builds the graphic names for the group named by feederSegmentGroupSelectedItem and
        /// selects the circuits' shared graphic, or Varies when they differ. A group name that
        /// matches no group yields a single Default entry.
        /// </summary>
        private List<string> GetFeederSegmentGraphicItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            using (SuspendFieldSave())
            {
                // Groups are matched by display name, so two groups sharing a name would resolve
                // to the first one.
                var selectedGroup = model.segmentOneLineGroups.FirstOrDefault(x => x.Name == feederSegmentGroupSelectedItem);

                if (selectedGroup == null)
                {
                    feederSegmentGraphicSelectedItem = $"Default ({sUseCircuitTypeSettings})";
                    return new List<string>() { feederSegmentGraphicSelectedItem };
                }

                if (IsDefault(feederSegmentGroupSelectedItem) || IsVaries(feederSegmentGroupSelectedItem))
                {
                    feederSegmentGraphicSelectedItem = feederSegmentGroupSelectedItem;
                    return new List<string>() { feederSegmentGraphicSelectedItem };
                }

                // Only graphics whose GroupId matches the selected group are offered; the Default
                // entry is not added to this list.
                var items = model.segmentOneLines.Where(x => x.GroupId == selectedGroup.Id).Select(x => x.Name).ToList();

                var selectedItem = GetFeederSegmentGraphicFromCircuit(FirstSelectedPanelListItem);

                if (!SelectedCircuits.All(x => GetFeederSegmentGraphicFromCircuit(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                // Assigning the property here raises its change event even though the field is
                // then set directly.
                FeederSegmentGraphicIsEnabled = true;
                feederSegmentGraphicSelectedItem = selectedItem;
                RaisePropertyChanged(nameof(FeederSegmentGraphicSelectedItem));

                return items;
            }
        }

        /// <summary>
        /// Same lookup as the group version, but it stops at the one-line entry and returns its
        /// Name; spares, a -1 flag or an unknown file give the Default label.
        /// </summary>
        private string GetFeederSegmentGraphicFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return $"Default ({sUseCircuitTypeSettings})";

            var ei = GetCircuitInfo(pli);
            var iFeederSegmentFamily = ei.GetInt(CircuitFields.iFeederSegmentFamily);

            if (iFeederSegmentFamily == -1)
            {
                return $"Default ({sUseCircuitTypeSettings})";
            }

            var sFeederSegmentFamily = ei.GetString(CircuitFields.sFeederSegmentFamily);

            var oneLine = model.segmentOneLines.FirstOrDefault(x => x.File == sFeederSegmentFamily);

            if (oneLine == null) return $"Default ({sUseCircuitTypeSettings})";

            return oneLine.Name;
        }






        public string FeederSegmentGraphicSelectedItem
        {
            get
            {
                return feederSegmentGraphicSelectedItem;
            }
            set
            {
                SetFeederSegmentGraphicSelectedItem(value);
            }
        }

        /// <summary>
        /// Null or empty is ignored, so a FirstOrDefault on an empty list from the group setter
        /// changes nothing.
        /// </summary>
        private void SetFeederSegmentGraphicSelectedItem(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            updateOneLine = true;

            feederSegmentGraphicSelectedItem = value;
            RaisePropertyChanged(nameof(FeederSegmentGraphicSelectedItem));

            SaveField(FeederSegmentGraphicSave, value);

            // The type list is rebuilt from the newly chosen graphic, and its first entry is
            // selected through the property so the type is saved too.
            feederSegmentTypeItemSource = GetFeederSegmentTypeItemSource();
            RaisePropertyChanged(nameof(FeederSegmentTypeItemSource));
            FeederSegmentTypeIsEnabled = true;
            FeederSegmentTypeSelectedItem = feederSegmentTypeItemSource.FirstOrDefault();

            // A graphic is found by its name within the selected group, the same lookup
            // FeederSegmentGraphicSave uses, and its family file is then checked against the
            // document.
            var group = model.segmentOneLineGroups.FirstOrDefault(x => x.Name == feederSegmentGroupSelectedItem);
            if (!IsDefault(value) && group != null)
            {
                var selectedOneLine = model.segmentOneLines.FirstOrDefault(x => x.Name == value && x.GroupId == group.Id);

                if (selectedOneLine != null)
                {
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, selectedOneLine.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        /// <summary>
        /// Registers the circuit's current graphic as the original value with
        /// FeederSegmentGraphicSave as the delegate that writes it back.
        /// </summary>
        private void FeederSegmentGraphicInitValue(PanelListItem pli)
        {
            var originalValue = GetFeederSegmentGraphicFromCircuit(pli);
            InitCircuitState_Add(pli.es, FeederSegmentGraphicSave, originalValue);
        }

        /// <summary>
        /// Turns a display name back into the stored fields: a graphic found in the selected group
        /// writes flag 2 and its file; Default, or any name not found, writes -1 and an empty
        /// string, which the read side shows as Default.
        /// </summary>
        private void FeederSegmentGraphicSave(PanelListItem pli, string value)
        {
            var ei = GetCircuitInfo(pli);

            var iFeederSegmentFamily = -1;
            var sFeederSegmentFamily = "";

            var group = model.segmentOneLineGroups.FirstOrDefault(x => x.Name == feederSegmentGroupSelectedItem);
            if (!IsDefault(value) && group != null)
            {
                var selectedOneLine = model.segmentOneLines.FirstOrDefault(x => x.Name == value && x.GroupId == group.Id);
                if (selectedOneLine != null)
                {
                    // 2 marks a chosen family here; the getters test only for -1, so any other
                    // flag value is read through the file lookup.
                    iFeederSegmentFamily = 2;
                    sFeederSegmentFamily = selectedOneLine.File;
                }
            }

            ei.SetInt(CircuitFields.iFeederSegmentFamily, iFeederSegmentFamily);
            ei.SetString(CircuitFields.sFeederSegmentFamily, sFeederSegmentFamily);

            // Written within the current transaction; the cached circuit info is then dropped so
            // the next read reloads the saved values.
            ei.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }

        #endregion //Feeder Segment Graphic

        #region Feeder Segment Type

        /// <summary>
        /// Backing store for FeederSegmentTypeIsEnabled, without notification.
        /// </summary>
        private bool feederSegmentTypeIsEnabled { get; set; }

        public bool FeederSegmentTypeIsEnabled
        {
            get { return feederSegmentTypeIsEnabled; }
            set
            {
                feederSegmentTypeIsEnabled = value;
                RaisePropertyChanged(nameof(FeederSegmentTypeIsEnabled));
            }
        }

        public List<string> FeederSegmentTypeItemSource
        {
            get
            {
                if (feederSegmentTypeItemSource == null)
                {
                    feederSegmentTypeItemSource = GetFeederSegmentTypeItemSource();
                }

                return feederSegmentTypeItemSource;
            }
        }

        /// <summary>
        /// With Default or Varies selected as the graphic, the only entry is that same value.
        /// Otherwise the types come from the family file stored on the first selected circuit, with
        /// Varies added when the circuits' stored types differ.
        /// </summary>
        private List<string> GetFeederSegmentTypeItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;

            using (SuspendFieldSave())
            {
                if (IsDefault(feederSegmentGraphicSelectedItem) || IsVaries(feederSegmentGraphicSelectedItem))
                {
                    feederSegmentTypeSelectedItem = feederSegmentGraphicSelectedItem;
                    return new List<string>() { feederSegmentTypeSelectedItem };
                }

                var ei = GetCircuitInfo(FirstSelectedPanelListItem);
                // The family name is read from the saved circuit data of the first selected
                // circuit, not from the graphic combo box, so it depends on the graphic save
                // having run first.
                var rawItems = OneLineDiagram.FeederGraphics.TypeList(ei.GetString(CircuitFields.sFeederSegmentFamily), doc);
                var items = rawItems.ToList();

                var selectedItem = GetFeederSegmentTypeFromCircuit(FirstSelectedPanelListItem);

                if (!SelectedCircuits.All(x => GetFeederSegmentTypeFromCircuit(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                FeederSegmentTypeIsEnabled = true;
                feederSegmentTypeSelectedItem = selectedItem;
                RaisePropertyChanged(nameof(FeederSegmentTypeSelectedItem));

                return items;

            }
        }

        /// <summary>
        /// Spares report the Default label; other circuits return the stored type string unchanged.
        /// </summary>
        private string GetFeederSegmentTypeFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return $"Default ({sUseCircuitTypeSettings})";

            var ei = GetCircuitInfo(pli);

            return ei.GetString(CircuitFields.sFeederSegmentType);
        }

        public string FeederSegmentTypeSelectedItem
        {
            get
            {
                return feederSegmentTypeSelectedItem;
            }
            set
            {
                SetFeederSegmentTypeSelectedItem(value);
            }
        }

        /// <summary>
        /// Every type change is saved at once and marks the diagram for a refresh.
        /// </summary>
        private void SetFeederSegmentTypeSelectedItem(string value)
        {
            feederSegmentTypeSelectedItem = value;
            RaisePropertyChanged(nameof(FeederSegmentTypeSelectedItem));

            SaveField(FeederSegmentTypeSave, value);
            updateOneLine = true;
        }

        private void FeederSegmentTypeInitValue(PanelListItem pli)
        {
            var originalValue = GetFeederSegmentTypeFromCircuit(pli);
            InitCircuitState_Add(pli.es, FeederSegmentTypeSave, originalValue);
        }

        private void FeederSegmentTypeSave(PanelListItem pli, string value)
        {
            // A null value, for example from FirstOrDefault on an empty type list, leaves the
            // stored type as it is.
            if (value == null) return;

            var ei = GetCircuitInfo(pli);

            ei.SetString(CircuitFields.sFeederSegmentType, value);

            ei.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }

        #endregion //Feeder Segment Type

        #region End-of-Line

        /// <summary>
        /// The options are Default and the custom entry, with Varies in front when the circuits'
        /// label choices differ. The label text becomes Varies if either the choices or the texts
        /// differ.
        /// </summary>
        private List<string> GetEolDeviceLabelItemSource()
        {
            // This Default text is a fixed literal, while the feeder lists build theirs from
            // sUseCircuitTypeSettings; IsDefault and the == comparisons see them as separate
            // strings.
            var items = new List<string> { "Default (Use circuit type settings)", sCircuitNumberCustom };

            var selectedItem = GetEolDeviceLabelFromCircuit(FirstSelectedPanelListItem);

            if (!SelectedCircuits.All(x => GetEolDeviceLabelFromCircuit(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                items.Insert(0, EditMultiUtil.Varies);

                //item is Varies, assign text option to Varies as well
                eolDeviceLabelText = EditMultiUtil.Varies;
            }

            var text = GetEolDeviceLabelTextFromCircuit(FirstSelectedPanelListItem);
            if (!SelectedCircuits.All(x => GetEolDeviceLabelTextFromCircuit(x) == text) || selectedItem == EditMultiUtil.Varies)
            {
                //item is Varies, assign text option to Varies as well
                text = EditMultiUtil.Varies;
            }

            //Set the label in the GUI
            eolDeviceLabelText = text;
            RaisePropertyChanged(nameof(EolDeviceLabelText));
            RaisePropertyChanged(nameof(EolDeviceLabelTextIsVisible));

            eolDeviceLabelSelectedItem = selectedItem;
            RaisePropertyChanged(nameof(EolDeviceLabelSelectedItem));
            return items;
        }

        /// <summary>
        /// A stored flag of 2 maps to the custom entry; any other value, and every spare, maps to
        /// Default.
        /// </summary>
        private string GetEolDeviceLabelFromCircuit(PanelListItem pli)
        {
            var defaultLabel = "Default (Use circuit type settings)";

            if (IsSpare(pli))
                return defaultLabel;

            var ei = GetCircuitInfo(pli);
            var circuitValue = ei.GetInt(CircuitFields.iEOLDeviceLabel);

            //if circuit custom options is set to custom
            if (circuitValue == 2)
            {
                //set combobox with custom
                return sCircuitNumberCustom;
            }

            //set to options
            return defaultLabel;
        }

        /// <summary>
        /// Spares give an empty string, so a spare selected with a labeled circuit makes the text
        /// Varies.
        /// </summary>
        private string GetEolDeviceLabelTextFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";

            var ei = GetCircuitInfo(pli);
            return ei.GetString(CircuitFields.sEOLDeviceLabel);
        }

        public string EolDeviceLabelSelectedItem
        {
            get
            {
                return eolDeviceLabelSelectedItem;
            }
            set
            {
                SetEolDeviceLabelSelectedItem(value);
            }
        }



        /// <summary>
        /// The work runs inside WithUpdates with only its third flag set; SaveField runs before the
        /// change notices, and the text box visibility is raised again after it.
        /// </summary>
        private void SetEolDeviceLabelSelectedItem(string value)
        {
            WithUpdates(false, false, true, false, () =>
            {
                eolDeviceLabelSelectedItem = value;
                SaveField(EolDeviceLabelSave, value);
                RaisePropertyChanged(nameof(EolDeviceLabelSelectedItem));
                RaisePropertyChanged(nameof(EolDeviceLabelTextIsVisible));
                // Focus is requested only for the exact value "Yes".
                EolDeviceLabelTextIsFocused = (value == "Yes");
            });
        }

        private void EolDeviceLabelInitValue(PanelListItem pli)
        {
            var originalValue = GetEolDeviceLabelFromCircuit(pli);
            InitCircuitState_Add(pli.es, EolDeviceLabelSave, originalValue);
        }

        /// <summary>
        /// The custom entry writes flag 2; any other value, Default included, writes -1.
        /// </summary>
        private void EolDeviceLabelSave(PanelListItem pli, string value)
        {
            var iValue = -1;
            if (value == sCircuitNumberCustom)
            {
                iValue = 2;
            }

            var ei = GetCircuitInfo(pli);

            ei.SetInt(CircuitFields.iEOLDeviceLabel, iValue);

            ei.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }

        /// <summary>
        /// Hidden whenever any selected circuit is a space.
        /// </summary>
        public bool EolDeviceLabelIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Reads the saved flag, not the combo box, so the text box shows only once every selected
        /// circuit has flag 2 stored and none is a space.
        /// </summary>
        public bool EolDeviceLabelTextIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                else if (!SelectedCircuits.All(x => GetCircuitInfo(x).GetInt(CircuitFields.iEOLDeviceLabel) == 2))
                    return false;
                else return true;
            }
        }

        private bool eolDeviceLabelTextIsFocused { get; set; }

        /// <summary>
        /// When the new value equals the current one, the setter first raises a change with the
        /// opposite value and then the real one, so the view sees a transition each time it is set.
        /// </summary>
        public bool EolDeviceLabelTextIsFocused
        {
            get
            {
                return eolDeviceLabelTextIsFocused;
            }
            set
            {
                if (eolDeviceLabelTextIsFocused == value)
                {
                    eolDeviceLabelTextIsFocused = !value;
                    RaisePropertyChanged(nameof(EolDeviceLabelTextIsFocused));
                }

                eolDeviceLabelTextIsFocused = value;
                RaisePropertyChanged(nameof(EolDeviceLabelTextIsFocused));
            }
        }

        public string EolDeviceLabelText
        {
            get
            {
                return eolDeviceLabelText;
            }
            set
            {
                SetEolDeviceLabelText(value);
            }
        }

        /// <summary>
        /// Runs in the same WithUpdates wrapper as the label choice; the text is saved to all
        /// selected circuits through EolDeviceLabelTextSave.
        /// </summary>
        private void SetEolDeviceLabelText(string value)
        {
            WithUpdates(false, false, true, false, () =>
            {
                eolDeviceLabelText = value;
                RaisePropertyChanged(nameof(EolDeviceLabelText));
                SaveField(EolDeviceLabelTextSave, value);
            });
        }

        private void EolDeviceLabelTextInitValue(PanelListItem pli)
        {
            var originalValue = GetEolDeviceLabelTextFromCircuit(pli);
            InitCircuitState_Add(pli.es, EolDeviceLabelTextSave, originalValue);
        }

        /// <summary>
        /// The string is written as given, with no null check, unlike FeederSegmentTypeSave.
        /// </summary>
        private void EolDeviceLabelTextSave(PanelListItem pli, string value)
        {
            var ei = GetCircuitInfo(pli);

            ei.SetString(CircuitFields.sEOLDeviceLabel, value);

            ei.SaveDuringTransaction();

            RemoveCircuitInfo(pli);
        }

        #endregion //End-of-Line

        #region Resistor Graphics

        /// <summary>
        /// Like the label controls, hidden when any selected circuit is a space.
        /// </summary>
        public bool ResistorGraphicsButtonIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                else return true;
            }
        }

        #endregion //Resistor Graphics

        #region Check Updates

        /// <summary>
        /// Collects the family files of the chosen feeder graphic and of the class A and class B
        /// end-of-line graphics, skipping Default, None and unmatched names, and checks them
        /// against the document in one call.
        /// </summary>
        public void CheckIfSingleLineGraphicExists()
        {
            var oneLineFiles = new List<string>();

            // The feeder graphic is matched by name within the selected group, the same lookup
            // FeederSegmentGraphicSave uses.
            var group = model.segmentOneLineGroups.FirstOrDefault(x => x.Name == feederSegmentGroupSelectedItem);
            if (!IsDefault(feederSegmentGraphicSelectedItem) && group != null)
            {
                var selectedOneLine = model.segmentOneLines.FirstOrDefault(x => x.Name == feederSegmentGraphicSelectedItem && x.GroupId == group.Id);

                if (selectedOneLine != null)
                {
                    oneLineFiles.Add(selectedOneLine.File);
                }
            }

            if (!IsDefault(classAEndOfLineGraphicSelectedItem) && !IsNone(classAEndOfLineGraphicSelectedItem))
            {
                var selectedOneLine = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == classAEndOfLineGraphicSelectedItem);
                if (selectedOneLine != null)
                {
                    oneLineFiles.Add(selectedOneLine.File);
                }
            }

            if (!IsDefault(classBEndOfLineGraphicSelectedItem) && !IsNone(classBEndOfLineGraphicSelectedItem))
            {
                var selectedOneLine = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == classBEndOfLineGraphicSelectedItem);
                if (selectedOneLine != null)
                {
                    oneLineFiles.Add(selectedOneLine.File);
                }
            }

            // The call runs even when the list is empty, for example when all three selections are
            // Default.
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, oneLineFiles, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        #endregion //Check Updates

        #region Riser Diagram Graphics

        public ICommand RiserDiagramGraphics_Click { get; set; }

        #endregion //Riser Diagram Graphics

        #region One-Line Graphics

        /// <summary>
        /// Before the dialog opens, each selected circuit loads the symbol list for its end-of-line
        /// class and its default feeder graphic. The modal blocks until closed, and the diagram is
        /// refreshed only if a setter set updateOneLine while it was open.
        /// </summary>
        public void EndOfLineGraphics(object obj)
        {
            foreach (var es in SelectedCircuits)
            {
                OneLineDiagram.GetEndOfLineGraphicType(es.es, out var class_, out _);

                OneLineDiagram.LoadFamilySymbolList(class_, doc);
                OneLineDiagram.LoadDefaultFeederSegmentGraphic(es.es, false);
            }

            IsOneLineDialog = true;
            // Cleared before the modal so only changes made inside this dialog trigger the
            // refresh.
            updateOneLine = false;

            var modal = new EditCircuits_OneLine(this);

            modal.ShowDialog();

            IsOneLineDialog = false;

            if (updateOneLine)
            {
                UpdateOneLine();
            }
        }

        /// <summary>
        /// Set by the group, graphic and type setters; read after the one-line dialog closes.
        /// </summary>
        private bool updateOneLine { get; set; }

        /// <summary>
        /// Starts a special check that uses CheckIfOLDIsNotModifiable as its test and OLDName to
        /// name each element it flags, loads the circuit type services once, then updates each
        /// selected circuit. The same calculated flag is passed by reference through every call,
        /// and a report follows if elements could not be changed.
        /// </summary>
        private void UpdateOneLine()
        {
            NotModifiableSingleton.Instance.StartSpecialCheck(CheckIfOLDIsNotModifiable);
            NotModifiableSingleton.Instance.specialToString = OLDName;

            var calculated = true;

            Circuit.CircuitTypeServices.Load(doc);

            foreach (var es in SelectedCircuits)
            {
                OneLineDiagram.UpdateCircuitOnOneLine(es.es, ref calculated);
            }

            NotModifiableSingleton.Instance.SpecialReport("The single-line diagram was not updated.", "Calculate");
        }

        /// <summary>
        /// Naming falls back in order: the device model linked to the one-line instance; for a
        /// feeder instance, its downstream device's name plus " Feeder"; otherwise the element's
        /// own name.
        /// </summary>
        private string OLDName(NotModifiableElement nme)
        {
            var fi1 = DMUtil.GetFamilyInstanceFromElement(nme.eNotModifiable);
            if (fi1 != null)
            {
                var fi2 = OneLineDiagram.DeviceModelFromOneLine(fi1);
                if (fi2 != null)
                {
                    return fi2.Name;
                }
                else
                {
                    var info = ElementInfo.GetOneLineInstanceDeviceInfo(fi1);
                    if (info.GetBool("bOneLineFeeder"))
                    {
                        var switchModelId = info.GetId("idDeviceDownstream");
                        if (nme.eNotModifiable.Document.GetElement(switchModelId) is FamilyInstance switchModel)
                        {
                            return switchModel.Name + " Feeder";
                        }
                    }
                }
            }

            return nme.eNotModifiable.Name;
        }

        /// <summary>
        /// An element counts as not modifiable when it sits in a group, or when the document is
        /// workshared and the element cannot be checked out.
        /// </summary>
        private bool CheckIfOLDIsNotModifiable(Element e)
        {
            if (e.IsInGroup()) return true;
            if (e.Document.IsWorkshared && !e.CanCheckoutElement(false)) return true;

            return false;
        }

        #endregion //One-line Graphics

        #region General

        /// <summary>
        /// Thin wrappers so the combo box logic can test the shared Varies, Default and None
        /// markers from EditMultiUtil.
        /// </summary>
        private bool IsVaries(string value) => EditMultiUtil.IsVaries(value);

        private bool IsDefault(string value) => EditMultiUtil.IsDefault(value);

        private bool IsNone(string value) => EditMultiUtil.IsNone(value);

        private string MakeDefault(string value) => EditMultiUtil.MakeDefault(value);

        #endregion //General

        #region End-of-Line Device Class

        #region Class A Group

        /// <summary>
        /// Backing store for ClassAEndOfLineGroupIsEnabled; the public setter adds the
        /// notification.
        /// </summary>
        private bool classAEndOfLineGroupIsEnabled { get; set; }

        public bool ClassAEndOfLineGroupIsEnabled
        {
            get { return classAEndOfLineGroupIsEnabled; }
            set
            {
                classAEndOfLineGroupIsEnabled = value;
                RaisePropertyChanged(nameof(ClassAEndOfLineGroupIsEnabled));
            }
        }

        #endregion //Class A Group

        #endregion //End-of-Line Device Class

        #region One-Line Settings

        /// <summary>
        /// Exposes the diagram's placeholder text as a static value.
        /// </summary>
        public static string InsertedOnOneLine => OneLineDiagram.InsertedOnDiagramPlaceholder;



        #endregion //One-Line Settings

        #endregion //Private Properties and Fields
    }
}
