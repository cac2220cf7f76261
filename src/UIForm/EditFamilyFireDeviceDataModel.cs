/*
 * Reads one-line equipment and feeder graphics for a Revit document into lists and lookup maps for
 * the edit form. The constructor stores the document. Only if EquipmentGraphics.Load succeeds does
 * it split EquipmentGraphics.GroupList by type, merge the panel and device one-lines, and load
 * FeederGraphics to fill two mirrored dictionaries between a segment's File and Name. When a load
 * fails, the matching collections stay empty rather than null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using static ZallaNix.OneLineDiagram;

namespace ZallaNix.UIForm
{
    public class EditFamilyFireDeviceDataModel : ViewModelBase
    {
        public List<EquipmentGraphics.Group> oneLineGroupsPanel { get; private set; } = new List<EquipmentGraphics.Group>();
        public List<EquipmentGraphics.Group> oneLineGroupsDevice { get; private set; } = new List<EquipmentGraphics.Group>();
        public List<EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } = new List<EquipmentGraphics.OneLine>();

        public Dictionary<string, string> FeederSegmentFamilyToLabel { get; private set; } = new Dictionary<string, string>();
        public Dictionary<string, string> FeederSegmentLabelToFamily { get; private set; } = new Dictionary<string, string>();

        private Document _doc;

        public EditFamilyFireDeviceDataModel(Document doc)
        {
            // Must be set before the build steps, since BuildSegmentFamilies reads the document
            // through Doc.
            _doc = doc;

            if (OneLineDiagram.EquipmentGraphics.Load(doc))
            {
                BuildRiserList();
                // Runs only after a successful equipment load, so the feeder maps stay empty when
                // that load fails, even if feeder graphics exist.
                BuildSegmentFamilies();
            }
        }

        public Document Doc { get => _doc; set => _doc = value; }

        private void BuildRiserList()
        {
            oneLineGroupsPanel = EquipmentGraphics.GroupList
                .Where(x => x.Type == EquipmentGraphics.Group.GroupType.PANEL)
                .Select(x=> x).ToList();

            oneLineGroupsDevice = EquipmentGraphics.GroupList
                .Where(x => x.Type == EquipmentGraphics.Group.GroupType.DEVICE)
                .Select(x => x).ToList();                
            
            // A copy of OneLineListPanel, so the AddRange below leaves that shared list as it is.
            oneLineOneLines = EquipmentGraphics.OneLineListPanel.ToList();
            oneLineOneLines.AddRange(EquipmentGraphics.OneLineListDevice);
        }
        private void BuildSegmentFamilies()
        {
            // Cleared so the maps hold only the segments from this load.
            FeederSegmentFamilyToLabel.Clear();
            FeederSegmentLabelToFamily.Clear();

            if (OneLineDiagram.FeederGraphics.Load(Doc))
            {
                foreach (FeederGraphics.OneLine g in FeederGraphics.SegmentGraphicList)
                {
                    var fileName = g.File;
                    var parName = g.Name;

                    // Dictionary.Add throws if two segments share a File or share a Name, so each
                    // must be unique within SegmentGraphicList for the two maps to stay mirror
                    // images.
                    FeederSegmentFamilyToLabel.Add(fileName, parName);
                    FeederSegmentLabelToFamily.Add(parName, fileName);
                }
            }
        }
    }
}
