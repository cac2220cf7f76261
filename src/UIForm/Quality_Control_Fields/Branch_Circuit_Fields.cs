/*
 * Builds quality-control rows for branch circuits in a Revit document. BuildList walks the panels
 * returned by FindAllPanels and the circuits assigned to each, skipping spares, and wraps each
 * circuit in a QC_Branch_Circuit. It then creates every listed row type by reflection and keeps
 * only the rows whose field reads as manually set, storing them in the static Fields_List. Each
 * row class reads one field from the wrapper's shared circuit info, stores its comment under a key
 * derived from that field, and sends edits back through the wrapper's circuit editor call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using System.Linq.Expressions;

namespace ZallaNix.UIForm.Quality_Control_Fields
{
    public class Branch_Circuit_Fields
    {
        /// <summary>
        /// Device type label shared by every circuit row.
        /// </summary>
        public static string CircuitDeviceType { get => "Circuit"; }
        
        /****************************************************************************/
        public class QC_Branch_Circuit
        {
            /// <summary>
            /// Static result of the latest BuildList call. Each call replaces it with a new list
            /// rather than appending to it.
            /// </summary>
            public static List<Quality_ControlRow> Fields_List;

            public ElectricalSystem Branch_Circuit { get; set; }
            public DMElementInfo InfoCircuit { get; set; }
            
            /// <summary>
            /// Caches the circuit's element info for the row classes and builds the display text.
            /// Feeders use the circuit's load name, and other circuits use Circuit.GetDescription.
            /// Either result is then prefixed with the panel name and the circuit number. Example:
            /// panel LP1, circuit 3 and load Lighting give "LP1(3) - Lighting".
            /// </summary>
            protected QC_Branch_Circuit(ElectricalSystem es, QC_Project project)
            {
                Project = project;
                Branch_Circuit = es;
                InfoCircuit = ElementInfo.GetCircuitInfo(Branch_Circuit);

                FamilyInstance Feeders;
                if (Circuit.IsFeeder(Branch_Circuit, out Feeders))
                {
                    branch_circuit_description = Branch_Circuit.LoadName;
                }
                else
                {
                    DMElementInfo InfoFamily = ElementInfo.GetDocumentInfo(Project.Doc);
                    branch_circuit_description = Circuit.GetDescription(es, InfoCircuit, false, false);
                }
                branch_circuit_description = es.PanelName + "(" + es.CircuitNumber + ") - " + branch_circuit_description;
            }
            public QC_Project Project { get; set; }

            private string branch_circuit_description { get; set; }
            public string Device { get { return branch_circuit_description; } }
            public string DeviceType { get { return Branch_Circuit_Fields.CircuitDeviceType; ; } }

            /// <summary>
            /// Opens the circuit editor with the panel list, passing a one-item list that holds the
            /// integer id of the circuit's base equipment.
            /// </summary>
            public void EditBranchCircuitField(string sField)
            {
                EditCircuits.EditCircuitCommandWithPanelList(Project.Uidoc, new List<int> { ((MEPSystem)Branch_Circuit).BaseEquipment.Id.GetIntValue() });
            }

            /// <summary>
            /// Row types made for each circuit. BuildList invokes the first public constructor of
            /// each type with one QC_Branch_Circuit argument, so a type added here needs such a
            /// constructor first.
            /// </summary>
            private static List<Type> QC_Class_Types
            {
                get
                {
                    return new List<Type> {
                        typeof(QC_BC_CircuitLength),
                        typeof(QC_BC_Makeup),
                        typeof(QC_BC_MakeupEachDevice),
                    };
                }
            }
            /// <summary>
            /// The cancel flag is checked once per panel. A cancel returns at once and leaves the
            /// rows gathered so far in Fields_List.
            /// </summary>
            public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
            {
                Document doc = qc_project.Doc;
                Fields_List = new List<Quality_ControlRow>();

                List<FamilyInstance> Panels = DistributionEquipment.FindAllPanels(doc, true, true);
                foreach (FamilyInstance fi in Panels)
                {
                    if (progressBar.Cancel) return;
                    List<ElectricalSystem> BranchCircuits = new List<ElectricalSystem>();
                    MEPModel mm;
                    if (fi is not null && (mm = fi.MEPModel) is not null)
                    {
                        if (mm.GetAssignedElectricalSystems().Count > 0)
                        {
                            foreach (ElectricalSystem ebc in mm.GetAssignedElectricalSystems())
                            {
                                // Spare circuits produce no rows.
                                if (ebc.CircuitType == CircuitType.Spare) continue;

                                // One wrapper is shared by all row objects for this circuit, so
                                // the circuit info and description are built once per circuit.
                                QC_Branch_Circuit qbc = new QC_Branch_Circuit(ebc, qc_project);
                                foreach (var control in QC_Class_Types)
                                {
                                    ConstructorInfo[] ci = control.GetConstructors();
                                    object x = ci[0].Invoke(new object[] { qbc });
                                    // A row is listed only when its field is not -1.
                                    if ((x as Quality_Control.IQuality_ControlRow).Is_Manually_Set())
                                    {
                                        Fields_List.Add(new Quality_ControlRow(x as Quality_Control.IQuality_ControlRow, doc));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /****************************************************************************/
        public class QC_BC_CircuitLength : Quality_Control.IQuality_ControlRow
        {
            /// <summary>
            /// Row for the method used to get the circuit length.
            /// </summary>
            public QC_BC_CircuitLength(QC_Branch_Circuit bc)
            {
                QC_BC_Object = bc;
            }

            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public string GetProperty()
            {
                return "Circuit Length (ft)";
            }
            private static string Field
            {
                get
                {
                    return CircuitFields.iCircuitDistanceMethod;
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return QC_BC_Object.Branch_Circuit.IsEditable();
            }
            /// <summary>
            /// Any stored value other than -1 counts as set.
            /// </summary>
            public bool Is_Manually_Set()
            {
                return (QC_BC_Object.InfoCircuit.GetInt(Field) == -1) ? false : true;
            }
            public string GetValue()
            {
                // Codes 31, 30 and 32 map to a method name. Any other value shows the stored
                // length from dCircuitLength instead, so a stored length of 42.5 shows as "42.5".
                if (QC_BC_Object.InfoCircuit.GetInt(Field) == 31)
                {
                    return "Straight line";
                }
                if (QC_BC_Object.InfoCircuit.GetInt(Field) == 30)
                {
                    return "Right angles";
                }
                if (QC_BC_Object.InfoCircuit.GetInt(Field) == 32)
                {
                    return "Revit calculated length";
                }

                return $"{QC_BC_Object.InfoCircuit.GetDouble(CircuitFields.dCircuitLength)}";
            }
            /// <summary>
            /// The key is the field key with an sComment_ prefix, so each field keeps its own
            /// comment in the circuit's info.
            /// </summary>
            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return QC_BC_Object.Device; }
            public string GetDeviceType() { return QC_BC_Object.DeviceType; }
            public ElementId GetId() { return QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment()
            {
                return QC_BC_Object.InfoCircuit.GetString(Comment_Field);
            }
            /// <summary>
            /// Writes the comment and then saves the circuit info immediately through
            /// SaveDuringTransaction.
            /// </summary>
            public void SetComment(string comment)
            {
                QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment);
                QC_BC_Object.InfoCircuit.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                QC_BC_Object.EditBranchCircuitField(Field);
            }
        }
        /****************************************************************************/
        public class QC_BC_Makeup : Quality_Control.IQuality_ControlRow
        {
            /// <summary>
            /// Row for the circuit make-up length. Is_Manually_Set tests iCircuitMakeup, but the
            /// shown value comes from the separate dCircuitMakeup field.
            /// </summary>
            public QC_BC_Makeup(QC_Branch_Circuit bc)
            {
                QC_BC_Object = bc;
            }

            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public string GetProperty()
            {
                return "Circuit Make-Up Length (ft)";
            }
            private static string Field
            {
                get
                {
                    return CircuitFields.iCircuitMakeup;
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return QC_BC_Object.Branch_Circuit.IsEditable();
            }
            public bool Is_Manually_Set()
            {
                return (QC_BC_Object.InfoCircuit.GetInt(Field) == -1) ? false : true;
            }
            public string GetValue()
            {
                // The number is formatted by string interpolation, so it uses the current
                // culture's formatting.
                return $"{QC_BC_Object.InfoCircuit.GetDouble(CircuitFields.dCircuitMakeup)}";
            }
            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return QC_BC_Object.Device; }
            public string GetDeviceType() { return QC_BC_Object.DeviceType; }
            public ElementId GetId() { return QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment()
            {
                return QC_BC_Object.InfoCircuit.GetString(Comment_Field);
            }
            /// <summary>
            /// Same comment storage as the other rows, keyed on this row's field.
            /// </summary>
            public void SetComment(string comment)
            {
                QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment);
                QC_BC_Object.InfoCircuit.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                QC_BC_Object.EditBranchCircuitField(Field);
            }
        }
        /****************************************************************************/
        public class QC_BC_MakeupEachDevice : Quality_Control.IQuality_ControlRow
        {
            /// <summary>
            /// Row for whether a make-up length is added for each device on the circuit.
            /// </summary>
            public QC_BC_MakeupEachDevice(QC_Branch_Circuit bc)
            {
                QC_BC_Object = bc;
            }

            private QC_Branch_Circuit QC_BC_Object { get; set; }

            public string GetProperty()
            {
                return "Add Circuit Make-Up Length for Each Device";
            }
            private static string Field
            {
                get
                {
                    return CircuitFields.iCircuitMakeupEachDevice;
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                return QC_BC_Object.Branch_Circuit.IsEditable();
            }
            public bool Is_Manually_Set()
            {
                return (QC_BC_Object.InfoCircuit.GetInt(Field) == -1) ? false : true;
            }
            public string GetValue()
            {
                // A value of 0 shows Yes, 1 shows No, and any other value shows an empty string.
                if (QC_BC_Object.InfoCircuit.GetInt(Field) == 0)
                {
                    return "Yes";
                }
                if (QC_BC_Object.InfoCircuit.GetInt(Field) == 1)
                {
                    return "No";
                }
                return "";
            }
            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return QC_BC_Object.Device; }
            public string GetDeviceType() { return QC_BC_Object.DeviceType; }
            public ElementId GetId() { return QC_BC_Object.Branch_Circuit.Id; }
            public string GetComment()
            {
                return QC_BC_Object.InfoCircuit.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                QC_BC_Object.InfoCircuit.SetString(Comment_Field, comment);
                QC_BC_Object.InfoCircuit.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                QC_BC_Object.EditBranchCircuitField(Field);
            }
        }
    }
}
