using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Runs a tool's work on Revit's thread: the work is queued, an ExternalEvent is raised, and
    /// the task ends with the work's result or its exception once Revit has run it.
    /// </summary>
    internal static class RevitDispatcher
    {
        private static readonly ConcurrentQueue<Action<UIApplication>> queue = new ConcurrentQueue<Action<UIApplication>>();
        private static ExternalEvent externalEvent;

        /// <summary>Creates the external event; called from McpServerHost.Start, in Revit's API context.</summary>
        internal static void Initialize()
        {
            if (externalEvent == null) externalEvent = ExternalEvent.Create(new Handler());
        }

        /// <summary>
        /// A tool's work, whose result is the tool's reply. The reply is a JToken whatever the
        /// lambda's own return type (a describe returns its JObject as the tool's JToken).
        /// </summary>
        public static Task<JToken> RunAsync(Func<UIApplication, JToken> work) => RunAsync<JToken>(uiapp => work(uiapp));

        /// <summary>
        /// Work with a result of the type named by the caller (RunAsync&lt;JToken&gt;, or a document for
        /// a two-phase tool). The type is never inferred from the lambda, so a call without it
        /// takes the JToken form above.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<UIApplication, object> work)
        {
            if (externalEvent == null)
                throw new McpException(JsonRpcErrors.InternalError, "The MCP server is not started.");
            // Continuations run off Revit's thread, so the HTTP side never runs inside the handler.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Enqueue(uiapp =>
            {
                try { tcs.SetResult((T)work(uiapp)); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            // Pending means a raise already waits, and its run drains this work too.
            ExternalEventRequest request = externalEvent.Raise();
            if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
                throw new McpException(JsonRpcErrors.RevitApiFailed, $"Revit did not accept the request ({request}).",
                    new JObject { ["kind"] = "RevitBusy" });
            return tcs.Task;
        }

        private sealed class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                while (queue.TryDequeue(out var work)) work(app);
            }

            public string GetName() => "MCP request";
        }
    }
}
