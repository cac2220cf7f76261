using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    /// <summary>In the MCP server's collection: the schedule tools there load the same process-wide circuit types.</summary>
    [Collection("MCP server")]
    public class CalculationTests
    {
        /// <summary>
        /// The example host's model (panel 2000, circuits 3001/3002, five devices, drafting view 401) (the first tool or
        /// command that runs configures it for the add-in), its device families given connector loads (smoke detector 0.01 A standby /
        /// 0.02 A alarm, horn strobe 0 / 0.1 A) and the project its battery settings (24 h, 5 min, safety factor 1.25).
        /// </summary>
        internal static UIApplication ExampleModel()
        {
            string model = null;
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); model == null && d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "example", "RevitHost", "FireAlarm.json")))
                    model = Path.Combine(d.FullName, "example", "RevitHost", "FireAlarm.json");
            var app = new Application();
            var uiapp = new UIApplication(app);
            uiapp.ActiveUIDocument = new UIDocument(app.OpenDocumentFile(model)) { Application = uiapp };
            Document doc = uiapp.ActiveUIDocument.Document;

            foreach (var (familyId, type, standby, alarm) in new[] { (1100L, "Photoelectric", 0.01, 0.02), (1200L, "Wall 75cd", 0.0, 0.1) })
            {
                DMElementInfo family = ElementInfo.GetFamilyInfo((Family)doc.GetElement(new ElementId(familyId)));
                family.SetInt(ElementInfo.DMFamily.TypeName(type), 0);
                family.SetString("FamilyConnector:0", "FACP");
                family.SetDouble(0, 0, FamilyFields.dStandbyLoad, standby);
                family.SetDouble(0, 0, FamilyFields.dAlarmLoad, alarm);
                family.Save();
            }
            foreach (FamilyInstance device in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_FireAlarmDevices).OfClass(typeof(FamilyInstance)).ToElements())
                foreach (Connector c in device.MEPModel.ConnectorManager.Connectors) c.Description = "FACP";

            DMElementInfo project = ElementInfo.GetDocumentInfo(doc);
            project.SetDouble("dStandbyTime", 24);
            project.SetDouble("dAlarmTime", 5);
            project.SetDouble("dBatterySafetyFactor", 1.25);
            foreach (string column in new[] { "dBatteryDescriptionColumnWidth", "dBatteryQuantityColumnWidth", "dBatteryLoadColumnWidth" })
                project.SetDouble(column, 1.5);
            project.Save();
            return uiapp;
        }

        /// <summary>The schedule cell to the right of a label on the drafting view.</summary>
        internal static string After(Document doc, string label)
        {
            var notes = new FilteredElementCollector(doc).OwnedByView(new ElementId(401L)).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            TextNote at = Note(doc, label);
            return notes.Where(t => Math.Abs(t.Coord.Y - at.Coord.Y) < 1e-6 && t.Coord.X > at.Coord.X).OrderBy(t => t.Coord.X).First().Text;
        }

        internal static TextNote Note(Document doc, string text)
            => new FilteredElementCollector(doc).OwnedByView(new ElementId(401L)).OfClass(typeof(TextNote)).Cast<TextNote>().Single(t => t.Text == text);

        internal static void SetProject(Document doc, string key, double value)
        {
            DMElementInfo project = ElementInfo.GetDocumentInfo(doc);
            project.SetDouble(key, value);
            project.Save();
        }

        internal static void DrawBatterySchedule(Document doc)
        {
            var model = new BatteryCalculationModel { Title = "Battery {PANEL}", Subtitle = "", Note = "", Insertion = XYZ.Zero, GraphNum = 1 };
            model.PanelList.Add(new PanelItem((FamilyInstance)doc.GetElement(new ElementId(2000L))));
            Battery.DrawSchedule(model, (View)doc.GetElement(new ElementId(401L)));
        }

        [Fact]
        public void BatteryIsSizedFromStandbyAndAlarmLoadsWithTheSafetyFactorAndRedrawnInPlace()
        {
            Document doc = ExampleModel().ActiveUIDocument.Document;
            DrawBatterySchedule(doc);

            // 3 detectors: 0.03 A standby; 3 x 0.02 + 2 horn strobes x 0.1 = 0.26 A alarm
            Assert.Equal("0.03 A", After(doc, "Standby Load"));
            Assert.Equal("0.26 A", After(doc, "Alarm Load"));
            Assert.Equal("0.72 Ah", After(doc, "Standby Capacity"));        // 0.03 A x 24 h
            Assert.Equal("0.022 Ah", After(doc, "Alarm Capacity"));         // 0.26 A x 5 min / 60
            Assert.Equal("0.742 Ah", After(doc, "Total Capacity"));
            Assert.Equal("125%", After(doc, "Safety Factor"));
            Assert.Equal("0.927 Ah", After(doc, "Battery Capacity"));       // 0.7417 Ah x 1.25

            // in milliamperes only the display scales; the same schedule number replaces the old drawing
            DMElementInfo project = ElementInfo.GetDocumentInfo(doc);
            project.SetInt("iBatteryUnit", (int)BatteryUnits.mA);
            project.Save();
            DrawBatterySchedule(doc);
            Assert.Equal("260 mA", After(doc, "Alarm Load"));
            Assert.Equal("0.927 Ah", After(doc, "Battery Capacity"));
            Assert.Single(new FilteredElementCollector(doc).OwnedByView(new ElementId(401L)).OfClass(typeof(TextNote)).Cast<TextNote>(), t => t.Text == "Battery Capacity");
        }

        /// <summary>
        /// The NAC circuit 3002 (two horn strobes, 0.1 A alarm each) on the circuit type "NAC 18": FPLR cable from 18 AWG
        /// (6.5 ohms per 1000 ft) up to 14 AWG, upsized for voltage drop or not; the project starts circuits at 20.4 V
        /// with a 16 V minimum. A fixed length, where given, replaces the walk from device to device.
        /// </summary>
        internal static ElectricalSystem Nac18(UIApplication uiapp, bool upsize, double fixedLength = 0)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            CableTypeService.Edit(uiapp, new JObject { ["action"] = "addGroup", ["group"] = "FPLR" });
            foreach (var (name, ohms) in new[] { ("18 AWG", 6.5), ("16 AWG", 4.1), ("14 AWG", 2.6) })
                CableTypeService.Edit(uiapp, new JObject { ["action"] = "addCable", ["group"] = "FPLR", ["name"] = name,
                    ["areaSquareInches"] = 0.01, ["conductorAreaCircularMils"] = 1600, ["resistanceOhmsPer1000Feet"] = ohms });
            CircuitTypeService.Edit(uiapp, new JObject { ["action"] = "add", ["name"] = "NAC 18", ["cableTypeGroup"] = "FPLR", ["cableSize"] = "18 AWG",
                ["upsizeForVoltageDrop"] = upsize, ["calculateVoltageDrop"] = true });
            SetProject(doc, "dCircuitStartingVoltage", 20.4);
            SetProject(doc, "dCircuitMinVoltage", 16);
            var circuit = (ElectricalSystem)doc.GetElement(new ElementId(3002L));
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
            info.SetInt(CircuitFields.iCircuitType, 2);   // the circuit's own type, as the Edit Circuits window stores it
            info.SetString(CircuitFields.sCircuitType, "NAC 18");
            info.SetInt(CircuitFields.iWireSize, -1);
            if (fixedLength > 0)
            {
                info.SetInt(CircuitFields.iCircuitDistanceMethod, CircuitFields.Values.iCircuitDistanceMethod_fixed);
                info.SetDouble(CircuitFields.dCircuitLength, fixedLength);
            }
            info.Save();
            Circuit.CircuitTypeServices.Load(doc);   // as VoltageDrop.DrawSchedule does before it calculates
            return circuit;
        }

        [Fact]
        public void VoltageDropUpsizesTheWireUntilTheEndOfLineVoltageHoldsAndKeepsTheThickestWhenNoneDoes()
        {
            ElectricalSystem circuit = Nac18(ExampleModel(), upsize: true);

            // drop = feet x amperes x ohms per 1000 ft x 2 conductors / 1000, against 20.4 V less the 16 V minimum
            Assert.Equal("18 AWG", new VoltageDrop.AutoWireSize(300, circuit).wireSize.sName);    // 3.9 V
            Assert.Equal("16 AWG", new VoltageDrop.AutoWireSize(400, circuit).wireSize.sName);    // 5.2 V on 18, 3.28 V on 16
            Assert.Equal("14 AWG", new VoltageDrop.AutoWireSize(1000, circuit).wireSize.sName);   // 5.2 V even on 14
        }

        // A circuit of fixed length carries its whole alarm load to the far end.
        [Fact]
        public void VoltageDropOfACircuitOfFixedLengthTakesItsAlarmLoadOverTheWholeRun()
        {
            ElectricalSystem circuit = Nac18(ExampleModel(), upsize: false, fixedLength: 250);

            VoltageDrop.CalculationData row = VoltageDrop.Calculate(circuit).rowData.Single();

            // 250 ft x 0.2 A x 6.5 ohms / 1000 ft x 2 conductors = 0.65 V, so 20.4 V - 0.65 V at the end of the line
            Assert.Equal((0.2, 0.65, 19.75), (row.Load, Math.Round(row.VoltageDrop, 6), Math.Round(row.EndOfLineVoltage, 6)));
            Assert.Equal(19.75, Math.Round(ElementInfo.GetCircuitInfo(circuit).GetDouble(CircuitFields.dEndOfLineVoltage), 6));
        }

        // Per device, each segment carries the alarm load of its own device and of every device past it: the run from the
        // panel to the first horn strobe carries both (0.2 A), the run on to the second only its own (0.1 A).
        [Fact]
        public void VoltageDropPerDeviceGivesEachSegmentTheLoadOfTheDevicesPastIt()
        {
            ElectricalSystem circuit = Nac18(ExampleModel(), upsize: false);

            var rows = VoltageDrop.Calculate(circuit).rowData;

            // 12 ft out, 1.67 ft up and the 10 ft makeup, then 36 ft on: 23.67 x 0.2 + 36 x 0.1 = 8.334 A ft, at 6.5 ohms per
            // 1000 ft on two conductors 0.108342 V, so 20.291658 V at the end of the line
            Assert.Equal(new[] { (23.67, 0.2), (36.0, 0.1) }, rows.Select(r => (Math.Round(r.Length, 6), Math.Round(r.Load, 6))));
            Assert.Equal(20.291658, Math.Round(ElementInfo.GetCircuitInfo(circuit).GetDouble(CircuitFields.dEndOfLineVoltage), 6));
        }

        // A distribution system with only its line-to-line voltage: three phase gives it over root 3 (208 V, 120 V to
        // neutral), single phase over 2 (240 V, 120 V).
        [Fact]
        public void LineToNeutralVoltageWithoutALineToGroundComesFromTheLineToLineByPhase()
        {
            VoltageType Volts(double v) => new VoltageType { ActualValue = v / 0.09290304 };
            var threePhase = new DistributionSysType { ElectricalPhase = ElectricalPhase.ThreePhase, NumWires = 4, VoltageLineToLine = Volts(208) };
            var singlePhase = new DistributionSysType { ElectricalPhase = ElectricalPhase.SinglePhase, NumWires = 3, VoltageLineToLine = Volts(240) };

            Assert.Equal((120.09, 120.0), (Math.Round(DistributionEquipment.GetVoltageLineToNeutral(threePhase), 2), Math.Round(DistributionEquipment.GetVoltageLineToNeutral(singlePhase), 2)));
        }

        // A circuit whose circuit type is gone (its stored name no longer exists) and whose wire is not pinned still
        // calculates: no voltage drop is reported for it, and it keeps the thinnest cable on hand rather than being upsized.
        [Fact]
        public void VoltageDropOfACircuitWhoseCircuitTypeIsGoneIsNotReported()
        {
            ElectricalSystem circuit = Nac18(ExampleModel(), upsize: true, fixedLength: 250);
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
            info.SetString(CircuitFields.sCircuitType, "NAC 18 (removed)");
            info.Save();

            Assert.False(VoltageDrop.Calculate(circuit).CanCalculateVoltageDrop);
            Assert.Same(WireSizeCache.GetList(circuit.Document).First(), new VoltageDrop.AutoWireSize(1000, circuit).wireSize);
        }

        // The circuit never stored its makeup settings (-1 defers to the next level up): the panel's count, else the
        // project's, which never stored them either (Options.Defaults: 10 ft for the whole circuit, not per device).
        [Fact]
        public void MakeupOfACircuitWithoutItsOwnSettingComesFromItsPanelElseTheProject()
        {
            Document doc = ExampleModel().ActiveUIDocument.Document;
            var circuit = (ElectricalSystem)doc.GetElement(new ElementId(3001L));
            FamilyInstance panel = circuit.BaseEquipment;
            (double, double) Makeup() => (Circuit.GetCircuitMakeupLengthWholeCircuit(circuit, panel), Circuit.GetCircuitMakeupLengthEachDevice(circuit, panel));
            Assert.Equal((10.0, 0.0), Makeup());

            // as Edit Panel stores "Yes" for each device and a custom 4 ft
            DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
            panelInfo.SetInt(PanelFields.iCircuitMakeupEachDevice, 1);
            panelInfo.SetInt(PanelFields.iCircuitMakeup, 0);
            panelInfo.SetDouble(PanelFields.dCircuitMakeup, 4);
            panelInfo.Save();
            Assert.Equal((0.0, 4.0), Makeup());
        }

        [Fact]
        public void RunnerRefusesWhatItCannotRecalculateAndHandsAFailedRunToItsCaller()
        {
            UIApplication uiapp = ExampleModel();
            Document doc = uiapp.ActiveUIDocument.Document;
            Assert.Equal("NotFound", CalculateRunner.ValidatePanel(doc, 999, "the add-in", out _, out string message));
            Assert.Equal("panelId 999 not found.", message);
            Assert.Equal("NotAPanel", CalculateRunner.ValidatePanel(doc, 2101, "the add-in", out _, out _));

            // a run from the MCP server shows no error dialog of its own: the failure comes back in the result
            ElectricalSchemas.CheckDocumentSchemas(uiapp.ActiveUIDocument);
            doc.IsReadOnly = true;
            foreach (string scope in new[] { CalculateRunner.ScopeWhole, CalculateRunner.ScopePart })
            {
                var result = CalculateRunner.Run(uiapp, doc, scope, (FamilyInstance)doc.GetElement(new ElementId(2000L)), true, "Update", "test");
                Assert.False(result.Success);
                Assert.Equal("CalculationFailed", result.ErrorKind);
                Assert.Equal("The document is read-only.", result.Exception.Message);
            }
        }
    }
}
