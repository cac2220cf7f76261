/*
 * Routes cable-type and circuit-type list and edit requests through RevitDispatcher.RunAsync,
 * which hands a UIApplication to the matching service and returns its JToken result as a Task.
 * List tools accept missing arguments; edit tools require them.
 */
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.MCP.CustomizationTables;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static class ListCableTypesTool
{
    /// <summary>
    /// A null args becomes an empty JObject, so List runs with no filters given.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject args)
        => RevitDispatcher.RunAsync(uiapp => CableTypeService.List(uiapp, args ?? new JObject()));
}

internal static class EditCableTypesTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        // Missing edit arguments fail before dispatch, with JSON-RPC's invalid-params code -32602.
        if (args == null)
            throw new McpException(-32602, "request is required.", null);
        return RevitDispatcher.RunAsync(uiapp => CableTypeService.Edit(uiapp, args));
    }
}

internal static class ListCircuitTypesTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
        => RevitDispatcher.RunAsync(uiapp => CircuitTypeService.List(uiapp, args ?? new JObject()));
}

internal static class EditCircuitTypesTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null)
            throw new McpException(-32602, "request is required.", null);
        return RevitDispatcher.RunAsync(uiapp => CircuitTypeService.Edit(uiapp, args));
    }
}
