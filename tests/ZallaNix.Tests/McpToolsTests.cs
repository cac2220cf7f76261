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

namespace ZallaNix.Tests
{
    /// <summary>
    /// The MCP tools through McpServerHost over HTTP, each on a stand-in project built in the test: the
    /// device, fire-panel, riser, electrical-settings and cable/circuit-type tools, and the errors they raise.
    /// </summary>
    [Collection("MCP server")]
    public class McpToolsTests : McpSession
    {

        public McpToolsTests()
        {
            // The customization folder holds the riser equipment file (one panel graphic) and the graphic's family.
            string custom = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zallanix-mcp-customization")).FullName;
            File.WriteAllLines(Path.Combine(custom, OneLineDiagram.EquipmentFileName),
                new[] { "*META", "VERSION\t1", "TYPE\t1\tPanels\tPANEL", "ONE-LINE\tFACP Riser\tFACP Riser\t1" });
            File.WriteAllText(Path.Combine(custom, "FACP Riser.rfa"), "");
            UseCustomization(custom);

            var app = new Application();
            doc = new Document(app, "Fire Alarm Model");
            var session = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            session.ActiveUIDocument.Application = session;
            Start(session);
        }

        private static JToken Field(JObject target, string key) => target["fields"].Single(f => (string)f["key"] == key);

        /// <summary>
        /// A fire-alarm panel and a horn strobe on a circuit from it, whose family the add-in takes for a fire-alarm device
        /// (an edit of the strobe recalculates its circuit).
        /// </summary>
        private (FamilyInstance panel, FamilyInstance device) PanelWithDevice()
        {
            FamilyInstance Place(string family, BuiltInCategory category, params string[] types)
            {
                var f = doc.AddElement(new Family { Name = family });
                f.FamilyCategory = f.Category = doc.Settings.Categories[category];
                var symbols = types.Select(type => doc.AddElement(new FamilySymbol { Name = type, Family = f, Category = f.FamilyCategory })).ToList();
                var fi = doc.AddElement(new FamilyInstance(symbols[0]) { Location = new LocationPoint(XYZ.Zero) });
                fi.AddConnector(Domain.DomainElectrical, ElectricalSystemType.FireAlarm);
                return fi;
            }
            var panel = Place("Fire Alarm Control Panel", BuiltInCategory.OST_ElectricalEquipment, "FACP 2-Loop");
            panel.AddParameter(new Parameter(BuiltInParameter.RBS_ELEC_MOUNTING, StorageType.String, ""));
            var device = Place("Horn Strobe", BuiltInCategory.OST_FireAlarmDevices, "Wall 75cd", "Wall 110cd");
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                DMElementInfo family = device.GetFamilyInfo();
                family.SetInt("iDeviceType", 32);
                family.SaveDuringTransaction();
                ElectricalSystem.Create(doc, new List<ElementId> { device.Id }, ElectricalSystemType.FireAlarm).SelectPanel(panel);
                t.Commit();
            }
            return (panel, device);
        }

        [Fact]
        public void DescribeInstanceReadsTheDevicesFieldsAndSetInstanceWritesOne()
        {
            var (_, device) = PanelWithDevice();

            var described = (JObject)Content(Call("describe_instance", new JObject { ["instanceId"] = device.Id.Value }))["instances"].Single();
            Assert.Equal("Horn Strobe", (string)described["familyName"]);
            Assert.Equal("Fire Alarm Device", (string)Field(described, "deviceType")["value"]);
            Assert.Equal("Wall 75cd", (string)Field(described, "familyType")["value"]);
            Assert.True((bool)Field(described, "isStrobe")["editable"]);

            var fields = new JObject { ["familyType"] = "Wall 110cd", ["isStrobe"] = "No" };
            var set = Content(Call("set_instance", new JObject { ["instanceId"] = device.Id.Value, ["fields"] = fields }));
            Assert.Equal(1, (int)set["succeeded"]);
            Assert.Equal("Wall 110cd", device.Symbol.Name);
            var again = (JObject)Content(Call("describe_instance", new JObject { ["instanceId"] = device.Id.Value, ["fieldKeys"] = new JArray("familyType", "isStrobe") }))["instances"].Single();
            Assert.Equal(new[] { "Wall 110cd", "No" }, again["fields"].Select(f => (string)f["value"]));
        }

        [Fact]
        public void DescribeFirePanelReadsThePanelsFieldsAndSetFirePanelWritesOne()
        {
            var (panel, _) = PanelWithDevice();

            var described = (JObject)Content(Call("describe_fire_panel", new JObject { ["panelId"] = panel.Id.Value }))["panels"].Single();
            Assert.Equal("Fire Alarm Control Panel", (string)Field(described, "family")["value"]);
            Assert.Contains("SLC", Field(described, "circuitType")["options"].Values<string>());

            var set = Content(Call("set_fire_panel", new JObject { ["panelId"] = panel.Id.Value, ["fields"] = new JObject { ["mounting"] = "Surface" } }));
            Assert.Equal(1, (int)set["succeeded"]);
            var again = (JObject)Content(Call("describe_fire_panel", new JObject { ["panelId"] = panel.Id.Value, ["fieldKeys"] = new JArray("mounting") }))["panels"].Single();
            Assert.Equal("Surface", (string)Field(again, "mounting")["value"]);
        }

        [Fact]
        public void RiserToolInsertsAPanelsGraphicOnADraftingViewOnce()
        {
            var (panel, _) = PanelWithDevice();
            var view = doc.AddElement(new ViewDrafting { Name = "Riser" });
            var insert = new JObject
            {
                ["op"] = "insert_panel", ["panelId"] = panel.Id.Value, ["viewId"] = view.Id.Value, ["graphic"] = "FACP Riser",
                ["location"] = new JObject { ["x"] = 0, ["y"] = 0 },
            };

            var symbol = (FamilyInstance)doc.GetElement(new ElementId((long)Content(Call("edit_riser", insert))["symbolId"]));
            Assert.Equal(view.Id, symbol.OwnerViewId);
            Assert.Equal("FACP Riser", symbol.Symbol.Family.Name);

            var again = Call("edit_riser", insert);
            Assert.Equal(-32003, (int)again["error"]["code"]);
            Assert.Equal("AlreadyInserted", (string)again["error"]["data"]["kind"]);
        }

        [Fact]
        public void CableAndCircuitTypeToolsListTheTablesAndEditThem()
        {
            var cables = Content(Call("list_cable_types", null));
            Assert.Contains("Copper, Uncoated", cables["groups"].Select(g => (string)g["name"]));
            var added = Content(Call("edit_cable_types", new JObject { ["action"] = "addGroup", ["group"] = "Aluminum" }));
            Assert.Equal("Aluminum", (string)added["applied"]["group"]);
            Assert.Contains("Aluminum", Content(Call("list_cable_types", null))["groups"].Select(g => (string)g["name"]));

            var types = Content(Call("list_circuit_types", null));
            Assert.Contains("NAC", types["circuitTypes"].Select(c => (string)c["circuitType"]));
            var edited = Content(Call("edit_circuit_types", new JObject { ["action"] = "edit", ["circuitType"] = "NAC", ["addressPrefix"] = "N" }));
            Assert.Equal("N", (string)edited["circuitTypes"].Single()["addressPrefix"]);
        }

        [Fact]
        public void ElectricalSettingsToolCreatesDemandFactorsAndDistributionSystemsAndKeepsAUsedDemandFactor()
        {
            var factor = Content(Call("edit_electrical_settings", new JObject
            {
                ["op"] = "demand_factor", ["action"] = "create", ["name"] = "Fire Alarm 100%", ["rule"] = "Constant",
                ["values"] = new JArray(new JObject { ["factor"] = 100 }),
            }));
            Assert.True((bool)factor["created"]);
            var system = Content(Call("edit_electrical_settings", new JObject
            {
                ["op"] = "distribution_system", ["action"] = "create", ["name"] = "120 Single", ["phase"] = "single", ["wires"] = 2,
            }));
            Assert.Equal("120 Single", (string)system["distributionSystem"]["name"]);
            Content(Call("edit_electrical_settings", new JObject
            {
                ["op"] = "load_classification", ["action"] = "create", ["name"] = "Fire Alarm", ["demandFactor"] = "Fire Alarm 100%",
            }));

            var refused = Call("edit_electrical_settings", new JObject { ["op"] = "demand_factor", ["action"] = "delete", ["name"] = "Fire Alarm 100%" });
            Assert.Equal(-32003, (int)refused["error"]["code"]);
            Assert.Equal("InUse", (string)refused["error"]["data"]["kind"]);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ElectricalDemandFactorDefinition)).ToElements());
        }

        [Fact]
        public void EditToolsRefuseBadArgumentsAndReportEachTargetTheyCannotEdit()
        {
            var (panel, device) = PanelWithDevice();

            var noFields = Call("set_instance", new JObject { ["instanceId"] = device.Id.Value });
            Assert.Equal(-32602, (int)noFields["error"]["code"]);
            var noDocument = Call("describe_fire_panel", new JObject { ["panelId"] = panel.Id.Value, ["documentTitle"] = "Other Project" });
            Assert.Equal(-32002, (int)noDocument["error"]["code"]);
            var duplicate = Call("edit_cable_types", new JObject { ["action"] = "addGroup", ["group"] = "Copper, Uncoated" });
            Assert.Equal(-32602, (int)duplicate["error"]["code"]);
            Assert.Equal("DuplicateGroupName", (string)duplicate["error"]["data"]["kind"]);

            // One call, one device edited twice: each edit fails on its own and the other ids land in their buckets.
            var set = Content(Call("set_instance", new JObject
            {
                ["edits"] = new JArray(
                    new JObject { ["instanceId"] = device.Id.Value, ["fields"] = new JObject { ["isStrobe"] = "Maybe" } },
                    new JObject { ["instanceId"] = device.Id.Value, ["fields"] = new JObject { ["instanceId"] = 5 } },
                    new JObject { ["instanceId"] = panel.Id.Value, ["fields"] = new JObject { ["isStrobe"] = "No" } },
                    new JObject { ["instanceId"] = 99999, ["fields"] = new JObject { ["isStrobe"] = "No" } }),
            }));
            Assert.Equal(new[] { "BadOption", "IdentityKey" }, set["instances"].Select(i => (string)i["error"]["kind"]));
            Assert.Equal(panel.Id.Value, (long)set["notADeviceIds"].Single());
            Assert.Equal(99999, (long)set["notFoundInstanceIds"].Single());
        }
    }
}
