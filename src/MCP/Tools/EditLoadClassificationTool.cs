/*
 * Creates, edits and deletes electrical load classifications. A demandFactor argument, given as an
 * id or a name, is resolved to a demand factor ElementId before any write. A missing match fails
 * the request. Create and edit then set the name, abbreviation and demand factor inside one
 * McpWriteScope.Write call. The response carries the LoadClassRow snapshot from before and after.
 */
namespace ZallaNix.MCP.Tools;

using System;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using McpErrors = ZallaNix.MCP.JsonRpcErrors;

/// <summary>
/// configure Electrical Settings -> Load Classifications: create, edit, delete. A classification is one row of the libraries:
/// the panel schedule scope's load classification, the calculations' size-by-load, the monitoring devices' context; its
/// demand factor is chosen by id (describe_electrical_settings sections ['demand_factors']) or name.
/// </summary>
internal static class EditLoadClassificationTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        args = args ?? new JObject();
        string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // A null result means no matching classification; create requires this, while edit and
            // delete require a match.
            var c = ElectricalSettingsShared.Find<ElectricalLoadClassification>(doc, args, "loadClassificationId", "load classification");
            string name = args.Value<string>("name")?.Trim();
            ElementId demand = null;
            if (args["demandFactor"] != null)
            {
                // NameArg turns the raw value into an id or name object, so Find can reuse its
                // usual lookup under the key "id".
                var t = ElectricalSettingsShared.Find<ElectricalDemandFactorDefinition>(doc, NameArg(args["demandFactor"]), "id", "demand factor")
                    ?? throw new McpException(McpErrors.InvalidParams, $"demandFactor: no demand factor '{args["demandFactor"]}' (describe_electrical_settings sections ['demand_factors']).",
                        new JObject { ["kind"] = "NotFound" });
                // When demandFactor is absent, demand stays null and the classification's current
                // demand factor is left unchanged.
                demand = t.Id;
            }

            if (action == "create")
            {
                if (string.IsNullOrEmpty(name)) throw new McpException(McpErrors.InvalidParams, "create needs name.");
                if (c != null) throw new McpException(McpErrors.InvalidParams, $"A load classification named '{c.Name}' already exists; use action 'edit'.",
                    new JObject { ["kind"] = "NameInUse" });
            }
            else if (c == null) throw new McpException(McpErrors.InvalidParams, "Pass loadClassificationId or name.",
                new JObject { ["kind"] = "NotFound" });
            // The snapshot is taken before the write; on create there is nothing to capture, so it
            // stays null.
            var before = c == null ? null : ElectricalSettingsShared.LoadClassRow(doc, c);

            if (action == "delete")
            {
                var result = McpWriteScope.Write(uiapp, doc, "Delete load classification", () =>
                {
                    doc.Delete(c.Id);
                    return new JObject();
                });
                result["deleted"] = before;
                return result;
            }

            string newName = args.Value<string>("newName")?.Trim();
            // On create, InvalidElementId stands for the element that does not exist yet when the
            // new name is checked.
            ElectricalSettingsShared.CheckNewName<ElectricalLoadClassification>(doc, newName, c?.Id ?? ElementId.InvalidElementId, "load classification");
            var after = McpWriteScope.Write(uiapp, doc, action == "create" ? "Create load classification" : "Edit load classification", () =>
            {
                // The classification is created inside the same write as its property changes.
                if (c == null) c = ElectricalLoadClassification.Create(doc, name);
                if (!string.IsNullOrEmpty(newName) && newName != c.Name) c.Name = newName;
                // The abbreviation is written whenever the key is present, including when it
                // repeats the current value.
                if (args["abbreviation"] != null) c.Abbreviation = args.Value<string>("abbreviation");
                if (demand != null) c.DemandFactorId = demand;
                return new JObject();
            });
            after["created"] = action == "create";
            if (before != null) after["before"] = before;
            after["after"] = ElectricalSettingsShared.LoadClassRow(doc, c);
            return after;
        });
    }

    // demandFactor accepts an id (number or numeric string) or a name.
    private static JObject NameArg(JToken t)
    {
        string s = t.ToString().Trim();
        // For example, 42 or "42" becomes {"id": 42}, while "Lighting" or "12.5" fails the integer
        // parse and is looked up as a name.
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) ? new JObject { ["id"] = id } : new JObject { ["name"] = s };
    }
}
