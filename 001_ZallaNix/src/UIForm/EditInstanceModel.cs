/*
 * Loads the one-line equipment graphics for a Revit document and exposes the device groups, the
 * device one-lines and a default one-line family name. The constructor sets Doc and InfoDoc before
 * it calls LoadOneLineGraphics, because that method reads both.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Shared;
using OneLineDiagram.EquipmentGraphics;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class EditInstanceModel
    {
        public List<Group> oneLineGroups { get; private set; } = new List<Group>();
        public List<OneLine> oneLineOneLines { get; private set; } = new List<OneLine>();


        public EditInstanceModel(Document doc)
        {
            Doc = doc;
            InfoDoc = ElementInfo.GetDocumentInfo(doc);

            LoadOneLineGraphics();
        }


        void LoadOneLineGraphics()
        {
            EquipmentGraphics.Load(Doc);

            // Only groups whose Type is DEVICE are kept; the Select is an identity projection.
            oneLineGroups = EquipmentGraphics.GroupList.Where(x => x.Type == Group.GroupType.DEVICE)
  .Select(x => x).ToList();

            oneLineOneLines = EquipmentGraphics.OneLineListDevice;

            // The stored setting holds a file value. The loop below swaps it for the display Name
            // of the entry whose File matches. If no entry matches, the file value remains.
            sDefault_OneLineFamily = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");
            foreach (var item in EquipmentGraphics.OneLineListDevice)
            {
                if (item.File == sDefault_OneLineFamily)
                {
                    sDefault_OneLineFamily = item.Name;
                }
            }
        }

        public DMElementInfo InfoDoc { get; set; }
        public Document Doc { get; set; }

        public string sDefault_OneLineFamily { get; private set; }
    }
}
