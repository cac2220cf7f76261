/*
 * Changes how one circuit is drawn on a riser: its wrap direction, insertion point, wrap point or
 * wrap width. The circuit id is checked before dispatch, and so is the presence of at least one
 * change. Inside RevitDispatcher.RunAsync, the circuit, the optional view, the points and the
 * width are resolved and passed to RiserInsertService.ModifyCircuit.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.RiserGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class ModifyCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams, "circuitId is required.");
            long? circuitId = args.Value<long?>("circuitId");
            if (!circuitId.HasValue) throw new McpException(JsonRpcErrors.InvalidParams, "circuitId is required.");

            // This is read before dispatch, so an unknown direction such as 'left' fails at once.
            // A missing or blank direction yields null.
            bool? wrapUp = RiserInsertToolsShared.ReadWrapDirection(args, required: false);
            // "wrapWidth": null counts as not given.
            JToken wrapWidthTok = args["wrapWidth"];
            bool wrapWidthGiven = wrapWidthTok is not null && wrapWidthTok.Type != JTokenType.Null;
            // A point counts as given only when it is a JSON object. A point sent as an array or a
            // string is treated as absent by this check.
            bool insertionGiven = args["insertionPoint"] is JObject;
            bool wrapPointGiven = args["wrapPoint"] is JObject;
            if (wrapUp is null && !wrapWidthGiven && !insertionGiven && !wrapPointGiven)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    "Provide at least one change: wrapDirection, insertionPoint, wrapPoint, or wrapWidth.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                Document doc = uidoc.Document;

                // circuitId was checked before dispatch, so Value always holds a number here.
                ElectricalSystem circuit = RiserInsertToolsShared.ResolveCircuit(doc, circuitId.Value);
                ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(doc, args, required: false);
                XYZ insertionPoint = ArgParse.ReadPoint(args["insertionPoint"], "insertionPoint", required: false);
                XYZ wrapPoint = ArgParse.ReadPoint(args["wrapPoint"], "wrapPoint", required: false);
                double? wrapWidth = McpUnits.ReadLength(wrapWidthTok, "wrapWidth");

                return RiserInsertService.ModifyCircuit(uidoc, circuit, view, wrapUp, insertionPoint, wrapPoint, wrapWidth);
            });
        }
    }
}
