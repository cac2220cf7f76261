/*
 * View model for picking a panel, an equipment group, a one-line graphic and a family type, with
 * every choice kept on the shared Model. Construction loads the equipment graphics, highlights
 * panels already on the one-line diagram and seeds default choices. Selecting a panel either keeps
 * the model's graphic and type (when Model.FamilySet) or resets the group when the group type
 * changes. Choices cascade from group to graphic list, graphic, type list and type, and each
 * getter falls back to a default that it writes back to Model. OK sets DialogResult and saves the
 * graphic and type onto the chosen element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public class InsertDistributionEquipmentViewModel : PanelTreeListViewModelBase
    {
        public InsertDistributionEquipmentModel Model;
        /// <summary>
        /// Backing field for ActiveGroup; the constructor sets it directly, bypassing the setter
        /// that would clear Model.OneLineGraphic.
        /// </summary>
        OneLineDiagram.EquipmentGraphics.Group group;

        public InsertDistributionEquipmentViewModel(InsertDistributionEquipmentModel m, Document _doc) : base(_doc, true)
        {
            Model = m;

            HighlightPanelsOnOneLine(true);

            // A failed load throws, so no instance exists without the equipment graphics loaded.
            if (!OneLineDiagram.EquipmentGraphics.Load(doc))
            {
                throw new Exception("Error loading dme-equipment.txt");
            }

            if (Groups != null && Groups.Count > 0)
            {
                group = Groups[0];
                //default group selection
            }

            if (OneLineGraphics != null && OneLineGraphics.Count > 0)
            {
                // Assigned straight to Model, skipping the ActiveOneLineGraphic setter, so no type
                // reset or family check runs during construction.
                Model.OneLineGraphic = OneLineGraphics[0];
                //default graphic selection
            }

            if(OneLineTypes != null && OneLineTypes.Count > 0)
            {
                // OneLineTypes is null only when ActiveOneLineGraphic is null, so the inner call
                // in the else branch runs only when the active graphic's type list is empty.
                Model.OneLineType = OneLineDiagram.GetDefaultTypeFromFamily(
                    ActiveOneLineGraphic.File, doc);
                //default type selection
            }
            else
            {
                //Need to check for loading families in any situation.
                if (ActiveOneLineGraphic != null)
                {
                    OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                }
            }

            if (Model.ID != null)
            {
                // Going through the setter applies the group, graphic and type restore logic for
                // the panel given at construction.
                ActivePanel = Model.ID.GetIntValue();
                //select the panel and update
            }
        }

        public void CheckIfGraphicExists()
        {
            if (Model.OneLineGraphic != null)
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.OneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        private void HighlightPanelsOnOneLine(bool isHighlighted)
        {
            foreach (var panel in this.PanelTree)
            {
                // A panel is highlighted only when the flag is on and it is already on the
                // one-line diagram; passing false clears every highlight in both the tree and the
                // flat list.
                panel.IsHighlighted = isHighlighted && panel.IsOnOneLine;
            }
            foreach (var panel in PanelList)
            {
                panel.IsHighlighted = isHighlighted && panel.IsOnOneLine;
            }
        }

        /// <summary>
        /// Saves only when a real element and a graphic are chosen; a null type is stored as "".
        /// </summary>
        private void SaveGraphics()
        {
            if (doc != null && Model.OneLineGraphic != null &&
                Model.ID != null && Model.ID != ElementId.InvalidElementId)
            {
                string sFile = Model.OneLineGraphic.File;
                string sType = Model.OneLineType ?? "";
                FamilyInstance elem = doc.GetElement(Model.ID) as FamilyInstance;
                OneLineDiagram.SaveGraphicsToPanel(doc, elem, sFile, sType);
            }
        }

        private bool? _dialogResult = null;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set { _dialogResult = value; RaisePropertyChanged("DialogResult"); }
        }

        private ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    _cmdOK = new RelayCommand(p => BtnOK());
                }
                return _cmdOK;
            }
        }
        private void BtnOK()
        {
            // SaveGraphics does nothing unless a document, a graphic and a valid element ID are
            // all present, so DialogResult is set regardless.
            this.DialogResult = true;
            SaveGraphics();
        }

        public int ActivePanel
        {
            get
            {
                if (Model != null && Model.ID != null)
                {
                    return Model.ID.GetIntValue();
                }
                return -1;
            }
            set
            {
                if (Model != null)
                {
                    // The old group type is read before the ID changes because the comparison
                    // below tells whether the new panel has a different group type.
                    var oldType = Model.GroupType;
                    Model.ID = new ElementId(value);
                    if (Model.FamilySet)
                    {
                        // The ActiveGroup setter clears Model.OneLineGraphic whenever the group
                        // changes, so the graphic and type are captured first and written back
                        // afterwards.
                        OneLineDiagram.EquipmentGraphics.OneLine newOneLine = Model.OneLineGraphic;
                        string newOneLineType = Model.OneLineType;

                        ActiveGroup = Model.Group;

                        Model.OneLineGraphic = newOneLine;
                        Model.OneLineType = newOneLineType;

                        // The graphic setter is a no-op here because the name already matches, so
                        // the restored type is not blanked; these assignments mainly keep the
                        // bound selections in step.
                        ActiveOneLineGraphic = Model.OneLineGraphic;
                        ActiveOneLineType = Model.OneLineType;

                        RaisePropertyChanged("Groups");
                        RaisePropertyChanged("ActiveGroup");
                        RaisePropertyChanged("OneLineGraphics");
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                        RaisePropertyChanged("ActiveOneLineType");
                    }
                    else if (oldType != Model.GroupType)
                    {
                        if (Groups != null && Groups.Count > 0)
                        {
                            // The first group becomes active, which clears the graphic only if it
                            // differs from the current group. If the type is unchanged and
                            // FamilySet is false, the current choices are left as they are.
                            ActiveGroup = Groups[0];
                            //default group selection
                        }

                        RaisePropertyChanged("Groups");
                        RaisePropertyChanged("ActiveGroup");
                        RaisePropertyChanged("OneLineGraphics");
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                        RaisePropertyChanged("ActiveOneLineType");
                    }
                }
            }
        }

        public ObservableCollection<OneLineDiagram.EquipmentGraphics.Group> Groups
        {
            get
            {
                //This should never return null
                return Model.GetGroup();
            }
        }

        public OneLineDiagram.EquipmentGraphics.Group ActiveGroup
        {
            get
            {
                return group;
            }
            set
            {
                // Any real group change drops the model's graphic so that ActiveOneLineGraphic
                // falls back to the new group's first graphic; setting the same group keeps it but
                // still raises notifications.
                if (group != value && Model != null)
                {
                    Model.OneLineGraphic = null;
                }
                group = value;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("OneLineGraphics");
                RaisePropertyChanged("ActiveOneLineGraphic");
            }
        }

        public List<OneLineDiagram.EquipmentGraphics.OneLine> OneLineGraphics
        {
            get
            {
                if (ActiveGroup is not null)
                {
                    List<OneLineDiagram.EquipmentGraphics.OneLine> list;
                    // Graphics are looked up by group Id in the loaded OneLineList; an unknown Id
                    // returns null, as does having no active group.
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(ActiveGroup.Id, out list))
                    {
                        return list;
                    }
                }
                return null;
            }
        }



        public OneLineDiagram.EquipmentGraphics.OneLine ActiveOneLineGraphic
        {
            get
            {
                if (Model == null)
                    return null;

                // Keep the current selection when it is in the list
                if (Model.OneLineGraphic != null &&
                    OneLineGraphics != null &&
                    OneLineGraphics.Contains(Model.OneLineGraphic))
                    return Model.OneLineGraphic;

                // Otherwise default to the first item of the list
                if (OneLineGraphics != null && OneLineGraphics.Count > 0)
                {
                    // Writing the fallback back to Model keeps SaveGraphics and the type lookup on
                    // the graphic the UI shows; for example, after a group change clears it, the
                    // new group's first graphic is stored here.
                    Model.OneLineGraphic = OneLineGraphics[0];
                    return OneLineGraphics[0];
                }

                // Nothing available
                return null;
            }
            set
            {
                if (Model != null)
                {
                    // Changes are detected by Name, not by reference. A real change blanks the
                    // type so that ActiveOneLineType picks a default on its next read, then runs
                    // the family-existence check for the new graphic's file.
                    if (value != null && (Model.OneLineGraphic == null ||
                        Model.OneLineGraphic.Name != value.Name))
                    {
                        Model.OneLineGraphic = value;
                        Model.OneLineType = "";
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                        RaisePropertyChanged("ActiveOneLineType");

                        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.OneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                    }
                }
            }
        }


        public ObservableCollection<string> OneLineTypes
        {
            get
            {
                if (ActiveOneLineGraphic != null)
                {
                    // Each read calls LoadFamilySymbolList anew for the active graphic's file.
                    return OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                }
                else
                {
                    return null;
                }
            }
        }



        public string ActiveOneLineType
        {
            get
            {
                if (Model == null)
                    return "";

                // If selected type is already valid, keep it
                if (OneLineTypes != null && OneLineTypes.Contains(Model.OneLineType))
                    return Model.OneLineType;

                // If list exists with items, fallback to default or first
                if (OneLineTypes != null && OneLineTypes.Count > 0)
                {
                    // The family default type is preferred if the list holds it, otherwise the
                    // first listed type; for types [A, B], a default of B yields B and a default
                    // of C yields A. The choice is stored on Model.
                    if (OneLineTypes.Contains(
                        OneLineDiagram.GetDefaultTypeFromFamily(ActiveOneLineGraphic.File, doc)))
                    {
                        Model.OneLineType = OneLineDiagram.GetDefaultTypeFromFamily(ActiveOneLineGraphic.File, doc);
                        return OneLineDiagram.GetDefaultTypeFromFamily(ActiveOneLineGraphic.File, doc);
                    }
                    else
                    {
                        Model.OneLineType = OneLineTypes[0];
                        return OneLineTypes[0];
                    }
                }

                // No list available: keep the stored type
                return Model.OneLineType;
            }
            set
            {
                if (Model != null)
                {
                    // Any value is stored, even one not in the list; the getter replaces it with a
                    // default on its next read.
                    Model.OneLineType = value;
                }
                RaisePropertyChanged("ActiveOneLineType");
            }
        }
    }
}
