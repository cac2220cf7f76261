/*
 * Builds the quality-control rows for panel-level overrides. BuildList walks every panel from
 * FindAllPanels and wraps each in a QC_Panel, which reads the panel info and family info and
 * counts upstream feeders once. It then constructs each row type in QC_Class_Types by reflection
 * around that shared object, keeping a row only when Is_Manually_Set reports an override. Each row
 * type reads one setting from the panel info, formats it for display, keeps its comment under the
 * "sComment_" prefix plus its field key, and opens the panel editor on edit. Fields_List is static
 * and rebuilt on each run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using WinForms = System.Windows.Forms;

using ZallaNix.Utilities.Extensions;
using static ZallaNix.UIForm.Quality_Control;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;

namespace ZallaNix.UIForm.Quality_Control_Fields
{
    /// <summary>
    /// Container only: it groups QC_Panel with the five panel row types.
    /// </summary>
    public class Panel_Fields
    {
        /****************************************************************************/
        public class QC_Panel
        {
            /// <summary>
            /// Static and replaced by each BuildList, so only the latest run's rows, complete or
            /// cancelled, are kept.
            /// </summary>
            public static List<Quality_ControlRow> Fields_List;

            /// <summary>
            /// Protected, so panels are wrapped only by BuildList or a derived type, and all rows
            /// for one panel share this single read of its data.
            /// </summary>
            protected QC_Panel(FamilyInstance panel, QC_Project qc_project)
            {
                Panel = panel;
                Project = qc_project;
                // The panel info is the store every row type here reads its value and comment
                // from.
                InfoPanel = ElementInfo.GetPanelInfo(Panel);
                InfoFamily = ElementInfo.GetFamilyInfo(panel);

                // More than one upstream panel means the panel is fed twice.
                IsSecondFeederConnected = DistributionEquipment.FindUpstreamPanels(panel).Count > 1;
            }
            /// <summary>
            /// Worked example: a panel with two upstream panels gives true; one or none gives
            /// false. It is set here and not read by the row types in this file.
            /// </summary>
            public bool IsSecondFeederConnected { get; set; }

            public QC_Project Project { get; set; }

            public FamilyInstance Panel { get; set; }

            /// <summary>
            /// Rows are labelled with the panel element's name.
            /// </summary>
            public string Device { get { return Panel.Name; } }
            /// <summary>
            /// A fixed label, so all panel rows group under one device type.
            /// </summary>
            public string DeviceType { get => "Electrical Equipment";  }

            public DMElementInfo InfoPanel { get; set; }
            public DMElementInfo InfoFamily { get; set; }

            /// <summary>
            /// The field name is ignored; every panel row opens the whole panel editor.
            /// </summary>
            public void EditPanelField(string sField)
            {
                // Needs Project and its Uidoc to be set, and passes the panel id as an int.
                EditPanelDeviceViewModel.EditPanelCommandFromOther(Project.Uidoc, Panel.Id.GetIntValue());
            }
            /// <summary>
            /// The order here sets the row order per panel. Each type's first constructor must take
            /// a single QC_Panel.
            /// </summary>
            private static List<Type> QC_Class_Types
            {
                get 
                {
                    // Five types, so each panel yields up to five rows. The two one-line rows
                    // share one flag and so always appear as a pair.
                    return new List<Type> { 
                        typeof(QC_Panel_OneLineFamily),
                        typeof(QC_Panel_OneLineType),
                        typeof(QC_Panel_CircuitDistanceMethod),
                        typeof(QC_Panel_CircuitMakeup),
                        typeof(QC_Panel_CircuitMakeupEachDevice),
                    };
                }
            }
            /// <summary>
            /// Same pass as the circuit list, but gathering panel-level overrides. The
            /// FindAllPanels flags match the circuit pass, so both cover the same panels.
            /// </summary>
            public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
            {
                // Needs qc_project.Doc to be set before the call.
                Document doc = qc_project.Doc;
                Fields_List = new List<Quality_ControlRow>();

                List<FamilyInstance> Panels = DistributionEquipment.FindAllPanels(doc, true, true);
                foreach (FamilyInstance fi in Panels)
                {
                    // Cancelling returns at once and keeps the rows gathered so far.
                    if (progressBar.Cancel) return;
                    // One wrapper per panel is shared by every row type, so the upstream-panel
                    // search runs once per panel.
                    QC_Panel Control_Panel = new QC_Panel(fi, qc_project);
                    foreach (var control in QC_Class_Types)
                    {
                        ConstructorInfo[] ci = control.GetConstructors();
                        // Relies on each listed type having a single public constructor that takes
                        // a QC_Panel.
                        object x = ci[0].Invoke(new object[] { Control_Panel });
                        // A listed type that does not implement IQuality_ControlRow gives null
                        // from the as-cast, and the call throws.
                        if ((x as Quality_Control.IQuality_ControlRow).Is_Manually_Set())
                        {
                            Fields_List.Add(new Quality_ControlRow(x as Quality_Control.IQuality_ControlRow, doc));
                        }
                    }
                }
            }
        }

        /****************************************************************************/
        public class QC_Panel_CircuitDistanceMethod : Quality_Control.IQuality_ControlRow
        {
            public QC_Panel_CircuitDistanceMethod(QC_Panel panel)
            {
                Panel = panel;
            }

            /// <summary>
            /// The shared wrapper supplies the panel info, element and editor access for this row.
            /// </summary>
            private QC_Panel Panel { get; set; }

            public string GetProperty()
            {
                return "Circuit Length Calculation Method";
            }
            private static string Field
            {
                get
                {
                    // Used as the comment key suffix and passed to the editor; the override check
                    // reads its own literal key.
                    return "iCircuitDistanceMethod";
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                // Editability is checked on the panel element, so rows of panels that cannot be
                // edited can be told apart.
                return Panel.Panel.IsEditable();
            }
            /// <summary>
            /// Worked example: the key becomes "sComment_iCircuitDistanceMethod".
            /// </summary>
            public string Comment_Field { get { return "sComment_" + Field; } }
            /// <summary>
            /// -1 means "not overridden".
            /// </summary>
            public bool Is_Manually_Set()
            {
                int value = Panel.InfoPanel.GetInt("iCircuitDistanceMethod");
                if (value == -1) return false;
                // Any value other than -1, including 0, counts as overridden.
                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            /// <summary>
            /// Always returns blank; the stored method code is read but never shown.
            /// </summary>
            public string GetValue()
            {
                int value = Panel.InfoPanel.GetInt(PanelFields.iCircuitDistanceMethod);
                return "";
            }
            public string GetComment()
            {
                return Panel.InfoPanel.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                Panel.InfoPanel.SetString(Comment_Field, comment);
                // Writes and saves at once, so a transaction must be open or openable here.
                Panel.InfoPanel.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                // The field is passed, but the whole panel editor opens regardless.
                Panel.EditPanelField(Field);
            }
        }
        /****************************************************************************/
        public class QC_Panel_CircuitMakeup : Quality_Control.IQuality_ControlRow
        {
            public QC_Panel_CircuitMakeup(QC_Panel panel)
            {
                Panel = panel;
            }

            private QC_Panel Panel { get; set; }

            public string GetProperty()
            {
                // The value shown comes from GetDouble as a plain number, not formatted as feet
                // and inches.
                return "Circuit Make-Up Length (ft-in)";
            }
            private static string Field
            {
                get
                {
                    return "iCircuitMakeup";
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return Panel.Panel.IsEditable();
            }
            public string Comment_Field { get { return "sComment_" + Field; } }
            /// <summary>
            /// Only the value 1 counts as overridden here, unlike the -1 check used by the other
            /// panel rows.
            /// </summary>
            public bool Is_Manually_Set()
            {
                // Worked example: 1 gives true, while -1, 0 and 2 all give false.
                int value = Panel.InfoPanel.GetInt("iCircuitMakeup");
                if (value != 1) return false;
                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // Shows the stored make-up length, whatever the override flag.
                return Panel.InfoPanel.GetDouble("dCircuitMakeup").ToString();
            }
            public string GetComment()
            {
                return Panel.InfoPanel.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                Panel.InfoPanel.SetString(Comment_Field, comment);
                // Writes and saves at once, so it must run where a transaction is available.
                Panel.InfoPanel.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /****************************************************************************/
        public class QC_Panel_CircuitMakeupEachDevice : Quality_Control.IQuality_ControlRow
        {
            public QC_Panel_CircuitMakeupEachDevice(QC_Panel panel)
            {
                Panel = panel;
            }

            private QC_Panel Panel { get; set; }

            public string GetProperty()
            {
                return "Add Circuit Make-Up Length for Each Device";
            }
            private static string Field
            {
                get
                {
                    return PanelFields.iCircuitMakeupEachDevice;
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return Panel.Panel.IsEditable();
            }
            public string Comment_Field { get { return "sComment_" + Field; } }
            public bool Is_Manually_Set()
            {
                // Worked example: -1 gives false, while 0 gives true but shows blank in GetValue.
                int result = Panel.InfoPanel.GetInt(PanelFields.iCircuitMakeupEachDevice);
                if (result == -1) return false;
                return true;
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public ElementId GetId() { return Panel.Panel.Id; }
            /// <summary>
            /// 1 reads "Yes" and 2 reads "No"; other values show blank even though they count as
            /// overridden.
            /// </summary>
            public string GetValue()
            {
                int result = Panel.InfoPanel.GetInt(Field);
                if (result == 1) return "Yes";
                if (result == 2) return "No";
                return "";
            }
            public string GetComment()
            {
                return Panel.InfoPanel.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                Panel.InfoPanel.SetString(Comment_Field, comment);
                // Saved straight away, like every other comment setter here.
                Panel.InfoPanel.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                Panel.EditPanelField(Field);
            }
        }
        /****************************************************************************/
        public class QC_Panel_OneLineFamily : Quality_Control.IQuality_ControlRow
        {
            public QC_Panel_OneLineFamily(QC_Panel panel)
            {
                Panel = panel;
            }

            private QC_Panel Panel { get; set; }

            public string GetProperty()
            {
                return "Equipment Graphic";
            }
            private static string Field
            {
                get
                {
                    // The stored value is the graphic's file string, which GetValue maps to a
                    // display name.
                    return "sCustomOneLineFamily";
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return Panel.Panel.IsEditable();
            }
            public string Comment_Field { get { return "sComment_" + Field; } }
            /// <summary>
            /// Driven by the bCustomOneLineFamily flag rather than by whether the family string is
            /// set.
            /// </summary>
            public bool Is_Manually_Set()
            {
                // A stored family string with the flag off is never reported.
                return Panel.InfoPanel.GetBool("bCustomOneLineFamily");
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return Panel.Panel.Id; }
            /// <summary>
            /// Shows the display name of the matching panel graphic; with no match the raw stored
            /// file string is shown.
            /// </summary>
            public string GetValue()
            {
                string result = Panel.InfoPanel.GetString(Field);
                // A linear search over the panel graphics list; the first entry whose File equals
                // the stored string supplies the name.
                foreach (OneLine one in OneLineDiagram.EquipmentGraphics.OneLineListPanel)
                {
                    if (result == one.File)
                    {
                        return one.Name;
                    }
                }
                return result;
            }
            public string GetComment()
            {
                return Panel.InfoPanel.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                Panel.InfoPanel.SetString(Comment_Field, comment);
                Panel.InfoPanel.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                // Opens the same panel editor as every other panel row.
                Panel.EditPanelField(Field);
            }
        }
        /****************************************************************************/
        public class QC_Panel_OneLineType : Quality_Control.IQuality_ControlRow
        {
            public QC_Panel_OneLineType(QC_Panel panel)
            {
                Panel = panel;
            }

            private QC_Panel Panel { get; set; }

            public string GetProperty()
            {
                return "Equipment Type";
            }
            private static string Field
            {
                get
                {
                    // Holds the equipment type text shown as is.
                    return "sCustomOneLineType";
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return Panel.Panel.IsEditable();
            }
            public string Comment_Field { get { return "sComment_" + Field; } }
            /// <summary>
            /// Shares the custom-family flag with the graphic row, so both rows appear or disappear
            /// together.
            /// </summary>
            public bool Is_Manually_Set()
            {
                // Worked example: with the flag true, both the graphic row and this row are added
                // for the panel.
                return Panel.InfoPanel.GetBool("bCustomOneLineFamily");
            }

            public string GetDevice() { return Panel.Device; }
            public string GetDeviceType() { return Panel.DeviceType; }
            public Autodesk.Revit.DB.ElementId GetId() { return Panel.Panel.Id; }
            public string GetValue()
            {
                // Returned as stored, with no lookup, unlike the graphic row.
                string result = Panel.InfoPanel.GetString("sCustomOneLineType");
                return result;
            }
            public string GetComment()
            {
                return Panel.InfoPanel.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                Panel.InfoPanel.SetString(Comment_Field, comment);
                // Comment written under this row's own key and saved at once.
                Panel.InfoPanel.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                // The field is ignored by the editor call, which opens the whole panel.
                Panel.EditPanelField(Field);
            }
        }
    }
}
