/*
 * Serves JSON-RPC 2.0 over HttpListener on the loopback address. Start sets up the dispatcher,
 * opens the listener and starts a background accept loop, which hands each request to Serve on its
 * own task. Serve reads the POST body, Handle parses it, and Dispatch routes it by method name,
 * with tools/call going through McpToolRegistry. A thrown McpException becomes a JSON-RPC error
 * with its code and data, any other exception becomes an internal error, and a notification gets
 * HTTP 202 with no body. The listener field is the shared running state, and a locked snapshot of
 * the active document can be read from any thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The MCP server: the Model Context Protocol as JSON-RPC 2.0 over HTTP on loopback
    /// (<c>http://127.0.0.1:Port/mcp/</c>). Main.OnStartup starts it and OnShutdown stops it;
    /// tools/call hands each call to its tool, which runs its Revit work through RevitDispatcher.
    /// </summary>
    internal static class McpServerHost
    {
        public const int Port = 48765;
        public const string ProtocolVersion = "2025-03-26";

        /// <summary>The add-in's name, as the tools' messages show it to the agent.</summary>
        public static string Product => "FireBIM";

        /// <summary>
        /// Non-null exactly while the server is started; Start sets it and Stop clears it.
        /// </summary>
        private static HttpListener listener;
        private static readonly object snapshotLock = new object();
        /// <summary>
        /// Starts as JSON null, so a read before any capture answers null.
        /// </summary>
        private static JToken activeDocSnapshot = JValue.CreateNull();

        public static bool IsRunning => listener != null;

        /// <summary>Starts listening; called on Revit's thread, where the dispatcher's external event is made.</summary>
        public static void Start()
        {
            // A second Start while running returns here, so only one listener and one accept loop
            // exist.
            if (listener != null) return;
            // Runs on the calling thread before the listener opens, so it is done before any
            // request can arrive.
            RevitDispatcher.Initialize();
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{Port}/mcp/");
            l.Start();
            listener = l;
            // The loop runs on a pool thread, and the task is discarded, so Start returns at once.
            _ = Task.Run(() => AcceptLoop(l));
        }

        public static void Stop()
        {
            var l = listener;
            // Cleared before stopping, so IsRunning is false and Start can open a new listener
            // even if closing fails.
            listener = null;
            if (l == null) return;
            // Stopping makes the pending GetContextAsync throw, and AcceptLoop then returns.
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
        }

        // ── trial mode ──────────────────────────────────────────────────────────

        /// <summary>True while no licence is in force (the licence class's demo mode).</summary>
        public static bool IsTrialMode => DMLicense.IsDemo;

        /// <summary>What trial mode means for the agent's results, and why the licence is not in force.</summary>
        public static JToken TrialModeWarning() =>
            $"{Product} is running in TRIAL mode: {DMLicense.GetExpirationText()} Labels that {Product} writes into " +
            $"schedules, circuits and riser diagrams (names, headers, addresses) read '{DMLicense.sDemo}' instead of their " +
            "values; the numbers are real. Tell the user the output is trial output until a licence is activated " +
            "(Help > Update License).";

        // ── the active document, for answers while Revit is busy ───────────────

        /// <summary>The active document as last captured, answered while an async job holds Revit's thread.</summary>
        public static JToken ActiveDocSnapshotJson()
        {
            // A deep copy, so callers can change the answer without touching the stored snapshot.
            lock (snapshotLock) return activeDocSnapshot.DeepClone();
        }

        /// <summary>Describes the active document (null when none is open) and keeps it as the snapshot.</summary>
        public static JToken CaptureActiveDocSnapshot(UIApplication uiapp)
        {
            // Stays null when no UI document is active, and that null replaces any earlier
            // snapshot.
            JToken snap = JValue.CreateNull();
            Document doc = uiapp?.ActiveUIDocument?.Document;
            if (doc != null)
            {
                View view = doc.ActiveView;
                snap = new JObject
                {
                    ["title"] = doc.Title,
                    ["pathName"] = doc.PathName,
                    ["isFamilyDocument"] = doc.IsFamilyDocument,
                    ["isWorkshared"] = doc.IsWorkshared,
                    ["activeView"] = view == null ? JValue.CreateNull() : new JObject
                    {
                        ["id"] = view.Id.Value,
                        ["name"] = view.Name,
                    },
                };
            }
            // Written under the same lock that ActiveDocSnapshotJson reads under; the caller gets
            // its own copy.
            lock (snapshotLock) activeDocSnapshot = snap;
            return snap.DeepClone();
        }

        // ── HTTP ────────────────────────────────────────────────────────────────

        private static async Task AcceptLoop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await l.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }   // stopped
                // Each request runs on its own task, so a slow tool call does not hold up
                // accepting the next request.
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private static async Task Serve(HttpListenerContext ctx)
        {
            try
            {
                // Only POST is served; any other method gets 405 and an empty body.
                if (ctx.Request.HttpMethod != "POST")
                {
                    ctx.Response.StatusCode = 405;
                    ctx.Response.Close();
                    return;
                }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync().ConfigureAwait(false);

                // Null means the message was a notification.
                JToken reply = await Handle(body).ConfigureAwait(false);
                if (reply == null)
                {
                    // A notification has no answer.
                    ctx.Response.StatusCode = 202;
                    ctx.Response.Close();
                    return;
                }
                // Content length is set from the UTF-8 byte count, which can exceed the character
                // count.
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // On any failure the connection is aborted without a JSON-RPC error; a failing
                // Abort is ignored.
                try { ctx.Response.Abort(); } catch { }
            }
        }

        // ── JSON-RPC ────────────────────────────────────────────────────────────

        /// <summary>One JSON-RPC message in, its answer out (null for a notification).</summary>
        internal static async Task<JToken> Handle(string body)
        {
            JObject request;
            // A body that parses but is not an object, such as an array, becomes null through the
            // cast and is answered as an invalid request.
            try { request = JToken.Parse(body) as JObject; }
            catch (JsonException ex) { return Error(null, JsonRpcErrors.ParseError, "Parse error: " + ex.Message, null); }
            if (request == null || request.Value<string>("method") == null)
                return Error(request?["id"], JsonRpcErrors.InvalidRequest, "Invalid request: a JSON-RPC 2.0 object with a method is expected.", null);

            JToken id = request["id"];
            // Only an absent id counts as a notification; an explicit "id": null is a JSON null
            // token, not a C# null, so it still gets an answer.
            bool isNotification = id == null;
            string method = request.Value<string>("method");
            JObject prms = request["params"] as JObject;
            try
            {
                JToken result = await Dispatch(method, prms).ConfigureAwait(false);
                // A notification's method still runs in full, but neither its result nor its
                // errors are sent back.
                if (isNotification) return null;
                return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
            }
            catch (McpException ex)
            {
                return isNotification ? null : Error(id, ex.Code, ex.Message, ex.ErrorData);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions report only their message and type name, under kind
                // InternalError.
                return isNotification ? null : Error(id, JsonRpcErrors.InternalError, ex.Message,
                    new JObject { ["kind"] = "InternalError", ["exception"] = ex.GetType().Name });
            }
        }

        private static async Task<JToken> Dispatch(string method, JObject prms)
        {
            switch (method)
            {
                case "initialize":
                    // Echoes the client's protocolVersion when it sends one, and otherwise answers
                    // with the server's own constant.
                    return new JObject
                    {
                        ["protocolVersion"] = prms?.Value<string>("protocolVersion") ?? ProtocolVersion,
                        ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JObject { ["name"] = Product, ["version"] = typeof(McpServerHost).Assembly.GetName().Version?.ToString() },
                    };
                case "notifications/initialized":
                case "ping":
                    return new JObject();
                case "tools/list":
                    return new JObject { ["tools"] = McpToolRegistry.List() };
                case "tools/call":
                    string name = prms?.Value<string>("name");
                    var entry = McpToolRegistry.Find(name)
                        ?? throw new McpException(JsonRpcErrors.InvalidParams, $"Unknown tool '{name}'.", new JObject { ["kind"] = "UnknownTool" });
                    // Arguments that are not a JSON object reach the tool as null.
                    JToken result = await McpToolRegistry.Call(entry, prms["arguments"] as JObject).ConfigureAwait(false);
                    // The tool's result is sent as compact JSON text in one text content item;
                    // isError is always false here, because failures are thrown and answered as
                    // JSON-RPC errors.
                    return new JObject
                    {
                        ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = result?.ToString(Formatting.None) ?? "null" } },
                        ["isError"] = false,
                    };
                default:
                    throw new McpException(JsonRpcErrors.MethodNotFound, $"Method not found: {method}.");
            }
        }

        private static JObject Error(JToken id, int code, string message, JToken data)
        {
            var error = new JObject { ["code"] = code, ["message"] = message };
            if (data != null) error["data"] = data;
            // A missing id is written as JSON null, as for a parse error where no id could be
            // read.
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), ["error"] = error };
        }
    }
}
