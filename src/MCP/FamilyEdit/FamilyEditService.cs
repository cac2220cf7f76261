/*
 * Describes and edits the types of a Revit fire panel or fire device family by driving the same
 * view models the editing dialog uses, with each editable field declared once in a per-kind
 * registry of McpField descriptors. Describe classifies the family, loads a view model for one
 * type, has FieldEngine read the registry fields and then rolls back everything it touched.
 * SetMany checks and resolves the requested type names first; then, for each type, it builds a
 * fresh view model, applies the given fields through FieldEngine and keeps or rolls back that
 * type's transaction group, collecting outcomes in an McpEditCollection. Both paths arm the same
 * four cache scopes around their transaction groups and call FamilyEditGate.GateCommon before
 * building any view model. PrepareFire chooses panel or device, and SetMany keeps that choice in
 * _isDevice for the rest of its loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>
    /// <para>Family-type engineering editing — <b>the </b><see cref="EditFamilyFirePanelViewModel"/><b> / </b><see cref="EditFamilyFireDeviceViewModel"/><b>
    /// view model is the one and only code path</b>. <c>describe_family_type</c> constructs the view model,
    /// selects the type, runs its own <c>SelectionChanged()</c> load step and reads the registered fields
    /// straight out of it; <c>set_family_type</c> writes those same fields through <c>FieldEngine.ApplyFields</c>.</para>
    /// <para>Every call runs with the deferring caches (<c>DMUtil.WorkeshareCaches</c>, <c>OneLineDiagram.Caches</c>,
    /// <c>DistributionEquipment.Caches</c>, <c>ElementInfo.FamilyInfoCache</c>) armed. A describe runs inside a
    /// transaction group that is always rolled back; a set keeps each type's edit in its own transaction group
    /// inside one outer group.</para>
    /// </summary>
    internal static class FamilyEditService
    {
        /// <summary>
        /// Panel-or-device choice for the SetMany loop. SetMany writes it only once per call, on
        /// the first resolved type whose gate and preparation succeed, and later types reuse it.
        /// Describe does not read this field; it takes PrepareFire's result directly. A value left
        /// over from an earlier call stays here until the next SetMany overwrites it.
        /// </summary>
        private static bool _isDevice;

        //--- descriptors ----------------------------------------------------

        /// <summary>A drop-down with no "Custom" option.</summary>
        private static McpField<TVm> E<TVm>(string key, string label,
            Func<TVm, IEnumerable<string>> opts, Func<TVm, string> get, Action<TVm, string> @set,
            Func<TVm, bool> applicable = null) => new McpField<TVm>
        { Key = key, Label = label, Kind = McpFieldKind.Enum,
          GetOptions = opts, GetCurrentLabel = @get, SetValue = @set, IsApplicable = applicable };

        /// <summary>
        /// A drop-down + free-text pair: choosing <paramref name="sentinel"/> in the drop-down makes the free
        /// text the value. <paramref name="customIsNumeric"/> marks that free text as a number.
        /// </summary>
        private static McpField<TVm> C<TVm>(string key, string label,
            Func<TVm, IEnumerable<string>> opts, Func<TVm, string> getSel, Action<TVm, string> setSel,
            Func<TVm, string> getText, Action<TVm, string> setText, string sentinel,
            Func<TVm, bool> applicable = null,
            McpFieldKind kind = McpFieldKind.Text, string unit = null,
            Func<TVm, double?> number = null, Func<TVm, double, string> toInput = null,
            bool customIsNumeric = false) => new McpField<TVm>
        { Key = key, Label = label, Kind = kind, Unit = unit, GetNumber = number, NumberToInput = toInput,
          GetOptions = opts, GetCurrentLabel = getSel, SetValue = setSel,
          GetCustomText = getText, SetCustomText = setText, CustomMode = CustomValueMode.ViaCustomText,
          CustomSentinel = sentinel, IsApplicable = applicable,
          CustomIsNumeric = customIsNumeric };

        /// <summary>
        /// Amps at the storage seam (rounded to 6 decimals), tri-state: null means the family parameter is
        /// blank/unknown, any other value is a real reading.
        /// </summary>
        private static double? StoredAmps(double? amps)
            => amps.HasValue ? Math.Round(amps.Value, 6) : (double?)null;

        /// <summary>
        /// Display-side inverse of the dialog's load-unit conversion: amps turned into the text the dialog
        /// expects for <paramref name="displayUnit"/>.
        /// </summary>
        private static string DisplayFromAmps(double amps, DMUnitType displayUnit)
            => McpUnits.DmNumberText(DmUnitUtils.GetAmpsDisplayFromSaveValue(displayUnit, amps));

        /// <summary>A plain free-text parameter (model, manufacturer, description, mounting…).</summary>
        private static McpField<TVm> T<TVm>(string key, string label,
            Func<TVm, string> getText, Action<TVm, string> setText,
            Func<TVm, bool> editable = null, Func<TVm, bool> applicable = null) => new McpField<TVm>
        { Key = key, Label = label, Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
          GetCurrentLabel = getText, SetValue = setText,
          IsEditable = editable, IsApplicable = applicable };

        //--- families-wide: the shared parameters -----------------------------

        // Panel and device have different shared sets. A shared-parameter name is only described while its
        // parent field is in shared-parameter mode.
        private static McpField<EditFamilyFirePanelViewModel> SPP(string parentKey, string label, Func<EditFamilyFirePanelViewModel, bool> applicable = null)
        {
            // The normalized parent key is captured by every lambda below. The field's Key (parent
            // + "Parameter") and the key passed to the view model's shared-parameter calls
            // therefore always come from the same value.
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // GetCurrentValue returns the stored name in every mode, while GetCurrentLabel shows
            // "" unless the parent is in shared-parameter mode. IncludeInDescribe drops the field
            // from a describe entirely outside that mode.
            return new McpField<EditFamilyFirePanelViewModel>
            { Key = parentKey + "Parameter", Label = label, Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
              GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
              GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey) ? vm.Mcp_GetSharedParamName(parentKey) : "",
              SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
              IsApplicable = applicable,
              IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey) };
        }
        /// <summary>
        /// Same shape as SPP but typed for the device view model. The device registry passes each
        /// parent's visibility as the applicability test, so the name field is applicable only
        /// while its parent field is shown.
        /// </summary>
        private static McpField<EditFamilyFireDeviceViewModel> SPD(string parentKey, string label, Func<EditFamilyFireDeviceViewModel, bool> applicable = null)
        {
            // The normalized key is used both in the field Key and in the view-model calls,
            // exactly as in SPP.
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // Outside shared-parameter mode, the label is empty but the raw name is still readable
            // through GetCurrentValue.
            return new McpField<EditFamilyFireDeviceViewModel>
            { Key = parentKey + "Parameter", Label = label, Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
              GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
              GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey) ? vm.Mcp_GetSharedParamName(parentKey) : "",
              SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
              IsApplicable = applicable,
              IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey) };
        }

        //--- the two registries -------------------------------------------------------------

        private static readonly List<McpField<EditFamilyFirePanelViewModel>> PanelRegistry =
            new List<McpField<EditFamilyFirePanelViewModel>>
        {
            E<EditFamilyFirePanelViewModel>("circuitClass", "Circuit Class", vm => vm.CircuitClassItemSource,
                vm => vm.CircuitClassSelectedItem, (vm, v) => vm.CircuitClassSelectedItem = v),
            C<EditFamilyFirePanelViewModel>("circuitType", "Circuit Type",
                vm => vm.CircuitTypeItemSource,
                vm => vm.CircuitTypeSelectedItem, (vm, v) => vm.CircuitTypeSelectedItem = v,
                vm => vm.CircuitTypeText, (vm, v) => vm.CircuitTypeText = v,
                "Custom",
                vm => vm.CircuitTypeIsVisible),
            E<EditFamilyFirePanelViewModel>("showOnSingleLine", "Show on Single Line", vm => vm.ShowOnSingleLineItemSource,
                vm => vm.ShowOnSingleLineSelectedItem, (vm, v) => vm.ShowOnSingleLineSelectedItem = v),
            C<EditFamilyFirePanelViewModel>("systemVoltage", "System Voltage",
                vm => vm.SystemVoltageItemSource,
                vm => vm.SystemVoltageSelectedItem, (vm, v) => vm.SystemVoltageSelectedItem = v,
                vm => vm.SystemVoltageText, (vm, v) => vm.SystemVoltageText = v,
                "Custom",
                 kind: McpFieldKind.Number, unit: "V", customIsNumeric: true),
            C<EditFamilyFirePanelViewModel>("startingVoltage", "Starting Voltage",
                vm => vm.StartingVoltageItemSource,
                vm => vm.StartingVoltageSelectedItem, (vm, v) => vm.StartingVoltageSelectedItem = v,
                vm => vm.StartingVoltageText, (vm, v) => vm.StartingVoltageText = v,
                "Custom",
                kind: McpFieldKind.Number, unit: "V", customIsNumeric: true),
            C<EditFamilyFirePanelViewModel>("minVoltage", "Minimum Voltage",
                vm => vm.MinVoltageItemSource,
                vm => vm.MinVoltageSelectedItem, (vm, v) => vm.MinVoltageSelectedItem = v,
                vm => vm.MinVoltageText, (vm, v) => vm.MinVoltageText = v,
                "Custom",
                kind: McpFieldKind.Number, unit: "V", customIsNumeric: true),
            // The free-text editors are editable only while the dialog enables them.
            T<EditFamilyFirePanelViewModel>("description", "Description",
                vm => vm.RevitDescriptionText, (vm, v) => vm.RevitDescriptionText = v,
                vm => vm.RevitDescriptionIsEnabled),
            T<EditFamilyFirePanelViewModel>("model", "Model",
                vm => vm.RevitModelText, (vm, v) => vm.RevitModelText = v,
                vm => vm.RevitModelIsEnabled),
            T<EditFamilyFirePanelViewModel>("manufacturer", "Manufacturer",
                vm => vm.RevitManufacturerText, (vm, v) => vm.RevitManufacturerText = v,
                vm => vm.RevitManufacturerIsEnabled),
            T<EditFamilyFirePanelViewModel>("typeComments", "Type Comments",
                vm => vm.RevitTypeCommentsText, (vm, v) => vm.RevitTypeCommentsText = v,
                vm => vm.RevitTypeCommentsIsEnabled),
            T<EditFamilyFirePanelViewModel>("mounting", "Mounting",
                vm => vm.RevitMountingText, (vm, v) => vm.RevitMountingText = v,
                vm => vm.RevitMountingIsEnabled),
            T<EditFamilyFirePanelViewModel>("enclosure", "Enclosure",
                vm => vm.RevitEnclosureText, (vm, v) => vm.RevitEnclosureText = v,
                vm => vm.RevitEnclosureIsEnabled),
            T<EditFamilyFirePanelViewModel>("note", "Note",
                vm => vm.SyvarenNoteText, (vm, v) => vm.SyvarenNoteText = v,
                vm => vm.SyvarenNoteIsEnabled),

            //--- family-wide: shared parameter named for THIS family type
            SPP("systemVoltage", "System Voltage Parameter"),
            SPP("startingVoltage", "Starting Voltage Parameter"),
            SPP("minVoltage", "Minimum Voltage Parameter"),
        };

        /// <summary>
        /// Device fields come in declaration order except for the connector, which carries
        /// ApplyFirst. The shared-parameter name fields at the end are gated by their parent's
        /// visibility, whereas the panel's SPP entries have no applicability test.
        /// </summary>
        private static readonly List<McpField<EditFamilyFireDeviceViewModel>> DeviceRegistry =
            new List<McpField<EditFamilyFireDeviceViewModel>>
        {
            E<EditFamilyFireDeviceViewModel>("circuitClass", "Circuit Class", vm => vm.CircuitClassItemSource,
                vm => vm.CircuitClassSelectedItem, (vm, v) => vm.CircuitClassSelectedItem = v),
            E<EditFamilyFireDeviceViewModel>("showOnSingleLine", "Show on Single Line", vm => vm.ShowOnSingleLineItemSource,
                vm => vm.ShowOnSingleLineSelectedItem, (vm, v) => vm.ShowOnSingleLineSelectedItem = v),
            // The hosting connector. ApplyFirst: the per-connector fields read the selected connector, so it is
            // applied before them.
            new McpField<EditFamilyFireDeviceViewModel>
            { Key = "connector", Label = "Connector", Kind = McpFieldKind.Enum,
              ApplyFirst = true,
              GetOptions = vm => vm.ConnectorLoadsSource,
              GetCurrentLabel = vm => vm.SelectedConnectorLoad,
              SetValue = (vm, v) => vm.SelectedConnectorLoad = v },
            E<EditFamilyFireDeviceViewModel>("isSpeaker", "Is Speaker", vm => vm.IsSpeakerItemSource,
                vm => vm.IsSpeakerSelectedItem, (vm, v) => vm.IsSpeakerSelectedItem = v,
                vm => vm.IsSpeakerIsVisible),
            E<EditFamilyFireDeviceViewModel>("isStrobe", "Is Strobe", vm => vm.IsStrobeItemSource,
                vm => vm.IsStrobeSelectedItem, (vm, v) => vm.IsStrobeSelectedItem = v,
                vm => vm.IsStrobeIsVisible),
            C<EditFamilyFireDeviceViewModel>("speakerWattage", "Speaker Wattage",
                vm => vm.SpeakerWattageItemSource, vm => vm.SpeakerWattageSelectedItem,
                (vm, v) => vm.SpeakerWattageSelectedItem = v,
                vm => vm.SpeakerWattageText, (vm, v) => vm.SpeakerWattageText = v,
                "Custom",
                vm => vm.SpeakerWattageIsVisible,
                 kind: McpFieldKind.Text, unit: "W"),
            C<EditFamilyFireDeviceViewModel>("strobeCandelaRating", "Strobe Candela Rating",
                vm => vm.StrobeCandelaRatingItemSource, vm => vm.StrobeCandelaRatingSelectedItem,
                (vm, v) => vm.StrobeCandelaRatingSelectedItem = v,
                vm => vm.StrobeCandelaRatingText, (vm, v) => vm.StrobeCandelaRatingText = v,
                "Custom",
                vm => vm.StrobeCandelaRatingIsVisible,
                kind: McpFieldKind.Text, unit: "cd"),
            // Standby Load / Alarm Load are reported in amps; a number is turned into the dialog's display load
            // unit before it is written.
            C<EditFamilyFireDeviceViewModel>("standbyLoad", "Standby Load",
                vm => vm.StandbyLoadItemSource, vm => vm.StandbyLoadSelectedItem,
                (vm, v) => vm.StandbyLoadSelectedItem = v,
                vm => vm.StandbyLoadText, (vm, v) => vm.StandbyLoadText = v,
                FamilyOptions.sSharedParameter_StandardInput,
                vm => vm.StandbyLoadIsVisible,
                 kind: McpFieldKind.Number, unit: "A", number: vm => StoredAmps(vm.Mcp_LoadAmps("standbyLoad")),
                 toInput: (vm, a) => DisplayFromAmps(a, vm.DisplayLoadType), customIsNumeric: true),
            C<EditFamilyFireDeviceViewModel>("alarmLoad", "Alarm Load",
                vm => vm.AlarmLoadItemSource, vm => vm.AlarmLoadSelectedItem,
                (vm, v) => vm.AlarmLoadSelectedItem = v,
                vm => vm.AlarmLoadText, (vm, v) => vm.AlarmLoadText = v,
                ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_StandardInput,
                vm => vm.AlarmLoadIsVisible,
                 kind: McpFieldKind.Number, unit: "A", number: vm => StoredAmps(vm.Mcp_LoadAmps("alarmLoad")),
                 toInput: (vm, a) => DisplayFromAmps(a, vm.DisplayLoadType), customIsNumeric: true),
            C<EditFamilyFireDeviceViewModel>("standbyTime", "Standby Time",
                vm => vm.StandbyTimeItemSource, vm => vm.StandbyTimeSelectedItem,
                (vm, v) => vm.StandbyTimeSelectedItem = v,
                vm => vm.StandbyTimeText, (vm, v) => vm.StandbyTimeText = v,
                FamilyOptions.sSharedParameter_StandardInput,
                vm => vm.StandbyTimeIsVisible,
                 kind: McpFieldKind.Number, unit: "h", customIsNumeric: true),
            C<EditFamilyFireDeviceViewModel>("alarmTime", "Alarm Time",
                vm => vm.AlarmTimeItemSource, vm => vm.AlarmTimeSelectedItem,
                (vm, v) => vm.AlarmTimeSelectedItem = v,
                vm => vm.AlarmTimeText, (vm, v) => vm.AlarmTimeText = v,
                FamilyOptions.sSharedParameter_StandardInput,
                vm => vm.AlarmTimeIsVisible,
                kind: McpFieldKind.Number, unit: "min", customIsNumeric: true),
            C<EditFamilyFireDeviceViewModel>("batterySafetyFactor", "Battery Safety Factor",
                vm => vm.BatterySafetyFactorItemSource, vm => vm.BatterySafetyFactorSelectedItem,
                (vm, v) => vm.BatterySafetyFactorSelectedItem = v,
                vm => vm.BatterySafetyFactorText, (vm, v) => vm.BatterySafetyFactorText = v,
                ZallaNix.Utilities.Shared.FamilyOptions.sSharedParameter_StandardInput,
                vm => vm.BatterySafetyFactorIsVisible,
                 kind: McpFieldKind.Number, unit: "%", customIsNumeric: true),
            // The free-text editors are editable only while the dialog enables them.
            T<EditFamilyFireDeviceViewModel>("description", "Description",
                vm => vm.RevitDescriptionText, (vm, v) => vm.RevitDescriptionText = v,
                vm => vm.RevitDescriptionIsEnabled),
            T<EditFamilyFireDeviceViewModel>("model", "Model",
                vm => vm.RevitModelText, (vm, v) => vm.RevitModelText = v,
                vm => vm.RevitModelIsEnabled),
            T<EditFamilyFireDeviceViewModel>("manufacturer", "Manufacturer",
                vm => vm.RevitManufacturerText, (vm, v) => vm.RevitManufacturerText = v,
                vm => vm.RevitManufacturerIsEnabled),
            T<EditFamilyFireDeviceViewModel>("typeComments", "Type Comments",
                vm => vm.RevitTypeCommentsText, (vm, v) => vm.RevitTypeCommentsText = v,
                vm => vm.RevitTypeCommentsIsEnabled),
            T<EditFamilyFireDeviceViewModel>("mounting", "Mounting",
                vm => vm.SyvarenMountingText, (vm, v) => vm.SyvarenMountingText = v,
                vm => vm.SyvarenMountingIsEnabled),
            T<EditFamilyFireDeviceViewModel>("note", "Note", vm => vm.SyvarenNoteText, (vm, v) => vm.SyvarenNoteText = v,
                vm => vm.SyvarenNoteIsEnabled),

            //--- family-wide: shared parameter named for THIS family type
            SPD("standbyLoad", "Standby Load Parameter", vm => vm.StandbyLoadIsVisible),
            SPD("alarmLoad", "Alarm Load Parameter", vm => vm.AlarmLoadIsVisible),
            SPD("standbyTime", "Standby Time Parameter", vm => vm.StandbyTimeIsVisible),
            SPD("alarmTime", "Alarm Time Parameter", vm => vm.AlarmTimeIsVisible),
            SPD("batterySafetyFactor", "Battery Safety Factor Parameter", vm => vm.BatterySafetyFactorIsVisible),
            SPD("speakerWattage", "Speaker Wattage Parameter", vm => vm.SpeakerWattageIsVisible),
            SPD("strobeCandelaRating", "Strobe Candela Rating Parameter", vm => vm.StrobeCandelaRatingIsVisible),
        };

        //--- describe -------------------------------------------------------

        public static JObject Describe(Document famDoc, string typeName, McpDescribeSpec spec = null)
        {
            // A null spec becomes a default McpDescribeSpec, so BuildResult can read spec.Detail
            // and spec.DetailLabel without null checks.
            spec = spec ?? new McpDescribeSpec();
            // The four cache scopes are disposed in reverse order after the transaction group has
            // been disposed. This keeps every cached read inside the group's lifetime.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                // Describe changes the document while loading: PrepareFire adds shared parameters
                // and the view model runs its load step. The group lets every such change be
                // discarded.
                using (var atomic = new TransactionGroup(famDoc, "Describe family type (MCP)"))
                {
                    atomic.Start();
                    // Set right after the explicit rollback, so the finally block knows it must
                    // not roll back a second time.
                    bool committed = false;
                    try
                    {
                        // The gate runs inside the group, so anything it changes is rolled back
                        // too. If it throws, the exception leaves Describe after the finally block
                        // rolls back.
                        FamilyEditGate.GateCommon(famDoc);
                        // The classification is made fresh on every describe call. The shared
                        // parameters PrepareFire adds exist only until the rollback below.
                        var result = PrepareFire(famDoc)
                            ? DescribeDevice(famDoc, typeName, spec)
                            : DescribePanel(famDoc, typeName, spec);
                        // The rollback happens on success as well, so a describe never leaves
                        // changes in the family document.
                        atomic.RollBack();
                        committed = true;
                        return result;
                    }
                    finally
                    {
                        // Reached with committed still false only when the gate, preparation or
                        // describe threw. The group is then rolled back and the original exception
                        // propagates unchanged.
                        if (!committed) { try { atomic.RollBack(); } catch { /* already rolled back */ } }
                    }
                }
            }
        }

        /// <summary>
        /// Write the fields of every entry in <paramref name="edits"/>, each type in its own transaction group,
        /// all inside one outer group so the whole call is one undo entry. Only a type the family declares can
        /// be edited; an unknown type name is rejected (<c>notFoundFamilyTypes</c>) before anything opens.
        /// </summary>
        /// <param name="edits">one <c>{ familyType, fields }</c> per type to write.</param>
        /// <param name="response">
        /// <c>"compact"</c> (default) returns identity + applied fields per type — read back any value with
        /// <c>describe_family_type</c>. <c>"full"</c> re-describes the touched type and is allowed for one type only.</param>
        /// <param name="stopOnError">
        /// Default <c>false</c> = best effort: every type is attempted and failures are reported per type.
        /// <c>true</c> = the first failure rolls every edit back, then stops.</param>
        public static JObject SetMany(
            Document famDoc,
            IReadOnlyList<KeyValuePair<string, JObject>> edits,
            string response = "compact",
            bool stopOnError = false)
        {
            // The response mode is parsed before any other check, so it is validated even when the
            // edits list would also be rejected.
            bool compact = FieldEngine.ParseCompactResponse(response);
            // Every argument check up to the type loop throws before any cache or transaction is
            // opened, so a rejected call leaves the document untouched.
            if (edits == null || edits.Count == 0)
                throw new McpException(-32602,
                    "At least one family-type edit is required.");
            // Full mode re-describes each touched type. For example, three edits with
            // response='full' fail here with kind ResponseTooLarge, while a single edit is
            // allowed.
            if (!compact && edits.Count > 1)
                throw new McpException(-32602,
                    $"response='full' re-describes each type in full, which is {edits.Count} times that here. " +
                    "Use the default compact response and read the result back with describe_family_type.",
                    new JObject { ["kind"] = "ResponseTooLarge" });
            // One entry with a null or empty fields object fails the whole call, naming that
            // entry's familyType, even if every other entry is valid.
            foreach (var e in edits)
                if (e.Value == null || !e.Value.Properties().Any())
                    throw new McpException(-32602,
                        $"familyType '{e.Key}': fields must contain at least one {{ fieldKey: value }} entry.");

            // Collects the rejected, succeeded and failed outcomes that ToJson turns into the
            // "types" result.
            var edited = new McpEditCollection();

            // Resolve every named type up front (case-insensitively) to the name the family declares; a name
            // the family does not declare is rejected before anything opens.
            var typeByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null types and types with empty names are skipped. If two declared names differ only
            // in case, the later one overwrites the earlier, so the key maps to the last such name
            // in the manager's order.
            foreach (FamilyType t in famDoc.FamilyManager.Types)
                if (t != null && !string.IsNullOrEmpty(t.Name)) typeByName[t.Name] = t.Name;
            // Keeps the request order and duplicates. Two entries naming the same type are both
            // resolved and applied one after the other, each in its own group.
            var resolved = new List<KeyValuePair<string, JObject>>();
            foreach (var entry in edits)
            {
                // A case-insensitive hit replaces the caller's spelling with the declared one; for
                // example, "type a" becomes "Type A" when the family declares "Type A". That exact
                // name is used from here on, including in the outcome.
                if (typeByName.TryGetValue(entry.Key, out string exact))
                    resolved.Add(new KeyValuePair<string, JObject>(exact, entry.Value));
                else edited.Reject("notFoundFamilyTypes", entry.Key,
                    "This family has no type of that name — describe_family_type lists them in " +
                    "availableFamilyTypes.");
            }
            // Recorded before any edit runs, so the count includes types that later fail.
            edited.ResolvedCount = resolved.Count;

            // Same cache scopes as Describe. When every name was rejected, the scopes and outer
            // group still open, but the loop body never runs and the gate is never called.
            using (new DMUtil.WorkeshareCaches())
            using (new OneLineDiagram.Caches())
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                // The outer group gathers the per-type groups so that the whole call becomes a
                // single undo entry once it is assimilated.
                using (var atomic = new TransactionGroup(famDoc, "Set family types (MCP)"))
                {
                    atomic.Start();
                    bool abort = false;
                    // Guards the one-time gate and classification. It becomes true only after both
                    // succeed, so a failure there on the first type makes the next type retry
                    // them.
                    bool panelPrepared = false;
                    foreach (var entry in resolved)
                    {
                        // The default outcome carries only the type name. It is what Failed
                        // receives when SetDevice or SetPanel throws, because the report
                        // assignment below never runs in that case.
                        var outcome = new JObject { ["familyType"] = entry.Key };
                        // Each type gets its own group so that a failed type can be rolled back
                        // without losing types already assimilated into the outer group.
                        using (var one = new TransactionGroup(famDoc, "Set family type (MCP)"))
                        {
                            one.Start();
                            // Becomes true only after Assimilate, so the catch block never rolls
                            // back a group that has already been merged.
                            bool assimilated = false;
                            try
                            {
                                if (!panelPrepared)
                                {
                                    // Runs inside the first type's group. If it throws, that type
                                    // fails and its group is rolled back.
                                    FamilyEditGate.GateCommon(famDoc);
                                    _isDevice = PrepareFire(famDoc);
                                    panelPrepared = true;
                                }
                                // Each call builds a new view model for entry.Key, so no field
                                // state carries over from one type to the next.
                                JObject report = _isDevice
                                    ? SetDevice(famDoc, entry.Key, entry.Value, compact)
                                    : SetPanel(famDoc, entry.Key, entry.Value, compact);
                                outcome = report;
                                // A full response already carries the type through BuildResult;
                                // the compact Identity carries it too. This line only adds it to a
                                // report that lacks the key.
                                if (outcome["familyType"] == null) outcome["familyType"] = entry.Key;
                                // Merges this type's transactions into the outer group; nothing is
                                // final until the outer group is assimilated.
                                one.Assimilate();            // keep the type edit
                                assimilated = true;
                                // If recording success throws, the catch block skips the rollback,
                                // because the group is already assimilated, and reports the type
                                // as failed.
                                edited.Succeeded(outcome);
                            }
                            catch (Exception ex)
                            {
                                // Undoes only this type's partial edits; types already assimilated
                                // stay in the outer group.
                                if (!assimilated) { try { one.RollBack(); } catch { /* already rolled back */ } }
                                // The McpException error data, such as the kind EditLoadFailed or
                                // FamilyTypeNotFound, is carried into the per-type failure. Other
                                // exceptions pass only their message.
                                edited.Failed(outcome, ex.Message, (ex as McpException)?.ErrorData);
                                // Breaking disposes the current type's group and skips every
                                // remaining type; in best-effort mode the loop simply continues.
                                if (stopOnError) { abort = true; break; }
                            }
                        }
                    }

                    if (abort)
                    {
                        // Rolling back the outer group also discards the types that had already
                        // been assimilated into it.
                        try { atomic.RollBack(); } catch { /* already rolled back */ }   // the first failure still undoes the WHOLE sweep
                        // Every outcome, including earlier successes, is marked as rolled back so
                        // the report matches the document.
                        edited.MarkAllRolledBack();
                    }
                    else
                    {
                        // Reached on best-effort runs even when some types failed: the successful
                        // types are kept and the failed ones are already rolled back.
                        atomic.Assimilate();
                    }

                    // The result is built inside the outer group's using block, after the group
                    // has been committed or rolled back.
                    var r = edited.ToJson("types",
                        new JObject
                        {
                            ["response"] = FieldEngine.ResponseLabel(compact),
                            ["stopOnError"] = stopOnError,
                            ["undo"] = "The whole call is ONE undo entry."
                        });
                    // identity is document-scoped, not type-scoped
                    foreach (var identity in Identity(famDoc, ""))
                        if (identity.Key != "familyType") r[identity.Key] = identity.Value;
                    // Identity is called with an empty type label, and its familyType key is
                    // skipped, so only the document title and owner family name are copied to the
                    // top level.
                    return r;
                }
            }
        }

        /// <summary>
        /// Tells a fire device family from a fire panel family (a failed classification counts as a panel) and
        /// adds the family's shared parameters; a failure to add them is ignored.
        /// </summary>
        private static bool PrepareFire(Document famDoc)
        {
            bool isDevice;
            // Any exception from classification, such as a null owner family, makes the family
            // count as a panel.
            try { isDevice = new FamilyClassifier(famDoc.OwnerFamily).IsFireDevice; }
            catch { isDevice = false; }
            // The device flag selects which shared set is added. Because this runs inside the
            // caller's transaction group, the parameters added during a describe are rolled back
            // with it.
            try { DMParameters.AddFamilySharedParameters(famDoc, isDevice); }
            catch { }
            // Returns the classification even when adding the parameters failed.
            return isDevice;
        }

        /// <summary>
        /// Builds a view model for the requested type, or for the first type when typeName is
        /// blank, and describes it with the panel registry at the caller's detail level.
        /// </summary>
        private static JObject DescribePanel(Document famDoc, string typeName, McpDescribeSpec spec)
        {
            var vm = BuildPanelVm(famDoc, typeName, out string typeLabel);
            // The type list comes from the view model's own items, so it holds exactly the names
            // the loader saw, with "" for an item without a type.
            return BuildResult(famDoc, typeLabel, TypeNames(vm.FamilyTypeListItemSource),
                FieldEngine.DescribeAll(vm, PanelRegistry, FamilyEditGate.Options, spec), spec);
        }

        /// <summary>
        /// Applies one type's panel fields and returns either its identity or a full edit-level
        /// description, with the applied list added in both cases.
        /// </summary>
        private static JObject SetPanel(Document famDoc, string typeName, JObject fieldsObj, bool compact)
        {
            var vm = BuildPanelVm(famDoc, typeName, out string typeLabel);
            // The callback is handed to FieldEngine with the view model; when and how it runs is
            // decided inside ApplyFields.
            var applied = FieldEngine.ApplyFields(vm, PanelRegistry, fieldsObj, FamilyEditGate.Options,
                v => v.Mcp_ClearUpdatingFieldFlag());

            // Compact mode skips a second describe entirely. Full mode re-reads the fields at the
            // Edit detail level from the same view model that was just written.
            JObject after = compact
                ? Identity(famDoc, typeLabel)
                : BuildResult(famDoc, typeLabel, TypeNames(vm.FamilyTypeListItemSource),
                    FieldEngine.DescribeAll(vm, PanelRegistry, FamilyEditGate.Options, (McpDescribeSpec)McpDetailLevel.Edit),
                    (McpDescribeSpec)McpDetailLevel.Edit);
            // The applied report is added after the describe, so it is present in both compact and
            // full results.
            after["applied"] = applied;
            return after;
        }

        /// <summary>
        /// Loads one panel type the same way the dialog does: the type is selected, selection is
        /// resolved and the dialog's load step is run.
        /// </summary>
        internal static EditFamilyFirePanelViewModel BuildPanelVm(Document famDoc, string typeName, out string typeLabel)
        {
            var vm = new EditFamilyFirePanelViewModel(famDoc);
            // Must run first, because SetSelectedFamilyType reads the IsSelected flags that
            // SelectType writes. If the name is not found, SelectType throws before any of the
            // view model's load steps run.
            SelectType(vm.FamilyTypeListItemSource, typeName, out var match);
            vm.SetSelectedFamilyType();          // resolves SelectedFamilyTypes from the items' IsSelected flags
            vm.isWPFLoaded = true;               // the dialog's loaded flag
            vm.SelectionChanged();               // the dialog's own load step
            // Exactly one selected type is required. For example, no selection or several
            // selections both end in EditLoadFailed, and nothing is written.
            if (vm.SelectedFamilyTypes.Count != 1)
                throw new McpException(-32000, $"Family type '{match.type?.Name}' could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });
            // A matched item whose type is null gives an empty label instead of a null.
            typeLabel = match.type?.Name ?? "";
            return vm;
        }

        /// <summary>
        /// Device counterpart of DescribePanel, using the device registry and the same result
        /// shape.
        /// </summary>
        private static JObject DescribeDevice(Document famDoc, string typeName, McpDescribeSpec spec)
        {
            var vm = BuildDeviceVm(famDoc, typeName, out string typeLabel);
            // Riser graphics and the detail label come from BuildResult exactly as for panels.
            return BuildResult(famDoc, typeLabel, TypeNames(vm.FamilyTypeListItemSource),
                FieldEngine.DescribeAll(vm, DeviceRegistry, FamilyEditGate.Options, spec), spec);
        }

        /// <summary>
        /// Device counterpart of SetPanel. The view model already has its first connector selected
        /// by BuildDeviceVm before any field is written.
        /// </summary>
        private static JObject SetDevice(Document famDoc, string typeName, JObject fieldsObj, bool compact)
        {
            var vm = BuildDeviceVm(famDoc, typeName, out string typeLabel);
            // Dependency order, not declaration order: the connector field is applied before the fields that
            // read it.
            var applied = FieldEngine.ApplyFields(vm, DeviceRegistry, fieldsObj, FamilyEditGate.Options,
                v => v.Mcp_ClearUpdatingFieldFlag());

            // As for panels: an identity-only result in compact mode, otherwise a full describe at
            // the Edit detail level.
            JObject after = compact
                ? Identity(famDoc, typeLabel)
                : BuildResult(famDoc, typeLabel, TypeNames(vm.FamilyTypeListItemSource),
                    FieldEngine.DescribeAll(vm, DeviceRegistry, FamilyEditGate.Options, (McpDescribeSpec)McpDetailLevel.Edit),
                    (McpDescribeSpec)McpDetailLevel.Edit);
            // The applied field report is added to whichever result was built.
            after["applied"] = applied;
            return after;
        }

        /// <summary>
        /// Same load sequence as BuildPanelVm, followed by a default connector selection.
        /// </summary>
        private static EditFamilyFireDeviceViewModel BuildDeviceVm(Document famDoc, string typeName, out string typeLabel)
        {
            var vm = new EditFamilyFireDeviceViewModel(famDoc);
            // Selection flags are set before SetSelectedFamilyType reads them, as in BuildPanelVm.
            SelectType(vm.FamilyTypeListItemSource, typeName, out var match);
            vm.SetSelectedFamilyType();
            vm.isWPFLoaded = true;
            vm.SelectionChanged();
            // One loaded type is required here too; otherwise the call fails with EditLoadFailed
            // before the connector is touched.
            if (vm.SelectedFamilyTypes.Count != 1)
                throw new McpException(-32000, $"Family type '{match.type?.Name}' could not be loaded for editing.",
                    new JObject { ["kind"] = "EditLoadFailed" });

            // Select the first hosting connector so the per-connector fields read a current connector.
            try
            {
                // A connector list that is null or empty leaves the connector unselected. Any
                // exception from reading or setting it is swallowed, and the view model is still
                // returned.
                var loads = vm.ConnectorLoadsSource;
                // The placeholder entry is compared as a literal string so that it is never picked
                // as a real connector.
                if (loads != null && loads.Count > 0 && loads[0] != "No connectors on family.")
                    vm.SelectedConnectorLoad = loads[0];
            }
            catch { /* no connectors on the family */ }

            // The label comes from the matched item, not from the caller's spelling, so a
            // case-insensitive match reports the declared name.
            typeLabel = match.type?.Name ?? "";
            return vm;
        }

        /// <summary>
        /// Marks the requested item as selected and every other item as not selected. A blank name
        /// selects the first item instead.
        /// </summary>
        private static void SelectType(IEnumerable<PanelListItem> items, string typeName, out PanelListItem match)
        {
            match = null;
            // Null, empty and whitespace-only names all mean "use the first type".
            bool useFirst = string.IsNullOrWhiteSpace(typeName);
            PanelListItem first = null;
            // Every item's flag is rewritten, which clears any selection the view model started
            // with.
            foreach (var it in items)
            {
                // Remembers the first item in list order for the blank-name case.
                if (first == null) first = it;
                // In first-item mode this is always false, so the loop clears every flag before
                // the first item is selected below.
                bool hit = !useFirst && string.Equals(it.type?.Name, typeName, StringComparison.OrdinalIgnoreCase);
                it.IsSelected = hit;
                // If several items match case-insensitively, each is marked selected and match
                // ends on the last one.
                if (hit) match = it;
            }
            // With an empty item list, first stays null and the throw below fires even for a blank
            // name.
            if (useFirst) { match = first; if (first != null) first.IsSelected = true; }
            // The exception carries the kind FamilyTypeNotFound; the caller's spelling appears in
            // the message.
            if (match == null)
                throw new McpException(-32602, $"Family type '{typeName}' not found. Call describe_family_type with no familyType to use the first type; the open_family_* tools return the available familyTypes.",
                    new JObject { ["kind"] = "FamilyTypeNotFound" });
        }

        /// <summary>
        /// Lists every item's type name in list order, with "" for a null type.
        /// </summary>
        private static JArray TypeNames(IEnumerable<PanelListItem> items)
        {
            var array = new JArray();
            foreach (var it in items) array.Add(it.type?.Name ?? "");
            return array;
        }

        /// <summary>Identity-only document preview (compact responses and the call-level document identity).</summary>
        private static JObject Identity(Document famDoc, string typeLabel) => new JObject
        {
            ["familyDocument"] = famDoc.Title,
            ["ownerFamilyName"] = FieldEngine.SafeStr(() => DocumentTarget.FamilyNameOf(famDoc)),
            ["familyType"] = typeLabel
        };

        /// <summary>
        /// Assembles the describe payload: identity, all type names, detail label and fields, then
        /// passes it through spec.AttachReport.
        /// </summary>
        private static JObject BuildResult(Document famDoc, string typeLabel, JArray typeNames, JArray fields,
            McpDescribeSpec spec)
        {
            // The type list, detail label and fields sit next to the same identity keys that
            // Identity produces.
            var result = new JObject
            {
                ["familyDocument"] = famDoc.Title,
                ["ownerFamilyName"] = FieldEngine.SafeStr(() => DocumentTarget.FamilyNameOf(famDoc)),
                ["familyType"] = typeLabel,
                ["familyTypes"] = typeNames,
                ["detail"] = spec.DetailLabel,
                ["fields"] = fields
            };
            // Riser graphics are added above the minimum detail level; nothing here may fail a describe call.
            if (spec.Detail != McpDetailLevel.Min)
            {
                // Any exception from the graphics describe is swallowed, and the result is then
                // returned without a riserGraphics key.
                try { result["riserGraphics"] = FamilyGraphicsService.DescribeAll(famDoc, typeLabel); } catch { }
            }
            // The object AttachReport returns is what the caller receives, not necessarily the
            // result built above.
            var final = spec.AttachReport(result);
            return final;
        }
    }
}
