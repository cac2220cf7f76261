/*
 * Calculates voltage drop along the circuits of chosen panels and draws the results as a schedule
 * of text and lines in a drafting view. The insert and edit commands fill a VoltageDropFireModel
 * through a dialog inside a transaction group. DrawSchedule then deletes any earlier schedule with
 * the same number, runs Calculate on each circuit and lays out the rows with ScheduleMaker.
 * Calculate traces the circuit's devices, measures each tap, sums connector loads, asks
 * AutoWireSize for a conductor and writes totals back into the circuit's stored info. Panel
 * voltages resolve through instance, family-type and project settings, and each drawn element
 * stores the schedule's number, insertion point, texts and panel ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using ADWindows = System.Windows;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using ZallaNix.UIForm;

namespace ZallaNix {
    /// <summary>
    /// Holds only static members plus the nested row, result and wire-sizing types; the one static
    /// field is the key under which schedule numbers are stored on elements.
    /// </summary>
    class VoltageDrop {

        /// <summary>
        /// One schedule row: a device, or none for a whole-circuit summary row, with its length,
        /// load, wire size, resistance, drop and remaining voltage. Calculate fills it and
        /// DrawSchedule formats it.
        /// </summary>
        public class CalculationData
        {
            private FamilyInstance _device;
            public double Length;
            /// <summary>
            /// Under the running method this first holds the cumulative alarm load up to this
            /// device, and after CarryLoadsPastEachDevice the load its segment carries; in summary
            /// rows it is the circuit's total alarm load.
            /// </summary>
            public double Load;
            /// <summary>
            /// Alarm load of this row's device alone, which CarryLoadsPastEachDevice needs to turn
            /// the cumulative Load into the carried load.
            /// </summary>
            public double SegmentLoad;
            public string WireSize;
            /// <summary>
            /// dZ / 1000 times Length for the chosen wire size, so a length of 100 with dZ 8 gives
            /// 0.8.
            /// </summary>
            public double Resistance;
            public double VoltageDrop;
            /// <summary>
            /// May hold a negative value when the drops exceed the starting voltage; the property
            /// clamps it on read.
            /// </summary>
            private double _endOfLineVoltage;
            public string Description;
            /// <summary>
            /// Description is recomputed only when a different instance is assigned, so setting the
            /// same device again does no work; SortByDescription orders rows by this text.
            /// </summary>
            public FamilyInstance Device { get { return _device; } set
                {
                    if (_device != value)
                    {
                        _device = value;
                        Description = Circuit.DeviceDescription.GetDeviceDescription(_device);
                    }
                } }
            /// <summary>
            /// Negative voltages read back as 0, so a stored -3.2 reads as 0, and minimums and
            /// display built on this property never go below zero.
            /// </summary>
            public double EndOfLineVoltage { get { if (_endOfLineVoltage < 0) { return 0; } return _endOfLineVoltage; } set { _endOfLineVoltage = value; } }
            /// <summary>
            /// Rounds through RoundLength: whole units from 10 upward, one decimal below.
            /// </summary>
            public double LengthRounded()
            {
                return ZallaNix.VoltageDrop.RoundLength(Length);
            }
            /// <summary>
            /// Formats Length with the document's length display settings and unit; the schedule's
            /// Length column uses this, not LengthRounded.
            /// </summary>
            public string LengthToRevitDisplay(Document doc)
            {
                return StringConversions.GetLengthAsRevitString(doc, Length, showUnits:true);
            }
        }
        
        /// <summary>
        /// Result of Calculate for one circuit: rows in walk order from the panel, reverse-walk
        /// rows when Circuit.IsClassA is true, flags for fixed and parameter-sourced lengths, and
        /// whether the circuit type allows the calculation.
        /// </summary>
        public class CalculateReturn
        {
            /// <summary>
            /// One row per traced device under the running method with measured lengths, otherwise
            /// a single summary row for the whole run.
            /// </summary>
            public List<CalculationData> rowData;
            /// <summary>
            /// Rows of the reverse walk; stays empty for circuits that aren't Class A and for fixed
            /// lengths.
            /// </summary>
            public List<CalculationData> rowDataReversed;
            /// <summary>
            /// Set for distance methods 32 and 33, where no geometry is measured and no per-device
            /// rows are built.
            /// </summary>
            public bool fixedLength;
            /// <summary>
            /// Set only with method 32, where the length comes from the circuit's built-in length
            /// parameter; the schedule then omits the "(Fixed)" suffix.
            /// </summary>
            public bool revitLength;
            /// <summary>
            /// Starts true; Calculate clears it when the circuit has no type or its type forbids
            /// the calculation, and DrawSchedule then leaves that circuit out.
            /// </summary>
            private bool _canCalculateVoltageDrop = true;
            public CalculateReturn()
            {
                rowData = new List<CalculationData>();
                rowDataReversed = new List<CalculationData>();
                fixedLength = false;
                revitLength = false;
            }
            public bool CanCalculateVoltageDrop { get { return _canCalculateVoltageDrop; } set { _canCalculateVoltageDrop = value; } }
            /// <summary>
            /// Sorts rowData in place by Description with DMUtil.NaturalComparer, which is disposed
            /// when the sort ends. Null rows and rows with null descriptions go after all others.
            /// List.Sort isn't stable, so rows with equal descriptions may swap; a null or empty
            /// list returns at once.
            /// </summary>
            public void SortByDescription()
            {
                if (rowData == null || rowData.Count == 0) return;
                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                {
                    rowData.Sort((x, y) =>
                    {
                        // The reference check comes first so a row compared with itself, or two
                        // null rows, count as equal before the null rules run.
                        if (ReferenceEquals(x, y)) return 0;
                        if (x == null) return 1;
                        if (y == null) return -1;
                        var sx = x.Description;
                        var sy = y.Description;
                        if (sx == null && sy == null) return 0;
                        if (sx == null) return 1;
                        if (sy == null) return -1;
                        return comparer.Compare(sx, sy);
                    });
                }
            }
            /// <summary>
            /// Null rows count as 0 in the maximum; a null or empty list gives 0.
            /// </summary>
            public double MaxVoltageDrop()
            {
                if (rowData == null || rowData.Count == 0) return 0.0;
                return rowData.Max(r => r?.VoltageDrop ?? 0.0);
            }

            // Sum of voltage drops (null entries are skipped)
            public double SumVoltageDrop()
            {
                if (rowData == null || rowData.Count == 0) return 0.0;
                // Null rows are filtered out before summing, so they add nothing.
                return rowData.Where(r => r != null).Sum(r => r.VoltageDrop);
            }

            // Minimum EndOfLineVoltage
            public double MinEndOfLineVoltage()
            {
                if (rowData == null || rowData.Count == 0) return 0.0;
                // Reads the clamped property, so the minimum is never below 0, and any null row
                // counts as 0 and pulls the minimum down to 0.
                return rowData.Min(r => r?.EndOfLineVoltage ?? 0.0);
            }

            // Minimum EndOfLineVoltage and its row, earliest row on ties
            public double MinEndOfLineVoltage(out CalculationData row)
            {
                // row is set first so every early return leaves it null.
                row = null;
                if (rowData == null || rowData.Count == 0) return 0.0;

                // double.MaxValue lets the first non-null row win the first comparison; the strict
                // < keeps the earliest row on ties, so voltages 23.5, 22.1 and 22.1 return the
                // second row.
                double minVal = double.MaxValue;
                CalculationData minData = null;

                foreach (var r in rowData)
                {
                    if (r == null) continue;
                    var eol = r.EndOfLineVoltage;
                    if (eol < minVal)
                    {
                        minVal = eol;
                        minData = r;
                    }
                }

                // When every row is null, minData stays null, row comes back null and 0 is
                // returned.
                row = minData;
                return minData?.EndOfLineVoltage ?? 0.0;
            }
        }
        /// <summary>
        /// Inserts a new schedule in the active drafting view for panels the user picks. All work
        /// happens in one transaction group that is rolled back when the dialog or the point pick
        /// is cancelled and assimilated into one undo step on success. The new schedule takes the
        /// next number after those stored on detail lines in the view.
        /// </summary>
        public static void CommandInsertSchedule(UIDocument uidoc, string sCommandName) {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Returns without a message outside a drafting view, before any prompt.
            if (!doc.IsDraftingView()) return;
            
            // No selection, or a null result from the prompt, ends the command before the
            // transaction group starts.
            List<FamilyInstance> fams = DistributionEquipment.PromptUser_Multi(doc, "Select Panels for Voltage Drop Calculation");
            if (fams == null || fams.Count == 0) return;
            // Document-level info supplies the stored default title and subtitle.
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
            using (TransactionGroup tg = new TransactionGroup(doc, sCommandName)) {
                tg.Start();
                
                // The model starts with every picked panel and the project's title and subtitle;
                // the dialog works on this same model object.
                VoltageDropFireModel model = new VoltageDropFireModel();
                fams.ForEach(panel => model.PanelList.Add(new PanelItem(panel)));
                model.Title = infoDoc.GetString("sVoltageDropTitle");
                model.Subtitle = infoDoc.GetString("sVoltageDropSubtitle");
                VoltageDropFireViewModel vdvm = new VoltageDropFireViewModel(uidoc, model) {
                    DialogTitle = "Insert Voltage Drop Calculation Schedule"
                };
                VoltageDropFireView view_VD = new VoltageDropFireView(vdvm);
                // ShowDialog returns a nullable bool, so cancel and a closed window both roll back
                // the group.
                if (view_VD.ShowDialog() != true) {
                    tg.RollBack();
                    return;
                }
                // Insertion is cleared here, so the user is asked for a point on every insert.
                model.Insertion = null;
                if (model.Insertion == null) {
                    try {
                        // PickPoint throws OperationCanceledException when the user cancels the
                        // pick; that path rolls back the group and ends the command.
                        model.Insertion = uidoc.Selection.PickPoint("Specify insertion point of voltage drop schedule:");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                        tg.RollBack();
                        return;
                    }
                }
                // Collects curve elements owned by the active view; only detail lines among them
                // are read for a stored schedule number.
                FilteredElementCollector collector = new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(CurveElement));
                ICollection<ElementId> ids = new List<ElementId>();
                // iGraphNum ends as one more than the highest stored number, or 1 when there is
                // none: lines holding 1 and 3 give 4.
                int iGraphNum = 1;
                foreach (Element e in collector) {
                    if (e is DetailLine line) {
                        DMElementInfo docInfo = ElementInfo.GetVoltageDropScheduleInfo(line);
                        int i = 0;
                        // Lines without a readable number leave iGraphNum unchanged.
                        if (docInfo.TryGetInt(VoltageDropSchedule, out i)) {
                            iGraphNum = Math.Max(iGraphNum, i + 1);
                        }
                    }
                }
                model.GraphNum = iGraphNum;
                // DrawSchedule deletes, calculates, draws and tags in its own transactions inside
                // this group.
                DrawSchedule(model, view);
                // Assimilate merges the inner transactions into one undo entry named sCommandName.
                tg.Assimilate();
            }
        }
        /// <summary>
        /// Edits and redraws an existing schedule: the model is rebuilt from the stored info on
        /// element e, shown in the dialog, and drawn in uidoc's active view. Cancelling rolls back
        /// the group.
        /// </summary>
        public static void EditSchedule(UIDocument uidoc, string sCommandName, Element e) {
            using (TransactionGroup tg = new TransactionGroup(e.Document, sCommandName)) {
                tg.Start();
                VoltageDropFireModel model = new VoltageDropFireModel(e);
                VoltageDropFireViewModel vdvm = new VoltageDropFireViewModel(uidoc, model) {
                    DialogTitle = "Edit Voltage Drop Calculation Schedule"
                };
                VoltageDropFireView view_VD = new VoltageDropFireView(vdvm);
                if (view_VD.ShowDialog() != true) {
                    tg.RollBack();
                    return;
                }
                // GraphNum comes from e's stored info, so DrawSchedule removes the old elements
                // with that number before drawing again.
                DrawSchedule(model, uidoc.Document.ActiveView);
                tg.Assimilate();
            }
        }


        /// <summary>
        /// Rebuilds a schedule from element e with no dialog and no transaction group. With draw
        /// false it only recalculates, which still writes circuit results through Calculate.
        /// Returns false without doing anything when commandView isn't a drafting view; workshare
        /// errors are not shown from this path.
        /// </summary>
        public static bool UpdateSchedule(View commandView, Element e, bool bDisplayError = false, bool draw = true) {
            Document doc = commandView.Document;
            if (!commandView.IsDraftingView(bDisplayError)) return false;
            VoltageDropFireModel model = new VoltageDropFireModel(e);
            DrawSchedule(model, commandView, false, draw);
            return true;
        }

        /// <summary>
        /// System voltage from the panel instance setting: 0 uses its stored value, 3 reads the
        /// named shared parameter, 4 uses the project value, and -1 or any other code falls back to
        /// the family type. A null panel or an unnamed shared parameter gives 0, and the result is
        /// made non-negative.
        /// </summary>
        public static double GetSystemVoltageFromInstance(FamilyInstance panel) {
            double voltage = 0.0;
            if (panel != null) {
                DMElementInfo infoInstance = ElementInfo.GetPanelInfo(panel);
                int iUseDefault = infoInstance.GetInt(PanelFields.iSystemVoltage, -1);
                if (iUseDefault == 0) {
                    voltage = infoInstance.GetDouble(PanelFields.dSystemVoltage);
                }
                else if (iUseDefault == 3) {    //Use Shared Parameter Value
                    string sParamName = infoInstance.GetString(PanelFields.sSystemVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else if (iUseDefault == 4) {    //Use Project
                    voltage = GetSystemVoltageFromProject(panel);
                }
                else {  //Use Family Instance
                    voltage = GetSystemVoltageFromFamily(panel);
                }
            }
            // Math.Abs turns a stored -24 into 24.
            return Math.Abs(voltage);
        }

        /// <summary>
        /// Family-type level: the type index comes from the symbol name, and that type's code picks
        /// a custom value, a shared parameter or, for any other code, the project value. infoFamily
        /// can be passed in to skip the lookup.
        /// </summary>
        public static double GetSystemVoltageFromFamily(FamilyInstance panel, DMElementInfo infoFamily = null) {
            double voltage = 0.0;
            if (panel != null) {
                if (infoFamily == null) {
                    infoFamily = ElementInfo.GetFamilyInfo(panel);
                }
                int iTypeName = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(panel.Symbol.Name));
                int iUseDefault = infoFamily.GetInt(iTypeName, FamilyFields.iSystemVoltage, FamilyFields.Values.iDefault);
                if (iUseDefault == FamilyFields.Values.iCustom) {
                    voltage = infoFamily.GetDouble(iTypeName, FamilyFields.dSystemVoltage);
                }
                else if (iUseDefault == FamilyFields.Values.iUseSharedParameter) {  //Use Shared Parameter Value
                    string sParamName = infoFamily.GetString(iTypeName, FamilyFields.sSystemVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else {  //Use Project
                    voltage = GetSystemVoltageFromProject(panel);
                }
            }
            return Math.Abs(voltage);
        }
        /// <summary>
        /// Project-level value from the document setting "dSystemVoltage"; a null panel or one
        /// without a document gives 0.
        /// </summary>
        public static double GetSystemVoltageFromProject(FamilyInstance panel) {
            if (panel == null || panel.Document == null) return 0.0;
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel.Document);
            return Math.Abs(infoDoc.GetDouble("dSystemVoltage"));
        }

        /// <summary>
        /// Starting voltage, resolved like the system voltage except that only -1 falls back to the
        /// family type; codes other than 0, 3, 4 and -1 leave it at 0. Each circuit's drops are
        /// subtracted from this value.
        /// </summary>
        public static double GetStartingVoltageFromInstance(FamilyInstance panel) {
            double voltage = 0.0;
            if (panel != null) {
                DMElementInfo infoInstance = ElementInfo.GetPanelInfo(panel);
                int iUseDefault = infoInstance.GetInt(PanelFields.iCircuitStartVoltage, -1);
                if (iUseDefault == 0) {
                    voltage = infoInstance.GetDouble(PanelFields.dCircuitStartVoltage);
                }
                else if (iUseDefault == 3) {    //Use Shared Parameter Value
                    string sParamName = infoInstance.GetString(PanelFields.sCircuitStartVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else if (iUseDefault == 4) {    //Use Project
                    voltage = GetStartingVoltageFromProject(panel);
                }
                else if (iUseDefault == -1) {
                    voltage = GetStartingVoltageFromFamily(panel);
                }
            }
            return Math.Abs(voltage);
        }

        /// <summary>
        /// Family-type level for the starting voltage, with literal codes: 0 stored value, 3 shared
        /// parameter, anything else the project value.
        /// </summary>
        private static double GetStartingVoltageFromFamily(FamilyInstance panel) {
            double voltage = 0.0;
            if (panel != null) {
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(panel);
                int iTypeName = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(panel.Symbol.Name));
                int iUseDefault = infoFamily.GetInt(iTypeName, FamilyFields.iCircuitStartVoltage, FamilyFields.Values.iDefault);
                if (iUseDefault == 0) {
                    voltage = infoFamily.GetDouble(iTypeName, FamilyFields.dCircuitStartVoltage);
                }
                else if (iUseDefault == 3) {    //Use Shared Parameter Value
                    string sParamName = infoFamily.GetString(iTypeName, FamilyFields.sCircuitStartVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else {  //Use Project
                    voltage = GetStartingVoltageFromProject(panel);
                }
            }
            return Math.Abs(voltage);
        }
        /// <summary>
        /// Document setting "dCircuitStartingVoltage", made non-negative; a null panel gives 0.
        /// </summary>
        public static double GetStartingVoltageFromProject(FamilyInstance panel) {
            if (panel == null) return 0.0;
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel.Document);
            return Math.Abs(infoDoc.GetDouble("dCircuitStartingVoltage"));
        }

        /// <summary>
        /// Minimum required voltage, resolved with the same instance rules as the starting voltage.
        /// AutoWireSize upsizes to stay at or above it, and the schedule compares each voltage with
        /// it.
        /// </summary>
        private static double GetMinVoltageFromInstance(FamilyInstance panel) {
            double voltage = 0.0;
            if (panel != null) {
                DMElementInfo infoInstance = ElementInfo.GetPanelInfo(panel);
                int iUseDefault = infoInstance.GetInt(PanelFields.iCircuitMinVoltage, -1);
                if (iUseDefault == 0) {
                    voltage = infoInstance.GetDouble(PanelFields.dCircuitMinVoltage);
                }
                else if (iUseDefault == 3) {    //Use Shared Parameter Value
                    string sParamName = infoInstance.GetString(PanelFields.sCircuitMinVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else if (iUseDefault == 4) {    //Use Project
                    voltage = GetMinVoltageFromProject(panel);
                }
                else if (iUseDefault == -1) {
                    voltage = GetMinVoltageFromFamily(panel);
                }
            }
            return Math.Abs(voltage);
        }

        /// <summary>
        /// Family-type level for the minimum: 0 stored value, 3 shared parameter, anything else the
        /// project value.
        /// </summary>
        public static double GetMinVoltageFromFamily(FamilyInstance panel) {
            double voltage = 0.0;
            if (panel != null) {
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(panel);
                int iTypeName = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(panel.Symbol.Name));
                int iUseDefault = infoFamily.GetInt(iTypeName, FamilyFields.iCircuitMinVoltage, FamilyFields.Values.iDefault);
                if (iUseDefault == 0) {
                    voltage = infoFamily.GetDouble(iTypeName, FamilyFields.dCircuitMinVoltage);
                }
                else if (iUseDefault == 3) {    //Use Shared Parameter Value
                    string sParamName = infoFamily.GetString(iTypeName, FamilyFields.sCircuitMinVoltage_SharedParameter);
                    if (!string.IsNullOrEmpty(sParamName)) {
                        voltage = panel.GetParamReturnDouble(sParamName, false, false);
                    }
                }
                else {  //Use Project
                    voltage = GetMinVoltageFromProject(panel);
                }
            }
            return Math.Abs(voltage);
        }
        /// <summary>
        /// Document setting "dCircuitMinVoltage", made non-negative; a null panel gives 0.
        /// </summary>
        public static double GetMinVoltageFromProject(FamilyInstance panel) {
            if (panel == null) return 0.0;
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(panel.Document);
            return Math.Abs(infoDoc.GetDouble("dCircuitMinVoltage"));
        }

        /// <summary>
        /// Whole units at magnitude 10 or more, else one decimal: 12.46 gives 12, 9.46 gives 9.5,
        /// -10.4 gives -10. Math.Round rounds halves to even by default, so 10.5 gives 10 and 0.25
        /// gives 0.2.
        /// </summary>
        public static double RoundLength(double value) {
            if (Math.Abs(value) >= 10) {
                return Math.Round(value, 0);
            }
            return Math.Round(value, 1);
        }

        /// <summary>
        /// Deletes any earlier schedule with the model's number, calculates every circuit of every
        /// panel and, when drawing is on, draws the rows and tags each new element. Document info
        /// supplies the load unit, drop display type, column widths, text and line styles, and the
        /// calculation method, which decides between per-device rows and one summary row per
        /// circuit. Both using scopes are disposed on every exit, the early return included.
        /// </summary>
        public static void DrawSchedule(VoltageDropFireModel model, View commandView, bool bDisplayWorkshareError = true, bool draw = true) {
            // With draw false the schedule is only calculated, as when the model's DrawSchedule is off.
            model.DrawSchedule &= draw;
            using (DistributionEquipment.Caches disable_autosave = new DistributionEquipment.Caches(true)) {
                using (ElementInfo.FamilyInfoCache cached_infos = new ElementInfo.FamilyInfoCache()) {
                    Document doc = commandView.Document;
                    DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);

                    // Deletion runs only when drawing; if it fails because workshared elements
                    // can't be edited, nothing is calculated or drawn.
                    if (model.DrawSchedule && !DeleteSchedule(model.GraphNum, commandView, bDisplayWorkshareError)) return;
                    
                    string sOutputUnit = "A";
                    double dOutputFactor = 1;
                    // With the milliamp unit every displayed load is multiplied by 1000, so 0.0035
                    // A shows as 3.5 mA.
                    if (infoDoc.GetInt("iVoltageDropUnit") == Options.iUnit_milliA) {
                        sOutputUnit = "mA";
                        dOutputFactor = 1000;
                    }
                    int iVoltageDropType = infoDoc.GetInt("iVoltageDropOutput", 0);

                    // Wire sizes and circuit types are loaded before Calculate and AutoWireSize
                    // read them.
                    WireSize.GetList(doc);
                Circuit.CircuitTypeServices.Load(doc);  //Load Circuit Types, if not already loaded.

                    // Rows are added to sm in the order the schedule reads and drawn together by
                    // Draw at the end.
                    ScheduleMaker sm = new ScheduleMaker(doc, commandView);
                    sm.Origin = model.Insertion;
                    sm.SetHeaderTextType("sVoltageDropTitleTextType");
                    sm.SetSubheaderTextType("sVoltageDropSubtitleTextType");
                    sm.SetSectionTextType("sVoltageDropSectionHeaderTextType");
                    sm.SetColumnHeaderTextType("sVoltageDropColumnHeaderTextType");
                    sm.SetDataTextType("sVoltageDropDataTextType");
                    sm.SetBorderLineType(DMUtil.GetLineType("sVoltageDropBorderLineStyle", doc));
                    sm.SetInternalLineType(DMUtil.GetLineType("sVoltageDropCellLineStyle", doc));
                    // Seven columns in the order of every data row below: circuit, length, load,
                    // wire size, resistance, voltage drop and voltage, with 4 and 1.5 passed as
                    // default widths.
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropCircuitColumnWidth", 4));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropLengthColumnWidth", 1.5));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropLoadColumnWidth", 1.5));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropWireSizeColumnWidth", 1.5));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropResistanceColumnWidth", 1.5));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropVoltageDropColumnWidth", 1.5));
                    sm.AddColumn(infoDoc.GetDouble("dVoltageDropVoltageColumnWidth", 1.5));
                    // The panel info row splits the full width into thirds; the last cell takes
                    // the remainder so the three cells add up to dWidth exactly, e.g. 13 gives
                    // 4.333…, 4.333… and 13 − 8.666….
                    double dWidth = sm.TotalColumnWidth;
                    double dCellWidth_3 = dWidth / 3;
                    double dCellWidth_3_3 = dWidth - (dCellWidth_3 * 2);

                    sm.Note = model.Note;
                    // Panel names joined with ", " replace {PANEL} in title and subtitle, so
                    // panels P1 and P2 give "P1, P2"; with no panels the placeholder becomes
                    // empty.
                    string sPanels = model.PanelInstances.Count > 0 ? model.PanelInstances[0].Name : "";
                    for (int iCtr = 1; iCtr < model.PanelInstances.Count; iCtr++) {
                        sPanels += ", " + model.PanelInstances[iCtr].Name;
                    }
                    string sTitle = model.Title.Replace("{PANEL}", sPanels);
                    string sSubtitle = model.Subtitle.Replace("{PANEL}", sPanels);
                    // Under the running method the last column shows the voltage at each device,
                    // so its header drops "End of Line".
                    string sDropVoltageHeader = "End of Line Voltage (V)";
                if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running) {
                    sDropVoltageHeader = "Voltage (V)";
                }
                    sm.InsertHeader(sTitle, sSubtitle);
                    // Each panel gets its own block: an info row with its three voltages, the
                    // column headers, then its circuits.
                    foreach (FamilyInstance panel in model.PanelInstances) {
                        double dSystemVoltage = ZallaNix.VoltageDrop.GetSystemVoltageFromInstance(panel);
                        double dCircuitStartingVoltage = ZallaNix.VoltageDrop.GetStartingVoltageFromInstance(panel);
                        double dMinVoltage = ZallaNix.VoltageDrop.GetMinVoltageFromInstance(panel);
                        // "0.##" drops trailing zeros, so 24 shows as 24 and 23.456 as 23.46.
                        sm.InsertCalculation(
                            new List<ScheduleMaker.CellInfo>() {
                            new ScheduleMaker.CellInfo(Options.filter(doc, "Panel Voltage: " + dSystemVoltage.ToString("0.##") + " V"), 0, 1, dCellWidth_3),  //0.##
                            new ScheduleMaker.CellInfo(Options.filter(doc, "Starting Voltage: " + dCircuitStartingVoltage.ToString("0.##") + " V"), 0, 1, dCellWidth_3),
                            new ScheduleMaker.CellInfo(Options.filter(doc, "Minimum Required Voltage: " + dMinVoltage.ToString("0.##") + " V"), 0, 1, dCellWidth_3_3)
                            });
                        // Custom and feet-and-fractional-inch displays are labelled with the feet
                        // abbreviation in the length header.
                        var vardisplay = ZallaNix.Utilities.Units.DmUnitUtils.GetRevitDisplayTypeForLength(doc);
                        if (vardisplay == ZallaNix.Utilities.Units.DMUnitType.CUSTOM || vardisplay == ZallaNix.Utilities.Units.DMUnitType.FEET_AND_FRACTIONAL_INCHES) vardisplay = ZallaNix.Utilities.Units.DMUnitType.FEET;
                        string vardisplayas = ZallaNix.Utilities.Units.DmUnitUtils.GetAbbreviation(vardisplay);
                        sm.InsertColumnHeaders(new List<string> { Options.filter(doc, "Circuit"), Options.filter(doc, "Length (" + vardisplayas + ")"), Options.filter(doc, "Load (" + sOutputUnit + ")"), Options.filter(doc, "Wire Size"), Options.filter(doc, "Resistance (Ω)"),
                                                                Options.filter(doc, VoltageDropScheduleFormat.VoltageDropColumnHeader(iVoltageDropType)), Options.filter(doc, sDropVoltageHeader) });
                        // A panel without an MEP model gets its info row and headers but no
                        // circuit rows.
                        MEPModel? panelMEP = panel.MEPModel;
                    if (panelMEP != null) {
                        List<ElectricalSystem> sortedCircuits = new List<ElectricalSystem>();
                        foreach (ElectricalSystem es in panelMEP.GetAssignedElectricalSystems()) {
                            sortedCircuits.Add(es);
                        }

                        // Circuits are reordered to the key order of the label map, so the
                        // schedule follows the computed numbering.
                        Dictionary<ElectricalSystem, string> circuitLabelMap = BuildCircuitLabelMap(sortedCircuits, panel, doc);
                        sortedCircuits = circuitLabelMap.Keys.ToList();

                        foreach (ElectricalSystem es in sortedCircuits) {
                            // Only circuits of CircuitType.Circuit are listed; spares and spaces
                            // are passed over.
                            if (es.CircuitType == CircuitType.Circuit) {
                                // Calculate also saves results into the circuit's info and load
                                // parameters, so circuits are updated even when the schedule isn't
                                // drawn.
                                CalculateReturn cr = VoltageDrop.Calculate(es);
                                // Circuits whose type forbids the calculation are left out of the
                                // schedule after Calculate has already run and saved.
                                if (cr.CanCalculateVoltageDrop == false) continue;
                                string sLoad = DMLicense.DemoValue(circuitLabelMap[es]);
                                // Running method with measured lengths: a section row with the
                                // circuit label and starting voltage, then one row per device.
                                if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running && !cr.fixedLength) {
                                    sm.InsertDataSection(new List<ScheduleMaker.CellInfo> {
                                        sLoad, "", "", "", "", "",
                                        dCircuitStartingVoltage.ToString("0.##")
                                    });
                                    // Without reverse rows, each device row shows its length,
                                    // carried load, resistance, drop and the voltage left at it,
                                    // floored at 0.
                                    if (cr.rowDataReversed.Count == 0) {
                                        foreach (CalculationData d in cr.rowData) {
                                            sm.InsertData(new List<ScheduleMaker.CellInfo>() {
                                                new ScheduleMaker.CellInfo(Options.filter(doc, Circuit.DeviceDescription.GetDeviceDescription(d.Device) ?? ""), 1, 1, 0.0), d.LengthToRevitDisplay(doc), (d.Load  * dOutputFactor).ToString("0.####"),
                                                    d.WireSize, d.Resistance.ToString("0.##"), VoltageDropScheduleFormat.FormatVoltageDrop(d.VoltageDrop, dCircuitStartingVoltage, iVoltageDropType),
                                                    VoltageDropScheduleFormat.GetVoltageString(Math.Max(d.EndOfLineVoltage, 0), dMinVoltage)
                                            });
                                        }
                                    }
                                    else {
                                        // The reverse list was built from the far end, so
                                        // reversing it puts the same device at index i in both
                                        // lists; each cell then shows forward / reverse, e.g. "40
                                        // / 65". The loop stops at the shorter list.
                                        cr.rowDataReversed.Reverse();
                                        for (int i = 0; i < cr.rowData.Count && i < cr.rowDataReversed.Count; i++) {
                                            CalculationData d = cr.rowData[i];
                                            CalculationData d_reversed = cr.rowDataReversed[i];
                                            // A row with no device prints as an end-of-line
                                            // resistor with blank length and wire size and forward
                                            // values only.
                                            if (d.Device != null) {
                                                sm.InsertData(new List<ScheduleMaker.CellInfo>() {
                                                    new ScheduleMaker.CellInfo(Options.filter(doc, Circuit.DeviceDescription.GetDeviceDescription(d.Device) ?? ""), 1, 1, 0.0), d.LengthToRevitDisplay(doc) + " / " + d_reversed.LengthToRevitDisplay(doc), (d.Load  * dOutputFactor).ToString("0.####") + " / " + (d_reversed.Load  * dOutputFactor).ToString("0.####"),
                                                    d.WireSize, d.Resistance.ToString("0.##") + " / " + d_reversed.Resistance.ToString("0.##"), VoltageDropScheduleFormat.FormatVoltageDrop(d.VoltageDrop, dCircuitStartingVoltage, iVoltageDropType) + " / " + VoltageDropScheduleFormat.FormatVoltageDrop(d_reversed.VoltageDrop, dCircuitStartingVoltage, iVoltageDropType),
                                                    VoltageDropScheduleFormat.GetVoltageString(Math.Max(d.EndOfLineVoltage, 0), dMinVoltage) + " / " + VoltageDropScheduleFormat.GetVoltageString(Math.Max(d_reversed.EndOfLineVoltage, 0), dMinVoltage)
                                                });
                                            }
                                            else {
                                                sm.InsertData(new List<ScheduleMaker.CellInfo>() {
                                                    new ScheduleMaker.CellInfo(Options.filter(doc, "End of Line Resistor"), 1, 1, 0.0), "", (d.Load  * dOutputFactor).ToString("0.####"),
                                                     "", d.Resistance.ToString("0.##"), VoltageDropScheduleFormat.FormatVoltageDrop(d.VoltageDrop, dCircuitStartingVoltage, iVoltageDropType),
                                                    VoltageDropScheduleFormat.GetVoltageString(Math.Max(d.EndOfLineVoltage, 0), dMinVoltage)
                                                });

                                            }
                                        }
                                    }
                                }
                                else {
                                    // Summary methods: a circuit with no rows adds nothing to the
                                    // schedule.
                                    if (cr.rowData.Count == 0) continue;
                                    cr.SortByDescription();
                                    // When a reverse run exists and the length wasn't fixed, the
                                    // length, resistance, drop and voltage cells pair forward and
                                    // reverse values; load and wire size appear once.
                                    if (!cr.fixedLength && cr.rowDataReversed.Count > 0) {
                                        sm.InsertData(new List<ScheduleMaker.CellInfo> { sLoad, cr.rowData[0].LengthToRevitDisplay(doc) + " / " + cr.rowDataReversed[0].LengthToRevitDisplay(doc),
                                                                                     (cr.rowData[0].Load  * dOutputFactor).ToString("0.####"),
                                                                                     cr.rowData[0].WireSize, cr.rowData[0].Resistance.ToString("0.##") + " / " + cr.rowDataReversed[0].Resistance.ToString("0.##"),
                                                                                     VoltageDropScheduleFormat.FormatVoltageDrop(cr.rowData[0].VoltageDrop, dCircuitStartingVoltage, iVoltageDropType) + " / " + VoltageDropScheduleFormat.FormatVoltageDrop(cr.rowDataReversed[0].VoltageDrop, dCircuitStartingVoltage, iVoltageDropType),
                                                                                     (VoltageDropScheduleFormat.GetVoltageString(Math.Max(cr.rowData[0].EndOfLineVoltage, 0), dMinVoltage)) + " / " + (VoltageDropScheduleFormat.GetVoltageString(Math.Max(cr.rowDataReversed[0].EndOfLineVoltage, 0), dMinVoltage))});
                                    }
                                    else {
                                        String cr_Length = cr.rowData[0].LengthToRevitDisplay(doc);
                                        // "(Fixed)" marks a length taken from the circuit's stored
                                        // info; a length from Revit's parameter gets no suffix.
                                        if (cr.fixedLength && !cr.revitLength) {
                                            cr_Length += Options.filter(doc, " (Fixed)");
                                        }
                                        sm.InsertData(new List<ScheduleMaker.CellInfo> { sLoad, cr_Length, (cr.rowData[0].Load  * dOutputFactor).ToString("0.####"),
                                                                                     cr.rowData[0].WireSize, cr.rowData[0].Resistance.ToString("0.##"),
                                                                                     VoltageDropScheduleFormat.FormatVoltageDrop(cr.rowData[0].VoltageDrop, dCircuitStartingVoltage, iVoltageDropType),
                                                                                     (VoltageDropScheduleFormat.GetVoltageString(Math.Max(cr.rowData[0].EndOfLineVoltage, 0), dMinVoltage))});
                                    }


                                    // After the circuit row comes one line per distinct device
                                    // load with its count and total: three devices of 0.05 A shown
                                    // in mA read "3 x 50 = 150".
                                    foreach (var deviceCount in CountDeviceLoads(es)) {
                                        FireLoad dev = deviceCount.Key;
                                        int sCount = deviceCount.Value;
                                        // Null load entries are skipped.
                                        if (dev == null) continue;
                                        sm.InsertCalculation(
                                        new List<ScheduleMaker.CellInfo>() {
                                            new ScheduleMaker.CellInfo(Options.filter(doc, dev.Name), 1, 2, 0.0),
                                            "",
                                            new ScheduleMaker.CellInfo(sCount.ToString("0.###") + " x " + (dev.AlarmLoad  * dOutputFactor).ToString("0.####") + " = " + (dev.AlarmLoad * deviceCount.Value   * dOutputFactor).ToString("0.####"), 0, 5, 0.0),
                                            "",
                                            "",
                                            "",
                                            ""
                                        });
                                    }
                                }
                            }
                        }
                    }
                    }
                    // Drawing, storing the schedule reference and tagging elements happen only
                    // when drawing is on.
                    if (model.DrawSchedule) {
                        sm.Draw();
                        if (sm.InsertedElements.Count > 0) {
                            // The id of the first inserted element is stored in document info
                            // under "VoltageDropSchedule".
                            infoDoc.SetIdList("VoltageDropSchedule", sm.InsertedElements[0].Id);
                            infoDoc.Save();
                        }
                        // Every inserted element is made editable and tagged with the schedule's
                        // number and settings; the insert command and DeleteSchedule find
                        // schedules by that stored number.
                        using (Transaction t = new Transaction(doc, "trans")) {
                            t.Start();
                            foreach (Element e in sm.InsertedElements) {
                                e.MarkEditable();
                                SetScheduleInfo(e, model);
                            }
                            t.Commit();
                        }
                    }
                }
            }
        }
    /// <summary>
    /// ComputeCircuitNumbers gives a tuple per circuit id; circuits are ordered by Item1 ignoring
    /// case, then by Item3, and labelled "Item1 Item2" plus ", " and the load name when it has one,
    /// e.g. ("FA", "2", …) with load "North Hall" gives "FA 2, North Hall". Circuits absent from
    /// the numbering are added afterwards with their CircuitNumber as label. The caller takes its
    /// circuit order from this map's keys.
    /// </summary>
    static Dictionary<ElectricalSystem, string> BuildCircuitLabelMap(List<ElectricalSystem> circuits, FamilyInstance panel, Document doc) {
    // Compute numbering for these circuits.
    var numberMap = Circuit.CircuitTypeServices.ComputeCircuitNumbers(circuits, panel, doc);
    // Sort by (prefix, index).
    var ordered = circuits
        .Where(es => numberMap.ContainsKey(es.Id))
        .OrderBy(es => numberMap[es.Id].Item1, StringComparer.OrdinalIgnoreCase)
        .ThenBy(es => numberMap[es.Id].Item3)
        .ToList();

    var map = new Dictionary<ElectricalSystem, string>();

    foreach (var es in ordered) {
        var info = numberMap[es.Id];
        string t;
        if (info.Item4 && !string.IsNullOrEmpty(info.Item2)) {
            t = info.Item1 + " " + info.Item2;
        }
        else {
            t = info.Item1 + " " + info.Item2;
        }

        // The load name is appended only when non-empty, so a circuit without one is labelled "FA
        // 2".
        if (!string.IsNullOrEmpty(es.LoadName)) {
            t += ", " + es.LoadName;
        }

        map[es] = t;
    }

    // Any circuits that didn't appear (shouldn't happen, but safe fallback)
    foreach (var es in circuits) {
        // A circuit with no numbering entry falls back to Revit's own circuit number as its label.
        if (!map.ContainsKey(es))      map[es]=  es.CircuitNumber;
    }

    return map;
}

        /// <summary>
        /// DrawSchedule reads each pair as a device load and the count of devices with it on the
        /// circuit.
        /// </summary>
        public static List<KeyValuePair<FireLoad, int>> CountDeviceLoads(ElectricalSystem es) {
            return DistributionEquipment.GetDeviceLoads(es);
        }
        /// <summary>
        /// Removes every element in the view whose stored schedule number equals
        /// iVoltageDropSchedule, all in one Delete inside its own transaction. Returns true when
        /// there is nothing to delete or the deletion committed, and false when a workshared
        /// element stays uneditable, in which case nothing is deleted.
        /// </summary>
        private static bool DeleteSchedule(int iVoltageDropSchedule, View commandView, bool bDisplayWorkshareError) {
            Document doc = commandView.Document;

            FilteredElementCollector collector = new FilteredElementCollector(doc).OwnedByView(commandView.Id);
            List<ElementId> ids = new List<ElementId>();
            List<Element> es = new List<Element>();
            foreach (Element e in collector) {
                // Read-only info is used so scanning the view's elements writes nothing to them.
                DMElementInfo docInfo = ElementInfo.GetElementInfoReadOnly(e);
                if (docInfo.GetInt(VoltageDropSchedule) == iVoltageDropSchedule) {
                    ids.Add(e.Id);
                    es.Add(e);
                }
            }
            if (ids.Count == 0) return true;

            // In a workshared file the elements are checked out first; the first one still not
            // editable stops the method, with Revit's error shown only when bDisplayWorkshareError
            // is set.
            if (doc.IsWorkshared) {
                DMUtil.CheckoutElements(doc, ids);
                foreach (Element e in es) {
                    if (Utilities.NotModifiableSingleton.Instance.SpecialCheck(e) || !e.IsEditable()) {
                        if (bDisplayWorkshareError) {
                            e.ForceRevitError();
                        }
                        return false;
                    }
                }
            }
            using (Transaction t = new Transaction(doc, "trans")) {
                t.Start();
                doc.Delete(ids);
                t.Commit();
            }
            return true;
        }
        /// <summary>
        /// Tags one schedule element with the model's number, insertion X and Y, title, subtitle,
        /// note and each panel id. SaveDuringTransaction is used since DrawSchedule calls this
        /// inside an open transaction. A null element is ignored, and model.Insertion must be set.
        /// </summary>
        private static void SetScheduleInfo(Element e, VoltageDropFireModel model) {
            if (e != null) {
                DMElementInfo docInfo = ElementInfo.GetVoltageDropScheduleInfo(e);
                docInfo.SetInt(VoltageDropSchedule, model.GraphNum);
                docInfo.SetDouble($"X", model.Insertion.X);
                docInfo.SetDouble($"Y", model.Insertion.Y);
                docInfo.SetString("Title", model.Title);
                docInfo.SetString("Subtitle", model.Subtitle);
                docInfo.SetString("Note", model.Note);
                foreach (FamilyInstance panel in model.PanelInstances) {
                    docInfo.SetIdList("PanelInstances", panel.Id);
                }
                docInfo.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Key under which the schedule number is stored on each schedule element and read back
        /// when counting and deleting.
        /// </summary>
        public static string VoltageDropSchedule = "VoltageDropSchedule";


        /// <summary>
        /// Chooses a wire size for one circuit. The constructor starts from the circuit type's
        /// default cable size, or the first cached size, then CalculateResistance keeps a fixed
        /// size or, when the type allows upsizing, tries sizes no worse than the default until the
        /// end voltage stays at or above the minimum.
        /// </summary>
        public class AutoWireSize {
            /// <summary>
            /// Run length times alarm load; Calculate passes the larger of the forward and reverse
            /// products.
            /// </summary>
            public double length_load { get; private set; }

            public WireSize wireSize { get; private set; }
            public double resistance { get; private set; }
            public string sxWireSize { get; private set; }
            /// <summary>
            /// Copy of the cached list; CheckGroups can return this same list, so the sort in
            /// CalculateResistance reorders it too.
            /// </summary>
            private List<WireSize> wireSizes;
            /// <summary>
            /// Both voltages come from the circuit's panel in the constructor; Calculate subtracts
            /// every drop from dCircuitStartingVoltage.
            /// </summary>
            public double dCircuitStartingVoltage = 0;
            public double dCircuitMinVoltage = 0;
            ElectricalSystem es = null;
            Document doc = null;
            DMElementInfo infoCircuit = null;
            CircuitTypeModel circuitTypeModel = null;
            public AutoWireSize(double length_load, ElectricalSystem es) {
                this.length_load = length_load;
                this.es = es;
                // BaseEquipment must be set; Calculate returns earlier when it isn't.
                doc = es.BaseEquipment.Document;
                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                dCircuitStartingVoltage = VoltageDrop.GetStartingVoltageFromInstance(es.BaseEquipment);
                dCircuitMinVoltage = VoltageDrop.GetMinVoltageFromInstance(es.BaseEquipment);
                infoCircuit = ElementInfo.GetCircuitInfo(es);
                wireSizes = WireSizeCache.GetList(doc).ToList();

                // The type's default size is used only when its name matches a listed size;
                // otherwise the first cached size.
                circuitTypeModel = Circuit.CircuitTypeServices.GetCircuitType(GetCircuitTypeFromCircuit(), doc);
                if (circuitTypeModel != null) {
                    if (wireSizes.Any(x => x.sName == circuitTypeModel.DefaultCableSize)) {
                        wireSize = wireSizes.FirstOrDefault(w => w.sName == circuitTypeModel.DefaultCableSize);
                    }
                    else {
                        wireSize = WireSizeCache.GetList(doc).First();
                    }
                }
                else {
                    wireSize = WireSizeCache.GetList(doc).First();
                }
                // Runs last, after wireSizes, infoCircuit and circuitTypeModel are set.
                CalculateResistance();
            }

            /// <summary>
            /// IsFixed sets wireSize itself. Upsizing example: length_load 1000, start 24 V,
            /// minimum 16 V. A size with dZ 8 drops 1000 × 0.008 × 2 = 16 V and leaves 8 V, so the
            /// loop goes on; one with dZ 2 drops 4 V, leaves 20 V and is kept.
            /// </summary>
            private void CalculateResistance() {
                if (IsFixed()) return;
                // circuitTypeModel can be null from the constructor, in which case the size chosen
                // there stands.
                if (circuitTypeModel == null || !circuitTypeModel.UpsizeForVd) return;
                // Candidates come from the circuit's wire group; the type's default size, when in
                // the group, is both the starting choice and the bound on dZ, otherwise the
                // group's first size is the bound.
                List<WireSize> wss = CheckGroups();
                WireSize wsDefault = wss.FirstOrDefault();
                if (wss.Any(x => x.sName == circuitTypeModel.DefaultCableSize)) {
                    wsDefault = wss.First(w => w.sName == circuitTypeModel.DefaultCableSize);
                    wireSize = wsDefault;
                }
                // Order comes from WireSize.CompareResistance, and the loop keeps the first
                // adequate size in that order.
                wss.Sort(WireSize.CompareResistance);
                foreach (WireSize ws in wss) {
                    // Skip thinner wires
                    if (ws.dZ > wsDefault.dZ) continue;

                    // Calculate the voltage drop for the current wire size
                    double dVoltageDrop = length_load * (ws.dZ / 1000) * 2;
                    // The 2 counts both conductors, as in Calculate; dZ is per 1000 length units.
                    double dEndVoltage = dCircuitStartingVoltage - dVoltageDrop;

                    // Check if the end voltage is sufficient
                    wireSize = ws;
                    // wireSize is assigned before the check, so when no size reaches the minimum
                    // the last one tried stays.
                    if (dEndVoltage >= dCircuitMinVoltage) {
                        break; // Suitable wire size found
                    }
                }
            }

            /// <summary>
            /// Group name comes from the circuit's stored setting when its wire size code is 30,
            /// otherwise from the circuit type; a group matching no listed size falls back to every
            /// size.
            /// </summary>
            private List<WireSize> CheckGroups() {
                int iWireSize = infoCircuit.GetInt(CircuitFields.iWireSize);
                string sGroup = "";
                if (iWireSize == 30)    //Table Value
                {
                    sGroup = infoCircuit.GetString(CircuitFields.sxWireSize);
                }
                else {
                    sGroup = GetGroupFromCircuitType();
                }

                List<WireSize> wss = wireSizes.Where(w => w.sxWireSizeGroup == sGroup).ToList();
                if (wss.Count == 0) {
                    wss = wireSizes;
                }
                return wss;
            }

            /// <summary>
            /// The type's default group, or the first listed size's group when no type is found.
            /// </summary>
            private string GetGroupFromCircuitType() {
                string sCircuitType = GetCircuitTypeFromCircuit();
                CircuitTypeModel type = Circuit.CircuitTypeServices.GetCircuitType(sCircuitType, doc);
                if (type != null) {
                    return type.DefaultCableGroup;
                }
                return wireSizes.FirstOrDefault().sxWireSizeGroup;
            }

            /// <summary>
            /// The circuit's own type unless its code is -1, in which case the panel decides.
            /// </summary>
            private string GetCircuitTypeFromCircuit() {
                int iCircuitType = infoCircuit.GetInt(CircuitFields.iCircuitType);
                if (iCircuitType != -1) {
                    return infoCircuit.GetString(CircuitFields.sCircuitType);
                }
                return GetCircuitTypeFromPanel();
            }

            /// <summary>
            /// Panel instance code -1 defers to the family type, 4 to the project, and other codes
            /// use the stored name; no panel means the project's type.
            /// </summary>
            private string GetCircuitTypeFromPanel() {
                if (es.BaseEquipment != null) {
                    DMElementInfo infoInstance = ElementInfo.GetPanelInfo(es.BaseEquipment);
                    int iCircuitType = infoInstance.GetInt(PanelFields.iCircuitType);
                    if (iCircuitType == -1) {    //Use Family
                        return GetCircuitTypeFromPanelFamily();
                    }
                    else if (iCircuitType == 4) {   //Use Project
                        return GetCircuitTypeFromProject();
                    }
                    else {
                        return infoInstance.GetString(PanelFields.sCircuitType);
                    }
                }
                return GetCircuitTypeFromProject();
            }

            /// <summary>
            /// A missing panel or symbol, or a family type left at default, gives the project's
            /// circuit type.
            /// </summary>
            private string GetCircuitTypeFromPanelFamily() {
                FamilyInstance es_base = es.BaseEquipment;
                if (es_base == null) return GetCircuitTypeFromProject();
                FamilySymbol symbol = es_base.Symbol;
                if (symbol == null) return GetCircuitTypeFromProject();
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(es_base);
                int iTypeName = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(es.BaseEquipment.Symbol.Name));
                int iUseDefault = infoFamily.GetInt(iTypeName, FamilyFields.iCircuitType);
                if (iUseDefault == FamilyFields.Values.iDefault) {
                    return GetCircuitTypeFromProject();
                }
                return infoFamily.GetString(iTypeName, FamilyFields.sCircuitType);
            }

            /// <summary>
            /// Document setting "sCircuitType".
            /// </summary>
            private string GetCircuitTypeFromProject() {
                DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
                return infoDoc.GetString("sCircuitType");
            }

            /// <summary>
            /// Reports whether the circuit fixes its wire size, assigning wireSize on the way.
            /// Codes -1 and 30 aren't fixed. Otherwise an empty stored name fixes the first size, a
            /// listed name fixes that size, and an unknown name returns false with the first size,
            /// so upsizing can still replace it.
            /// </summary>
            private bool IsFixed() {
                int iWireSize = infoCircuit.GetInt(CircuitFields.iWireSize);
                if (iWireSize == -1) return false;
                if (iWireSize == 30) return false;
                string sxWireSize = infoCircuit.GetString(CircuitFields.sxWireSize);
                if (string.IsNullOrEmpty(sxWireSize)) {
                    wireSize = wireSizes.FirstOrDefault();
                    return true;
                }
                wireSize = wireSizes.FirstOrDefault(w => w.sName == sxWireSize);
                if (wireSize == null) {
                    wireSize = wireSizes.FirstOrDefault();
                    return false;
                }
                return true;
            }

        }

        /// <summary>
        /// Calculates one circuit. The distance method comes from circuit, panel or document; fixed
        /// methods take a stored or parameter length, otherwise devices are walked in trace order
        /// with each tap measured from the previous device. Running keeps a row per device with its
        /// carried load; end-of-line puts the whole load at the total length. Class A circuits get
        /// a reverse walk, then a wire size is chosen, drops computed, results saved to the
        /// circuit's info and load parameters updated.
        /// </summary>
        public static CalculateReturn Calculate(ElectricalSystem es) {
            CalculateReturn cr = new CalculateReturn();
            
            // Without base equipment no rows are built and nothing is saved to the circuit.
            if (es.BaseEquipment == null) return cr;
            Document doc = es.Document;
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(es.BaseEquipment);
            DMElementInfo infoDoc = ElementInfo.GetDocumentInfo(doc);
            // Passed to every device load lookup below.
            double dSpeakerPowerVoltage = Circuit.GetSpeakerPowerVoltage(es.BaseEquipment);

            // Code -1 means unset: the circuit defers to the panel, and the panel to the document.
            int iDMethod = infoCircuit.GetInt(CircuitFields.iCircuitDistanceMethod);
            if (iDMethod == -1) {
                iDMethod = infoPanel.GetInt(PanelFields.iCircuitDistanceMethod);
                if (iDMethod == -1) {
                    iDMethod = infoDoc.GetInt("iCircuitDistanceMethod");
                    // The document setting uses its own coding (1 = right angles), which is
                    // mapped onto the circuit and panel codes 30 and 31 used below.
                    if (iDMethod == 1) {    //Right angles
                        iDMethod = 30;
                    }
                    else {  //Straight line
                        iDMethod = 31;
                    }
                }
            }
            // dFeederMakeup is added once per run and dDeviceMakeup to every tap; the building
            // angle feeds the right-angle distance.
            Circuit.CalculateCircuitLengthClass cd = new Circuit.CalculateCircuitLengthClass(es);
            double dFeederLength = cd.dFeederMakeup;
            double dDeviceLength = cd.dDeviceMakeup;
            double dAngle = cd.dBuildingAngle;
            Dictionary<int, int> idevice_deviceid = new Dictionary<int, int>(); // Filled by TraceDevicesOnCircuitSingleList

            // The walks below treat this list order as the order of devices along the run from the
            // panel.
            List<FamilyInstance> fi_nodes = Circuit.TraceDevicesOnCircuitSingleList(es, ref idevice_deviceid);
            // A null lookup becomes empty, so every device then adds no load.
            var deviceConnMap = CustomConnectorLoadHelper.GetDeviceConnectorLookup(es) ?? new Dictionary<int, List<Connector>>();
            // Index 1 is the forward run and 2 the reverse run; the run-load values are length ×
            // load products that size the wire.
            double dRunLength1 = 0;
            double dRunLength2 = 0;
            double dRunLoadReverse = 0;
            double dRunLoad = 0;
            double dAlarmLoad = 0;
            double dStandbyLoad = 0;
            // Methods 32 and 33 take a fixed length and skip geometry entirely. 30 is
            // right angles with the building angle, and any other value gets the plain XY
            // distance. Both of those add the vertical offset and device makeup.
            if (iDMethod == 33 || iDMethod == 32) {
                // Fixed lengths produce neither per-device rows nor a reverse run.
                cr.fixedLength = true;
                if (iDMethod == 33) {  //Fixed by CktPro
                    dRunLength1 = infoCircuit.GetDouble(CircuitFields.dCircuitLength);
                }
                else {      //Fixed by Revit
                    cr.revitLength = true;
                    // Reads the circuit's built-in length in internal units; a missing parameter
                    // leaves 0.
                    Parameter p = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
                    if (p != null) {
                        dRunLength1 = p.AsDouble();
                    }
                }
                foreach (FamilyInstance fi in fi_nodes) {
                    // Devices without connectors in the lookup add no load.
                    if (!deviceConnMap.TryGetValue(fi.Id.GetIntValue(), out var conns) || !(conns?.Count > 0)) {
                        continue;
                    }
                    foreach (Connector conn in conns) {
                        // Connectors aren't screened for an empty description here, unlike the
                        // measured forward walk.
                        if (Circuit.TryGetDeviceLoad(fi, conn?.Description, out FireLoad dev, dSpeakerPowerVoltage)) {
                            dAlarmLoad += dev.AlarmLoad;
                            dStandbyLoad += dev.StandbyLoad;
                        }
                    }
                }
                // All load is placed at the fixed length: 150 and 0.4 give 60.
                dRunLoad = dRunLength1 * dAlarmLoad;
            }
            else {
                // The measured walk starts at the panel, and each tap is the distance from the
                // previous device.
                FamilyInstance fi_start = es.BaseEquipment;
                XYZ insertion_start = fi_start.InsertionPoint();
                // The end-of-line length starts with the feeder makeup and adds every tap.
                dRunLength1 = dFeederLength;
                foreach (FamilyInstance fi_run in fi_nodes) {
                    XYZ insertion_run = fi_run.InsertionPoint();
                    double dx = Math.Abs(insertion_run.X - insertion_start.X);
                    double dy = Math.Abs(insertion_run.Y - insertion_start.Y);
                    double dz = Math.Abs(insertion_run.Z - insertion_start.Z);
                    double dTap = 0;
                    // Right angles use VectorDistanceWithAngle with the building angle; otherwise
                    // the straight XY distance, so dx 30 and dy 40 give 50. Adding dz 10 and
                    // makeup 5 then gives a tap of 65.
                    if (iDMethod == 30) {
                        System.Windows.Vector v = new System.Windows.Vector(dx, dy);
                        dTap = DMUtil.VectorDistanceWithAngle(v, dAngle);
                    }
                    else {
                        dTap = Math.Sqrt((dx * dx) + (dy * dy));
                    }
                    dTap += dz;
                    dTap += dDeviceLength;
                    double dev_AlarmLoad = 0;
                    if (deviceConnMap.TryGetValue(fi_run.Id.GetIntValue(), out var run_conns) && run_conns?.Count > 0) {
                        foreach (Connector conn in run_conns) {
                            // Connectors with an empty description add no load in this walk.
                            if (string.IsNullOrEmpty(conn?.Description)) continue;
                            if (Circuit.TryGetDeviceLoad(fi_run, conn?.Description, out FireLoad dev, dSpeakerPowerVoltage)) {
                                dev_AlarmLoad += dev.AlarmLoad;
                                // Standby load is summed only in this forward walk.
                                dStandbyLoad += dev.StandbyLoad;
                            }
                        }
                    }
                    // Running method: dAlarmLoad becomes the cumulative load up to this device,
                    // recorded in its row.
                    if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running) {
                        dAlarmLoad += dev_AlarmLoad;
                        double dr1 = 0;
                        // Only the first device's row carries the feeder makeup, so the row
                        // lengths sum to the whole run.
                        if (fi_run.Id == fi_nodes.First().Id) dr1 = dFeederLength;
                        double dTap1 = dTap + dr1;
                        // Under method 0 each row first takes the cumulative load at its device;
                        // after the walk it becomes the load its segment carries.
                        CalculationData cd_data = new CalculationData();
                        cd_data.Device = fi_run;
                        cd_data.Length = dTap1;
                        cd_data.Load = dAlarmLoad;
                        cd_data.SegmentLoad = dev_AlarmLoad;
                        cr.rowData.Add(cd_data);
                    }
                    else {
                        // End-of-line method: load and length simply accumulate.
                        dAlarmLoad += dev_AlarmLoad;
                        dRunLength1 += dTap;
                    }
                    // The next tap is measured from this device.
                    fi_start = fi_run;
                    insertion_start = insertion_run;
                }
                // End-of-line puts the full load at the far end: length 300 and load 0.2 give 60.
                // Other method codes leave dRunLoad at 0.
                if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_endOfLine) {
                    dRunLoad = dRunLength1 * dAlarmLoad;
                }
                else if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running) {
                    // Running: the sum over rows of tap length times carried load.
                    dRunLoad = CarryLoadsPastEachDevice(cr.rowData, dAlarmLoad);
                }

                // Second walk from the panel over the reversed list; Reverse works in place, so
                // fi_nodes stays reversed for the rest of the method.
                if (Circuit.IsClassA(es)) {
                    fi_start = es.BaseEquipment;
                    insertion_start = fi_start.InsertionPoint();
                    fi_nodes.Reverse();
                    // Reverse totals are kept apart from the forward ones, and standby load isn't
                    // summed again.
                    double dAlarmLoadReverse = 0;
                    dRunLength2 = dFeederLength;
                    foreach (FamilyInstance fi_run in fi_nodes) {
                        XYZ insertion_run = fi_run.InsertionPoint();
                        double dx = Math.Abs(insertion_run.X - insertion_start.X);
                        double dy = Math.Abs(insertion_run.Y - insertion_start.Y);
                        double dz = Math.Abs(insertion_run.Z - insertion_start.Z);
                        double dTap = 0;
                        if (iDMethod == 30) {
                            System.Windows.Vector v = new System.Windows.Vector(dx, dy);
                            dTap = DMUtil.VectorDistanceWithAngle(v, dAngle);
                        }
                        else {
                            dTap = Math.Sqrt((dx * dx) + (dy * dy));
                        }
                        dTap += dz;
                        dTap += dDeviceLength;
                        double dev_AlarmLoad = 0;
                        // Connectors aren't screened for an empty description in this walk.
                        if (deviceConnMap.TryGetValue(fi_run.Id.GetIntValue(), out var conns) && conns?.Count > 0) {
                            foreach (Connector conn in conns) {
                                if (Circuit.TryGetDeviceLoad(fi_run, conn?.Description, out FireLoad dev, dSpeakerPowerVoltage)) {
                                    dev_AlarmLoad += dev.AlarmLoad;
                                }
                            }
                        }
                        if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running) {
                            dAlarmLoadReverse += dev_AlarmLoad;
                            double dr1 = 0;
                            // After Reverse, First is the last traced device, which now gets the
                            // feeder makeup.
                            if (fi_run.Id == fi_nodes.First().Id) dr1 = dFeederLength;
                            double dTap1 = dTap + dr1;
                            CalculationData cd_data = new CalculationData();
                            cd_data.Device = fi_run;
                            cd_data.Length = dTap1;
                            cd_data.Load = dAlarmLoadReverse;
                            cd_data.SegmentLoad = dev_AlarmLoad;
                            cr.rowDataReversed.Add(cd_data);
                        }
                        else {
                            dAlarmLoadReverse += dev_AlarmLoad;
                            dRunLength2 += dTap;
                        }
                        fi_start = fi_run;
                        insertion_start = insertion_run;
                    }
                    // End-of-line reverse product, e.g. length 280 and load 0.2 give 56.
                    if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_endOfLine) {
                        dRunLoadReverse = dRunLength2 * dAlarmLoadReverse;
                    }
                    else if (infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running) {
                        // Running: reverse rows get carried loads the same way as the forward
                        // ones.
                        dRunLoadReverse = CarryLoadsPastEachDevice(cr.rowDataReversed, dAlarmLoadReverse);
                    }
                }
            }
            // A missing type or CanCalcVd false only flags the result; values are still computed
            // and saved.
            CircuitTypeModel type = Circuit.CircuitTypeServices.GetCircuitTypeFromCircuit(es, doc);
            if (type == null || type.CanCalcVd == false) {
                cr.CanCalculateVoltageDrop = false;
            }
            // The wire is sized for the worse direction: forward 60 and reverse 56 use 60.
            double dMax = Math.Max(dRunLoad, dRunLoadReverse);
            AutoWireSize aws = new AutoWireSize(dMax, es);
            string sWireSize = aws.wireSize.sLabel;
            double dZ = aws.wireSize.dZ;
            // Per-device drops need the running method, measured lengths and a calculable type;
            // every other case falls to the summary branch.
            if (cr.CanCalculateVoltageDrop && infoDoc.GetInt("iVoltageDropCalculationMethod") == Options.iVoltageDropCalculationMethod_running && iDMethod != 33 && iDMethod != 32) {
                // Each direction starts from the same starting voltage and subtracts row by row,
                // so each row holds the voltage left at its device.
                double dEndOfLine = aws.dCircuitStartingVoltage;
                foreach (CalculationData d in cr.rowData) {
                    d.WireSize = sWireSize;
                    // With start 24 and dZ 8: length 100 and carried load 0.3 give R 0.8, drop
                    // 0.48, 23.52 V; then length 50 and load 0.2 give R 0.4, drop 0.16, 23.36 V.
                    d.Resistance = (dZ / 1000) * d.Length;
                    // Load here is what the segment carries: the alarm load of this device and of
                    // every device past it. The 2 is for both conductors.
                    d.VoltageDrop = d.Load * d.Resistance * 2;
                    dEndOfLine = dEndOfLine - d.VoltageDrop;
                    d.EndOfLineVoltage = dEndOfLine;
                }
                double dEndOfLineReverse = aws.dCircuitStartingVoltage;
                foreach (CalculationData d_reversed in cr.rowDataReversed) {
                    d_reversed.WireSize = sWireSize;
                    d_reversed.Resistance = (dZ / 1000) * d_reversed.Length;
                    d_reversed.VoltageDrop = d_reversed.Load * d_reversed.Resistance * 2;
                    dEndOfLineReverse = dEndOfLineReverse - d_reversed.VoltageDrop;
                    d_reversed.EndOfLineVoltage = dEndOfLineReverse;
                }
                // The lowest forward voltage, clamped at 0, becomes the end-of-line value; reverse
                // rows don't affect it.
                dEndOfLine = cr.MinEndOfLineVoltage(out CalculationData minRow);
                infoCircuit.SetDouble(CircuitFields.dLoad, dAlarmLoad);
                infoCircuit.SetString(CircuitFields.sWireSize, sWireSize);
                // In this branch dRunLength1 holds only the feeder makeup, because the running
                // walk doesn't add taps to it.
                infoCircuit.SetDouble(CircuitFields.dResistance, (dZ / 1000) * dRunLength1);
                // Start 24 and minimum 23.36 give a circuit drop of 0.64.
                double dCircuitVoltageDrop = aws.dCircuitStartingVoltage - dEndOfLine;
                infoCircuit.SetDouble(CircuitFields.dVoltageDrop, dCircuitVoltageDrop);
                infoCircuit.SetDouble(CircuitFields.dEndOfLineVoltage, minRow?.EndOfLineVoltage ?? 0.0);
                infoCircuit.Save();
            }
            else {
                // The stored circuit drop uses the larger direction: dMax 60 and dZ 8 give 0.96 V,
                // so the stored end voltage from 24 is 23.04.
                double dCircuitVoltageDrop = dMax * dZ * 2 / 1000;
                infoCircuit.SetDouble(CircuitFields.dLoad, dAlarmLoad);
                infoCircuit.SetString(CircuitFields.sWireSize, sWireSize);
                double dR1 = (dZ / 1000) * dRunLength1;
                infoCircuit.SetDouble(CircuitFields.dResistance, dR1);
                infoCircuit.SetDouble(CircuitFields.dVoltageDrop, dCircuitVoltageDrop);
                double dEndOfLine = aws.dCircuitStartingVoltage - dCircuitVoltageDrop;
                infoCircuit.SetDouble(CircuitFields.dEndOfLineVoltage, dEndOfLine);
                infoCircuit.Save();

                // The forward row uses the forward product only, so on Class A circuits it can be
                // smaller than the stored circuit drop.
                double dVD = dRunLoad * dZ * 2 / 1000;
                CalculationData cd_data = new CalculationData();
                cd_data.Length = dRunLength1;
                cd_data.Load = dAlarmLoad;
                cd_data.WireSize = sWireSize;
                cd_data.Resistance = (dZ / 1000) * dRunLength1;
                cd_data.VoltageDrop = dVD;
                cd_data.EndOfLineVoltage = aws.dCircuitStartingVoltage - dVD;
                cr.rowData.Add(cd_data);

                // A reverse row is added only when the reverse walk set a length.
                if (dRunLength2 > 0) {
                    double dVD_reversed = dRunLoadReverse * dZ * 2 / 1000;
                    CalculationData cd_data_reversed = new CalculationData();
                    cd_data_reversed.Length = dRunLength2;
                    // The reverse row shows the forward total load dAlarmLoad, not the reverse
                    // total.
                    cd_data_reversed.Load = dAlarmLoad;
                    cd_data_reversed.WireSize = sWireSize;
                    cd_data_reversed.Resistance = (dZ / 1000) * dRunLength2;
                    cd_data_reversed.VoltageDrop = dVD_reversed;
                    cd_data_reversed.EndOfLineVoltage = aws.dCircuitStartingVoltage - dVD_reversed;
                    cr.rowDataReversed.Add(cd_data_reversed);
                }
            }
            // Writes the forward alarm total and the standby total to the circuit's load
            // parameters.
            Circuit.UpdateCircuitLoadParamClass.UpdateLoadParameters(es, dAlarmLoad, dStandbyLoad);
            return cr;
        }

        /// <summary>
        /// Turns each row's cumulative load (the loads up to and including its device) into the load
        /// its segment carries: its own device's and every load past it. Returns the sum of each tap
        /// times that load. Example: taps 100 and 50 ft with loads 0.1 and 0.2 A give 100·0.3 + 50·0.2 = 40.
        /// </summary>
        private static double CarryLoadsPastEachDevice(List<CalculationData> rows, double dTotalLoad) {
            // Rows must still hold cumulative loads in walk order; running this twice on the same
            // rows would convert them again.
            double dRunLoad = 0;
            foreach (CalculationData d in rows) {
                // For the example, total 0.3: the first row with cumulative 0.1 and own 0.1
                // becomes 0.3 − 0.1 + 0.1 = 0.3, the second with cumulative 0.3 and own 0.2
                // becomes 0.2.
                d.Load = dTotalLoad - d.Load + d.SegmentLoad;
                dRunLoad += d.Length * d.Load;
            }
            return dRunLoad;
        }


    }
}
