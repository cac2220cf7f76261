/*
 * Drives the panel-load, family-type and circuit MCP tools over HTTP on the example fire-alarm
 * model, reading results back from the replies and from the panel info the add-in stores. The
 * constructor walks up from the test's base directory to find example/RevitHost/FireAlarm.json,
 * opens it and starts a session on it, so panel 2000, circuit 3001 and view 401 are elements of
 * that file. PanelFamily builds a separate in-memory panel family configured by
 * Main.ConfigureFamily, and Panel reads one type's dialog view model the way the family-type tools
 * load it. Load rows are addressed by ids such as "panel:1", and refusals come back as JSON-RPC
 * error codes with a data kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.Tests
{
    /// <summary>The panel-load, family-type and circuit tools over HTTP, on the example model and a stand-in panel family; the
    /// battery schedule of the panel's loads.</summary>
    [Collection("MCP server")]
    public class FamilyAndPanelLoadsTests : McpSession
    {
        public FamilyAndPanelLoadsTests()
        {
            // The loop stops at the first ancestor folder that holds the model file, or at the
            // root; if no ancestor holds it, model stays null.
            string model = null;
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); model == null && dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "example", "RevitHost", "FireAlarm.json")))
                    model = Path.Combine(dir.FullName, "example", "RevitHost", "FireAlarm.json");
            var app = new Application();
            doc = app.OpenDocumentFile(model);
            var session = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            // The UI document is pointed back at the session, so the UI document and the
            // application each reach the other.
            session.ActiveUIDocument.Application = session;
            Start(session);
        }

        // A circuit in the slot the model file gives it on its panel is the Edit Circuits row that describe_circuit reads.
        [Fact]
        public void DescribeCircuitListsTheFieldsOfACircuitInItsPanelsSlot()
        {
            // Circuit 3001 is an element of the example model, and the reply's circuits array must
            // hold exactly one entry for it.
            var described = (JObject)Content(Call("describe_circuit", new JObject { ["circuitId"] = 3001 }))["circuits"].Single();

            Assert.Equal("FACP-1", (string)described["panelName"]);
            // Subset only requires these four keys to be present; the reply may list more fields.
            Assert.Subset(described["fields"].Select(f => (string)f["key"]).ToHashSet(), new HashSet<string> { "description", "circuitType", "wireSize", "circuitLength" });
            Assert.Equal("Detection Loop 1", (string)described["fields"].Single(f => (string)f["key"] == "description")["value"]);
        }

        [Fact]
        public void AddedPanelLoadIsStoredOnThePanelAndDescribedBack()
        {
            // Panel 2000 starts with no panel loads, so the first one added gets the id "panel:1".
            var before = (JObject)Content(Call("describe_panel_loads", new JObject { ["panelId"] = 2000 }));
            Assert.Empty((JArray)before["panelLoads"]);

            // The alarm load is given as the text "120 mA" and the standby load as a plain number
            // in amps; the reply shows the alarm load as 0.12.
            var after = (JObject)Content(Call("edit_panel_loads", new JObject
            {
                ["op"] = "add", ["panelId"] = 2000, ["name"] = "Annunciator", ["standbyLoad"] = 0.05, ["alarmLoad"] = "120 mA", ["quantity"] = 2,
            }));

            // The row id "panel:1" matches the index 1 under which GetFireKey stores Name, Standby
            // and Quantity in the panel's info.
            var row = (JObject)Assert.Single((JArray)after["panelLoads"]);
            Assert.Equal("panel:1", (string)row["loadId"]);
            Assert.Equal(0.12, (double)row["alarmLoad"], 6);
            Assert.True((bool)row["active"]);
            DMElementInfo stored = ElementInfo.GetPanelInfo((FamilyInstance)doc.GetElement(new ElementId(2000L)));
            Assert.Equal("Annunciator", stored.GetString(DMInstanceLoad.GetFireKey(1, "Name")));
            Assert.Equal(0.05, stored.GetDouble(DMInstanceLoad.GetFireKey(1, "Standby")), 6);
            Assert.Equal(2, stored.GetInt(DMInstanceLoad.GetFireKey(1, "Quantity")));
        }

        [Fact]
        public void PanelLoadsAreEditedReorderedAndDeletedByLoadId()
        {
            // Edit adds op and panelId to each request, Names lists the row names of a reply, and
            // Sum multiplies each load the panel carries by its quantity and adds them up.
            JObject Edit(string op, JObject args) { args["op"] = op; args["panelId"] = 2000; return Call("edit_panel_loads", args); }
            string[] Names(JObject reply) => ((JArray)Content(reply)["panelLoads"]).Select(r => (string)r["name"]).ToArray();
            var panel = (FamilyInstance)doc.GetElement(new ElementId(2000L));
            double Sum(Func<FireLoad, double> load) => DistributionEquipment.GetLoads(panel).Sum(l => load(l) * l.Quantity);
            Edit("add", new JObject { ["name"] = "Annunciator", ["standbyLoad"] = 0.05, ["alarmLoad"] = 0.1, ["quantity"] = 2 });
            Edit("add", new JObject { ["name"] = "Relay", ["standbyLoad"] = 0.01, ["alarmLoad"] = 0.02, ["quantity"] = 1 });
            // Alarm: 0.1 A x 2 + 0.02 A x 1 = 0.22 A.
            Assert.Equal(0.22, Sum(l => l.AlarmLoad), 6);

            // After panel:1 becomes 200 mA x 3: alarm 0.2 x 3 + 0.02 = 0.62 A; standby 0.05 x 3 +
            // 0.01 = 0.16 A.
            var edited = (JObject)Content(Edit("edit", new JObject { ["loadId"] = "panel:1", ["alarmLoad"] = "200 mA", ["quantity"] = 3 }));
            Assert.Equal(0.2, (double)edited["panelLoads"][0]["alarmLoad"], 6);
            Assert.Equal(0.2, ElementInfo.GetPanelInfo(panel).GetDouble(DMInstanceLoad.GetFireKey(1, "Alarm")), 6);
            Assert.Equal(0.62, Sum(l => l.AlarmLoad), 6);
            Assert.Equal(0.16, Sum(l => l.StandbyLoad), 6);

            // An order that names only panel:2 puts Relay ahead of Annunciator.
            Assert.Equal(new[] { "Relay", "Annunciator" }, Names(Edit("reorder", new JObject { ["order"] = new JArray("panel:2") })));
            // Deleting panel:2 after the reorder still removes Relay, so ids follow the loads
            // rather than their positions; what is left is 0.2 A x 3 = 0.6 A.
            Assert.Equal(new[] { "Annunciator" }, Names(Edit("delete", new JObject { ["loadId"] = "panel:2" })));
            Assert.Equal(0.6, Sum(l => l.AlarmLoad), 6);

            // panel:7 names no load and gives LoadNotFound; an order that names a family row gives
            // LoadSetMismatch; both use -32602.
            var missing = Edit("edit", new JObject { ["loadId"] = "panel:7", ["quantity"] = 1 });
            var familyRowInOrder = Edit("reorder", new JObject { ["order"] = new JArray("family:1") });
            Assert.Equal(new[] { -32602, -32602 }, new[] { (int)missing["error"]["code"], (int)familyRowInOrder["error"]["code"] });
            Assert.Equal("LoadNotFound", (string)missing["error"]["data"]["kind"]);
            Assert.Equal("LoadSetMismatch", (string)familyRowInOrder["error"]["data"]["kind"]);
        }

        // The project never saved its options (no Project Options step): the schedule reads Options.Defaults.
        [Fact]
        public void BatteryScheduleOfANewProjectSizesThePanelsLoadsWithTheDefaultTimesAndSafetyFactor()
        {
            Content(Call("edit_panel_loads", new JObject { ["op"] = "add", ["panelId"] = 2000, ["name"] = "Annunciator", ["standbyLoad"] = 0.05, ["alarmLoad"] = 0.12, ["quantity"] = 2 }));
            // The schedule is placed in view 401 at the origin; the project never saved its
            // options, so Options.Defaults supplies the times and the safety factor.
            Content(Call("insert_battery_schedule", new JObject { ["panelId"] = 2000, ["viewId"] = 401, ["location"] = new JObject { ["x"] = 0, ["y"] = 0 } }));

            // standby 2 x 0.05 A x 24 h = 2.4 Ah; alarm 2 x 0.12 A x 15 min / 60 = 0.06 Ah; (2.4 + 0.06) Ah x 1.25 = 3.075 Ah
            Assert.Equal("3.075 Ah", CalculationTests.After(doc, "Battery Capacity"));
        }

        /// <summary>
        /// Builds the family "FACP" in the electrical equipment category with a text Model
        /// parameter, set to "FACP-200" on the 2-Loop type only, and two types; ConfigureFamily
        /// must report success.
        /// </summary>
        Document PanelFamily()
        {
            var fam = new Document(uiapp.Application, "FACP", isFamilyDocument: true);
            fam.OwnerFamily.FamilyCategory = new Category(BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment");
            var model = fam.FamilyManager.AddParameter(new FamilyParameter(new InternalDefinition("Model"), StorageType.String));
            fam.FamilyManager.AddType(new FamilyType("FACP 2-Loop")).SetValue(model, "FACP-200");
            fam.FamilyManager.AddType(new FamilyType("FACP 4-Loop"));
            Assert.True(Main.ConfigureFamily(fam));
            return fam;
        }

        // The panel family's dialog as the family-type tools load it for one type, its circuit class
        // pull-down read as the dialog reads it.
        static EditFamilyFirePanelViewModel Panel(Document fam, string type)
        {
            // Each call builds a fresh view model from the family, so a value read here comes from
            // the family and not from an earlier view model.
            var vm = FamilyEditService.BuildPanelVm(fam, type, out _);
            Assert.Equal(new[] { "Use project options setting", "A", "B" }, vm.CircuitClassItemSource);
            return vm;
        }

        // The family edits begin past the licence gate: a field set for one family type is kept for
        // that type only.
        [Fact]
        public void FamilyTypeFieldSetPastTheLicenceGateIsKeptForThatTypeOnly()
        {
            var fam = PanelFamily();
            Assert.Equal("Use project options setting", Panel(fam, "FACP 2-Loop").CircuitClassSelectedItem);

            // The set goes through the dialog's property on one view model; the next two reads
            // load fresh ones to show the value went into the family.
            Panel(fam, "FACP 2-Loop").CircuitClassSelectedItem = "B";

            Assert.Equal("B", Panel(fam, "FACP 2-Loop").CircuitClassSelectedItem);
            Assert.Equal("Use project options setting", Panel(fam, "FACP 4-Loop").CircuitClassSelectedItem);
        }

        // With the refusing licence stand-ins the family edits refuse and say a licence is needed:
        // the describe keeps the Revit parameters only, the set changes nothing, the panel family's
        // load table is refused outright.
        [Fact]
        public void FamilyEditsRefuseWithoutALicence()
        {
            var fam = PanelFamily();
            // The same type is described, set and asked for its loads; each call answers in its
            // own way to the missing licence.
            var described = (JObject)Content(Call("describe_family_type", new JObject { ["familyDocument"] = "FACP", ["familyType"] = "FACP 2-Loop" }));
            var set = (JObject)Content(Call("set_family_type", new JObject { ["familyDocument"] = "FACP", ["familyType"] = "FACP 2-Loop", ["fields"] = new JObject { ["circuitClass"] = "B" } }));
            var loads = Call("describe_panel_loads", new JObject { ["familyDocument"] = "FACP", ["familyType"] = "FACP 2-Loop" });

            // The Revit parameter Model still shows "FACP-200", while designMasterUnavailable
            // carries LicenseRequired.
            Assert.Equal("FACP-200", (string)described["types"][0]["revitParameters"]["parameters"][0]["value"]["value"]);
            Assert.Equal("LicenseRequired", (string)described["types"][0]["designMasterUnavailable"]["kind"]);
            // No type succeeds, and the one type's error kind is LicenseRequired.
            Assert.Equal((0, "LicenseRequired"), ((int)set["succeeded"], (string)set["types"][0]["error"]["kind"]));
            // The load table is refused as a whole with -32012 and a message that says a license
            // is needed.
            Assert.Equal(-32012, (int)loads["error"]["code"]);
            Assert.Contains("license is needed", (string)loads["error"]["message"]);
            // The circuit class still reads the default, so the refused set wrote nothing to the
            // family.
            Assert.Equal("Use project options setting", Panel(fam, "FACP 2-Loop").CircuitClassSelectedItem);
        }

        [Fact]
        public void UnknownPanelOrFamilyTypeComesBackAsAnError()
        {
            // No element 999 exists in the model, so the add is refused with -32002.
            var panel = Call("edit_panel_loads", new JObject { ["op"] = "add", ["panelId"] = 999, ["name"] = "X", ["standbyLoad"] = 0, ["alarmLoad"] = 0 });
            Assert.Equal(-32002, (int)panel["error"]["code"]);

            // A new family document "FACP" with only the 2-Loop type is made, so asking for "FACP
            // 9-Loop" gives FamilyTypeNotFound with -32602.
            new Document(uiapp.Application, "FACP", isFamilyDocument: true).FamilyManager.AddType(new FamilyType("FACP 2-Loop"));
            var type = Call("describe_family_type", new JObject { ["familyDocument"] = "FACP", ["familyType"] = "FACP 9-Loop" });
            Assert.Equal(-32602, (int)type["error"]["code"]);
            Assert.Equal("FamilyTypeNotFound", (string)type["error"]["data"]["kind"]);
        }
    }
}
