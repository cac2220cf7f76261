using System;
using System.Net.Http;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Customization;
using ZallaNix.MCP;
using Xunit;

// The add-in keeps process-wide state (the user's options, the customization folder, its caches): the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaNix.Tests
{
    /// <summary>
    /// A stand-in Revit session on its own thread with the add-in's MCP server started on it, and
    /// JSON-RPC calls to that server over HTTP on loopback. The server has one port, so every class
    /// deriving from this one sits in the "MCP server" collection.
    /// </summary>
    public abstract class McpSession : IDisposable
    {
        protected UIApplication uiapp;
        protected Document doc;
        private readonly HttpClient http = new HttpClient();
        private int nextId;
        private string oldCustomization;

        /// <summary>Starts Revit's thread for the session, then the MCP server, as OnStartup does.</summary>
        protected void Start(UIApplication session)
        {
            uiapp = session;
            doc = session.ActiveUIDocument.Document;
            uiapp.StartRevitThread();
            UserOptions.McpReadOnly = false;
            McpServerHost.Start();
        }

        /// <summary>Points the customization folder at <paramref name="folder"/>; Dispose puts the user's back.</summary>
        protected void UseCustomization(string folder)
        {
            oldCustomization ??= DMUtil.RegGetStr("sCustomizationPath");
            DMUtil.RegPut("sCustomizationPath", folder);
        }

        public virtual void Dispose()
        {
            McpServerHost.Stop();
            uiapp.StopRevitThread();
            UserOptions.McpReadOnly = false;
            if (oldCustomization != null) DMUtil.RegPut("sCustomizationPath", oldCustomization);
            http.Dispose();
        }

        protected JObject Rpc(string method, JObject prms)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++nextId, ["method"] = method, ["params"] = prms };
            var content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
            var response = http.PostAsync($"http://127.0.0.1:{McpServerHost.Port}/mcp/", content).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        protected JObject Call(string tool, JObject args)
            => Rpc("tools/call", new JObject { ["name"] = "weldevia_" + tool, ["arguments"] = args ?? new JObject() });

        /// <summary>The tool's result (the text of its one content item, as JSON); a JSON-RPC error fails the test with the reply.</summary>
        protected static JToken Content(JObject reply)
            => reply["result"] != null ? JToken.Parse((string)reply["result"]["content"][0]["text"]) : throw new Exception(reply.ToString());
    }
}
