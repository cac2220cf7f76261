/*
 * Builds the quality-control rows for device family instances. GetProjectFamilyInstances gathers
 * instances from eight categories. BuildList wraps each one in a QC_Instance, which reads the
 * instance info and family info once. It drops any instance whose device type is not a
 * branch-circuit device, then constructs each row type in QC_Class_Types by reflection around that
 * shared object, keeping a row only when Is_Manually_Set reports an override. Row objects keep
 * only a reference to the QC_Instance and read the device name, type, id, stored values and
 * comments through it; comments are saved as soon as they are set.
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
    /// Container only: it groups QC_Instance with the row types built on it and is not instantiated
    /// in the code shown.
    /// </summary>
    class Instance_Fields
    {
        /****************************************************************************/
        public class QC_Instance
        {
            /// <summary>
            /// Static and replaced with a new list at the start of each BuildList. A later run
            /// therefore discards the rows of an earlier one, and readers see whatever the most
            /// recent run, finished or cancelled, produced.
            /// </summary>
            public static List<Quality_ControlRow> Fields_List;
            /// <summary>
            /// Read from the family info using a key built from this instance's type name.
            /// </summary>
            public int ixFamilyType { get; private set; } = 0;

            /// <summary>
            /// Protected, so only BuildList or a derived type creates these. Every row built on the
            /// object then shares one read of the instance and family data.
            /// </summary>
            protected QC_Instance(FamilyInstance _devicefi,  QC_Project project)
            {
                Project = project;

                DeviceObject = _devicefi;
                // Instance info holds the per-element override and its comment; family info holds
                // the values shared by every instance of the family, such as the type index and
                // device type.
                InfoInstance = ElementInfo.GetFamilyInstanceInfo(DeviceObject);
                InfoFamily = ElementInfo.GetFamilyInfo(DeviceObject);

                // Needs DeviceObject.Symbol; an instance without a symbol throws here.
                ixFamilyType = InfoFamily.GetInt(ElementInfo.DMFamily.TypeName(DeviceObject.Symbol.Name));

                // Taken from the family info, not the instance info, so every instance of one
                // family is classified the same way.
                iDeviceType = InfoFamily.GetInt("iDeviceType");
            }
            /// <summary>
            /// Low two bits of the device type: any set bit counts as a branch-circuit device, so
            /// values 1, 2 and 3 pass.
            /// </summary>
            public bool IsBranchCircuitDevice()
            {
                // Worked example: 4 & 3 is 0, so 4 is rejected; 5 & 3 is 1, so 5 passes.
                return ((iDeviceType & 3) == 0) ? false : true;
            }
            public bool IsOtherBranchCircuit()
            {
                // Exact match only; a value of 3 is a branch-circuit device but neither "other
                // branch circuit" nor "equipment".
                if (iDeviceType == 1) return true;
                return false;
            }
            /// <summary>
            /// Exact match on 2, so a combined value such as 3 is not equipment either.
            /// </summary>
            public bool IsEquipment()
            {
                if (iDeviceType == 2) return true;
                return false;
            }
            /// <summary>
            /// Set only in the constructor; the three Is* checks above read it.
            /// </summary>
            private int iDeviceType { get; set; }

            public ElementId ID { get { return DeviceObject.Id; } }
            public DMElementInfo InfoFamily { get; set; }

            public DMElementInfo InfoInstance { get; set; }

            public static string EligibilityString { get { return "QC Eligible"; } }

            public QC_Project Project { get; set; }

            public FamilyInstance DeviceObject { get; private set; }

            /// <summary>
            /// Shows the family name with the type name in brackets, so instances of different
            /// types of one family stay apart in the list.
            /// </summary>
            public string Device { get { return $"{DeviceObject.Symbol.FamilyName} ({DeviceObject.Symbol.Name})"; } }
            /// <summary>
            /// Derived from the family's category through MapToString rather than from stored data,
            /// so rows group by Revit category.
            /// </summary>
            public string DeviceType { get { return DeviceObject.Symbol.Family.FamilyCategoryId.MapToString(); } }

            /// <summary>
            /// The field name is ignored; the whole instance editor opens for this one element.
            /// </summary>
            public void EditInstanceField(string sField)
            {
                // Uses the element's own document rather than the project's UI document, and
                // passes a one-item list so only this element is edited.
                EditInstance.InstanceEditCommandWithDeviceIdList(DeviceObject.Document, new List<ElementId> { DeviceObject.Id });
            }
            /// <summary>
            /// Each listed type needs its first constructor to take a single QC_Instance.
            /// </summary>
            private static List<Type> QC_Class_Types
            {
                get
                {
                    // Holds one row type, so each eligible instance yields at most one row.
                    return new List<Type> {
                        typeof(QC_Instance_ShowOnOneLine),
                    };
                }
            }
            /// <summary>
            /// Gathers instances from the electrical, lighting, mechanical and specialty
            /// categories, keeping only those that carry this add-in's data.
            /// </summary>
            public static List<FamilyInstance> GetProjectFamilyInstances(Document Doc, bool bCheckForAvailable = true)
            {
                // Each category gets its own collector. OfClass narrows a collector in place, so
                // its return value does not need to be reassigned.
                FilteredElementCollector fec = new FilteredElementCollector(Doc);
                fec = fec.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
                fec.OfClass(typeof(FamilyInstance));

                FilteredElementCollector fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_ElectricalCircuit);
                fec2.OfClass(typeof(FamilyInstance));
                // UnionWith merges the other collectors into fec, so fec ends up holding every
                // listed category.
                fec.UnionWith(fec2);

                // A fresh collector is needed for each category. Adding a second OfCategory filter
                // to the same collector would require both categories at once and match nothing.
                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_Wire);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_ElectricalFixtures);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_LightingDevices);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_LightingFixtures);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_MechanicalEquipment);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                fec2 = new FilteredElementCollector(Doc);
                fec2 = fec2.OfCategory(BuiltInCategory.OST_SpecialityEquipment);
                fec2.OfClass(typeof(FamilyInstance));
                fec.UnionWith(fec2);

                List<FamilyInstance> FiList = new List<FamilyInstance>();

                // The cast in the foreach holds because every merged collector was limited to
                // FamilyInstance.
                foreach (FamilyInstance fi in fec.ToElements())
                {
                    // A read-only lookup is enough here, since the scan only checks flags and
                    // writes nothing.
                    DMElementInfo info = ElementInfo.GetElementInfoReadOnly(fi);
                    // A version of 0 means the instance has no stored add-in data, so it is
                    // skipped.
                    if (info.GetInt("iVersionFamilyInstance") == 0) continue;
                    // Unless bCheckForAvailable is false, only instances flagged "QC Eligible" are
                    // kept.
                    if (bCheckForAvailable) if (!info.GetBool(EligibilityString)) continue;
                    FiList.Add(fi);
                }
                // May be empty when no instance carries the add-in's data or none is flagged
                // eligible.
                return FiList;
            }
            /// <summary>
            /// Needs qc_project.Doc set before the call. The flow is instances, then QC_Instance,
            /// then the device-type filter, then one row per overridden field.
            /// </summary>
            public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
            {
                Document doc = qc_project.Doc;
                Fields_List = new List<Quality_ControlRow>();

                // True applies the eligibility flag, so unflagged instances never reach the row
                // types.
                List<FamilyInstance> InstanceFIList = GetProjectFamilyInstances(qc_project.Doc, true);

                foreach (FamilyInstance Fi in InstanceFIList)
                {
                    // Cancelling returns at once, leaving the rows gathered so far in Fields_List.
                    if (progressBar.Cancel) return;

                    QC_Instance Control_Instance = new QC_Instance(Fi, qc_project);

                    // Non-branch-circuit devices are dropped before any row type is built for
                    // them.
                    if (!Control_Instance.IsBranchCircuitDevice()) continue;

                    foreach (var control in QC_Class_Types)
                    {
                        // Relies on each listed type exposing a single public constructor that
                        // takes a QC_Instance; ci[0] is whatever GetConstructors returns first.
                        ConstructorInfo[] ci = control.GetConstructors();
                        object x = ci[0].Invoke(new object[] { Control_Instance });
                        // If a listed type does not implement IQuality_ControlRow, the as-cast
                        // yields null and the call throws.
                        if ((x as Quality_Control.IQuality_ControlRow).Is_Manually_Set())
                        {
                            // Only overridden fields become rows; each row is tied to the project
                            // document.
                            Fields_List.Add(new Quality_ControlRow(x as Quality_Control.IQuality_ControlRow, doc));
                        }
                    }
                }
            }
        }

        /****************************************************************************/
        public class QC_Instance_ShowOnOneLine : Quality_Control.IQuality_ControlRow
        {
            public QC_Instance_ShowOnOneLine(QC_Instance instance)
            {
                QC_Instance_Object = instance;
            }

            /// <summary>
            /// The shared wrapper supplies the instance info, device type checks and editor access
            /// for this row.
            /// </summary>
            private QC_Instance QC_Instance_Object { get; set; }

            public string GetProperty()
            {
                return "Show on Riser Diagram";
            }
            private static string Field
            {
                get
                {
                    // This key is used both to read the stored value and, with the "sComment_"
                    // prefix, to store the row's comment.
                    return "iShowOnOneLine";
                }
            }
            public bool Is_Workshare_Status_Ok()
            {
                // Checks editability on the instance element itself, not on its family.
                return QC_Instance_Object.DeviceObject.IsEditable();
            }
            public bool Is_Manually_Set()
            {
                // Only types 1 and 2 can carry this override; for any other device type it is
                // never reported.
                if (!QC_Instance_Object.IsOtherBranchCircuit() && !QC_Instance_Object.IsEquipment()) return false;
                // 0 means "not overridden"; 1 and 2 are explicit Yes and No.
                if (QC_Instance_Object.InfoInstance.GetInt(Field) == 0) return false;
                return true;
            }
            public string GetValue()
            {
                // Worked example: 1 shows "Yes" and 2 shows "No". A stored 3 passes
                // Is_Manually_Set because it is nonzero, but shows blank here.
                if (QC_Instance_Object.InfoInstance.GetInt(Field) == 1)
                {
                    return "Yes";
                }
                if (QC_Instance_Object.InfoInstance.GetInt(Field) == 2)
                {
                    return "No";
                }
                return "";
            }
            public string Comment_Field { get { return "sComment_" + Field; } }

            public string GetDevice() { return QC_Instance_Object.Device; }
            public string GetDeviceType() { return QC_Instance_Object.DeviceType; }
            /// <summary>
            /// Returns the instance's element id.
            /// </summary>
            public ElementId GetId() { return QC_Instance_Object.ID; }
            public string GetComment()
            {
                return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
            }
            public void SetComment(string comment)
            {
                QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
                // Writes and saves straight away, so it must run where a transaction can be opened
                // or is already open.
                QC_Instance_Object.InfoInstance.SaveDuringTransaction();
            }
            public void DoEdit()
            {
                // The field is passed, but the instance editor opens for the whole element
                // whatever the field.
                QC_Instance_Object.EditInstanceField(Field);
            }
        }
    }
}
