using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;
using OneLine = ZallaNix.OneLineDiagram.EquipmentGraphics.OneLine;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The graphic and type to insert for equipment that is already chosen: the same choice as
    /// InsertDistributionEquipmentModel, without the panel.
    /// </summary>
    public class InsertDistributionEquipmentGraphicOnlyModel
    {
        private readonly Document _doc;
        private readonly Group.GroupType _type;

        public InsertDistributionEquipmentGraphicOnlyModel(Document doc, Group.GroupType type)
        {
            _doc = doc;
            _type = type;
        }

        public Group.GroupType GroupType => _type;
        public Group Group { get; set; }
        public OneLine OneLineGraphic { get; set; }
        public string OneLineType { get; set; } = "";

        /// <summary>
        /// Panels use their own group list; every other group type uses the general list.
        /// </summary>
        public ObservableCollection<Group> GetGroup()
        {
            if (GroupType == Group.GroupType.PANEL)
            {
                return GroupListPanel;
            }
            return GroupList;
        }

        /// <summary>
        /// Starts from the graphic and type stored for this equipment, found in the groups of this
        /// group type; with no match the choice stays empty and the dialog offers the first ones.
        /// </summary>
        public void SetFamily(FamilyInstance f)
        {
            if (f == null) return;
            OneLineDiagram.EquipmentGraphics.Load(_doc);

            var downstreamPanels = DistributionEquipment.FindDownstreamPanels(f, DistributionEquipment.SortOrder.equipmentName, true, false);
            DistributionEquipment.GetOneLineGraphicType(f, downstreamPanels.Count, out string idRiser, out string idRiserType);
            foreach (Group grp in GroupList)
            {
                if (grp.Type != _type) continue;
                if (!OneLineList.TryGetValue(grp.Id, out List<OneLine> oneLines)) continue;
                foreach (OneLine gr in oneLines)
                {
                    if (gr.File == idRiser)
                    {
                        Group = grp;
                        OneLineGraphic = gr;
                        OneLineType = idRiserType ?? "";
                        return;
                    }
                }
            }
        }
    }
}
