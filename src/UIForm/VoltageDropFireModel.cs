/*
 * Holds a voltage drop schedule's title, subtitle, note, graph number, insertion point, draw flag
 * and panels. The parameterless constructor starts an empty schedule. The Element constructor
 * reads the values stored on a placed element through GetVoltageDropScheduleInfo.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class VoltageDropFireModel
    {

        //dragging
        public XYZ Insertion { get; set; } = null;

        /// <summary>
        /// Read from the "VoltageDropSchedule" value when built from an element; otherwise it
        /// starts at 0.
        /// </summary>
        public int GraphNum { get; set; } = 0;

        public bool DrawSchedule { get; set; } = true;

        public VoltageDropFireModel()
        {
            // The new-schedule path starts with a non-null panel list and empty strings.
            PanelList = new ObservableCollection<PanelItem>();
            Title = "";
            Subtitle = "";
            Note = "";
        }

        //For an element that has been placed in the model.  Reads the schedule info and its panels from the element.
        public VoltageDropFireModel(Element e)
        {
            DMElementInfo _eInfo = e.GetVoltageDropScheduleInfo();
            GraphNum = _eInfo.GetInt("VoltageDropSchedule");
            Title = _eInfo.GetString("Title");
            Subtitle = _eInfo.GetString("Subtitle");
            Note = _eInfo.GetString("Note");
            // Z is always 0; only X and Y come from the stored values.
            Insertion = new XYZ(_eInfo.GetDouble("X"), _eInfo.GetDouble("Y"), 0);
            PanelList = new ObservableCollection<PanelItem>();
            foreach (ElementId id in _eInfo.GetIdList("PanelInstances"))
            {
                // Stored ids that do not resolve to a FamilyInstance are skipped, so PanelList can
                // hold fewer entries than were stored.
                if (e.Document.GetElement(id) is FamilyInstance p)
                {
                    PanelList.Add(new PanelItem(p));
                }
            }
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Note { get; set; }
        public ObservableCollection<PanelItem> PanelList { get; set; }
        public List<FamilyInstance> PanelInstances
        {
            get
            {
                // Builds a new list on every read, in PanelList order.
                return PanelList.Select(x => x.Panel).ToList();
            }
        }
    }
}
