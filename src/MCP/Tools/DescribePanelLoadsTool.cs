/*
 * Passes a request to PanelLoadsService.Describe through RevitDispatcher.RunAsync, and rejects a
 * null argument object with InvalidParams before anything is dispatched.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class DescribePanelLoadsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "request is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
                PanelLoads.PanelLoadsService.Describe(uiapp, args));
        }
    }
}
