/*
 * Creates, edits and deletes distribution systems through the document's ElectricalSettings. Every
 * argument is parsed and checked before any write, so bad input never opens a transaction. Create
 * calls AddDistributionSysType with defaults for a missing configuration. Delete calls
 * RemoveDistributionSysType, but only when the system is not in use. Edit sets only the properties
 * that were passed. A voltage can be cleared by passing JSON null or "none", while leaving the key
 * out keeps the current voltage.
 */
namespace ZallaNix.MCP.Tools;

using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using McpErrors = ZallaNix.MCP.JsonRpcErrors;

/// <summary>
/// configure Electrical Settings -> Distribution Systems: create, edit, delete. The substance of the NEC voltage choices
/// (the connectors & panel schedules options) and the system an equipment's voltage selection comes from; which system a
/// panel uses is set on the equipment (edit_electrical_equipment distributionSystem).
/// </summary>
internal static class EditDistributionSystemTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        args = args ?? new JObject();
        string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // The settings object is the one that adds and removes distribution systems; edits go
            // straight to the element.
            var es = ElectricalSettingsShared.Settings(doc);
            var d = ElectricalSettingsShared.Find<DistributionSysType>(doc, args, "distributionSystemId", "distribution system");
            string name = args.Value<string>("name")?.Trim();
            ElectricalPhase? phase = null;
            if (args["phase"] != null)
            {
                // Matching runs after trimming and lower-casing, so "Three", " 3 " and "three" all
                // mean three-phase.
                string p = args.Value<string>("phase").Trim().ToLowerInvariant();
                phase = p is "single" or "1" ? ElectricalPhase.SinglePhase
                    : p is "three" or "3" ? ElectricalPhase.ThreePhase
                    : throw new McpException(McpErrors.InvalidParams, "phase: single or three.");
            }
            ElectricalPhaseConfiguration? config = args["configuration"] != null
                ? ElectricalSettingsShared.ParseEnum<ElectricalPhaseConfiguration>(args.Value<string>("configuration"), "configuration")
                : null;
            int? wires = args.Value<int?>("wires");
            // An absent wires value is null and matches neither bound, so only values outside 1 to
            // 4 that were actually given are rejected.
            if (wires is < 1 or > 4) throw new McpException(McpErrors.InvalidParams, "wires: 1 to 4.");
            // A clear flag is set only for an explicit JSON null or "none"; a missing key leaves
            // both flags false.
            bool clearLL = IsNone(args["lineToLine"]), clearLG = IsNone(args["lineToGround"]);
            // A voltage is looked up only when one was given and it is not a clear request, so ll
            // stays null in both of those cases.
            VoltageType ll = args["lineToLine"] != null && !clearLL ? ElectricalSettingsShared.FindVoltage(doc, args["lineToLine"], "lineToLine") : null;
            VoltageType lg = args["lineToGround"] != null && !clearLG ? ElectricalSettingsShared.FindVoltage(doc, args["lineToGround"], "lineToGround") : null;

            if (action == "create")
            {
                if (string.IsNullOrEmpty(name)) throw new McpException(McpErrors.InvalidParams, "create needs name (e.g. \"480/277 Wye\").");
                if (d != null) throw new McpException(McpErrors.InvalidParams, $"A distribution system named '{d.Name}' already exists; use action 'edit'.",
                    new JObject { ["kind"] = "NameInUse" });
                if (!phase.HasValue || !wires.HasValue)
                    throw new McpException(McpErrors.InvalidParams, "create needs phase and wires (and configuration for three-phase, lineToLine / lineToGround voltages).");
                // Without a configuration, single-phase gets Undefined and three-phase gets Wye.
                var cfg = config ?? (phase == ElectricalPhase.SinglePhase ? ElectricalPhaseConfiguration.Undefined : ElectricalPhaseConfiguration.Wye);
                // The new system is captured from inside the write callback so its row can be
                // built after the write returns.
                DistributionSysType made = null;
                var result = McpWriteScope.Write(uiapp, doc, "Create distribution system", () =>
                {
                    made = es.AddDistributionSysType(name, phase.Value, cfg, wires.Value, ll, lg);
                    return new JObject();
                });
                result["created"] = true;
                result["distributionSystem"] = ElectricalSettingsShared.DistributionRow(made);
                return result;
            }
            if (d == null) throw new McpException(McpErrors.InvalidParams, "Pass distributionSystemId or name.",
                new JObject { ["kind"] = "NotFound" });
            var before = ElectricalSettingsShared.DistributionRow(d);

            if (action == "delete")
            {
                // The in-use check runs before the transaction, so nothing is removed when
                // equipment is assigned.
                if (d.IsInUse) throw new McpException(-32003,
                    $"'{d.Name}' is assigned to equipment; Revit will not delete a distribution system in use.",
                    new JObject { ["kind"] = "InUse" });
                var result = McpWriteScope.Write(uiapp, doc, "Delete distribution system", () =>
                {
                    es.RemoveDistributionSysType(d);
                    return new JObject();
                });
                result["deleted"] = before;
                return result;
            }

            // edit
            string newName = args.Value<string>("newName")?.Trim();
            // The element's own id is passed so it is set apart when the new name is checked.
            ElectricalSettingsShared.CheckNewName<DistributionSysType>(doc, newName, d.Id, "distribution system");
            var after = McpWriteScope.Write(uiapp, doc, "Edit distribution system", () =>
            {
                if (!string.IsNullOrEmpty(newName) && newName != d.Name) d.Name = newName;
                if (phase.HasValue) d.ElectricalPhase = phase.Value;
                if (config.HasValue) d.ElectricalPhaseConfiguration = config.Value;
                if (wires.HasValue) d.NumWires = wires.Value;
                // Assigning a null ll here is what clears the voltage; a plain omission skips the
                // assignment entirely.
                if (ll != null || clearLL) d.VoltageLineToLine = ll;
                if (lg != null || clearLG) d.VoltageLineToGround = lg;
                return new JObject();
            });
            after["before"] = before;
            after["after"] = ElectricalSettingsShared.DistributionRow(d);
            // The inUse value comes from the before row; if it is missing or null it counts as
            // false and no note is added.
            if (((bool?)before["inUse"]).GetValueOrDefault())
                after["note"] = "This system is assigned to equipment: the panels using it now carry the changed system. Recalculate (recalculate) if a DorleRa calculation depends on it.";
            return after;
        });
    }

    /// <summary>
    /// An absent key gives a null token and returns false, so only an explicit null or a "none" in
    /// any letter case counts as a clear request.
    /// </summary>
    private static bool IsNone(JToken t) => t != null && (t.Type == JTokenType.Null || t.ToString().Trim().Equals("none", StringComparison.OrdinalIgnoreCase));
}
