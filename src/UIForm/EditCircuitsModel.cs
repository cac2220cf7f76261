/*
 * Gathers, for one Revit document, the one-line diagram graphics, wire size groups and wire sizes
 * that an edit-circuits form works from. The constructor stores the document and its info, then
 * fills the feeder segment lists, the wire size group names, the sorted wire sizes and the
 * end-of-line lists, in that order. The one-line lists come from static loaders that take the
 * document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;
using System.Collections.Generic;
using System.Linq;


namespace ZallaNix.UIForm
{
    public class EditCircuitsModel
    {
        /// <summary>
        /// These start as empty lists and are replaced during construction; the groups list keeps
        /// only entries whose Type is ENDOFLINE.
        /// </summary>
        public List<OneLineDiagram.EquipmentGraphics.Group> oneLineEndOfLineGroups { get; private set; } = new List<Group>();
        public List<OneLineDiagram.EquipmentGraphics.OneLine> oneLineEndOfLineOneLines { get; private set; } = new List<OneLineDiagram.EquipmentGraphics.OneLine>();
        public List<WireSizeGroup> wireSizeGroups { get; private set; } = new List<WireSizeGroup>();

        /// <summary>
        /// These names are sorted on their own, so an index into this list need not match the same
        /// index in wireSizeGroups.
        /// </summary>
        public List<string> wireSizeGroups_NamesOnly { get; private set; } = new List<string>();
        public List<WireSize> WireSizes { get; private set; } = new List<WireSize>();

        /// <summary>
        /// The build order follows the constructor. The end-of-line lists rely on the static
        /// EquipmentGraphics.Load(Doc) that BuildEndOfLineList runs itself.
        /// </summary>
        public EditCircuitsModel(Document doc)
        {
            Doc = doc;
            infoDoc = ElementInfo.GetDocumentInfo(doc);
            // This always starts false here; only callers change it.
            IsDescriptionControlledByRevit = false;
            // Read from the document-level info flag of the same name.
            bRoomNameInCircuit = infoDoc.GetBool("bRoomNameInCircuit");
            BuildFeederSegmentList();
            BuildWireSizeGroupList();
            BuildWireSizeList();
            BuildEndOfLineList();
        }

        private void BuildEndOfLineList()
        {
            // Load has to run first, because GroupList and OneLineListEndOfLine are static lists
            // that it fills for this document.
            OneLineDiagram.EquipmentGraphics.Load(Doc);
            oneLineEndOfLineGroups = (from x in OneLineDiagram.EquipmentGraphics.GroupList where x.Type == Group.GroupType.ENDOFLINE select x).ToList();
            // This holds a reference to the static list from EquipmentGraphics rather than its own
            // copy.
            oneLineEndOfLineOneLines = OneLineDiagram.EquipmentGraphics.OneLineListEndOfLine;
            
        }
        public List<string> OneLineGraphicPanelLabelList { get; private set; }

        public List<OneLineDiagram.FeederGraphics.OneLine> segmentOneLines = null;
        public List<OneLineDiagram.FeederGraphics.Group> segmentOneLineGroups = null;
        
        private void BuildWireSizeGroupList()
        {
            wireSizeGroups = WireSizeGroup.GetList(Doc);
            wireSizeGroups_NamesOnly = (from x in wireSizeGroups select x.sName).ToList();
            // Natural ordering puts "2" before "10", which plain string sorting would not.
            using (var comp = new DMUtil.NaturalComparer())
            {
                wireSizeGroups_NamesOnly.Sort(comp);
            }

        }
        private void BuildWireSizeList()
        {
            WireSizes = WireSizeCache.GetList(Doc).ToList();
            // ToList makes a separate list, so this sort leaves the order of the list returned by
            // WireSizeCache untouched.
            WireSizes.Sort(WireSize.CompareGroupAndResistance);
        }
        private void BuildFeederSegmentList()
        {
            // When the load fails, both segment lists stay null, so callers must check for null.
            if (OneLineDiagram.FeederGraphics.Load(Doc))
            {
                // ToList copies both static lists, so a later FeederGraphics load does not change
                // these, unlike the end-of-line one-lines list.
                segmentOneLineGroups = OneLineDiagram.FeederGraphics.SegmentGroupList.ToList();
                segmentOneLines = OneLineDiagram.FeederGraphics.SegmentGraphicList.ToList();
            }
        }
        public Document Doc { get; set; }
        public DMElementInfo infoDoc { get; set; }


        public Dictionary<string, string> FeederSegmentFamilyToLabel { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> FeederSegmentLabelToFamily { get; set; } = new Dictionary<string, string>();


        public bool IsDescriptionControlledByRevit { get; set; }
        public bool bRoomNameInCircuit { get; set; }

    }
}
