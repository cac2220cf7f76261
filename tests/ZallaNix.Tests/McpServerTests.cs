/*
 * Runs the add-in's MCP server end to end through McpSession. The constructor builds an
 * application with one document titled "Fire Alarm Model" and calls Start, which starts the Revit
 * thread, clears read-only mode and starts the server. Each test then sends JSON-RPC over HTTP,
 * and McpSession.Dispose stops the server and the thread. The tests cover the handshake and the
 * tool list, a tool that changes the model, the error codes, read-only mode, shutdown, and opening
 * the example model file.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;

namespace ZallaNix.Tests
{
    /// <summary>The MCP server over HTTP on loopback, with a stand-in Revit session on its own thread.</summary>
    [Collection("MCP server")]
    public class McpServerTests : McpSession
    {
        /// <summary>
        /// xUnit runs the constructor before each test, so every test gets a new application, a new
        /// document and a restarted server.
        /// </summary>
        public McpServerTests()
        {
            var app = new Application();
            doc = new Document(app, "Fire Alarm Model");
            Start(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
        }

        [Fact]
        public void ServerAnswersInitializeListsToolsAndRunsOneOnRevitsThread()
        {
            // The server echoes the protocol version it was asked for.
            var init = Rpc("initialize", new JObject { ["protocolVersion"] = "2025-03-26" });
            Assert.Equal("2025-03-26", (string)init["result"]["protocolVersion"]);
            Assert.NotNull(init["result"]["capabilities"]["tools"]);

            // tools/list returns full names with the common prefix that Call adds, and
            // Assert.Single requires exactly one match.
            var tools = (JArray)Rpc("tools/list", new JObject())["result"]["tools"];
            var running = Assert.Single(tools, t => (string)t["name"] == "weldevia_get_running_revit_instances");
            Assert.Equal("object", (string)running["inputSchema"]["type"]);

            // Call sends an empty arguments object when it is given null.
            var instances = (JArray)Content(Call("get_running_revit_instances", null));
            var entry = (JObject)Assert.Single(instances);
            // The server runs inside the test process, so the reported process id is this
            // process's own.
            Assert.Equal(Environment.ProcessId, (int)entry["processId"]);
            // This is false because Start reset McpReadOnly before starting the server.
            Assert.False((bool)entry["readOnly"]);
            Assert.Equal("Fire Alarm Model", (string)entry["activeDocument"]["title"]);
            Assert.NotNull(entry["trialModeWarning"]);
        }
            /// <summary>
            /// The tool runs on the Revit thread but edits the same Document object, so the
            /// collector below sees its result.
            /// </summary>
            [Fact]
        public void EditToolChangesTheModelThroughToolsCall()
        {
            var reply = Call("edit_electrical_settings", new JObject
            {
                ["op"] = "load_classification", ["action"] = "create", ["name"] = "Fire Alarm", ["abbreviation"] = "FA",
            });
            var result = (JObject)Content(reply);
            Assert.True((bool)result["created"]);
            Assert.Equal("FA", (string)result["after"]["abbreviation"]);
            // Assert.Single also requires that exactly one load classification was made.
            var made = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalLoadClassification)).ToElements());
            Assert.Equal("Fire Alarm", made.Name);
        }

        [Fact]
        public void ToolRefusalsComeBackAsJsonRpcErrorsWithTheirCodeAndKind()
        {
            // Leaving out "action" gives -32602, the JSON-RPC code for invalid params.
            var missing = Call("edit_electrical_settings", new JObject { ["op"] = "load_classification" });
            Assert.Equal(-32602, (int)missing["error"]["code"]);

            var unknown = Call("edit_electrical_settings", new JObject { ["op"] = "load_classification", ["action"] = "edit", ["loadClassificationId"] = 999 });
            // An id that matches no element gives a code in the server-defined range, with kind
            // NotFound in the error's data.
            Assert.Equal(-32002, (int)unknown["error"]["code"]);
            Assert.Equal("NotFound", (string)unknown["error"]["data"]["kind"]);

            // -32601 is the JSON-RPC code for an unknown method.
            Assert.Equal(-32601, (int)Rpc("no/such/method", new JObject())["error"]["code"]);
        }

        [Fact]
        public void ReadOnlyModeRefusesModelChangingToolsButNotReads()
        {
            // McpReadOnly is process-wide; Dispose and the next Start both set it back to false.
            UserOptions.McpReadOnly = true;
            var refused = Call("edit_electrical_settings", new JObject { ["op"] = "load_classification", ["action"] = "create", ["name"] = "X" });
            Assert.Equal(-32011, (int)refused["error"]["code"]);
            Assert.Equal("ReadOnly", (string)refused["error"]["data"]["kind"]);
            // The refusal happens before any change, so the document still has no load
            // classification.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalLoadClassification)).ToElements());

            // Reads still work in read-only mode, and the listing reports the mode.
            var entry = ((JArray)Content(Call("get_running_revit_instances", null)))[0];
            Assert.True((bool)entry["readOnly"]);
        }

        // Shutting the add-in down stops the server, so it answers no more.
        [Fact]
        public void AddinShutdownStopsTheServer()
        {
            // OnShutdown receives a controlled application that wraps the session's UIApplication.
            Assert.Equal(Result.Succeeded, new ZallaNix.Main().OnShutdown(new UIControlledApplication(uiapp)));
            // The post fails once the server has stopped; ThrowsAny also accepts the wrapped
            // exception that .Result raises.
            Assert.ThrowsAny<Exception>(() => Rpc("tools/list", new JObject()));
        }

        [Fact]
        public void ExampleHostsModelFileOpensThroughTheStandInAndTheServerAnswersFromIt()
        {
            // Searches upward from the output folder and stops at the first folder that holds the
            // example model, or at the root.
            string model = null;
            for (var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory); model == null && dir != null; dir = dir.Parent)
                if (System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "example", "RevitHost", "FireAlarm.json")))
                    model = System.IO.Path.Combine(dir.FullName, "example", "RevitHost", "FireAlarm.json");
            // Replacing the active UI document makes the server answer from the opened model
            // instead of the constructor's document.
            uiapp.ActiveUIDocument = new UIDocument(uiapp.Application.OpenDocumentFile(model));

            var active = ((JArray)Content(Call("get_running_revit_instances", null)))[0]["activeDocument"];
            // The title is the file name without its extension.
            Assert.Equal("FireAlarm", (string)active["title"]);
            Assert.Equal("Level 1 - Fire Alarm", (string)active["activeView"]["name"]);
        }
    }
}
