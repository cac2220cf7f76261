/*
 * Builds the lists and lookups that a fire-panel family editing form binds to, from the equipment
 * and feeder graphics loaded for a Revit document. The constructor stores the document and fills
 * the data only when EquipmentGraphics.Load reports success; otherwise every list and map stays
 * empty. BuildRiserList splits the shared group list into panel and device groups and joins the
 * panel and device one-lines into one list. BuildSegmentFamilies reads Doc, so the document must
 * be stored before it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ZallaNix.OneLineDiagram;

namespace ZallaNix.UIForm
{
    public class EditFamilyFirePanelDataModel : ViewModelBase
    {
        private Autodesk.Revit.DB.Document _doc;
        public List<EquipmentGraphics.Group> oneLineGroupsPanel { get; private set; } = new List<EquipmentGraphics.Group>();
        public List<EquipmentGraphics.Group> oneLineGroupsDevice { get; private set; } = new List<EquipmentGraphics.Group>();
        public List<EquipmentGraphics.OneLine> oneLineOneLines { get; private set; } = new List<EquipmentGraphics.OneLine>();
        public Dictionary<string, string> FeederSegmentFamilyToLabel { get; private set; } = new Dictionary<string, string>();
        public Dictionary<string, string> FeederSegmentLabelToFamily { get; private set; } = new Dictionary<string, string>();


        public EditFamilyFirePanelDataModel(Autodesk.Revit.DB.Document doc)
        {
            _doc = doc;
            // When Load returns false, both builds are skipped and the properties keep their empty
            // initial collections.
            if (EquipmentGraphics.Load(doc))
            {
                BuildRiserList();
                BuildSegmentFamilies();
            }
        }
        public Autodesk.Revit.DB.Document Doc
        {
            get { return _doc; }
            set { _doc = value; }
        }
        private void BuildRiserList()
        {
            oneLineGroupsPanel =
                (from x in EquipmentGraphics.GroupList
                 where x.Type == EquipmentGraphics.Group.GroupType.PANEL
                 select x).ToList();

            oneLineGroupsDevice =
                (from x in EquipmentGraphics.GroupList
                 where x.Type == EquipmentGraphics.Group.GroupType.DEVICE
                 select x).ToList();

            // A copy of EquipmentGraphics.OneLineListPanel, so AddRange below leaves that shared
            // list as it is.
            oneLineOneLines = EquipmentGraphics.OneLineListPanel.ToList();
            // Device one-lines are appended after the panel one-lines, so panel entries always
            // come first.
            oneLineOneLines.AddRange(EquipmentGraphics.OneLineListDevice);
        }
        private void BuildSegmentFamilies()
        {
            // Clearing first drops entries from an earlier run, which would otherwise make the Add
            // calls below throw on keys already present.
            FeederSegmentFamilyToLabel.Clear();
            FeederSegmentLabelToFamily.Clear();

            if (FeederGraphics.Load(Doc))
            {
                foreach (var vLine in FeederGraphics.SegmentGraphicList)
                {
                    string key = vLine.File;
                    string label = vLine.Name;

                    // Dictionary.Add throws on a repeated key, so every File and every Name in
                    // SegmentGraphicList must be unique; the two maps are then exact inverses of
                    // each other.
                    FeederSegmentFamilyToLabel.Add(key, label);
                    FeederSegmentLabelToFamily.Add(label, key);
                }
            }
        }
    }
}
