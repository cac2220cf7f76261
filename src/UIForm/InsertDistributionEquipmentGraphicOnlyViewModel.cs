using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Group, graphic and type lists of InsertDistributionEquipmentGraphicOnly; the choice is kept
    /// in the model, as in InsertDistributionEquipmentViewModel.
    /// </summary>
    public class InsertDistributionEquipmentGraphicOnlyViewModel : ViewModelBase
    {
        private OneLineDiagram.EquipmentGraphics.Group group;

        public InsertDistributionEquipmentGraphicOnlyModel Model { get; private set; }
        private Document doc;

        /// <summary>
        /// False when the equipment graphics list cannot be loaded; the caller then stops.
        /// </summary>
        public bool Init(InsertDistributionEquipmentGraphicOnlyModel m, Document _doc)
        {
            Model = m;
            doc = _doc;
            // On failure Model and doc are already set but no group is chosen.
            if (!OneLineDiagram.EquipmentGraphics.Load(doc))
            {
                return false;
            }

            // The model's group wins; otherwise the first group; with no groups the group stays
            // null.
            if (Model.Group != null)
            {
                group = Model.Group;
            }
            else if (Groups != null && Groups.Count > 0)
            {
                group = Groups[0];
            }
            return true;
        }

        public void CheckIfGraphicExists()
        {
            if (Model.OneLineGraphic != null)
            {
                OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.OneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
            }
        }

        public ObservableCollection<OneLineDiagram.EquipmentGraphics.Group> Groups => Model.GetGroup();

        public OneLineDiagram.EquipmentGraphics.Group ActiveGroup
        {
            get
            {
                return group;
            }
            set
            {
                // A different group clears the graphic, and the ActiveOneLineGraphic getter then
                // chooses the first one in the new group.
                if (group != value)
                {
                    // Reselecting the same group keeps the chosen graphic.
                    Model.OneLineGraphic = null;
                }
                group = value;
                Model.Group = value;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("OneLineGraphics");
                RaisePropertyChanged("ActiveOneLineGraphic");
                RaisePropertyChanged("OneLineTypes");
                RaisePropertyChanged("ActiveOneLineType");
            }
        }

        public List<OneLineDiagram.EquipmentGraphics.OneLine> OneLineGraphics
        {
            get
            {
                // Null when no group is active or its id has no graphics list.
                if (ActiveGroup is not null &&
                    OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(ActiveGroup.Id, out List<OneLineDiagram.EquipmentGraphics.OneLine> list))
                {
                    return list;
                }
                return null;
            }
        }

        public OneLineDiagram.EquipmentGraphics.OneLine ActiveOneLineGraphic
        {
            get
            {
                // The model's graphic is kept only while it is in the current group's list.
                if (Model.OneLineGraphic != null && OneLineGraphics != null && OneLineGraphics.Contains(Model.OneLineGraphic))
                    return Model.OneLineGraphic;

                // Otherwise the first of the list, written to the model as the choice.
                if (OneLineGraphics != null && OneLineGraphics.Count > 0)
                {
                    Model.OneLineGraphic = OneLineGraphics[0];
                    return OneLineGraphics[0];
                }
                return null;
            }
            set
            {
                // Compared by name, so choosing a graphic of the same name, or null, does nothing
                // and the family check does not run again.
                if (value != null && (Model.OneLineGraphic == null || Model.OneLineGraphic.Name != value.Name))
                {
                    Model.OneLineGraphic = value;
                    // Clearing the type makes the ActiveOneLineType getter pick the new family's
                    // default.
                    Model.OneLineType = "";
                    RaisePropertyChanged("ActiveOneLineGraphic");
                    RaisePropertyChanged("OneLineTypes");
                    RaisePropertyChanged("ActiveOneLineType");
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(doc, Model.OneLineGraphic.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
                }
            }
        }

        public ObservableCollection<string> OneLineTypes
        {
            get
            {
                if (ActiveOneLineGraphic != null)
                {
                    // The symbol list is loaded again on every read of this property.
                    return OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                }
                return null;
            }
        }

        public string ActiveOneLineType
        {
            get
            {
                // Read once, since each read of OneLineTypes loads the list again.
                ObservableCollection<string> types = OneLineTypes;
                if (types != null && types.Contains(Model.OneLineType))
                    return Model.OneLineType;

                // Otherwise the family's default type when listed, else the first.
                if (types != null && types.Count > 0)
                {
                    string sDefault = OneLineDiagram.GetDefaultTypeFromFamily(ActiveOneLineGraphic.File, doc);
                    Model.OneLineType = types.Contains(sDefault) ? sDefault : types[0];
                }
                // With no types listed, the model's type is returned unchanged even if it is not
                // valid.
                return Model.OneLineType;
            }
            set
            {
                Model.OneLineType = value;
                RaisePropertyChanged("ActiveOneLineType");
            }
        }
    }
}
