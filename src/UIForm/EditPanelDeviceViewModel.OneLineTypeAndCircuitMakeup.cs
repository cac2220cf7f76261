/*
 * Backs a multi-panel editor's fields for the one-line (riser) graphic family and type, the
 * circuit distance method and building angle, the circuit make-up length, and make-up for each
 * device. Each field follows one pattern: an item-source getter builds the choices, compares each
 * selected panel's display string with the first panel's, and puts the Varies entry in front when
 * they differ. A selected-item setter stores the value, hands a per-field save delegate to
 * SaveField, and raises change notification, while an InitValue method registers each panel's
 * starting display string with InitPanelState_Add. Save delegates turn display text back into
 * panel-info fields, call SaveDuringTransaction, then RemovePanelInfo. The type list depends on
 * the family selection, which in turn depends on the selected riser group.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json;
using 
ZallaNix.Utilities;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.XPath;
using ZallaNix.Utilities.Units;

namespace ZallaNix.UIForm
{
    public partial class EditPanelDeviceViewModel : PanelTreeListMultiViewModelBase
    {
        #region RiserGroup
        /// <summary>
        /// Returns null when the model has no groups, and the first group when no group name is
        /// selected. Otherwise it returns the group whose Name matches the selection exactly, or
        /// null when none does, as with the Varies or Default entries.
        /// </summary>
        OneLineDiagram.EquipmentGraphics.Group GetSelectedRiserGroup()
        {
            List<OneLineDiagram.EquipmentGraphics.Group> groups = model.oneLineGroups;
            if (groups == null || groups.Count == 0) return null;
            if (riserGroupSelectedItem == null) return groups.FirstOrDefault();
            OneLineDiagram.EquipmentGraphics.Group selected = groups.FirstOrDefault(x => x.Name == riserGroupSelectedItem);
            return selected;
        }
        List<OneLineDiagram.EquipmentGraphics.OneLine> GetOneLines()
        {
            OneLineDiagram.EquipmentGraphics.Group selectedGroup = GetSelectedRiserGroup();
            // Only graphics belonging to the selected group are listed; with no group the list is
            // empty.
            if (selectedGroup == null) return new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            // Graphics are matched to the group by GroupId, not by name, so renaming a group does
            // not change which graphics it lists.
            return model.oneLineOneLines.Where(x => x.GroupId == selectedGroup.Id).ToList();
        }
        #endregion

        #region OneLine
        bool _oneLineFamilyIsEnabled { get; set; }
        public bool OneLineFamilyIsEnabled
        {
            get { return _oneLineFamilyIsEnabled; }
            set
            {
                _oneLineFamilyIsEnabled = value;
                RaisePropertyChanged("OneLineFamilyIsEnabled");
            }
        }

        /// <summary>
        /// Looks up the family-type index by the panel's symbol name, then reads that type's riser
        /// setting from the family info. Only a custom setting returns the family's stored graphic
        /// file and writes it into _oneLineGraphicFamilyCache under the panel id. Every other
        /// setting returns the project-options text and leaves the cache untouched.
        /// </summary>
        string GetOneLineGraphicDefault(PanelListItem pli)
        {
            FamilySymbol fs = pli.fi.Symbol;
            DMElementInfo infoFamily = GetFamilyInfo(pli);
            int iFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(fs.Name));
            string r_file = sUseProjectOptions;
            if (infoFamily.GetInt(iFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                r_file = infoFamily.GetString(iFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0);
                _oneLineGraphicFamilyCache[pli.PanelId] = r_file;
            }
            return r_file;
        }

        /// <summary>
        /// Maps the panel's stored riser flag to the text the family list shows. A custom flag
        /// yields the stored file, replaced by the Name of any one-line graphic whose File matches.
        /// The search covers every graphic, not only the selected group. For example, a stored file
        /// with no matching graphic is shown as the file string itself. Flag 4 reads back as the
        /// project-options entry, and any other flag shows "Default".
        /// </summary>
        string GetOneLineGraphicDisplay(PanelListItem pli)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            if (infoPanel.GetInt(PanelFields.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                string file = infoPanel.GetString(PanelFields.sRiserFamily0);
                var oneline = model.oneLineOneLines.FirstOrDefault(x => x.File == file);
                if (oneline != null)
                {
                    file = oneline.Name;
                }
                return file;
            }
            else if (infoPanel.GetInt(PanelFields.iRiserFamily0) == 4)
            {
                return sUseProjectOptions;
            }
            else return "Default";
        }

        List<string> oneLineFamilyItemSource { get; set; }

        /// <summary>
        /// Built on first read and reused while the backing list is non-null.
        /// GetOneLineTypeItemSource can also fill the backing list, so either list may be the first
        /// to trigger this build.
        /// </summary>
        public List<string> OneLineFamilyItemSource
        {
            get
            {
                if (oneLineFamilyItemSource == null)
                {
                    oneLineFamilyItemSource = GetOneLineFamilyItemSource();
                }
                return oneLineFamilyItemSource;
            }
        }

        /// <summary>
        /// Returns null with no panel selected. It first makes sure the riser-group list exists,
        /// because the branch taken below depends on riserGroupSelectedItem. The method sets the
        /// family and type states as a side effect, so reading the family list also positions the
        /// type combo.
        /// </summary>
        List<string> GetOneLineFamilyItemSource()
        {
            if (FirstSelectedPanelListItem == null) return null;
            if (riserGroupItemSource == null)
            {
                riserGroupItemSource = GetRiserGroupItemSource();
                RaisePropertyChanged("RiserGroupItemSource");
            }
            IgnoreSave_UpdatingField = false;
            // A Varies or Default group collapses both lists to that single entry. The type
            // backing list is assigned directly so the type getter will not rebuild it from a
            // family lookup.
            if ((IsVaries(riserGroupSelectedItem)) || IsDefault(riserGroupSelectedItem))
            {
                oneLineTypeItemSource = new List<string> { riserGroupSelectedItem };
                SetOneLineFamilyAndTypeState(new List<string> { riserGroupSelectedItem });
                IgnoreSave_UpdatingField = false;
                return new List<string> { riserGroupSelectedItem };
            }

            List<string> names;
            // For the custom-graphic group, the list holds one entry per selected panel, so two
            // panels showing the same graphic add that name twice.
            if (riserGroupSelectedItem == sCustomGraphicGroup)
            {
                names = new List<string>();
                foreach (PanelListItem pli in SelectedPanels)
                {
                    names.Add(GetOneLineGraphicDisplay(pli));
                }
            }
            else
            {
                names = GetOneLines().Select(x => x.Name).ToList();
            }

            string oneLineGraphic = GetOneLineGraphicDisplay(FirstSelectedPanelListItem);
            // Example: if one panel shows "Default" and another shows a named graphic, the display
            // strings differ, so Varies is inserted at index 0 and selected. The type combo then
            // shows only Varies.
            if (!SelectedPanels.All(x => GetOneLineGraphicDisplay(x) == oneLineGraphic))
            {
                names.Insert(0, EditMultiUtil.Varies);
                SetOneLineFamilyState(names, EditMultiUtil.Varies, true);
                SetOneLineTypeState(new List<string> { EditMultiUtil.Varies });
                return names;
            }
            else
            {
                SetOneLineFamilyState(names, oneLineGraphic, true);
                SetOneLineTypeState(null);
                IgnoreSave_UpdatingField = false;
                return names;
            }
        }

        public string OneLineFamilySelectedItem
        {
            get { return oneLineFamilySelectedItem; }
            set { SetOneLineFamilySelectedItem(value); }
        }

        /// <summary>
        /// The order matters: the family is saved first, and the type is then set through
        /// OneLineTypeSelectedItem, so the type is saved to the same panels as well. A Varies or
        /// Default family also collapses the type list and calls UpdateOneLine.
        /// </summary>
        void SetOneLineFamilySelectedItem(string value)
        {
            oneLineFamilySelectedItem = value;
            SaveField(OneLineFamilySave, value);
            RaisePropertyChanged("OneLineFamilySelectedItem");

            if (IsVaries(value) || IsDefault(value))
            {
                SetOneLineTypeState(new List<string> { value });
                SetOneLineFamilyAndTypeState(new List<string> { value });
                UpdateOneLine();
                return;
            }
            else
            {
                SetOneLineTypeState(null);
                // The graphic is looked up only within the selected riser group. When it is found,
                // the type becomes the default type read from its file. When it is not found, the
                // first entry of the current type list is used, and reading that list may build
                // it.
                var oneline = GetOneLines().FirstOrDefault(x => x.Name == oneLineFamilySelectedItem);
                string s = OneLineTypeItemSource?.FirstOrDefault();
                if (oneline != null)
                {
                    string file = oneline.File;
                    s = OneLineDiagram.GetDefaultTypeFromFamily(oneline.File, Doc);
                }
                OneLineTypeSelectedItem = s;

                if (value != EditMultiUtil.Varies) CheckIfGraphicExists(value);
            }
        }

        public void CheckIfRiserGraphicExists()
        {
            CheckIfGraphicExists(oneLineFamilySelectedItem);
        }

        /// <summary>
        /// Returns without checking when the value is inserted on the one-line, is Varies, or is
        /// Default. A name found in the selected group is resolved to its File. Otherwise the
        /// display text itself is passed as the family name to CheckFamilyExists.
        /// </summary>
        private void CheckIfGraphicExists(string value)
        {
            if (IsInsertedOnOneLine(value) || IsVaries(value) || IsDefault(value)) return;
            var oneline = GetOneLines().FirstOrDefault(x => x.Name == value);
            string name = value;
            if (oneline != null)
            {
                name = oneline.File;
            }

            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(model.Doc, name, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        void OneLineFamilyInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, OneLineFamilySave, GetOneLineGraphicDisplay(pli));
        }

        /// <summary>
        /// Default writes the default flag with an empty file name. Any other value writes the
        /// custom flag with the file of the same-named graphic in the selected group. When that
        /// graphic is missing or its File is empty, the text itself is written.
        /// </summary>
        void OneLineFamilySave(PanelListItem pli, string value)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            int i_riserFamily0 = OneLineDiagram.OneLineFieldValue.iDefault;
            string riserFamily0 = "";
            if (!IsDefault(value))
            {
                i_riserFamily0 = OneLineDiagram.OneLineFieldValue.iCustom;
                riserFamily0 = GetOneLines().FirstOrDefault(x => x.Name == value)?.File;
                if (riserFamily0 == null || riserFamily0 == "")
                {
                    riserFamily0 = value;
                }
            }

            // The project-options entry first passes through the custom branch: no graphic has
            // that name, so its own text becomes the stored name, and only the flag is changed to
            // 4 here.
            if (value == sUseProjectOptions)
            {
                i_riserFamily0 = 4;
            }

            infoPanel.SetInt(PanelFields.iRiserFamily0, i_riserFamily0);
            infoPanel.SetString(PanelFields.sRiserFamily0, riserFamily0);

            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion
        #region OneLineType
        bool oneLineTypeIsEnabled { get; set; }

        public bool OneLineTypeIsEnabled
        {
            get { return oneLineTypeIsEnabled; }
            set
            {
                oneLineTypeIsEnabled = value;
                RaisePropertyChanged("OneLineTypeIsEnabled");
            }
        }

        /// <summary>
        /// Building the family list first also fixes oneLineFamilySelectedItem, which every branch
        /// below reads. A family that is inserted, Varies, Default, or not a graphic of the
        /// selected group yields a one-entry list holding just that family text.
        /// </summary>
        List<string> GetOneLineTypeItemSource()
        {
            if (oneLineFamilyItemSource == null)
            {
                oneLineFamilyItemSource = GetOneLineFamilyItemSource();
                RaisePropertyChanged("OneLineFamilyItemSource");
            }
            if (IsInsertedOnOneLine(oneLineFamilySelectedItem) || IsVaries(oneLineFamilySelectedItem) || IsDefault(oneLineFamilySelectedItem))
            {
                SetOneLineTypeState(new List<string> { oneLineFamilySelectedItem });
                return new List<string> { oneLineFamilySelectedItem };
            }

            var oneline = GetOneLines().FirstOrDefault(x => x.Name == oneLineFamilySelectedItem);
            if (oneline == null)
            {
                SetOneLineTypeState(new List<string> { oneLineFamilySelectedItem });
                return new List<string> { oneLineFamilySelectedItem };
            }

            string fileName = oneline.File;
            
            
            List<string> types = OneLineDiagram.EquipmentGraphics.TypeList(fileName, Doc);
            // The first panel's stored type sets the reference value, and an empty stored type
            // stands for the family's default type.
            string sRiserType0 = GetPanelInfo(FirstSelectedPanelListItem).GetString(PanelFields.sRiserType0);

            string sDefaultType0 = OneLineDiagram.GetDefaultTypeFromFamily(fileName, Doc);
            if (string.IsNullOrEmpty(sRiserType0))
            {
                sRiserType0 = sDefaultType0;
            }

            // Empty stored types count as the default type on both sides of the comparison. For
            // example, with default type "T1", a panel storing "" and a panel storing "T1" match,
            // and no Varies is added.
            if (!SelectedPanels.All(x => { string t = GetPanelInfo(x).GetString(PanelFields.sRiserType0); return (string.IsNullOrEmpty(t) ? sDefaultType0 : t) == sRiserType0; }))
            {
                types.Insert(0, EditMultiUtil.Varies);
                SetOneLineTypeState(types, EditMultiUtil.Varies, true);
                return types;
            }
            
            // Writes the backing field rather than the property, so showing the common type does
            // not save it back to the panels.
            oneLineTypeSelectedItem = sRiserType0;
            RaisePropertyChanged("OneLineTypeSelectedItem");
            OneLineTypeIsEnabled = true;
            return types;
        }

        List<string> oneLineTypeItemSource { get; set; }
        public List<string> OneLineTypeItemSource
        {
            get
            {
                if (oneLineTypeItemSource == null)
                {
                    oneLineTypeItemSource = GetOneLineTypeItemSource();
                }
                return oneLineTypeItemSource;
            }
        }

        public string OneLineTypeSelectedItem
        {
            get { return oneLineTypeSelectedItem; }
            set { SetOneLineTypeSelectedItem(value); }
        }

        /// <summary>
        /// Assigning the type saves it to the selected panels through OneLineTypeSave. The family
        /// is not checked against the type here.
        /// </summary>
        void SetOneLineTypeSelectedItem(string value)
        {
            oneLineTypeSelectedItem = value;
            SaveField(OneLineTypeSave, value);
            RaisePropertyChanged("OneLineTypeSelectedItem");
        }

        /// <summary>
        /// The initial type text is the panel's stored type only when its riser family flag is
        /// custom; otherwise the registered initial value is an empty string.
        /// </summary>
        void OneLineTypeInitValue(PanelListItem pli)
        {
            bool bCustom = pli.InfoPanelClassObject.GetBool("bCustomOneLineFamily");
            string show = "";
            if (GetPanelInfo(pli).GetInt(PanelFields.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                show = pli.InfoPanelClassObject.GetString(PanelFields.sRiserType0);
            }
            InitPanelState_Add(pli.fi, OneLineTypeSave, show);
        }

        /// <summary>
        /// Stores the type text exactly as given, without checking it against the family's type
        /// list.
        /// </summary>
        void OneLineTypeSave(PanelListItem pli, string value)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            infoPanel.SetString(PanelFields.sRiserType0, value);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion

        #region CircuitDistanceMethod
        /// <summary>
        /// Reads the project setting, falling back to 0 when it is absent. Any value other than the
        /// orthogonal or Revit constant is labelled straight line, and every label carries a
        /// "Default" prefix to set it apart from the per-panel choices.
        /// </summary>
        string GetCircuitDistanceMethodProject()
        {
            int i = infoDoc.GetInt("iCircuitDistanceMethod", 0);
            string sProject = "Default (Straight line)";
            if (i == Options.iCircuitDistanceMethod_orthogonal)
            {
                sProject = "Default (Right angles)";
            }
            else if (i == Options.iCircuitDistanceMethod_revit)
            {
                sProject = "Default (Revit calculated length)";
            }
            return sProject;
        }
        /// <summary>
        /// "DEFAULT" is a marker for any stored value outside the three known methods.
        /// SetCircuitDistanceMethodItemSource swaps it for the project label.
        /// </summary>
        string GetCircuitDistanceMethodDisplayString(PanelListItem pli)
        {
            int i_DisplayMethod = GetPanelInfo(pli).GetInt(PanelFields.iCircuitDistanceMethod);
            if (i_DisplayMethod == PanelFields.Values.iCircuitDistanceMethod_shortest)
            {
                return "Straight line";
            }
            else if (i_DisplayMethod == PanelFields.Values.iCircuitDistanceMethod_orthogonal)
            {
                return "Right angles";
            }
            else if (i_DisplayMethod == PanelFields.Values.iCircuitDistanceMethod_revit)
            {
                return "Revit calculated length";
            }
            return "DEFAULT";
        }
        /// <summary>
        /// Items are the project label followed by the three explicit methods, with Varies
        /// prepended when panels differ. Both results are written to backing fields, so building
        /// the list saves nothing. For example, if every panel is unset and the project uses right
        /// angles, the selection becomes "Default (Right angles)".
        /// </summary>
        void SetCircuitDistanceMethodItemSource()
        {
            if (FirstSelectedPanelListItem == null) return;
            IgnoreSave_UpdatingField = true;
            List<string> items = new List<string>
            {
                GetCircuitDistanceMethodProject(),
                "Straight line",
                "Right angles",
                "Revit calculated length"
            };
            string sCircuitDistanceMethod = GetCircuitDistanceMethodDisplayString(FirstSelectedPanelListItem);
            if (!SelectedPanels.All(x => GetCircuitDistanceMethodDisplayString(x) == sCircuitDistanceMethod))
            {
                items.Insert(0, EditMultiUtil.Varies);
                sCircuitDistanceMethod = EditMultiUtil.Varies;
            }
            // By this point a Varies result has replaced the marker, so items[0] here is always
            // the project label.
            if (sCircuitDistanceMethod == "DEFAULT")
            {
                sCircuitDistanceMethod = items[0];
            }
            _circuitDistanceMethodSelectedItem = sCircuitDistanceMethod;
            IgnoreSave_UpdatingField = false;
            _circuitDistanceMethodItemSource = items;
        }


        List<string> _circuitDistanceMethodItemSource { get; set; }

        /// <summary>
        /// Building the list also sets the selection, so the getter notifies the selected item as
        /// well.
        /// </summary>
        public List<string> CircuitDistanceMethodItemSource
        {
            get
            {
                if (_circuitDistanceMethodItemSource == null)
                {
                    SetCircuitDistanceMethodItemSource();
                    RaisePropertyChanged("CircuitDistanceMethodSelectedItem");
                }
                return _circuitDistanceMethodItemSource;
            }
        }

        public string CircuitDistanceMethodSelectedItem
        {
            get
            {
                return _circuitDistanceMethodSelectedItem;
            }
            set
            {
                // The building-angle field is enabled only for one of these choices, so its
                // enabled state is notified with every change.
                _circuitDistanceMethodSelectedItem = value;
                SaveField(CircuitDistanceMethodSave, value);
                RaisePropertyChanged("CircuitDistanceMethodSelectedItem");
                RaisePropertyChanged("CircuitBuildingAngleIsEnabled");
            }
        }

        public bool CircuitDistanceMethodEnabled
        {
            get { return true; }
        }

        public bool CircuitDistanceMethodListVisible
        {
            get
            {
                return (true);
            }
        }

        void CircuitDistanceMethodInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, CircuitDistanceMethodSave, GetCircuitDistanceMethodDisplayString(pli));
        }

        /// <summary>
        /// Only the three exact method texts map to their constants. The project label, Varies, and
        /// any other text all write -1.
        /// </summary>
        void CircuitDistanceMethodSave(PanelListItem pli, string value)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            int i = -1;
            if (value == "Straight line")
            {
                i = PanelFields.Values.iCircuitDistanceMethod_shortest;
            }
            else if (value == "Right angles")
            {
                i = PanelFields.Values.iCircuitDistanceMethod_orthogonal;
            }
            else if (value == "Revit calculated length")
            {
                i = PanelFields.Values.iCircuitDistanceMethod_revit;
            }
            infoPanel.SetInt(PanelFields.iCircuitDistanceMethod, i);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        /// <summary>
        /// Builds the method list first when needed, because the selection is empty until it is
        /// built. Only the exact "Right angles" entry enables the field; the "Default (Right
        /// angles)" label does not.
        /// </summary>
        public bool CircuitBuildingAngleIsEnabled
        {
            get
            {
                if (CircuitDistanceMethodItemSource == null)
                {
                    SetCircuitDistanceMethodItemSource();
                    RaisePropertyChanged("CircuitDistanceMethodItemSource");
                }
                return CircuitDistanceMethodSelectedItem == "Right angles";
            }
        }

        /// <summary>
        /// Shows the panel's own angle only when that panel's method is orthogonal; otherwise it
        /// shows the project's dBuildingAngle. Both use double.ToString, so the text follows the
        /// current culture.
        /// </summary>
        string GetCircuitBuildingAngleDisplay(PanelListItem pli)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            bool iRadio = infoPanel.GetInt(PanelFields.iCircuitDistanceMethod) == PanelFields.Values.iCircuitDistanceMethod_orthogonal;
            if (iRadio)
            {
                return infoPanel.GetDouble(PanelFields.dCircuitBuildingAngle).ToString();
            }

            string d_project = infoDoc.GetDouble("dBuildingAngle").ToString();

            return d_project;
        }


        /// <summary>
        /// No backing field is kept: the getter recomputes the common angle text on every read,
        /// returning Varies when panels differ and an empty string with nothing selected. The
        /// setter only saves and notifies.
        /// </summary>
        public string CircuitBuildingAngleText
        {
            get
            {
                if (SelectedPanels.Count < 1) return "";
                if (FirstSelectedPanelListItem == null) return "";
                if (CircuitDistanceMethodItemSource == null)
                {
                    SetCircuitDistanceMethodItemSource();
                    RaisePropertyChanged("CircuitDistanceMethodItemSource");
                }
                string s = GetCircuitBuildingAngleDisplay(FirstSelectedPanelListItem);
                if (SelectedPanels.All(x => GetCircuitBuildingAngleDisplay(x) == s))
                {
                    return s;
                }
                return EditMultiUtil.Varies;
            }
            set
            {
                SaveField(CircuitBuildingAngleSave, value);
                RaisePropertyChanged("CircuitBuildingAngleText");
            }
        }

        void CircuitBuildingAngleInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, CircuitBuildingAngleSave, GetCircuitBuildingAngleDisplay(pli));
        }

        /// <summary>
        /// Text that double.TryParse rejects returns early, so nothing is written and
        /// RemovePanelInfo is not called. The angle is stored whatever the panel's method is, but
        /// GetCircuitBuildingAngleDisplay shows it only for orthogonal panels.
        /// </summary>
        void CircuitBuildingAngleSave(PanelListItem pli, string value)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            if (!double.TryParse(value, out double dAngle)) return;
            infoPanel.SetDouble(PanelFields.dCircuitBuildingAngle, dAngle);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion

        #region CircuitMakeupLength
        public string CircuitMakeupLabel
        {
            get
            {
                // The label's unit abbreviation follows the document's display unit for length, so
                // it changes when the project units change.
                ForgeTypeId unitTypeId = Doc.GetUnits().GetFormatOptions(new ForgeTypeId(SpecTypeId.Length.TypeId)).GetUnitTypeId();
                DMUnitType dmUnitType = DmUnitUtils.ForgeTypeIdToDmUnitType(unitTypeId);
                string sDisplay = "Circuit Make-Up Length  (" + DmUnitUtils.GetAbbreviation(dmUnitType) + "):";
                return sDisplay;
            }
        }

        string GetDefaultCircuitMakeup()
        {
            // The project make-up length defaults to 10 when it is unset, and it is formatted as a
            // Revit length string.
            double d = infoDoc.GetDouble("dCircuitMakeupLength", 10);
            string sDefaultDisplay = $"Default ({StringConversions.GetLengthAsRevitString(Doc, d, true)})";
            return sDefaultDisplay;
        }
        /// <summary>
        /// Returns the mode, and through customText the formatted length. Only iCircuitMakeup equal
        /// to -1 means Default and keeps the project length. Any other value means Custom and uses
        /// the panel's dCircuitMakeup. For example, with a project length of 10 and a panel storing
        /// 0 and 15, the result is "Custom" with 15 formatted.
        /// </summary>
        string GetCircuitMakeupDisplay(PanelListItem pli, out string customText)
        {
            double d = infoDoc.GetDouble("dCircuitMakeupLength", 10);
            customText = StringConversions.GetLengthAsRevitString(Doc, d, true);
            DMElementInfo info = GetPanelInfo(pli);
            int i = info.GetInt(PanelFields.iCircuitMakeup);
            if (i == -1)
            {
                return "Default";
            }
            d = info.GetDouble(PanelFields.dCircuitMakeup);
            customText = StringConversions.GetLengthAsRevitString(Doc, d, true);
            return "Custom";
        }
        /// <summary>
        /// This getter assigns the selection, text, and enabled state through their setters as a
        /// side effect, and holds IgnoreSave_UpdatingField true while it does. Mode and text are
        /// compared separately, so custom panels can agree on the mode while their lengths show
        /// Varies.
        /// </summary>
        public List<string> CircuitMakeupItemSource
        {
            get
            {
                if (SelectedPanels.Count == 0) return new List<string>();
                if (FirstSelectedPanelListItem == null) return new List<string>();

                IgnoreSave_UpdatingField = true;

                List<string> items = new List<string> { GetDefaultCircuitMakeup(), "Custom" };

                string sCircuitMakeup = GetCircuitMakeupDisplay(FirstSelectedPanelListItem, out string sCustomText);

                foreach (PanelListItem pli_ in SelectedPanels)
                {
                    string sCircuitMakeup_, sCustomText_;
                    sCircuitMakeup_ = GetCircuitMakeupDisplay(pli_, out sCustomText_);
                    if (sCircuitMakeup != sCircuitMakeup_) sCircuitMakeup = EditMultiUtil.Varies;
                    if (sCustomText != sCustomText_) sCustomText = EditMultiUtil.Varies;
                }

                if (sCircuitMakeup == EditMultiUtil.Varies)
                {
                    items.Insert(0, EditMultiUtil.Varies);
                    // The selected-item setter, given Varies, fills the text from the first panel.
                    // The next line therefore has to run after it to overwrite that text with
                    // Varies.
                    CircuitMakeupSelectedItem = EditMultiUtil.Varies;
                    CircuitMakeupCustomText = EditMultiUtil.Varies;
                    CircuitMakeupCustomIsEnabled = false;
                    IgnoreSave_UpdatingField = false;
                    return items;
                }
                if (sCircuitMakeup == "Default")
                {
                    CircuitMakeupSelectedItem = items.First();
                    CircuitMakeupCustomText = sCustomText;
                    CircuitMakeupCustomIsEnabled = false;
                    IgnoreSave_UpdatingField = false;
                    return items;
                }

                // Going through the setter with "Custom" also sets focus, but the focus setter
                // returns early while IgnoreSave_UpdatingField is true, so building the list does
                // not move focus.
                CircuitMakeupSelectedItem = "Custom";
                CircuitMakeupCustomIsEnabled = true;

                if (sCustomText != EditMultiUtil.Varies)
                {
                    CircuitMakeupCustomText = sCustomText;
                }
                else
                {
                    CircuitMakeupCustomText = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return items;

            }
        }

        private string _circuitMakeupCustomText { get; set; }
        public string CircuitMakeupCustomText
        {
            get
            {
                return _circuitMakeupCustomText;
            }
            set
            {
                // The minus sign is removed before the text is stored or saved, and
                // CircuitMakeupCustomSave also takes the absolute value of the parsed number.
                value = DMUtil.StripNegativeSign(value);
                _circuitMakeupCustomText = value;
                SaveField(CircuitMakeupCustomSave, value);
                RaisePropertyChanged("CircuitMakeupCustomText");
            }
        }

        /// <summary>
        /// No change notification is raised here; the CircuitMakeupSelectedItem setter raises it
        /// after changing this value.
        /// </summary>
        public bool CircuitMakeupCustomIsEnabled { get; set; }

        private bool _circuitMakeupCustomIsFocused { get; set; }
        public bool CircuitMakeupCustomIsFocused
        {
            get
            {
                return _circuitMakeupCustomIsFocused;
            }
            set
            {
                // While item sources are updating fields, focus requests are ignored entirely.
                if (IgnoreSave_UpdatingField) return;
                // Setting the current value again would raise no visible change, so the flag is
                // flipped and notified first. For example, true set to true raises false and then
                // true, which lets the view act on the repeated request.
                if (value == _circuitMakeupCustomIsFocused)
                {
                    //this is a dummy set to spark the trigger, toggle
                    _circuitMakeupCustomIsFocused = !_circuitMakeupCustomIsFocused;
                    RaisePropertyChanged("CircuitMakeupCustomIsFocused");
                }
                _circuitMakeupCustomIsFocused = value;
                RaisePropertyChanged("CircuitMakeupCustomIsFocused");
            }
        }

        private string _circuitMakeupSelectedItem { get; set; }
        public string CircuitMakeupSelectedItem
        {
            get
            {
                return _circuitMakeupSelectedItem;
            }
            set
            {
                _circuitMakeupSelectedItem = value;
                SaveField(CircuitMakeupSave, value);
                // Custom enables the text box and requests focus. Any other choice reloads the
                // text from the first selected panel and disables editing. That reload goes
                // through the text setter, so it is saved as well.
                if (value == "Custom")
                {
                    CircuitMakeupCustomIsEnabled = true;
                    CircuitMakeupCustomIsFocused = true;
                }
                else
                {
                    GetCircuitMakeupDisplay(FirstSelectedPanelListItem, out string sCustomText);
                    CircuitMakeupCustomText = sCustomText;
                    CircuitMakeupCustomIsEnabled = false;
                }
                RaisePropertyChanged("CircuitMakeupSelectedItem");
                RaisePropertyChanged("CircuitMakeupCustomIsEnabled");
            }
        }

        void CircuitMakeupInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, CircuitMakeupSave, GetCircuitMakeupDisplay(pli, out string _));
        }

        /// <summary>
        /// Only "Custom" writes 0; every other text, including the Default label and Varies, writes
        /// -1, the value GetCircuitMakeupDisplay reads as Default.
        /// </summary>
        void CircuitMakeupSave(PanelListItem pli, string value)
        {
            int i_circuitMakeup = -1;
            if (value == "Custom")
            {
                i_circuitMakeup = 0;
            }
            DMElementInfo infoPanel = GetPanelInfo(pli);
            infoPanel.SetInt(PanelFields.iCircuitMakeup, i_circuitMakeup);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }

        void CircuitMakeupCustomInitValue(PanelListItem pli)
        {
            GetCircuitMakeupDisplay(pli, out string sCustomText);
            InitPanelState_Add(pli.fi, CircuitMakeupCustomSave, sCustomText);
        }

        /// <summary>
        /// The text is parsed as a length in the document's units, with DMUtil.atof as the
        /// fallback, and the absolute value is stored. The mode flag is not changed here.
        /// </summary>
        void CircuitMakeupCustomSave(PanelListItem pli, string value)
        {
            if (!StringConversions.TryParseLength(Doc, value, out double d))
            {
                d = DMUtil.atof(value);
            }
            d = Math.Abs(d);
            DMElementInfo infoPanel = GetPanelInfo(pli);
            infoPanel.SetDouble(PanelFields.dCircuitMakeup, d);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion

        #region CircuitMakeupEachDevice
        string GetCircuitMakeupEachDeviceDefault()
        {
            // The project setting defaults to true when unset, and is shown with a "Default"
            // prefix to set it apart from the explicit Yes and No.
            bool bMakeupEachDevice = infoDoc.GetBool("bCircuitMakeupEachDevice", true);
            string sDefaultValueDisplay = "Default (No)";
            if (bMakeupEachDevice)
            {
                sDefaultValueDisplay = "Default (Yes)";
            }
            return sDefaultValueDisplay;
        }
        string GetCircuitMakeupEachDeviceDisplayString(PanelListItem pli)
        {
            // Stored 1 means Yes and 2 means No; any other value, including the -1 written by the
            // save, reads back as Default.
            int i = GetPanelInfo(pli).GetInt(PanelFields.iCircuitMakeupEachDevice);
            if (i == 1)
            {
                return "Yes";
            }
            if (i == 2)
            {
                return "No";
            }
            return "Default";
        }
        /// <summary>
        /// Returns null with no panel selected. It assigns the selection through the setter, which
        /// also calls SaveField, while IgnoreSave_UpdatingField is held true. A shared "Default"
        /// maps to items[0], the project label.
        /// </summary>
        public List<string> CircuitMakeupEachDeviceItemSource
        {
            get
            {
                if (FirstSelectedPanelListItem == null) return null;
                IgnoreSave_UpdatingField = true;
                List<string> items = new List<string>
                {
                    GetCircuitMakeupEachDeviceDefault(), "Yes",
                    "No"
                };
                string sCircuitMakeup = GetCircuitMakeupEachDeviceDisplayString(FirstSelectedPanelListItem);
                if (SelectedPanels.All(x => GetCircuitMakeupEachDeviceDisplayString(x) == sCircuitMakeup))
                {
                    if (sCircuitMakeup == "Default")
                    {
                        CircuitMakeupEachDeviceSelectedItem = items[0];
                    }
                    else
                    {
                        CircuitMakeupEachDeviceSelectedItem = sCircuitMakeup;
                    }
                }
                else
                {
                    items.Insert(0, EditMultiUtil.Varies);
                    CircuitMakeupEachDeviceSelectedItem = EditMultiUtil.Varies;
                }
                IgnoreSave_UpdatingField = false;
                return items;
            }
        }


        public string CircuitMakeupEachDeviceSelectedItem
        {
            get
            {
                return _circuitMakeupEachDeviceSelectedItem;
            }
            set
            {
                _circuitMakeupEachDeviceSelectedItem = value;
                SaveField(CircuitMakeupEachDeviceSave, value);
                RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
            }
        }

        public bool CircuitMakeupEachDeviceEnabled
        {
            get { return true; }
        }

        public bool CircuitMakeupEachDeviceListVisible
        {
            get
            {
                return (true);
            }
        }

        void CircuitMakeupEachDeviceInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, CircuitMakeupEachDeviceSave, GetCircuitMakeupEachDeviceDisplayString(pli));
        }

        /// <summary>
        /// Only the exact "Yes" and "No" texts set an explicit flag; the project label and Varies
        /// both write -1.
        /// </summary>
        void CircuitMakeupEachDeviceSave(PanelListItem pli, string value)
        {
            DMElementInfo infoPanel = GetPanelInfo(pli);
            int i = -1;
            if (value == "Yes")
            {
                i = 1;
            }
            else if (value == "No")
            {
                i = 2;
            }
            infoPanel.SetInt(PanelFields.iCircuitMakeupEachDevice, i);
            infoPanel.SaveDuringTransaction();
            RemovePanelInfo(pli);
        }
        #endregion
        /// <summary>
        /// This text is compared by value in GetOneLineGraphicDisplay, GetOneLineGraphicDefault,
        /// and OneLineFamilySave, so changing it changes which entry maps to flag 4.
        /// </summary>
        string sUseProjectOptions
        {
            get { return ("Use project options setting"); }
        }

        string sNone
        {
            get { return ("None"); }
        }

        /// <summary>
        /// Reads the circuit class of the panel's family type, returning "A" or "B" for those
        /// constants. A null panel, the default value, or any other value returns the
        /// project-options text.
        /// </summary>
        string GetFamilyDefaultCircuitClass(PanelListItem pli)
        {
            if (pli != null)
            {
                DMElementInfo infoFamily = GetFamilyInfo(pli);
                int iFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(pli.fi.Symbol.Name));
                int iCircuitClass = infoFamily.GetInt(iFamilyType, FamilyFields.iCircuitClass);
                if (iCircuitClass == FamilyFields.Values.iDefault) return (sUseProjectOptions);
                if (iCircuitClass == FamilyFields.Values.iCircuitClass_A) return ("A");
                if (iCircuitClass == FamilyFields.Values.iCircuitClass_B) return ("B");
            }
            return (sUseProjectOptions);
        }
    }
}
