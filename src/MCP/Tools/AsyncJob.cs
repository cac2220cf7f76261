using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The long tool that holds Revit's thread now (one at a time). While it runs, tools that
    /// only report on the session answer from McpServerHost's snapshot instead of dispatching.
    /// </summary>
    internal static class AsyncJob
    {
        private static int running;

        public static bool IsRunning => Volatile.Read(ref running) > 0;

        /// <summary>The tool and op of the running job, or null.</summary>
        public static string Current { get; private set; }

        internal static bool TryBegin(string label)
        {
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return false;
            Current = label;
            return true;
        }

        internal static void End()
        {
            Current = null;
            Volatile.Write(ref running, 0);
        }
    }

    /// <summary>
    /// Runs a long tool in two phases on Revit's thread: <c>validate</c> checks the arguments and
    /// returns the target document (a refusal ends the call before any work), then <c>work</c>
    /// runs as the async job.
    /// </summary>
    internal static class AsyncToolRunner
    {
        public static async Task<JToken> StartAsync(string tool, object state, Func<UIApplication, Document> validate,
            Func<UIApplication, JToken> work, string op)
        {
            string label = op == null ? tool : tool + " op " + op;
            // The document is captured while validating, so the snapshot answers for it during the job.
            await RevitDispatcher.RunAsync<Document>(uiapp =>
            {
                Document doc = validate(uiapp);
                McpServerHost.CaptureActiveDocSnapshot(uiapp);
                return doc;
            }).ConfigureAwait(false);

            if (!AsyncJob.TryBegin(label))
                throw new McpException(JsonRpcErrors.Conflict, $"{label} can't start while {AsyncJob.Current} is running.",
                    new JObject { ["kind"] = "Busy" });
            try
            {
                return await RevitDispatcher.RunAsync(work).ConfigureAwait(false);
            }
            finally
            {
                AsyncJob.End();
            }
        }
    }
}
