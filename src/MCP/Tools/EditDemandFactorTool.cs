/*
 * Creates, edits and deletes electrical demand factor definitions in the Revit document the
 * arguments resolve to. Validation runs first, and Revit changes happen only inside the callback
 * passed to McpWriteScope.Write. The JSON row from DemandRow is taken before and after the write
 * so the response can show the change. Delete is refused while a load classification still points
 * at the definition. ReadValues turns the JSON "values" array into ElectricalDemandFactorValue
 * ranges, converting to VA for power rules and leaving quantities and areas as given.
 */
namespace ZallaNix.MCP.Tools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using McpErrors = ZallaNix.MCP.JsonRpcErrors;

/// <summary>
/// configure Electrical Settings -> Demand Factors: create, edit, delete. A demand factor is a rule (constant / by
/// connected load / by number of loads / by floor area / by equipment type) and a table of ranges, each with a factor.
/// </summary>
internal static class EditDemandFactorTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        // A null argument object is treated as empty, so every later lookup returns null instead
        // of throwing.
        args = args ?? new JObject();
        // The action is parsed outside RunAsync, so an unknown action fails before any Revit work
        // starts.
        string action = ElectricalSettingsShared.Action(args, "create", "edit", "delete");
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // A null result means no existing definition matched; for create a non-null result
            // means the name is already taken.
            var d = ElectricalSettingsShared.Find<ElectricalDemandFactorDefinition>(doc, args, "demandFactorId", "demand factor");
            string name = args.Value<string>("name")?.Trim();

            if (action == "create")
            {
                if (string.IsNullOrEmpty(name)) throw new McpException(McpErrors.InvalidParams, "create needs name.");
                if (d != null) throw new McpException(McpErrors.InvalidParams, $"A demand factor named '{d.Name}' already exists; use action 'edit'.",
                    new JObject { ["kind"] = "NameInUse" });
                // Only the presence of rule is checked here; values are parsed and required
                // further down, after the rule is known.
                if (args["rule"] == null) throw new McpException(McpErrors.InvalidParams, "create needs rule and values.");
            }
            else if (d == null) throw new McpException(McpErrors.InvalidParams, "Pass demandFactorId or name.",
                new JObject { ["kind"] = "NotFound" });
            // The snapshot is taken before any write so the response can carry the old state; on
            // create it stays null.
            var before = d == null ? null : ElectricalSettingsShared.DemandRow(d);

            if (action == "delete")
            {
                // name the load classifications that point at this demand factor so they can be repointed
                // (op load_classification demandFactor).
                var using_ = new FilteredElementCollector(doc).OfClass(typeof(ElectricalLoadClassification)).Cast<ElectricalLoadClassification>()
                    .Where(x => x.DemandFactorId == d.Id).Select(x => x.Name).ToList();
                // The check runs before the transaction, so a definition in use is never deleted
                // and the error lists every classification to repoint.
                if (using_.Count > 0) throw new McpException(-32003,
                    $"'{d.Name}' is the demand factor of load classification(s) {string.Join(", ", using_)}; point them at another first (op load_classification demandFactor).",
                    new JObject { ["kind"] = "InUse" });
                var result = McpWriteScope.Write(uiapp, doc, "Delete demand factor", () =>
                {
                    doc.Delete(d.Id);
                    return new JObject();
                });
                result["deleted"] = before;
                return result;
            }

            // On edit an omitted rule keeps the current RuleType; on create the check above
            // guarantees rule is present, so d is never dereferenced while null.
            var rule = args["rule"] != null ? ElectricalSettingsShared.ParseEnum<ElectricalDemandFactorRule>(args.Value<string>("rule"), "rule") : d.RuleType;
            var arr = args["values"] as JArray;
            // values stays null when "values" is missing or is not a JSON array.
            var values = arr != null ? ReadValues(arr, rule) : null;
            // Passing the same rule the definition already has is allowed without values; only a
            // real rule change demands a new table.
            if (args["rule"] != null && values == null && d != null && d.RuleType != rule)
                throw new McpException(McpErrors.InvalidParams, "Changing rule needs values too (the old table's ranges mean something else under the new rule).");
            if (action == "create" && values == null) throw new McpException(McpErrors.InvalidParams, "create needs values.");
            // additionalLoadVA is optional; when it is absent the include flag and the load are
            // left as they are.
            double? additional = args.Value<double?>("additionalLoadVA");

            string newName = args.Value<string>("newName")?.Trim();
            // On create there is no element yet, so InvalidElementId is passed as the id to check
            // the new name against.
            ElectricalSettingsShared.CheckNewName<ElectricalDemandFactorDefinition>(doc, newName, d?.Id ?? ElementId.InvalidElementId, "demand factor");
            var after = McpWriteScope.Write(uiapp, doc, action == "create" ? "Create demand factor" : "Edit demand factor", () =>
            {
                // Creation happens inside the same Write call as the property changes that follow.
                if (d == null) d = ElectricalDemandFactorDefinition.Create(doc, name);
                if (!string.IsNullOrEmpty(newName) && newName != d.Name) d.Name = newName;
                // RuleType is assigned on every create or edit, even when it equals the current
                // value.
                d.RuleType = rule;
                if (values != null) d.SetValues(values);
                if (additional.HasValue)
                {
                    // A value of 0 or below turns the additional load off and leaves
                    // AdditionalLoad untouched; 500 turns it on and stores ToVA(500).
                    d.IncludeAdditionalLoad = additional.Value > 0;
                    if (additional.Value > 0) d.AdditionalLoad = ElectricalSettingsShared.ToVA(additional.Value);
                }
                return new JObject();
            });
            after["created"] = action == "create";
            if (before != null) after["before"] = before;
            // The after row is read once the write has returned, so it reflects what Revit stored.
            after["after"] = ElectricalSettingsShared.DemandRow(d);
            return after;
        });
    }

    // The ranges, so an absent min is the start of the table, a max above the min is how far it reaches, and absent
    // maxes are the default end of the table (unbounded). Power rules are in VA; the others are quantities/area.
    private static List<ElectricalDemandFactorValue> ReadValues(JArray arr, ElectricalDemandFactorRule rule)
    {
        // The rule decides which pair of keys each row must use: minVA/maxVA for power rules,
        // minQuantity/maxQuantity otherwise.
        bool power = ElectricalSettingsShared.IsPowerRule(rule);
        string minK = power ? "minVA" : "minQuantity", maxK = power ? "maxVA" : "maxQuantity";
        var values = new List<ElectricalDemandFactorValue>();
        for (int i = 0; i < arr.Count; i++)
        {
            if (!(arr[i] is JObject o)) throw new McpException(McpErrors.InvalidParams, $"values[{i}] must be an object.");
            double? f = o.Value<double?>("factor");
            if (!f.HasValue) throw new McpException(McpErrors.InvalidParams, $"values[{i}].factor is required (1 = 100%).");
            // Factors above 1.5 are read as percentages: 80 becomes 0.8 and 150 becomes 1.5, while
            // 1.2 stays 1.2 (120%).
            double factor = f.Value; if (factor > 1.5) factor /= 100.0;     // 80 -> 0.8
            // The sign is checked after scaling; scaling never changes it.
            if (factor < 0) throw new McpException(McpErrors.InvalidParams, $"values[{i}].factor must not be negative.");
            // A key belonging to the other rule family is rejected rather than ignored, so rows
            // cannot silently lose their bounds.
            foreach (string k in new[] { "minVA", "maxVA", "minQuantity", "maxQuantity" })
                if (o[k] != null && k != minK && k != maxK)
                    throw new McpException(McpErrors.InvalidParams, $"values[{i}].{k} does not apply to rule {rule}; use {minK} / {maxK}.");
            if (rule == ElectricalDemandFactorRule.Constant)
            {
                // This check runs on the first row, so a Constant table with several rows fails
                // before any row is added.
                if (arr.Count != 1) throw new McpException(McpErrors.InvalidParams, "rule Constant takes exactly one value: [{factor}].");
                // A constant factor spans 0 to unlimited; the max of 0 is replaced by the
                // unlimited range on the next line.
                var one = new ElectricalDemandFactorValue(0, 0, factor);
                one.SetMaxRangeToUnlimited();
                values.Add(one);
                continue;
            }
            // Only the first row may omit its min, which then defaults to 0; every later row must
            // state it.
            double min = o.Value<double?>(minK) ?? (i == 0 ? 0 : throw new McpException(McpErrors.InvalidParams, $"values[{i}].{minK} is required."));
            double? max = o.Value<double?>(maxK);
            // Bounds are checked only within a row; this loop does not compare one row's range
            // with the next.
            if (max.HasValue && max.Value <= min) throw new McpException(McpErrors.InvalidParams, $"values[{i}]: {maxK} must be greater than {minK}.");
            // An absent max is passed as 0 and then replaced by the unlimited range, so a final
            // row with no max covers everything above its min.
            var v = new ElectricalDemandFactorValue(power ? ElectricalSettingsShared.ToVA(min) : min, max.HasValue ? power ? ElectricalSettingsShared.ToVA(max.Value) : max.Value : 0, factor);
            if (!max.HasValue) v.SetMaxRangeToUnlimited();
            values.Add(v);
        }
        // An empty array reaches this point with no rows added and is rejected here.
        if (values.Count == 0) throw new McpException(McpErrors.InvalidParams, "values must have at least one row.");
        return values;
    }
}
