/*
 * Loads the device one-line graphics for a Revit document and picks out the default fire
 * branch-circuit graphic by name.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace ZallaNix.UIForm
{
    public class EditInstanceModel
    {
        public List<OneLineDiagram.EquipmentGraphics.Group> oneLineGroups { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.Group>();
        public List<OneLineDiagram.EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.OneLine>();

        public EditInstanceModel(Document doc)
        {
            // Doc and InfoDoc must be set before LoadOneLineGraphics runs, because that method
            // reads both.
            Doc = doc;
            InfoDoc = ElementInfo.GetDocumentInfo(doc);
            LoadOneLineGraphics();
        }

        
        private void LoadOneLineGraphics()
        {
            OneLineDiagram.EquipmentGraphics.Load(Doc);

            // Only the groups whose type is DEVICE are kept.
            oneLineGroups = OneLineDiagram.EquipmentGraphics.GroupList.Where(x => x.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.DEVICE).Select(x => x).ToList();
            
            oneLineOneLines = OneLineDiagram.EquipmentGraphics.OneLineListDevice;

            // The stored setting may hold either a graphic's name or its file path.
            sDefault_OneLineFamily = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");

            //If sDefault_OneLineFamily value is the actual file path
            foreach (OneLineDiagram.EquipmentGraphics.OneLine oneLine in OneLineDiagram.EquipmentGraphics.OneLineListDevice)
            {
                // When the setting matches a graphic's file, it becomes that graphic's name, and
                // the last match wins. If nothing matches, the stored value stays as it was.
                if(oneLine.File == sDefault_OneLineFamily)
                {
                    sDefault_OneLineFamily = oneLine.Name;
                }
            }
        }

        public DMElementInfo InfoDoc { get; set; }
        public Document Doc { get; set; }

        public string sDefault_OneLineFamily { get; private set; }
    }
}
