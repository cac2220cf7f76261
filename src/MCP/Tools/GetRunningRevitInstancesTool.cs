using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// weldevia_get_running_revit_instances. Returns the single Revit process this server runs
    /// inside, with its <c>readOnly</c> state, a <c>trialModeWarning</c> when in trial mode,
    /// and the active document.
    /// </summary>
    internal static class GetRunningRevitInstancesTool
    {
        public static Task<JToken> ExecuteAsync()
        {
            // The id comes from the current process, so the result always holds exactly this one
            // Revit instance.
            int processId = Process.GetCurrentProcess().Id;

            // While an async job is running, answer from the stored snapshot instead of
            // dispatching to Revit.
            if (AsyncJob.IsRunning)
                return Task.FromResult<JToken>(BuildResult(processId, McpServerHost.ActiveDocSnapshotJson()));

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
                BuildResult(processId, McpServerHost.CaptureActiveDocSnapshot(uiapp)));
        }

        private static JArray BuildResult(int processId, JToken activeDocument)
        {
            var entry = new JObject
            {
                ["processId"] = processId
            };

            // Read-only state is read on every call, so the reply reflects the current setting.
            bool readOnly = McpReadOnly.IsReadOnly();
            entry["readOnly"] = readOnly;
            // The note names the -32011 error and the options path so a client can plan around
            // rejected model changes.
            if (readOnly)
                entry["readOnlyNote"] =
                    "This MCP server is in READ-ONLY mode: every model-modifying tool will be rejected with " +
                    "error -32011 (kind=ReadOnly). Only a human can change it, in " + McpServerHost.Product + "'s " +
                    "Customization > User Options. Plan read-only work, or ask the user to switch it off.";

            if (McpServerHost.IsTrialMode)
                entry["trialModeWarning"] = McpServerHost.TrialModeWarning();

            entry["activeDocument"] = activeDocument;

            // An array is returned even for one entry, matching the plural tool name.
            return new JArray { entry };
        }
    }
}
