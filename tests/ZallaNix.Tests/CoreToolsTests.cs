/*
 * Exercises the MCP tools through the HTTP session that McpSession starts on a fresh in-memory
 * project, checking both the JSON reply and the model objects the tool should or should not have
 * changed. The constructor assigns the document before starting the session, and each test then
 * builds its own elements in it. Successful replies are read through Content. The refusal tests
 * read the raw reply from Call, with its numeric error code and its data kind, and then confirm
 * that the model still holds the old value.
 */
using System;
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
    /// <summary>set_parameter, describe_circuit and the family-parameter tools through McpServerHost over HTTP.</summary>
    [Collection("MCP server")]
    public class CoreToolsTests : McpSession
    {
        /// <summary>
        /// The document is assigned to the shared field before Start, so the session's active
        /// document is the same one the tests add elements to.
        /// </summary>
        public CoreToolsTests()
        {
            var app = new Application();
            doc = new Document(app, "Fire Alarm Model");
            Start(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
        }

        /// <summary>
        /// The base session is torn down first, and only then is the document dropped from
        /// DMLicense's records.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            DMLicense.RemoveDocument(doc);
        }

        /// <summary>A fire-alarm panel feeding one circuit with a horn strobe on it.</summary>
        private ElectricalSystem PanelCircuit()
        {
            // Makes a family, a symbol and an instance, all added to the document, and gives the
            // instance one fire-alarm electrical connector so it can join a fire-alarm circuit;
            // the family and its category are set to the same category.
            FamilyInstance Place(string family, string type, BuiltInCategory category)
            {
                var f = doc.AddElement(new Family { Name = family });
                f.FamilyCategory = f.Category = doc.Settings.Categories[category];
                var fi = doc.AddElement(new FamilyInstance(doc.AddElement(new FamilySymbol { Name = type, Family = f })));
                fi.AddConnector(Domain.DomainElectrical, ElectricalSystemType.FireAlarm);
                return fi;
            }
            var panel = Place("Fire Alarm Control Panel", "FACP 2-Loop", BuiltInCategory.OST_ElectricalEquipment);
            panel.AddParameter(new Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME, StorageType.String, "FACP-1"));
            var device = Place("Horn Strobe", "Wall 75cd", BuiltInCategory.OST_FireAlarmDevices);
            // The circuit is built and its panel, load name and length are set in one transaction;
            // the using declaration disposes it at the end of the method, after Commit.
            using var t = new Transaction(doc, "Model");
            t.Start();
            // The circuit holds only the device; the panel becomes its base equipment through
            // SelectPanel, which describe_circuit reports as panelId.
            var circuit = ElectricalSystem.Create(doc, new[] { device.Id }, ElectricalSystemType.FireAlarm);
            circuit.SelectPanel(panel);
            circuit.LoadName = "NAC 1";
            // This 50.0 length is the value the refusal test checks is still there after
            // set_parameter asks for 80.
            circuit.AddParameter(new Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM, StorageType.Double, 50.0));
            t.Commit();
            return circuit;
        }

        [Fact]
        public void SetParameterWritesAPlainParameterIntoTheModel()
        {
            var wall = doc.AddElement(new Element { Name = "Wall" });
            // The parameter starts empty and the reference is kept, so the value can be read
            // straight from the element after the tool call.
            var comments = wall.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, ""));

            // The parameter is named by its BuiltInParameter enum name, and the element by the
            // long value of its id.
            var result = Content(Call("set_parameter", new JObject { ["elementId"] = wall.Id.Value, ["parameter"] = "ALL_MODEL_INSTANCE_COMMENTS", ["value"] = "Fire rated" }));

            Assert.Equal("Fire rated", (string)result["value"]);
            Assert.Equal("Fire rated", comments.AsString());
        }

        [Fact]
        public void SetParameterRefusesAParameterTheAddInOwns()
        {
            var circuit = PanelCircuit();

            var refused = Call("set_parameter", new JObject { ["elementId"] = circuit.Id.Value, ["parameter"] = "RBS_ELEC_CIRCUIT_LENGTH_PARAM", ["value"] = 80 });

            // -32010 with kind ProductOwnedParameter is the refusal; the length read back as 50.0
            // shows that nothing was written.
            Assert.Equal(-32010, (int)refused["error"]["code"]);
            Assert.Equal("ProductOwnedParameter", (string)refused["error"]["data"]["kind"]);
            Assert.Equal(50.0, circuit.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM).AsDouble());
        }

        [Fact]
        public void DescribeCircuitReportsTheCircuitTheDocumentHolds()
        {
            var circuit = PanelCircuit();

            var result = Content(Call("describe_circuit", new JObject { ["circuitId"] = circuit.Id.Value }));

            var described = (JObject)result["circuits"].Single();
            // The only circuit on the panel reads as number "1", and its "description" field
            // carries the LoadName set in PanelCircuit.
            Assert.Equal("1", (string)described["circuitNumber"]);
            Assert.Equal(circuit.BaseEquipment.Id.Value, (long)described["panelId"]);
            Assert.Equal("NAC 1", (string)described["fields"].Single(f => (string)f["key"] == "description")["value"]);
        }

        [Fact]
        public void AddFamilyParameterCreatesOneAndEditFamilySetsItsValue()
        {
            // The family document is made under "Horn Strobe.rfa", but the tools below name it
            // "Horn Strobe"; it is given a single type.
            var famDoc = new Document(uiapp.Application, "Horn Strobe.rfa", isFamilyDocument: true);
            famDoc.FamilyManager.AddType(new FamilyType("Wall 75cd"));

            var added = Content(Call("add_family_parameter", new JObject { ["familyDocument"] = "Horn Strobe", ["name"] = "Candela", ["parameterType"] = "Integer" }));
            Assert.True((bool)added["created"]);
            var candela = famDoc.FamilyManager.get_Parameter("Candela");
            Assert.Equal(StorageType.Integer, candela.StorageType);

            var set = Content(Call("edit_family", new JObject { ["op"] = "set_parameter", ["familyDocument"] = "Horn Strobe", ["parameter"] = "Candela", ["value"] = 75 }));
            // The count is 1 because the family holds only the "Wall 75cd" type, and that type is
            // current, so AsInteger reads 75.
            Assert.Equal(1, (int)set["appliedToTypeCount"]);
            Assert.Equal(75, famDoc.FamilyManager.CurrentType.AsInteger(candela));

            // Adding the same name a second time is refused with the JSON-RPC invalid-params code
            // -32602 and the kind FamilyParameterExists.
            var again = Call("add_family_parameter", new JObject { ["familyDocument"] = "Horn Strobe", ["name"] = "Candela", ["parameterType"] = "Integer" });
            Assert.Equal(-32602, (int)again["error"]["code"]);
            Assert.Equal("FamilyParameterExists", (string)again["error"]["data"]["kind"]);
        }
    }
}
