/*
 * Holds the data for one battery calculation schedule: its title, subtitle, note, graph number,
 * insertion point and the ordered list of panels it covers. The empty constructor starts a new
 * schedule. The element constructor rebuilds a schedule from info stored on an existing element
 * and resolves each stored panel id back to a FamilyInstance. PanelInstances turns the panel list
 * back into instances.
 */
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace ZallaNix.UIForm
{
    public class BatteryCalculationModel
    {
        public int GraphNum { get; set; } = 0;
        public Autodesk.Revit.DB.XYZ Insertion { get; set; } = null;
        public bool DrawSchedule { get; set; } = true;
        public BatteryCalculationModel()
        {
            PanelList = new ObservableCollection<PanelItem>();
            Title = "";
            Subtitle = "";
            Note = "";
        }

        public BatteryCalculationModel(Autodesk.Revit.DB.Element e)
        {
            DMElementInfo info = ElementInfo.GetBatteryScheduleInfo(e);
            GraphNum = info.GetInt("BatterySchedule");
            Title = info.GetString("Title");
            Subtitle = info.GetString("Subtitle");
            Note = info.GetString("Note");
            // Only X and Y are read from the stored info, so Z is always 0.
            Insertion = new Autodesk.Revit.DB.XYZ(info.GetDouble("X"), info.GetDouble("Y"), 0);
            PanelList = new ObservableCollection<PanelItem>();
            List<Autodesk.Revit.DB.ElementId> idList = info.GetIdList("PanelInstances");
            foreach (Autodesk.Revit.DB.ElementId id in idList)
            {
                Autodesk.Revit.DB.FamilyInstance fi = e.Document.GetElement(id) as Autodesk.Revit.DB.FamilyInstance;
                // Ids that no longer resolve to a FamilyInstance are skipped, so PanelList can be
                // shorter than the stored id list.
                if (fi != null)
                {
                    PanelList.Add(new PanelItem(fi));
                }
            }
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Note { get; set; }
        public ObservableCollection<PanelItem> PanelList { get; set; }      // list of panels to be displayed
        public List<Autodesk.Revit.DB.FamilyInstance> PanelInstances
        {
            get
            {
                // Built again on every read, in the current PanelList order.
                return PanelList.Select(x => x.Panel).ToList();
            }
        }
    }
}
