/*
 * View-model logic for editing the selected circuits: the Class B end-of-line graphic and type
 * pickers, and the description of space/spare circuits. Each picker builds its item list from the
 * selection and puts Varies at the top when the circuits disagree. Its setter routes the value
 * through SaveField to a save method that writes the circuit's DMElementInfo. The group selection
 * gates the graphic list, and the graphic selection in turn supplies the family file whose types
 * fill the type list. Init methods register each circuit's starting value with its save method,
 * and SaveSuspension sets IgnoreSave_UpdatingField for the length of a scope.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using Newtonsoft.Json;
using static ZallaNix.OneLineDiagram;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Turns the stored integer into display text: 4 gives sUseProjectOptions, 3 gives sNone
        /// and -1 gives sUseCircuitTypeSettings. Any other value means a named graphic, whose
        /// stored family file is mapped back to its display name.
        /// </summary>
        private string GetClassBEndOfLineGraphicDisplay(PanelListItem pli)
        {
            DMElementInfo info = GetCircuitInfo(pli);
            if (info.GetInt(CircuitFields.iClassBEndOfLineGraphic) == 4)
            {
                return sUseProjectOptions;
            }
            if (info.GetInt(CircuitFields.iClassBEndOfLineGraphic) == 3)
            {
                return sNone;
            }
            if (info.GetInt(CircuitFields.iClassBEndOfLineGraphic) == -1)
            {
                return sUseCircuitTypeSettings;
            }
            string sClassBEndOfLineGraphic = info.GetString(CircuitFields.sClassBEndOfLineGraphic);
            // If no one-line entry has this file, the raw stored string is shown instead.
            var line = model.oneLineEndOfLineOneLines.FirstOrDefault(x => x.File == sClassBEndOfLineGraphic);
            if (line != null)
            {
                sClassBEndOfLineGraphic = line.Name;
            }
            return sClassBEndOfLineGraphic;
        }
        public List<string> ClassBEndOfLineGraphicItemSource
        {
            get
            {
                // The list is built once and cached; SetClassBEndOfLineGraphicSelectedItem does
                // not reset it.
                if (classBEndOfLineGraphicItemSource == null)
                {
                    classBEndOfLineGraphicItemSource = GetClassBEndOfLineGraphicItemSource();
                }
                return classBEndOfLineGraphicItemSource;
            }
        }

        private List<string> GetClassBEndOfLineGraphicItemSource()
        {

            if (SelectedCircuits.Count == 0) return null;
            if (FirstSelectedPanelListItem == null) return null;
            // When the group choice is Varies, default or none, no specific graphic applies, so
            // the graphic mirrors the group choice and the list holds only that entry.
            if (IsVaries(classBEndOfLineGroupSelectedItem) || IsDefault(classBEndOfLineGroupSelectedItem) || IsNone(classBEndOfLineGroupSelectedItem))
            {
                classBEndOfLineGraphicSelectedItem = classBEndOfLineGroupSelectedItem;
                                return new List<string>() { classBEndOfLineGraphicSelectedItem };
            }

            List<string> returnValue = (from x in GetClassBEndOfLineOneLines() select x.Name).ToList();
            string selectedItem = GetClassBEndOfLineGraphicDisplay(FirstSelectedPanelListItem);
            // For example, with three circuits where two show "A" and one shows "B", the first
            // shows "A", the check fails, and "Varies" is inserted at index 0 and selected.
            if (!SelectedCircuits.All(x => GetClassBEndOfLineGraphicDisplay(x) == selectedItem))
            {
                selectedItem = EditMultiUtil.Varies;
                returnValue.Insert(0, selectedItem);
            }
            ClassBEndOfLineGraphicIsEnabled = true;
            classBEndOfLineGraphicSelectedItem = selectedItem;
            // The backing field was set directly, so the binding is notified by hand.
            RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));
            return returnValue;
        }
        public string ClassBEndOfLineGraphicSelectedItem
        {
            get { return classBEndOfLineGraphicSelectedItem; }
            set { SetClassBEndOfLineGraphicSelectedItem(value); }
        }

        /// <summary>
        /// The order matters: the field must hold the new graphic before
        /// GetClassBEndOfLineTypeItemSource runs, because that method reads the field to find the
        /// family file. Assigning the type's selected item then saves the first type through its
        /// own setter.
        /// </summary>
        private void SetClassBEndOfLineGraphicSelectedItem(string value)
        {

            if (string.IsNullOrEmpty(value)) return;
            updateOneLine = true;
            classBEndOfLineGraphicSelectedItem = value;
            RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));
            SaveField(ClassBEndOfLineGraphicSave, value);
            classBEndOfLineTypeItemSource = GetClassBEndOfLineTypeItemSource();
            RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
            ClassBEndOfLineTypeIsEnabled = true;
            ClassBEndOfLineTypeSelectedItem = classBEndOfLineTypeItemSource.FirstOrDefault();

            // Default and none have no family to check; the existence check runs only for a named
            // graphic found in the one-line list.
            if (IsDefault(value) || IsNone(value)) return;
            OneLine line = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == value);
            if (line != null)
            {
                CheckFamilyExistsClass.CheckFamilyExists(doc, line.File, CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        /// <summary>
        /// Records each circuit's starting display value together with ClassBEndOfLineGraphicSave.
        /// </summary>
        private void ClassBEndOfLineGraphicInitValue(PanelListItem pli)
        {

            InitCircuitState_Add(pli.es, ClassBEndOfLineGraphicSave, GetClassBEndOfLineGraphicDisplay(pli));
        }

        /// <summary>
        /// Only -1 (default), 3 (none) or 2 (named graphic) is written, never 4. For a named
        /// graphic the entry's family file is stored, for example "X" with file "x.rfa" stores
        /// "x.rfa". If no file is found, the display name itself is stored. For default and none
        /// the string is emptied.
        /// </summary>
        private void ClassBEndOfLineGraphicSave(PanelListItem pli, string value)
        {

            DMElementInfo info = GetCircuitInfo(pli);
            int iClassBEndOfLineGraphic = -1;
            string sClassBEndOfLineGraphic = "";
            if (IsDefault(value) == false && IsNone(value) == false)
            {
                iClassBEndOfLineGraphic = 2;
                sClassBEndOfLineGraphic = (from x in GetClassBEndOfLineOneLines() where x.Name == value select x.File).FirstOrDefault();
                if (sClassBEndOfLineGraphic == null || sClassBEndOfLineGraphic == "")
                {
                    sClassBEndOfLineGraphic = value;
                }
            }
            if (IsNone(value))
            {
                iClassBEndOfLineGraphic = 3;
            }
            info.SetInt(CircuitFields.iClassBEndOfLineGraphic, iClassBEndOfLineGraphic);
            info.SetString(CircuitFields.sClassBEndOfLineGraphic, sClassBEndOfLineGraphic);
            info.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        
        private bool classBEndOfLineTypeIsEnabled { get; set; }

        public bool ClassBEndOfLineTypeIsEnabled
        {
            get { return classBEndOfLineTypeIsEnabled; }
            set
            {
                classBEndOfLineTypeIsEnabled = value;
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeIsEnabled));
            }
        }

        /// <summary>
        /// Mirrors the graphic list builder one level down: the types come from TypeList on the
        /// selected graphic's family file, with Varies added when the selected circuits store
        /// different type strings.
        /// </summary>
        private List<string> GetClassBEndOfLineTypeItemSource()
        {

            if (SelectedCircuits.Count == 0) return null;
            // Runs with IgnoreSave_UpdatingField set, and the flag goes back to its previous value
            // when the scope ends.
            using (SuspendFieldSave())
            {
                if (IsVaries(classBEndOfLineGraphicSelectedItem) || IsDefault(classBEndOfLineGraphicSelectedItem) || IsNone(classBEndOfLineGraphicSelectedItem))
                {
                    classBEndOfLineTypeSelectedItem = classBEndOfLineGraphicSelectedItem;
                    
                    return new List<string>() { classBEndOfLineTypeSelectedItem };
                }
                OneLine selectedLine = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == classBEndOfLineGraphicSelectedItem);
                // A graphic name that is not in the one-line list has no family file, so the type
                // simply mirrors the graphic name.
                if (selectedLine == null)
                {
                    classBEndOfLineTypeSelectedItem = classBEndOfLineGraphicSelectedItem;
                    return new List<string>() { classBEndOfLineTypeSelectedItem };
                }
                string sGroupFile = selectedLine.File;

                List<string> returnValue = TypeList(sGroupFile, doc);
                string seletedItem = GetCircuitInfo(FirstSelectedPanelListItem).GetString(CircuitFields.sClassBEndOfLineType);
                if (!SelectedCircuits.All(x => GetCircuitInfo(x).GetString(CircuitFields.sClassBEndOfLineType) == seletedItem))
                {
                    seletedItem = EditMultiUtil.Varies;
                    returnValue.Insert(0, seletedItem);
                }
                ClassBEndOfLineTypeIsEnabled = true;
                classBEndOfLineTypeSelectedItem = seletedItem;
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
                return returnValue;
                
            }

        }
        public List<string> ClassBEndOfLineTypeItemSource
        {
            get
            {
                if (classBEndOfLineTypeItemSource == null)
                {
                    classBEndOfLineTypeItemSource = GetClassBEndOfLineTypeItemSource();
                }
                return classBEndOfLineTypeItemSource;
            }
        }
        public string ClassBEndOfLineTypeSelectedItem
        {
            get { return classBEndOfLineTypeSelectedItem; }
            set { SetClassBEndOfLineTypeSelectedItem(value); }
        }

        /// <summary>
        /// Unlike the graphic setter, this setter accepts null or empty values and passes them on
        /// to SaveField.
        /// </summary>
        private void SetClassBEndOfLineTypeSelectedItem(string value)
        {

            classBEndOfLineTypeSelectedItem = value;
            updateOneLine = true;
            RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
            SaveField(ClassBEndOfLineTypeSave, value);
        }

        /// <summary>
        /// The stored type counts only when the graphic code is 2 (named graphic); otherwise the
        /// starting value is "".
        /// </summary>
        private void ClassBEndOfLineTypeInitValue(PanelListItem pli)
        {

            string value = "";
            if (GetCircuitInfo(pli).GetInt(CircuitFields.iClassBEndOfLineGraphic) == 2)
            {
                value = GetCircuitInfo(pli).GetString(CircuitFields.sClassBEndOfLineType);
            }
            InitCircuitState_Add(pli.es, ClassBEndOfLineTypeSave, value);
        }

        private void ClassBEndOfLineTypeSave(PanelListItem pli, string value)
        {

            DMElementInfo info = GetCircuitInfo(pli);
            info.SetString(CircuitFields.sClassBEndOfLineType, value);
            info.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }

        /// <summary>
        /// True only for a circuit that has a row object, has an ElectricalSystem, and has the
        /// Space or Spare circuit type.
        /// </summary>
        private bool IsRealSpare(PanelListItem pli)
        {
            if (pli == null) return false;
            if (pli.ExtraDataObject == null) return false;
            if (pli.es == null) return false;
            if (pli.es.CircuitType == CircuitType.Space) return true;
            if (pli.es.CircuitType == CircuitType.Spare) return true;
            return false;
        }
        public bool EditSpareMessageIsVisible
        {
            get
            {
                // All returns true on an empty sequence, so with no circuits selected this reports
                // visible.
                if (SelectedCircuits.All(x => IsRealSpare(x)))
                    return true;
                return false;

            }
        }
        public string EditSpareMessageText
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                    return "";
                return "Space/spare selected. Limited changes can be made.";
            }
        }

        public bool SpareDescriptionReplacementIsVisible
        {
            get
            {
                if (FirstSelectedPanelListItem == null)
                    return false;
                if (SelectedCircuits.Count == 0)
                    return false;
                if (!SelectedCircuits.All(x => IsRealSpare(x)))
                    return false;
                return true;
            }
        }
        public string SpareDescriptionReplacementText
        {
            get { return GetSpareDescriptionReplacementText(); }
            set { SetSpareDescriptionReplacementText(value); }
        }
        /// <summary>
        /// Gives "" unless every selected circuit is a real spare. Otherwise it gives the shared
        /// LoadName, or Varies when the LoadNames differ.
        /// </summary>
        private string GetSpareDescriptionReplacementText()
        {
            if (FirstSelectedPanelListItem == null)
                return "";
            if (SelectedCircuits.Count == 0)
                return "";
            if (!SelectedCircuits.All(x => IsRealSpare(x)))
                return "";
            string loadName = FirstSelectedPanelListItem.es.LoadName;
            if (SelectedCircuits.All(x => x.es.LoadName == loadName) == false)
            {
                return EditMultiUtil.Varies;
            }
            return loadName;
        }

        /// <summary>
        /// First saves the new LoadName for each selected circuit through SaveField. It then copies
        /// the text into the Description of each selected CircuitRow whose IsSpare is false and
        /// that is not a header row. That Description setter also fires the row's UpdateDescription
        /// callback.
        /// </summary>
        private void SetSpareDescriptionReplacementText(string value)
        {
            if (FirstSelectedPanelListItem == null)
                return;
            if (SelectedCircuits.Count == 0)
                return;
            if (!SelectedCircuits.All(x => IsRealSpare(x)))
                return;
            SaveField(SpareDescriptionReplacementSave, value);
            RaisePropertyChanged(nameof(SpareDescriptionReplacementText));
            SelectedCircuits.ForEach(x =>
            {
                if (x.ExtraDataObject == null) return;
                CircuitRow row = x.ExtraDataObject as CircuitRow;
                if (row == null)
                    return;
                if (row.IsSpare == true)
                    return;

                if (row.IsHeaderRow == true)
                    return;
                row.Description = value;
            });
        }

        /// <summary>
        /// A spare's description is stored as the ElectricalSystem's LoadName.
        /// </summary>
        private void SpareDescriptionReplacementSave(PanelListItem pli, string value)
        {
            pli.es.LoadName = value;
        }
        string sSizeSameAsTrip { get { return "Same as trip"; } }
        string sSizeNone { get { return "None"; } }

        string sNeutralSameAsPhase { get { return "Same as phase"; } }
        string sNeutralDoublePhase { get { return "Double phase"; } }

        /// <summary>
        /// Starts timing at construction; IsTimeUp becomes true once more than 3 seconds have
        /// passed.
        /// </summary>
        public class HumanPauseCheckClass
        {
            public HumanPauseCheckClass()
            {
                startTime = DateTime.Now;
            }
            DateTime startTime { get; set; }
            public bool IsTimeUp()
            {
                if (DateTime.Now.Subtract(startTime).TotalSeconds > 3)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Captures the old IgnoreSave_UpdatingField and restores it on Dispose instead of clearing
        /// it. Nested suspensions therefore keep the flag set until the outermost one ends.
        /// </summary>
        readonly struct SaveSuspension : IDisposable
        {
            readonly EditCircuitsViewModel vm;
            readonly bool previous;
            internal SaveSuspension(EditCircuitsViewModel viewModel)
            {
                vm = viewModel;
                previous = viewModel.IgnoreSave_UpdatingField;
                viewModel.IgnoreSave_UpdatingField = true;
            }
            public void Dispose() => vm.IgnoreSave_UpdatingField = previous;

        }
    }
}
