using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;

namespace ZallaNix.Tests
{
    /// <summary>The example host's start: the shipped model file opened through the stand-in, the MCP server answering from it.</summary>
    [Collection("MCP server")]
    public class ExampleHostTests
    {
        private static string ShippedModel()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "example", "RevitHost", "FireAlarm.json");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("example/RevitHost/FireAlarm.json");
        }

        [Fact]
        public void ShippedModelOpensAndTheServerAnswersFromIt()
        {
            var app = new Application();
            Document doc = app.OpenDocumentFile(ShippedModel());
            var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            uiapp.StartRevitThread();
            McpServerHost.Start();
            try
            {
                using var http = new HttpClient();
                var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call", ["params"] = new JObject { ["name"] = "weldevia_get_running_revit_instances" } };
                var response = http.PostAsync($"http://127.0.0.1:{McpServerHost.Port}/mcp/", new StringContent(request.ToString(), Encoding.UTF8, "application/json")).Result;
                var text = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["result"]["content"][0]["text"];
                var active = JArray.Parse(text)[0]["activeDocument"];
                Assert.Equal("FireAlarm", (string)active["title"]);
                Assert.Equal("Level 1 - Fire Alarm", (string)active["activeView"]["name"]);
            }
            finally
            {
                McpServerHost.Stop();
                uiapp.StopRevitThread();
            }
        }
    }
}
