/*
 * Loads the one-line equipment graphics for the Revit document the form is opened on, and splits
 * them into panel and end-of-line lists for the edit form. The constructor stores Doc before
 * calling BuildOneLineList, because that method passes Doc to EquipmentGraphics.Load. The lists
 * are then filled from the EquipmentGraphics type's own members, so they reflect whatever the
 * latest Load produced.
 */
using System.Collections.Generic;
using System.Linq;
using static ZallaNix.OneLineDiagram;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;
using OneLine = ZallaNix.OneLineDiagram.EquipmentGraphics.OneLine;

namespace ZallaNix.UIForm
{
	public class EditPanelDeviceModel
	{
		#region One Line
		public List<Group> oneLineGroups { get; private set; } = new List<Group>();
		public List<Group> oneLineResistorGroups { get; private set; } = new List<Group>();
		public List<OneLine> oneLineOneLines { get; private set; } = new List<OneLine>();
		public List<OneLine> oneLineResistorOneLines { get; private set; } = new List<OneLine>();
		#endregion

		public EditPanelDeviceModel(UIDocument _uidoc)
		{
			Doc =  _uidoc.Document;
			Uidoc = _uidoc;
			InfoDoc = ElementInfo.GetDocumentInfo(Doc);
			BuildOneLineList();
		}


		#region Project Info
		public Document Doc { get; private set; }
		public UIDocument Uidoc { get; private set; }
		public DMElementInfo InfoDoc { get; private set; }
		#endregion Project Info

		#region Misc
		public List<int> Panels;
		#endregion

		#region Methods - one line
		private void BuildOneLineList()
        {
            EquipmentGraphics.Load(Doc);

            // PANEL groups feed the panel lists and ENDOFLINE groups feed the resistor lists. The
            // OneLine lists are assigned by reference, so they are the same list objects
            // EquipmentGraphics holds.
            oneLineGroups = EquipmentGraphics.GroupList.Where(x => x.Type == Group.GroupType.PANEL).Select(x => x).ToList();
            oneLineOneLines = EquipmentGraphics.OneLineListPanel;

			oneLineResistorGroups = EquipmentGraphics.GroupList.Where(x => x.Type == Group.GroupType.ENDOFLINE).Select(x => x).ToList();
			oneLineResistorOneLines = EquipmentGraphics.OneLineListEndOfLine;

			// Rebuilt on every call, holding the Name of each panel one-line in list order.
			OneLineGraphicPanelLabelList = new List<string>();
            foreach (var oneline in OneLineDiagram.EquipmentGraphics.OneLineListPanel)
            {
                OneLineGraphicPanelLabelList.Add(oneline.Name);
            }
        }
        public List<string> OneLineGraphicPanelLabelList { get; private set; }
        #endregion
    }
}
