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
using ZallaNix.Customization;
using ZallaNix.MCP;
using ZallaNix.MCP.CustomizationTables;

namespace ZallaNix.Tests
{
    /// <summary>
    /// The riser tools over the MCP server: edit_riser's circuit ops on a drafting view, and the riser graphics tools
    /// against the document and the customization tables.
    /// </summary>
    [Collection("MCP server")]
    public class RiserToolsTests : McpSession
    {
        const string PanelGraphic = "FACP Riser", DeviceGraphic = "SYVAREN SYMBOL Device", EolGraphic = "SYVAREN SYMBOL EOL", Segment = "SYVAREN WIRING Segment Simple";
        private readonly string custom;

        public RiserToolsTests()
        {
            // The customization folder holds the riser tables (the equipment table with a panel graphic and an end-of-line
            // graphic, each in its group) and the panel graphic's family.
            custom = Directory.CreateTempSubdirectory("zallanix-riser-tools").FullName;
            File.WriteAllLines(Path.Combine(custom, OneLineDiagram.EquipmentFileName), new[]
            {
                "*META\tVERSION", "META\t1", "TYPE\t1\tPanels\tPANEL", "ONE-LINE\t" + PanelGraphic + "\t" + PanelGraphic + "\t1",
                "TYPE\t3\tResistors\tENDOFLINE", "ONE-LINE\tEOL Resistor\t" + EolGraphic + "\t3",
            });
            File.WriteAllLines(Path.Combine(custom, OneLineDiagram.FeedersFileName), new[] { "*META\tVERSION", "META\t1" });
            File.WriteAllText(Path.Combine(custom, PanelGraphic + ".rfa"), "");
            UseCustomization(custom);

            var app = new Application();
            doc = new Document(app, "Riser Tools Model");
            var session = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            session.ActiveUIDocument.Application = session;
            Start(session);
        }

        /// <summary>
        /// A fire panel feeding one smoke detector, with the project's default device graphic and circuit segment set in the
        /// project options and the detector shown on the riser, as the riser code needs; and a drafting view.
        /// </summary>
        private (FamilyInstance panel, FamilyInstance device, ElectricalSystem circuit, ViewDrafting view) Model()
        {
            using var t = new Transaction(doc, "Model");
            t.Start();
            var view = doc.AddElement(new ViewDrafting { Name = "Riser", Scale = 12 });
            // and the class B end-of-line graphic of the project's default circuit type, NAC
            foreach (var (family, type) in new[] { (DeviceGraphic, "Default"), (Segment, "New Solid"), ("SYVAREN SYMBOL EOL (Unspecified)", "SYVAREN SYMBOL EOL (Unspecified)") })
                doc.AddElement(new FamilySymbol { Name = type, Family = doc.AddElement(new Family { Name = family, FamilyCategory = doc.Settings.Categories[BuiltInCategory.OST_DetailComponents] }) });
            var panel = RiserTests.ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "FACP", XYZ.Zero);
            var device = RiserTests.ModelInstance(doc, BuiltInCategory.OST_FireAlarmDevices, "Smoke", new XYZ(10, 0, 0));
            var circuit = ElectricalSystem.Create(doc, new List<ElementId> { device.Id }, ElectricalSystemType.FireAlarm);
            circuit.SelectPanel(panel);
            DMElementInfo deviceInfo = ElementInfo.GetFamilyInstanceInfo(device);
            deviceInfo.SetInt(UIForm.InstanceFields.iShowOnOneLine, UIForm.InstanceFields.Values.iYes);
            deviceInfo.SaveDuringTransaction();
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
            docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitGraphic, DeviceGraphic);
            docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitType, "Default");
            docInfo.SetString(Options.OLD_feederSegment_family_default, Segment);
            docInfo.SetString(Options.OLD_feederSegment_type_default, "New Solid");
            docInfo.SaveDuringTransaction();
            t.Commit();
            return (panel, device, circuit, view);
        }

        [Fact]
        public void EditRiserInsertsAPanelsCircuitThenModifiesAndUpdatesIt()
        {
            var (panel, device, circuit, view) = Model();
            JObject Riser(string op, JObject args) { args["op"] = op; args["circuitId"] = circuit.Id.Value; args["viewId"] = view.Id.Value; return Call("edit_riser", args); }
            XYZ Location(FamilyInstance fi) => ((LocationPoint)fi.Location).Point;
            FamilyInstance[] Segments() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.OwnerViewId == view.Id && fi.Symbol.Family.Name == Segment).ToArray();
            var insertArgs = new JObject
            {
                ["wrapDirection"] = "down", ["insertionPoint"] = new JObject { ["x"] = 1, ["y"] = 0 }, ["wrapPoint"] = new JObject { ["x"] = 20, ["y"] = 0 },
            };
            Assert.Equal("PanelNotOnView", (string)Riser("insert_circuit", insertArgs)["error"]["data"]["kind"]);
            Assert.Equal("CircuitNotOnView", (string)Riser("update_circuit", new JObject())["error"]["data"]["kind"]);

            Content(Call("edit_riser", new JObject { ["op"] = "insert_panel", ["panelId"] = panel.Id.Value, ["viewId"] = view.Id.Value, ["graphic"] = PanelGraphic, ["location"] = new JObject { ["x"] = 0, ["y"] = 0 } }));
            var inserted = Content(Riser("insert_circuit", insertArgs));
            Assert.Equal(circuit.Id.Value, (long)inserted["insertedCircuitIds"].Single());
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(device, view.Id);
            Assert.Equal((DeviceGraphic, view.Id), (deviceGraphic.Symbol.Family.Name, deviceGraphic.OwnerViewId));
            XYZ before = Location(deviceGraphic);
            Assert.Equal(2, Segments().Length);   // the panel to the detector, the detector to its end-of-line graphic

            // A new wrap direction and insertion point: the circuit is laid out again, its device shifted with the insertion point.
            Assert.Equal(-32602, (int)Riser("modify_circuit", new JObject())["error"]["code"]);
            var modified = Content(Riser("modify_circuit", new JObject { ["wrapDirection"] = "up", ["insertionPoint"] = new JObject { ["x"] = 4, ["y"] = -3 } }));
            Assert.Equal("up", (string)modified["applied"]["wrapDirection"]);
            Assert.True(Location(deviceGraphic).IsAlmostEqualTo(before + new XYZ(3, -3, 0)));

            // A second detector joins the circuit in the model: update_circuit draws it on the view.
            FamilyInstance second = RiserTests.AddShownDevice(circuit, "Smoke", new XYZ(20, 0, 0));
            Assert.Null(OneLineDiagram.DeviceFromModel(second, view.Id));
            Assert.Equal(circuit.Id.Value, (long)Content(Riser("update_circuit", new JObject()))["updatedCircuitIds"].Single());
            Assert.Equal(view.Id, OneLineDiagram.DeviceFromModel(second, view.Id).OwnerViewId);
            Assert.Equal(3, Segments().Length);
        }

        // A dialog the add-in shows during an MCP write (no default circuit segment in the project options) is in the reply.
        [Fact]
        public void InsertCircuitReportsTheDialogsItsWorkShowed()
        {
            var (panel, _, circuit, view) = Model();
            using (var t = new Transaction(doc, "No default segment"))
            {
                t.Start();
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                docInfo.SetString(Options.OLD_feederSegment_family_default, "");
                docInfo.SaveDuringTransaction();
                t.Commit();
            }
            Content(Call("edit_riser", new JObject { ["op"] = "insert_panel", ["panelId"] = panel.Id.Value, ["viewId"] = view.Id.Value, ["graphic"] = PanelGraphic, ["location"] = new JObject { ["x"] = 0, ["y"] = 0 } }));

            var inserted = Content(Call("edit_riser", new JObject
            {
                ["op"] = "insert_circuit", ["circuitId"] = circuit.Id.Value, ["viewId"] = view.Id.Value, ["wrapDirection"] = "down",
                ["insertionPoint"] = new JObject { ["x"] = 1, ["y"] = 0 }, ["wrapPoint"] = new JObject { ["x"] = 20, ["y"] = 0 },
            }));

            Assert.Contains(inserted["warnings"].Values<string>(), w => w.StartsWith("Dialog: Error loading \"\" family.") && w.Contains("default circuit segment"));
        }

        [Fact]
        public void RiserGraphicsToolsListACircuitTypesEndOfLineGraphicsAndItsTypesAndSetOne()
        {
            using (var t = new Transaction(doc, "EOL family"))
            {
                t.Start();
                var eol = doc.AddElement(new Family { Name = EolGraphic, FamilyCategory = doc.Settings.Categories[BuiltInCategory.OST_DetailComponents] });
                foreach (string type in new[] { "Horizontal", "Vertical" }) doc.AddElement(new FamilySymbol { Name = type, Family = eol });
                t.Commit();
            }
            var slot = new JObject { ["circuitType"] = "NAC", ["slot"] = "classBEol" };
            JObject With(JObject more) { var o = (JObject)slot.DeepClone(); o.Merge(more); return o; }

            var listed = Content(Call("list_riser_graphics", slot));
            Assert.Equal(new JObject { ["group"] = "Resistors", ["graphic"] = "EOL Resistor", ["file"] = EolGraphic }, listed["graphics"].Single());
            CircuitTypeModel Nac() => CircuitTypeService.LoadAll(doc).Single(c => c.Name == "NAC");
            Assert.Equal(Nac().sEolGraphicClassB, (string)listed["current"]["graphic"]);
            Assert.Equal("CircuitTypeNotFound", (string)Call("list_riser_graphics", new JObject { ["circuitType"] = "Sprinkler", ["slot"] = "classBEol" })["error"]["data"]["kind"]);

            var types = Content(Call("list_riser_graphic_types", With(new JObject { ["graphic"] = "EOL Resistor" })));
            Assert.Equal(new[] { "Horizontal", "Vertical" }, types["types"].Values<string>());
            // The panel graphic's row is in a PANEL group of the table, so it is no end-of-line graphic.
            Assert.Equal("GraphicNotFound", (string)Call("list_riser_graphic_types", With(new JObject { ["graphic"] = PanelGraphic }))["error"]["data"]["kind"]);

            var badType = Call("set_riser_graphics", With(new JObject { ["graphic"] = "EOL Resistor", ["type"] = "Diagonal" }));
            Assert.Equal(new[] { "Horizontal", "Vertical" }, badType["error"]["data"]["validTypes"].Values<string>());
            Content(Call("set_riser_graphics", With(new JObject { ["graphic"] = "EOL Resistor", ["type"] = "vertical" })));
            var current = Content(Call("list_riser_graphics", slot))["current"];
            Assert.Equal(("Custom", EolGraphic, "Vertical"), ((string)current["mode"], (string)current["graphic"], (string)current["type"]));
            Assert.Equal((EolGraphic, "Vertical"), (Nac().sEolGraphicClassB, Nac().sEolTypeClassB));

            // the same slot of one circuit, through the Edit Circuits window's model
            var (_, _, circuit, _) = Model();
            Content(Call("set_riser_graphics", new JObject { ["circuitId"] = circuit.Id.Value, ["slot"] = "classBEol", ["graphic"] = "EOL Resistor", ["type"] = "Horizontal" }));
            DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
            Assert.Equal((EolGraphic, "Horizontal"), (info.GetString(UIForm.CircuitFields.sClassBEndOfLineGraphic), info.GetString(UIForm.CircuitFields.sClassBEndOfLineType)));

            // a feeder segment graphic given without a type takes its first type, and is read back as set
            File.AppendAllLines(Path.Combine(custom, OneLineDiagram.FeedersFileName), new[] { "TYPE\t5\tWiring\tSEGMENT", "GRAPHIC\tSimple\t" + Segment + "\t5" });
            var feeder = new JObject { ["circuitType"] = "NAC", ["slot"] = "feederSegment" };
            Assert.Equal("Custom", (string)Content(Call("set_riser_graphics", new JObject(feeder) { ["graphic"] = "Simple" }))["applied"]["mode"]);
            current = Content(Call("list_riser_graphics", feeder))["current"];
            Assert.Equal(("Custom", Segment, "New Solid"), ((string)current["mode"], (string)current["graphic"], (string)current["type"]));
        }

        // The family editors list the panel and the device graphics together; the shared list of panel graphics keeps only those.
        [Fact]
        public void FamilyEditorsGraphicListsLeaveTheSharedPanelGraphicsAsTheyAre()
        {
            File.AppendAllLines(Path.Combine(custom, OneLineDiagram.EquipmentFileName), new[] { "TYPE\t2\tDevices\tDEVICE", "ONE-LINE\tSmoke Riser\t" + DeviceGraphic + "\t2" });

            var device = new UIForm.EditFamilyFireDeviceDataModel(doc);
            var panel = new UIForm.EditFamilyFirePanelDataModel(doc);

            Assert.All(new[] { device.oneLineOneLines, panel.oneLineOneLines }, list => Assert.Equal(new[] { PanelGraphic, DeviceGraphic }, list.Select(g => g.File)));
            Assert.Equal(new[] { PanelGraphic }, OneLineDiagram.EquipmentGraphics.OneLineListPanel.Select(g => g.File));
        }
    }
}
