/*
 * Draws one or more circuits on a riser drafting view through AsyncToolRunner.StartAsync, under
 * the edit_riser tool name. The first lambda checks the active document and validates every
 * argument, then returns the document. The second lambda reads all the arguments again, calls
 * RiserInsertService.InsertCircuits and marks the result successful. Circuits, view, wrap
 * direction and both points are all mandatory.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.RiserGeneration;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class InsertCircuitTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(JsonRpcErrors.InvalidParams,
                "circuitId(s), viewId, wrapDirection, insertionPoint and wrapPoint are required.");
            return AsyncToolRunner.StartAsync("edit_riser", null,
                uiapp =>
                {
                    UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                    DocumentTarget.RequireActiveDocument(uiapp, uidoc, "edit_riser op insert_circuit");
                    DocumentTarget.EnsureDmConfigured(uidoc);
                    Document doc = uidoc.Document;
                    // The return values are thrown away here. These calls are made only so that a
                    // bad circuit id, a non-drafting view, a bad direction or a missing point
                    // throws during this validation step.
                    RiserInsertToolsShared.ResolveCircuits(doc, args);
                    RiserInsertToolsShared.ResolveDraftingView(doc, args, required: true);
                    RiserInsertToolsShared.ReadWrapDirection(args, required: true);
                    ArgParse.ReadPoint(args["insertionPoint"], "insertionPoint", required: true);
                    ArgParse.ReadPoint(args["wrapPoint"], "wrapPoint", required: true);
                    return doc;
                },
                uiapp =>
                {
                    UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                    Document doc = uidoc.Document;
                    var circuits = RiserInsertToolsShared.ResolveCircuits(doc, args);
                    ViewDrafting view = RiserInsertToolsShared.ResolveDraftingView(doc, args, required: true);
                    // Value is only reached when a direction is present, because required: true
                    // throws when wrapDirection is absent.
                    bool wrapUp = RiserInsertToolsShared.ReadWrapDirection(args, required: true)!.Value;
                    XYZ insertionPoint = ArgParse.ReadPoint(args["insertionPoint"], "insertionPoint", required: true);
                    XYZ wrapPoint = ArgParse.ReadPoint(args["wrapPoint"], "wrapPoint", required: true);
                    JObject r = RiserInsertService.InsertCircuits(uidoc, circuits, view, wrapUp, insertionPoint, wrapPoint);
                    r["success"] = true;
                    return r;
                }, "insert_circuit");
        }
    }
}
