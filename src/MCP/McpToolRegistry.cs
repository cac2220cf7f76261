/*
 * Maps the wire tool names an MCP client sees to tool classes, which are found by reflection in
 * the ZallaNix.MCP.Tools namespace of this assembly. Find removes the optional prefix, matches an
 * entry by exact name, and returns it only when at least one of its classes exists. List turns the
 * same table into the tools/list array, with a JSON input schema and a read-only hint for each
 * tool. Call takes an entry like the one Find returns, refuses model-changing tools in read-only
 * mode, picks the class (by op when the entry has ops) and invokes that class's static
 * ExecuteAsync. Availability is checked by reflection on every call, so Find, List and Call agree
 * on which tools and ops exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The wire tools: each one's name, description, the input keys it reads, the tool class (or,
    /// for a tool that takes <c>op</c>, one class per op) and whether it changes the model. A
    /// tool's class is found by name in this assembly, so a tool whose class is not in the build
    /// is left out of tools/list, and an op whose class is missing is not offered.
    /// </summary>
    internal static class McpToolRegistry
    {
        /// <summary>The prefix every wire tool name carries.</summary>
        public const string Prefix = "weldevia_";

        /// <summary>
        /// One wire tool. An entry sets either ToolClass or Ops. When Ops is non-null, ToolClass is
        /// ignored, both by AvailableOps and by Call, which overwrites the class name with the op's
        /// class.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// The name without the prefix. Find compares the prefix-stripped wire name against it,
            /// and List adds the prefix back, so "recalculate" is listed as "weldevia_recalculate".
            /// </summary>
            public string Name;
            /// <summary>
            /// List appends " Changes the model." or " Read-only." to this text according to
            /// ChangesModel, so the description itself leaves that out.
            /// </summary>
            public string Description;
            /// <summary>
            /// Sets readOnlyHint in tools/list. It also makes Call refuse the tool in read-only
            /// mode before any class is looked up or run.
            /// </summary>
            public bool ChangesModel;
            /// <summary>The tool class, for a tool without ops.</summary>
            public string ToolClass;
            /// <summary>op name to tool class, for a tool that takes op.</summary>
            public Dictionary<string, string> Ops;
            /// <summary>
            /// Each tuple becomes one property of the input schema, in array order. A null type
            /// leaves "type" out, so any JSON value is accepted, as for "value" and "lineToLine". A
            /// null description leaves "description" out. None of these keys is marked required;
            /// only op is.
            /// </summary>
            public (string key, string type, string description)[] Keys;
        }

        /// <summary>
        /// The tuples below are shared by several entries, so a key has the same type and wording
        /// in every schema that lists it. Editing one changes every tool that uses it.
        /// </summary>
        private static readonly (string, string, string) Doc = ("documentTitle", "string", "Title of the open project to act on; the active document when absent.");
        private static readonly (string, string, string) FamDoc = ("familyDocument", "string", "Title of the open family document to act on.");
        private static readonly (string, string, string) Response = ("response", "string", "'compact' or 'full' report of what was applied.");
        private static readonly (string, string, string) StopOnError = ("stopOnError", "boolean", "Stop at the first target that fails (default false).");
        /// <summary>
        /// Edits and Fields are listed side by side on the set_* tools. The schema makes neither
        /// one required and does not exclude the other; the tool class reads whichever arrives in
        /// args.
        /// </summary>
        private static readonly (string, string, string) Edits = ("edits", "array", "Per-target edits: [{<id key>, fields:{...}}].");
        private static readonly (string, string, string) Fields = ("fields", "object", "Field key to new value, applied to every id given.");
        private static readonly (string, string, string) MaxResults = ("maxResults", "integer", "Most targets to describe (default 50).");
        private static readonly (string, string, string) Detail = ("detail", "string", "How much to describe: 'none', 'min' or 'edit'.");
        /// <summary>
        /// Used by edit_riser and by the schedule-drawing tools. The schema carries only the key;
        /// the tool class applies the active-view default.
        /// </summary>
        private static readonly (string, string, string) ViewId = ("viewId", "integer", "The drafting view; the active view when absent.");
        /// <summary>
        /// Used only by edit_electrical_settings. There op picks the tool class, and action travels
        /// in args for that class to read.
        /// </summary>
        private static readonly (string, string, string) Action = ("action", "string", "create, edit or delete.");

        /// <summary>
        /// A short builder so that the tuple literals in the table read like calls. Either type or
        /// description may be null; see Keys for what null means in the schema.
        /// </summary>
        private static (string, string, string) K(string key, string type, string description) => (key, type, description);

        /// <summary>
        /// The order of this array is the order of tools/list. Find takes the first entry whose
        /// Name matches, so a repeated name would hide the later entry. The entries with Ops leave
        /// ToolClass null.
        /// </summary>
        private static readonly Entry[] entries =
        {
            new Entry { Name = "get_running_revit_instances", ToolClass = "GetRunningRevitInstancesTool",
                Description = "The Revit process this server runs in: its processId, readOnly state, a trial-mode warning and the active document.",
                Keys = new (string, string, string)[0] },
            new Entry { Name = "set_parameter", ToolClass = "SetParameterTool", ChangesModel = true,
                Description = "Set one parameter of one element (by BuiltInParameter name, shared-parameter GUID or display name). Parameters the add-in manages are refused with -32010 and the tool to use.",
                Keys = new[] { K("elementId", "integer", "The element."), K("parameter", "string", "BuiltInParameter name, shared-parameter GUID or display name."), K("value", null, "The new value."), Doc } },
            new Entry { Name = "describe_circuit", ToolClass = "DescribeCircuitTool",
                Description = "Describe fire-alarm circuits: their fields, values, options and which can be edited.",
                Keys = new[] { K("circuitId", "integer", "One circuit."), K("circuitIds", "array", "Several circuits."), MaxResults, Detail, Doc } },
            new Entry { Name = "set_circuit", ToolClass = "SetCircuitTool", ChangesModel = true,
                Description = "Set fields of fire-alarm circuits (the keys describe_circuit reports).",
                Keys = new[] { K("circuitId", "integer", "One circuit."), K("circuitIds", "array", "Several circuits."), Fields, Edits, K("recompute", "boolean", "Recompute the circuits after the edit."), Response, StopOnError, Doc } },
            new Entry { Name = "describe_instance", ToolClass = "DescribeInstanceTool",
                Description = "Describe fire-alarm device instances: their fields, values, options and which can be edited.",
                Keys = new[] { K("instanceId", "integer", "One device."), K("instanceIds", "array", "Several devices."), MaxResults, Detail, Doc } },
            new Entry { Name = "set_instance", ToolClass = "SetInstanceTool", ChangesModel = true,
                Description = "Set fields of fire-alarm device instances (the keys describe_instance reports).",
                Keys = new[] { K("instanceId", "integer", "One device."), K("instanceIds", "array", "Several devices."), Fields, Edits, K("recompute", "boolean", "Recompute after the edit."), Response, StopOnError, Doc } },
            new Entry { Name = "describe_fire_panel", ToolClass = "DescribePanelFireTool",
                Description = "Describe fire-alarm panels (FACPs): their fields, values, options and which can be edited.",
                Keys = new[] { K("panelId", "integer", "One panel."), K("panelIds", "array", "Several panels."), MaxResults, Detail, Doc } },
            new Entry { Name = "set_fire_panel", ToolClass = "SetPanelFireTool", ChangesModel = true,
                Description = "Set fields of fire-alarm panels (the keys describe_fire_panel reports), with their side effects.",
                Keys = new[] { K("panelId", "integer", "One panel."), K("panelIds", "array", "Several panels."), Fields, Edits, K("recalc", "string", "panel (default): re-sum each edited panel's loads; none: leave it to the recalculate tool."), Response, StopOnError, Doc } },
            new Entry { Name = "describe_panel_loads", ToolClass = "DescribePanelLoadsTool",
                Description = "A fire panel's standby/alarm load table (amperes), by panelId, or a panel family's by familyDocument.",
                Keys = new[] { K("panelId", "integer", "A placed panel."), FamDoc, K("familyType", "string", "The family type (family target)."), Doc } },
            new Entry { Name = "edit_panel_loads", ChangesModel = true,
                Ops = new Dictionary<string, string> { ["add"] = "AddPanelLoadTool", ["edit"] = "EditPanelLoadTool", ["delete"] = "DeletePanelLoadTool", ["reorder"] = "ReorderPanelLoadsTool" },
                Description = "Add, edit, delete or reorder rows of a fire panel's (panelId) or panel family's (familyDocument) load table.",
                Keys = new[] { K("panelId", "integer", "A placed panel."), FamDoc, K("familyType", "string", "The family type (family target)."), K("loadId", "string", "The row (panel:N or family:N)."), K("name", "string", "The load's name."), K("standbyLoad", "number", "Standby load, amperes."), K("alarmLoad", "number", "Alarm load, amperes."), K("quantity", "number", "How many of the load the panel has."), K("order", "array", "The loadIds in their new order."), Doc } },
            new Entry { Name = "describe_family_type", ToolClass = "DescribeFamilyTypeTool",
                Description = "Read a family's types: the add-in's per-type design fields merged with the Revit parameter table.",
                Keys = new[] { FamDoc, K("familyType", "string", "One type."), K("familyTypes", "array", "Several types."), K("includeDesignMaster", "boolean", "Include the add-in's fields (default true)."), K("includeParameters", "boolean", "Include the parameter table (default true)."), K("requestedParameters", "array", "Only these parameters."), MaxResults, Doc } },
            new Entry { Name = "set_family_type", ToolClass = "SetFamilyTypeTool", ChangesModel = true,
                Description = "Set the add-in's design fields on one or more types of a device family.",
                Keys = new[] { FamDoc, K("familyType", "string", "One type."), K("familyTypes", "array", "Several types."), Fields, Edits, Response, StopOnError } },
            new Entry { Name = "edit_family", ChangesModel = true,
                Ops = new Dictionary<string, string> { ["set_parameter"] = "SetFamilyParameterTool" },
                Description = "Edit the family open for editing: set_parameter sets a parameter's value (one type or all) or formula.",
                Keys = new[] { FamDoc, K("parameter", "string", "The parameter."), K("value", null, "The new value."), K("formula", "string", "The formula; null clears it."), K("familyType", "string", "The type to set."), K("applyToAllTypes", "boolean", "Set the value on every type.") } },
            new Entry { Name = "add_family_parameter", ToolClass = "AddFamilyParameterTool", ChangesModel = true,
                Description = "Add a family or shared parameter to the family open for editing.",
                Keys = new[] { FamDoc, K("name", "string", "The new parameter's name."), K("parameterType", "string", "Length, YesNo, Text, ..."), K("familyTypeCategory", "string", "A Family Type parameter of this category."), K("sharedParameterName", "string", "A shared parameter from the shared-parameter file."), K("sharedParameterGroup", "string", "Its group in the file."), K("sharedParameterFile", "string", "The shared-parameter file."), K("group", "string", "The parameter group."), K("isInstance", "boolean", "An instance parameter.") } },
            new Entry { Name = "list_cable_types", ToolClass = "ListCableTypesTool",
                Description = "The project's cable type table, group by group.",
                Keys = new[] { K("group", "string", "Only this group."), Doc } },
            new Entry { Name = "edit_cable_types", ToolClass = "EditCableTypesTool", ChangesModel = true,
                Description = "Edit the cable type table: addGroup, renameGroup, deleteGroup, addCable, editCable, deleteCable.",
                Keys = new[] { K("action", "string", "addGroup, renameGroup, deleteGroup, addCable, editCable or deleteCable."), K("group", "string", "The group."), K("newName", "string", "The group's new name."), K("cableId", "integer", "The cable (editCable, deleteCable)."), K("name", "string", "The cable's name."), K("label", "string", "The cable's label."), K("areaSquareInches", "number", "Cable area."), K("conductorAreaCircularMils", "number", "Conductor area."), K("resistanceOhmsPer1000Feet", "number", "Resistance, ohms per 1000 feet."), Doc } },
            new Entry { Name = "list_circuit_types", ToolClass = "ListCircuitTypesTool",
                Description = "The project's circuit types and their settings.",
                Keys = new[] { K("circuitType", "string", "Only this circuit type."), Doc } },
            new Entry { Name = "edit_circuit_types", ToolClass = "EditCircuitTypesTool", ChangesModel = true,
                Description = "Add, copy, rename, edit or delete circuit types.",
                Keys = new[] { K("action", "string", "add, copy, rename, edit or delete."), K("circuitType", "string", "The circuit type."), K("name", "string", "The added type's name (add)."), K("newName", "string", "The copy's name (copy) or the type's new name (rename)."), K("label", "string", null), K("addressPrefix", "string", null), K("addressSuffix", "string", null), K("eolDeviceLabel", "string", null), K("cableTypeGroup", "string", null), K("cableSize", "string", null), K("upsizeForVoltageDrop", "boolean", null), K("calculateVoltageDrop", "boolean", null), Doc } },
            new Entry { Name = "list_riser_graphics", ToolClass = "ListRiserGraphicsTool",
                Description = "The riser graphics of a circuit's or circuit type's slot, of a panel or device, or of a family type's slot.",
                Keys = new[] { K("circuitId", "integer", "A circuit (with slot)."), K("panelId", "integer", "A panel."), K("instanceId", "integer", "A device."), K("circuitType", "string", "The circuit type."), FamDoc, K("familyType", "string", "The family type."), K("slot", "string", "The graphic slot."), Doc } },
            new Entry { Name = "list_riser_graphic_types", ToolClass = "ListRiserGraphicTypesTool",
                Description = "The types a riser graphic can take.",
                Keys = new[] { K("graphic", "string", "The graphic."), K("circuitId", "integer", "A circuit (with slot)."), K("panelId", "integer", "A panel."), K("instanceId", "integer", "A device."), K("circuitType", "string", "The circuit type."), FamDoc, K("familyType", "string", "The family type."), K("slot", "string", "The graphic slot."), Doc } },
            new Entry { Name = "set_riser_graphics", ToolClass = "SetRiserGraphicsTool", ChangesModel = true,
                Description = "Set a riser graphic of a circuit's or circuit type's slot, of a panel or device, or of a family type's slot.",
                Keys = new[] { K("graphic", "string", "The graphic."), K("type", "string", "Its new type."), K("circuitId", "integer", "A circuit (with slot)."), K("panelId", "integer", "A panel."), K("instanceId", "integer", "A device."), K("circuitType", "string", "The circuit type."), FamDoc, K("familyType", "string", "The family type."), K("slot", "string", "The graphic slot."), Doc } },
            new Entry { Name = "edit_riser", ChangesModel = true,
                Ops = new Dictionary<string, string> { ["insert_panel"] = "PanelInsertTool", ["insert_circuit"] = "InsertCircuitTool", ["modify_circuit"] = "ModifyCircuitTool", ["update_circuit"] = "RedrawRiserCircuitTool" },
                Description = "Draw the riser diagram in a drafting view: insert_panel, insert_circuit, modify_circuit, update_circuit.",
                Keys = new[] { K("panelId", "integer", "The panel (insert_panel)."), K("graphic", "string", "The panel graphic (insert_panel)."), K("graphicType", "string", "Its type (insert_panel)."), K("drawFeeders", "boolean", "Draw the feeders (insert_panel, default true)."), K("location", "object", "{x, y} (insert_panel)."), K("circuitId", "integer", "One circuit."), K("circuitIds", "array", "Several circuits."), K("wrapDirection", "string", "up or down."), K("wrapWidth", "number", "Wrap width (modify_circuit)."), K("insertionPoint", "object", "{x, y}."), K("wrapPoint", "object", "{x, y}."), ViewId, Doc } },
            new Entry { Name = "list_schedules", ToolClass = "ListSchedulesTool",
                Description = "The add-in's schedules in the project (battery, voltage drop).",
                Keys = new[] { K("scheduleType", "string", "battery, voltageDrop or all."), K("panelId", "integer", "Only the schedules of this panel."), Doc } },
            new Entry { Name = "insert_battery_schedule", ToolClass = "InsertBatteryScheduleTool", ChangesModel = true,
                Description = "Draw a battery schedule of panels in a drafting view.",
                Keys = new[] { K("panelId", "integer", "One panel."), K("panelIds", "array", "Several panels."), K("location", "object", "{x, y}."), K("title", "string", null), K("subtitle", "string", null), K("note", "string", null), ViewId, Doc } },
            new Entry { Name = "insert_voltage_drop_schedule", ToolClass = "InsertVoltageDropScheduleTool", ChangesModel = true,
                Description = "Draw a voltage-drop schedule of panels in a drafting view.",
                Keys = new[] { K("panelId", "integer", "One panel."), K("panelIds", "array", "Several panels."), K("location", "object", "{x, y}."), K("title", "string", null), K("subtitle", "string", null), K("note", "string", null), ViewId, Doc } },
            new Entry { Name = "edit_schedule", ToolClass = "EditScheduleTool", ChangesModel = true,
                Description = "Change a schedule's panels, location or texts.",
                Keys = new[] { K("scheduleId", "integer", "The schedule."), K("panelId", "integer", "One panel."), K("panelIds", "array", "Several panels."), K("location", "object", "{x, y}."), K("title", "string", null), K("subtitle", "string", null), K("note", "string", null), Doc } },
            new Entry { Name = "redraw_schedule", ToolClass = "RedrawScheduleTool", ChangesModel = true,
                Description = "Redraw the add-in's schedule(s): the one scheduleId names, or every schedule of panelId.",
                Keys = new[] { K("scheduleId", "integer", "The schedule."), K("panelId", "integer", "The panel."), Doc } },
            new Entry { Name = "recalculate", ToolClass = "RecalculateTool", ChangesModel = true,
                Description = "Recalculate the project as Update Whole / Part of Project do: loads, voltage drop, batteries, parameters, riser and schedules.",
                Keys = new[] { K("scope", "string", "whole, or part (one panel and what it feeds); part when panelId is given."), K("panelId", "integer", "The panel (part)."), Doc } },
            new Entry { Name = "get_downstream_panels", ToolClass = "GetDownstreamPanelsTool",
                Description = "The panels a panel feeds, level by level, with the feeder circuits.",
                Keys = new[] { K("panelId", "integer", "The panel."), K("maxDepth", "integer", "Levels to walk (0: all)."), Doc } },
            new Entry { Name = "get_upstream_panels", ToolClass = "GetUpstreamPanelsTool",
                Description = "The panels that feed a panel, up to the top of its distribution.",
                Keys = new[] { K("panelId", "integer", "The panel."), K("maxDepth", "integer", "Levels to walk (0: all)."), Doc } },
            new Entry { Name = "edit_electrical_settings", ChangesModel = true,
                Ops = new Dictionary<string, string> { ["demand_factor"] = "EditDemandFactorTool", ["distribution_system"] = "EditDistributionSystemTool", ["load_classification"] = "EditLoadClassificationTool" },
                Description = "Electrical Settings: create, edit or delete demand factors, distribution systems and load classifications.",
                Keys = new[] { Action, K("demandFactorId", "integer", "The demand factor (demand_factor)."), K("distributionSystemId", "integer", "The distribution system (distribution_system)."), K("loadClassificationId", "integer", "The load classification (load_classification)."), K("name", "string", "The item's name."), K("newName", "string", "Its new name."), K("rule", "string", "The demand factor's rule (demand_factor)."), K("values", "array", "The demand factor's ranges (demand_factor)."), K("additionalLoadVA", "number", "demand_factor."), K("phase", "string", "single or three (distribution_system)."), K("configuration", "string", "wye or delta (distribution_system)."), K("wires", "integer", "distribution_system."), K("lineToLine", null, "The line-to-line voltage (distribution_system)."), K("lineToGround", null, "The line-to-ground voltage (distribution_system)."), K("demandFactor", null, "The demand factor, id or name (load_classification)."), K("abbreviation", "string", "load_classification."), Doc } },
        };

        /// <summary>
        /// The only assembly searched. A tool class that lives in any other assembly is never found
        /// and counts as missing from the build.
        /// </summary>
        private static readonly Assembly assembly = typeof(McpToolRegistry).Assembly;

        /// <summary>
        /// Builds the full type name from the namespace and the class name, so "RecalculateTool"
        /// becomes "ZallaNix.MCP.Tools.RecalculateTool". Assembly.GetType returns null when no such
        /// type exists, and AvailableOps relies on that null to drop a tool or op.
        /// </summary>
        private static Type ToolType(string className) => assembly.GetType("ZallaNix.MCP.Tools." + className);

        /// <summary>The entry for a wire name (with or without the prefix), or null.</summary>
        public static Entry Find(string wireName)
        {
            // The null guard is needed because StartsWith would throw on a null name.
            if (wireName == null) return null;
            // The prefix is optional and matched ordinally, so case counts. "weldevia_recalculate"
            // and "recalculate" both become "recalculate", while "Weldevia_recalculate" is kept
            // whole and matches no entry.
            string name = wireName.StartsWith(Prefix, StringComparison.Ordinal) ? wireName.Substring(Prefix.Length) : wireName;
            // An exact, case-sensitive match on the unprefixed name.
            var e = entries.FirstOrDefault(x => x.Name == name);
            // A known name whose classes are all missing also gives null. Callers therefore see
            // the same thing for an unknown tool and for a tool that List leaves out.
            return e != null && AvailableOps(e).Any() ? e : null;
        }

        /// <summary>The ops (or, for a tool without ops, its one class) whose class is in the build.</summary>
        private static IEnumerable<KeyValuePair<string, string>> AvailableOps(Entry e)
            => (e.Ops ?? new Dictionary<string, string> { [""] = e.ToolClass }).Where(kv => ToolType(kv.Value) != null);

        /// <summary>tools/list: every tool whose class is in the build.</summary>
        public static JArray List()
        {
            // The result is built fresh on each call, and an entry's availability can differ only
            // if the assembly's types do.
            var tools = new JArray();
            foreach (var e in entries)
            {
                // For an ops entry, these are the op names whose classes exist. For a plain entry,
                // this is the single key "", and only the count matters.
                var ops = AvailableOps(e).Select(kv => kv.Key).ToList();
                // Skips tools with nothing runnable, matching Find's rule, so a listed tool can
                // always be found.
                if (ops.Count == 0) continue;
                var props = new JObject();
                var required = new JArray();
                // Only ops entries get an "op" property. Its enum lists only the available ops: if
                // ReorderPanelLoadsTool were absent, edit_panel_loads would offer add, edit and
                // delete.
                if (e.Ops != null)
                {
                    // The enum comes from the filtered list, so a client is never offered an op
                    // that Call would reject as unknown.
                    props["op"] = new JObject { ["type"] = "string", ["enum"] = new JArray(ops), ["description"] = "The operation." };
                    // Op is the only required key; every key from Keys is left optional.
                    required.Add("op");
                }
                // If a key appeared twice in Keys, the JObject indexer would keep the later
                // definition.
                foreach (var (key, type, description) in e.Keys)
                {
                    var p = new JObject();
                    // Leaving "type" out means the schema does not constrain that key's JSON type
                    // at all.
                    if (type != null) p["type"] = type;
                    if (description != null) p["description"] = description;
                    props[key] = p;
                }
                // "required" is added only when it is non-empty, which happens only for ops
                // entries. Plain tools carry no "required" member rather than an empty array.
                var schema = new JObject { ["type"] = "object", ["properties"] = props };
                if (required.Count > 0) schema["required"] = required;
                // For set_parameter, this gives name "weldevia_set_parameter", a description
                // ending " Changes the model." and readOnlyHint false. For describe_circuit, it
                // gives " Read-only." and readOnlyHint true.
                tools.Add(new JObject
                {
                    ["name"] = Prefix + e.Name,
                    ["description"] = e.Description + (e.ChangesModel ? " Changes the model." : " Read-only."),
                    ["inputSchema"] = schema,
                    ["annotations"] = new JObject { ["readOnlyHint"] = !e.ChangesModel },
                });
            }
            return tools;
        }

        /// <summary>
        /// Runs the tool (or its op's class) with the arguments. Read-only mode refuses a tool that
        /// changes the model before anything runs.
        /// </summary>
        public static Task<JToken> Call(Entry e, JObject args)
        {
            // The read-only check comes first, so in read-only mode a model-changing call is
            // refused as ReadOnly even when its op is wrong, and no tool class is looked up or
            // invoked. The "kind" in the error data lets a client tell this refusal apart from the
            // other errors.
            if (e.ChangesModel && McpReadOnly.IsReadOnly())
                throw new McpException(JsonRpcErrors.ReadOnly,
                    $"{Prefix}{e.Name} changes the model, and the MCP server is in read-only mode. Only a human can switch it off, in {McpServerHost.Product}'s Customization > User Options.",
                    new JObject { ["kind"] = "ReadOnly" });

            // This is the class for a plain entry. For an ops entry, it is replaced just below.
            string className = e.ToolClass;
            if (e.Ops != null)
            {
                // A null args or a missing "op" gives a null op. A null op equals no key, so it
                // takes the UnknownOp path.
                string op = args?.Value<string>("op");
                // The list is made once because it is used twice: for the lookup and for the error
                // text.
                var available = AvailableOps(e).ToList();
                // When no op matches, FirstOrDefault returns a default KeyValuePair whose Value is
                // null, and ?? throws. An op whose class is missing from the build is treated just
                // like an unknown op, and the message lists only available ops, for example "op
                // must be one of: add, edit, delete, reorder."
                className = available.FirstOrDefault(kv => kv.Key == op).Value
                    ?? throw new McpException(JsonRpcErrors.InvalidParams,
                        $"op must be one of: {string.Join(", ", available.Select(kv => kv.Key))}.",
                        new JObject { ["kind"] = "UnknownOp" });
            }

            // The tool class has to expose one public static ExecuteAsync. Overloads would make
            // GetMethod throw AmbiguousMatchException. The method must return Task<JToken> for the
            // cast below to hold, and take either nothing or one JObject.
            MethodInfo execute = ToolType(className).GetMethod("ExecuteAsync", BindingFlags.Public | BindingFlags.Static);
            // A parameterless ExecuteAsync is called with no arguments. Otherwise the arguments
            // are passed in, with a null args replaced by an empty JObject so the tool never
            // receives null.
            object[] callArgs = execute.GetParameters().Length == 0 ? new object[0] : new object[] { args ?? new JObject() };
            // Invoke returns the task without awaiting it. Only exceptions thrown before the
            // tool's first await arrive here, wrapped in TargetInvocationException. Later ones
            // travel inside the task to whoever awaits it.
            try
            {
                // Rethrowing the inner exception through ExceptionDispatchInfo keeps its original
                // type and stack trace. An McpException thrown by the tool therefore reaches the
                // caller with its own error code and data, not as a reflection wrapper.
                return (Task<JToken>)execute.Invoke(null, callArgs);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // A tool that refuses its arguments before dispatching throws here.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Throw always throws, so this line is never reached at run time. It is there only
                // because C# requires every path of the catch block to end in a return or a throw.
                throw;
            }
        }
    }
}
