using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class DocumentTarget
    {
        /// <summary>Configures the project for the add-in, as a command does, or refuses the call.</summary>
        public static void EnsureDmConfigured(UIDocument uidoc)
        {
            // No prompt: nobody is watching an MCP call.
            if (!Main.ConfigureDocumentDuringCommand(uidoc, false))
                throw new McpException(JsonRpcErrors.InvalidParams,
                    $"'{uidoc.Document.Title}' could not be configured for {McpServerHost.Product}; open it in Revit and run a {McpServerHost.Product} command once.",
                    new JObject { ["kind"] = "NotConfigured" });
        }
    }
}
