/*
 * Declares the Panel Edit form's fire fields as one static list of McpField descriptors, each
 * binding a key and label to lambdas that read and write EditPanelDeviceViewModel properties.
 * Entries are plain object initializers, except those built by two helpers that run while the list
 * initializer executes. Length takes a finished descriptor and adds feet-based unit and number
 * delegates. SharedParam builds a text field that names the shared parameter of a parent field,
 * and it is placed directly after that parent. No state is cached: every delegate reads the view
 * model it is handed at the moment it is called.
 */
using System;
using System.Collections.Generic;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;

namespace ZallaNix.MCP.PanelEditFire
{
    /// <summary>
    /// The Panel Edit form's fire fields. Keys, labels and read/write access
    /// follow the form's own controls, so the same panel state is reachable
    /// through MCP as through the form.
    /// </summary>
    internal static class PanelFieldRegistryFire
    {
        /// <summary>
        /// The list order is the declaration order, so each SharedParam companion always sits right
        /// after its parent entry. Entries with SetValue but no IsEditable, such as circuitType,
        /// set no edit gate here. Mounting and enclosure set IsEditable but no LockedReason, so
        /// they carry no lock message. "family" has only a getter and Calculated kind, so this
        /// descriptor sets no write path for it. Voltage-style entries set both the SelectedItem
        /// and Text getter/setter pairs, so the chosen option and the custom text are held in
        /// separate view-model properties.
        /// </summary>
        public static readonly List<McpField<EditPanelDeviceViewModel>> Fields = new()
        {
            new McpField<EditPanelDeviceViewModel>
            {
                // IsEditable follows the same enabled flag the form uses for its control.
                // LockedReason ignores its view-model argument, so the message is fixed and does
                // not depend on panel state. The same pattern holds for the familyType,
                // circuitBuildingAngle and displayOneLine entries below.
                Key = "deviceName", Label = "Device Name", Kind = McpFieldKind.Text,
                CustomMode = CustomValueMode.Text,
                GetCurrentLabel = vm => vm.DeviceNameLabel,
                SetValue = (vm, v) => vm.DeviceNameLabel = v,
                IsEditable = vm => vm.DeviceNameLabelIsEnabled,
                LockedReason = _ => "The name is read-only (set in Revit properties)"
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "family", Label = "Family", Kind = McpFieldKind.Calculated,
                GetCurrentLabel = vm => vm.FamilyLabel
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "familyType", Label = "Type", Kind = McpFieldKind.Enum,
                GetOptions = vm => vm.FamilyTypeItemSource,
                GetCurrentLabel = vm => vm.FamilyTypeSelectedItem,
                SetValue = (vm, v) => vm.FamilyTypeSelectedItem = v,
                IsEditable = vm => vm.FamilyTypeIsEnabled,
                LockedReason = _ => "The selected panels are not all the same family"
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "mounting", Label = "Mounting", Kind = McpFieldKind.Text,
                CustomMode = CustomValueMode.Text,
                GetCurrentLabel = vm => vm.MountingLabel,
                SetValue = (vm, v) => vm.MountingLabel = v,
                IsEditable = vm => vm.MountingLabelIsEnabled
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "enclosure", Label = "Enclosure", Kind = McpFieldKind.Text,
                CustomMode = CustomValueMode.Text,
                GetCurrentLabel = vm => vm.EnclosureLabel,
                SetValue = (vm, v) => vm.EnclosureLabel = v,
                IsEditable = vm => vm.EnclosureLabelIsEnabled
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "systemVoltage", Unit = "V", DefaultIsFamilyDefault = true,
                Label = "Voltage", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.SystemVoltageItemSource,
                GetCurrentLabel = vm => vm.SystemVoltageSelectedItem,
                GetCustomText = vm => vm.SystemVoltageText,
                SetValue = (vm, v) => vm.SystemVoltageSelectedItem = v,
                SetCustomText = (vm, v) => vm.SystemVoltageText = v
            },

            SharedParam("systemVoltage", "Voltage Parameter"),

            new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitType", DefaultIsFamilyDefault = true, Label = "Circuit Type", Kind = McpFieldKind.Enum,
                GetOptions = vm => vm.CircuitTypeItemSource,
                GetCurrentLabel = vm => vm.CircuitTypeSelectedItem,
                SetValue = (vm, v) => vm.CircuitTypeSelectedItem = v
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitClass", DefaultIsFamilyDefault = true, Label = "Circuit Class", Kind = McpFieldKind.Enum,
                GetOptions = vm => vm.CircuitClassItemSource,
                GetCurrentLabel = vm => vm.CircuitClassSelectedItem,
                SetValue = (vm, v) => vm.CircuitClassSelectedItem = v
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitDistanceMethod", DefaultIsProjectDefault = true,
                Label = "Circuit Length Calculation Method", Kind = McpFieldKind.Enum, Section = "circuitLengths",
                GetOptions = vm => vm.CircuitDistanceMethodItemSource,
                GetCurrentLabel = vm => vm.CircuitDistanceMethodSelectedItem,
                SetValue = (vm, v) => vm.CircuitDistanceMethodSelectedItem = v
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitBuildingAngle", Unit = "°", DefaultLabels = new[] { "0" },
                Label = "Building Angle", Kind = McpFieldKind.Number, Section = "circuitLengths",
                CustomMode = CustomValueMode.Text, CustomIsNumeric = true,
                GetCurrentLabel = vm => vm.CircuitBuildingAngleText,
                SetValue = (vm, v) => vm.CircuitBuildingAngleText = v,
                IsEditable = vm => vm.CircuitBuildingAngleIsEnabled,
                LockedReason = _ => "Editable only when the length method is orthogonal"
            },
            Length(new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitMakeup", DefaultIsProjectDefault = true,
                Label = "Circuit Make-Up Length", Kind = McpFieldKind.Enum, Section = "circuitLengths",
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom",
                GetOptions = vm => vm.CircuitMakeupItemSource,
                GetCurrentLabel = vm => vm.CircuitMakeupSelectedItem,
                GetCustomText = vm => vm.CircuitMakeupCustomText,
                SetValue = (vm, v) => vm.CircuitMakeupSelectedItem = v,
                SetCustomText = (vm, v) => vm.CircuitMakeupCustomText = v
            }, vm => vm.Mcp_CircuitMakeupFeet()),
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "circuitMakeupEachDevice", DefaultIsProjectDefault = true,
                Label = "Add Circuit Make-Up Length for Each Device", Kind = McpFieldKind.Enum, Section = "circuitLengths",
                GetOptions = vm => vm.CircuitMakeupEachDeviceItemSource,
                GetCurrentLabel = vm => vm.CircuitMakeupEachDeviceSelectedItem,
                SetValue = (vm, v) => vm.CircuitMakeupEachDeviceSelectedItem = v
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "startingVoltage", Unit = "V", DefaultIsFamilyDefault = true,
                Label = "Starting Circuit Voltage", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.StartingVoltageItemSource,
                GetCurrentLabel = vm => vm.StartingVoltageSelectedItem,
                GetCustomText = vm => vm.StartingVoltageText,
                SetValue = (vm, v) => vm.StartingVoltageSelectedItem = v,
                SetCustomText = (vm, v) => vm.StartingVoltageText = v
            },

            SharedParam("startingVoltage", "Starting Circuit Voltage Parameter"),

            new McpField<EditPanelDeviceViewModel>
            {
                Key = "minVoltage", Unit = "V", DefaultIsFamilyDefault = true,
                Label = "Minimum Circuit Voltage", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.MinVoltageItemSource,
                GetCurrentLabel = vm => vm.MinVoltageSelectedItem,
                GetCustomText = vm => vm.MinVoltageText,
                SetValue = (vm, v) => vm.MinVoltageSelectedItem = v,
                SetCustomText = (vm, v) => vm.MinVoltageText = v
            },

            SharedParam("minVoltage", "Minimum Circuit Voltage Parameter"),

            new McpField<EditPanelDeviceViewModel>
            {
                Key = "displayOneLine", Label = "Show on Riser Diagram", Kind = McpFieldKind.Enum, Section = "riser",
                GetOptions = vm => vm.DisplayOneLineItemSource,
                GetCurrentLabel = vm => vm.DisplayOneLineSelectedItem,
                SetValue = (vm, v) => vm.DisplayOneLineSelectedItem = v,
                IsEditable = vm => vm.DisplayOneLineIsEnabled,
                LockedReason = _ => "Locked — the panel is already drawn on the riser diagram"
            },
            new McpField<EditPanelDeviceViewModel>
            {
                Key = "standbyTime", Unit = "h", DefaultIsFamilyDefault = true,
                Label = "Standby Time (h)", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.StandbyTimeItemSource,
                GetCurrentLabel = vm => vm.StandbyTimeSelectedItem,
                GetCustomText = vm => vm.StandbyTimeText,
                SetValue = (vm, v) => vm.StandbyTimeSelectedItem = v,
                SetCustomText = (vm, v) => vm.StandbyTimeText = v
            },

            SharedParam("standbyTime", "Standby Time Parameter"),

            new McpField<EditPanelDeviceViewModel>
            {
                Key = "alarmTime", Unit = "min", DefaultIsFamilyDefault = true,
                Label = "Alarm Time (m)", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.AlarmTimeItemSource,
                GetCurrentLabel = vm => vm.AlarmTimeSelectedItem,
                GetCustomText = vm => vm.AlarmTimeText,
                SetValue = (vm, v) => vm.AlarmTimeSelectedItem = v,
                SetCustomText = (vm, v) => vm.AlarmTimeText = v
            },

            SharedParam("alarmTime", "Alarm Time Parameter"),

            new McpField<EditPanelDeviceViewModel>
            {
                Key = "batterySafetyFactor", Unit = "%", DefaultIsFamilyDefault = true,
                Label = "Battery Safety Factor (%)", Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom", CustomIsNumeric = true,
                GetOptions = vm => vm.BatterySafetyFactorItemSource,
                GetCurrentLabel = vm => vm.BatterySafetyFactorSelectedItem,
                GetCustomText = vm => vm.BatterySafetyFactorText,
                SetValue = (vm, v) => vm.BatterySafetyFactorSelectedItem = v,
                SetCustomText = (vm, v) => vm.BatterySafetyFactorText = v
            },

            SharedParam("batterySafetyFactor", "Battery Safety Factor Parameter"),
        };

        /// <summary>Length-unit (feet) field: reports the value through
        /// McpUnits.Len with the length unit symbol, and formats numeric
        /// input as a document length when the field is writable.</summary>
        private static McpField<EditPanelDeviceViewModel> Length(
            McpField<EditPanelDeviceViewModel> f, Func<EditPanelDeviceViewModel, double?> feet)
        {
            // The unit symbol does not depend on the view model, so every panel reports the same
            // symbol whatever it holds.
            f.GetUnit = _ => McpUnits.LengthSymbol;
            // A null from the feet delegate is passed on as null instead of being converted, so a
            // missing make-up length stays absent. For example, if Mcp_CircuitMakeupFeet returns
            // 10, the field reports McpUnits.Len(10). If it returns null, GetNumber also returns
            // null.
            f.GetNumber = vm => { double? ft = feet(vm); return ft.HasValue ? McpUnits.Len(ft.Value) : (double?)null; };
            // ReadOnly is read once, at the moment Length runs. That is after the caller's object
            // initializer has set every other property, so the check sees the finished descriptor.
            // If ReadOnly is true, NumberToInput is left as it was and no numeric-to-text
            // conversion is attached.
            if (!f.ReadOnly)
                f.NumberToInput = (_, v) => McpUnits.DocLengthInput(v, null);
            // The same instance passed in is changed in place and returned, not a copy. That is
            // what lets the call sit inline inside the list initializer.
            return f;
        }

        /// <summary>The shared-parameter companion field of a panel field:
        /// reads and writes the shared parameter name, and is described only
        /// while the parent field is in shared-parameter mode.</summary>
        private static McpField<EditPanelDeviceViewModel> SharedParam(string parentKey, string label)
        {
            // The key is normalised through FieldEngine.SharedParamParentKey before it is used.
            // Every lambda below captures this reassigned value, so the new Key and every
            // view-model call use the same normalised key. For example, if "systemVoltage" comes
            // back unchanged, the new Key is "systemVoltageParameter".
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // GetCurrentValue always returns the stored shared-parameter name. GetCurrentLabel
            // returns an empty string unless the parent is in shared-parameter mode, so a stale
            // name is not shown as the label while the parent uses a fixed or custom value.
            // IncludeInDescribe asks the same mode question. It is re-evaluated on each call, so
            // the companion appears or disappears as the parent's mode changes. SetValue writes
            // the name through the view model whatever the current mode is.
            return new McpField<EditPanelDeviceViewModel>
            {
                Key = parentKey + "Parameter", Label = label,
                Kind = McpFieldKind.Text, CustomMode = CustomValueMode.Text,
                GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
                GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey) ? vm.Mcp_GetSharedParamName(parentKey) : "",
                SetValue = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
                IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey)
            };
        }
    }
}
