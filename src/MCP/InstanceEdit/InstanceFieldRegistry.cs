/*
 * Builds the table of Edit Instance fields that the MCP tools read and write. Each entry binds a
 * key, a label and a kind to lambdas that take an EditInstanceViewModel. Pick-list fields supply
 * their options, the selected label and a setter. Fields with a custom mode also read and write a
 * free-text value, paired with a sentinel option label. Calculated fields only report a label.
 * Several pickers are followed by a companion text field, built by SharedParam, that holds a
 * shared parameter name for that facet; the two load fields also expose a number read from the
 * connector load and converted back into combo text by AmpsToInput.
 */
using System;
using System.Collections.Generic;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Units;

namespace ZallaNix.MCP.InstanceEdit
{
    // Dispatch table of every Edit Instance field the MCP tools can drive. One McpField
    // per ViewModel facet. 'connector' is applied first because the connector combo
    // drives the Standby Load and Alarm Load fields.
    internal static class InstanceFieldRegistry
    {
        /// <summary>
        /// Sentinel option label for the description picker, paired with DeviceDescriptionText as
        /// its custom value; it must match the entry in DeviceDescriptionItemSource character for
        /// character.
        /// </summary>
        private const string DeviceDescriptionCustom = "Set device description in instance";
        /// <summary>
        /// Sentinel for the device address picker, paired with CircuitAddressText. The other
        /// address option, "Automatic", is listed separately as the field's default label.
        /// </summary>
        private const string AddressFixed = "Fixed";

        /// <summary>
        /// Built once when the type is first used. Every lambda takes the ViewModel as an argument,
        /// so this single list serves any EditInstanceViewModel instance. Only familyType and
        /// connector pair IsEditable with a LockedReason; the load fields reuse the connector's
        /// enabled flag without one.
        /// </summary>
        public static readonly List<McpField<EditInstanceViewModel>> Fields =
            new List<McpField<EditInstanceViewModel>>
            {
                new McpField<EditInstanceViewModel>
                {
                    // Calculated entries set only GetCurrentLabel and have no SetValue or options,
                    // so they can be reported but not changed through this table.
                    Key = "deviceType",
                    Label = "Device Type", Kind = McpFieldKind.Calculated,
                    GetCurrentLabel = vm => vm.DeviceTypeText   // read-only display
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "familyName",
                    Label = "Family Name", Kind = McpFieldKind.Calculated,
                    GetCurrentLabel = vm => vm.FamilyNameText
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "familyType",
                    Label = "Family Type", Kind = McpFieldKind.Enum,
                    GetOptions      = vm => vm.FamilyTypeItemSource,
                    GetCurrentLabel = vm => vm.FamilyTypeSelectedItem,
                    SetValue        = (vm, v) => vm.FamilyTypeSelectedItem = v,
                    IsEditable      = vm => vm.FamilyTypeIsEnabled,
                    LockedReason    = vm => "The selected devices are not all the same family"
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "circuitClass", DefaultIsFamilyDefault = true,
                    Label = "Circuit Class", Kind = McpFieldKind.Enum,
                    GetOptions      = vm => vm.CircuitClassItemSource,
                    GetCurrentLabel = vm => vm.CircuitClassSelectedItem,
                    SetValue        = (vm, v) => vm.CircuitClassSelectedItem = v
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "description", DefaultIsFamilyDefault = true,
                    Label = "Description", Kind = McpFieldKind.Enum,
                    CustomMode = CustomValueMode.ViaCustomText,
                    CustomSentinel = DeviceDescriptionCustom,
                    GetOptions        = vm => vm.DeviceDescriptionItemSource,
                    GetCurrentLabel   = vm => vm.DeviceDescriptionSelectedItem,
                    GetCustomText     = vm => vm.DeviceDescriptionText,
                    SetValue          = (vm, v) => vm.DeviceDescriptionSelectedItem = v,
                    SetCustomText     = (vm, v) => vm.DeviceDescriptionText = v
                },
                SharedParam(parentKey: "description",      label: "Description Parameter"),
                new McpField<EditInstanceViewModel>
                {
                    Key = "isSpeaker", DefaultIsFamilyDefault = true,
                    Label = "Speaker", Kind = McpFieldKind.Enum,
                    GetOptions      = vm => vm.IsSpeakerItemSource,
                    GetCurrentLabel = vm => vm.IsSpeakerSelectedItem,
                    SetValue        = (vm, v) => vm.IsSpeakerSelectedItem = v
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "speakerWattage", Unit = "W",
                    Label = "Speaker Power (W)", Kind = McpFieldKind.Enum,
                    CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom",
                    CustomIsNumeric = true,
                    GetOptions      = vm => vm.SpeakerWattageItemSource,
                    GetCurrentLabel = vm => vm.SpeakerWattageSelectedItem,
                    GetCustomText   = vm => vm.SpeakerWattageText,
                    SetValue        = (vm, v) => vm.SpeakerWattageSelectedItem = v,
                    SetCustomText   = (vm, v) => vm.SpeakerWattageText = v,
                    IsApplicable    = vm => vm.SpeakerWattageIsVisible
                },
                SharedParam(parentKey: "speakerWattage",   label: "Speaker Power Parameter",
                            applicable: vm => vm.SpeakerWattageIsVisible),
                new McpField<EditInstanceViewModel>
                {
                    Key = "isStrobe", DefaultIsFamilyDefault = true,
                    Label = "Strobe", Kind = McpFieldKind.Enum,
                    GetOptions      = vm => vm.IsStrobeItemSource,
                    GetCurrentLabel = vm => vm.IsStrobeSelectedItem,
                    SetValue        = (vm, v) => vm.IsStrobeSelectedItem = v
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "strobeCandelaRating", Unit = "cd",
                    Label = "Strobe Output Rating (cd)", Kind = McpFieldKind.Enum,
                    CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = "Custom",
                    CustomIsNumeric = true,
                    GetOptions      = vm => vm.StrobeCandelaRatingItemSource,
                    GetCurrentLabel = vm => vm.StrobeCandelaRatingSelectedItem,
                    GetCustomText   = vm => vm.StrobeCandelaRatingText,
                    SetValue        = (vm, v) => vm.StrobeCandelaRatingSelectedItem = v,
                    SetCustomText   = (vm, v) => vm.StrobeCandelaRatingText = v,
                    IsApplicable    = vm => vm.StrobeCandelaRatingIsVisible
                },
                SharedParam(parentKey: "strobeCandelaRating", label: "Strobe Output Rating Parameter",
                            applicable: vm => vm.StrobeCandelaRatingIsVisible),
                new McpField<EditInstanceViewModel>
                {
                    Key = "connector", Label = "Connector", Kind = McpFieldKind.Enum,
                    ApplyFirst      = true,
                    GetOptions      = vm => vm.Mcp_GetConnectorList(),
                    GetCurrentLabel = vm => vm.Mcp_GetSelectedConnector(),
                    SetValue        = (vm, v) => vm.Mcp_SetConnector(v),
                    IsEditable      = vm => vm.ConnectorLoadIsEnabled,
                    LockedReason    = vm => "The selected devices have no connectors"
                },
                new McpField<EditInstanceViewModel>
                {
                    Key = "standbyLoad", DefaultIsFamilyDefault = true,
                    Label = "Standby Load", Kind = McpFieldKind.Enum, Unit = "A",
                    GetNumber        = vm => FieldEngine.ParseNumber(vm.Mcp_GetConnectorLoadAmps(false)),
                    NumberToInput    = AmpsToInput,
                    CustomMode = CustomValueMode.ViaCustomText,
                    CustomIsNumeric = true, CustomSentinel = "Custom",
                    GetOptions      = vm => vm.StandbyLoadItemSource,
                    GetCurrentLabel = vm => vm.StandbyLoadSelectedItem,
                    GetCustomText   = vm => vm.StandbyLoadText,
                    SetValue        = (vm, v) => vm.StandbyLoadSelectedItem = v,
                    SetCustomText   = (vm, v) => vm.StandbyLoadText = v,
                    IsEditable      = vm => vm.ConnectorLoadIsEnabled
                },
                SharedParam(parentKey: "standbyLoad",      label: "Standby Load Parameter",
                            applicable: vm => vm.LoadSharedParameterIsOffered),
                new McpField<EditInstanceViewModel>
                {
                    Key = "alarmLoad", DefaultIsFamilyDefault = true,
                    Label = "Alarm Load", Kind = McpFieldKind.Enum, Unit = "A",
                    GetNumber        = vm => FieldEngine.ParseNumber(vm.Mcp_GetConnectorLoadAmps(true)),
                    NumberToInput    = AmpsToInput,
                    CustomMode = CustomValueMode.ViaCustomText,
                    CustomIsNumeric = true, CustomSentinel = "Custom",
                    GetOptions      = vm => vm.AlarmLoadItemSource,
                    GetCurrentLabel = vm => vm.AlarmLoadSelectedItem,
                    GetCustomText   = vm => vm.AlarmLoadText,
                    SetValue        = (vm, v) => vm.AlarmLoadSelectedItem = v,
                    SetCustomText   = (vm, v) => vm.AlarmLoadText = v,
                    IsEditable      = vm => vm.ConnectorLoadIsEnabled
                },
                SharedParam(parentKey: "alarmLoad",        label: "Alarm Load Parameter",
                            applicable: vm => vm.LoadSharedParameterIsOffered),
                new McpField<EditInstanceViewModel>
                {
                    Key = "deviceAddress", DefaultLabels = new[] { "Automatic" },
                    Label = "Device Address", Kind = McpFieldKind.Enum,
                    CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = AddressFixed,
                    GetOptions      = vm => vm.CircuitAddressNumberingItemSource,
                    GetCurrentLabel = vm => vm.CircuitAddressNumberingSelectedItem,
                    GetCustomText   = vm => vm.CircuitAddressText,
                    SetValue        = (vm, v) => vm.CircuitAddressNumberingSelectedItem = v,
                    SetCustomText   = (vm, v) => vm.CircuitAddressText = v
                },
            };

        // The load variants convert the saved amps to what the load type displays,
        // formatted as the combo text.
        private static string AmpsToInput(EditInstanceViewModel vm, double amps)
        {
            // Takes the saved amps that the load fields parse from Mcp_GetConnectorLoadAmps and
            // first converts them with DmUnitUtils.GetAmpsDisplayFromSaveValue for the ViewModel's
            // current UnitLoadType. It then formats the result with McpUnits.DmNumberText. The
            // same saved value can therefore give different text if UnitLoadType changes, and the
            // output is meant to be compared with or written into the load combo text.
            return McpUnits.DmNumberText(
                DmUnitUtils.GetAmpsDisplayFromSaveValue(vm.UnitLoadType, amps));
        }

        // Builds the shared parameter field for one ViewModel facet key.
        private static McpField<EditInstanceViewModel> SharedParam(string parentKey, string label,
            Func<EditInstanceViewModel, bool> applicable = null)
        {
            // The parameter is normalised before any lambda below is created. As a result every
            // closure, and the Key built from it, uses the normalised key rather than the raw one
            // passed by the caller. Moving this line after the initializer would leave Key built
            // from the raw name.
            parentKey = FieldEngine.SharedParamParentKey(parentKey);
            // GetCurrentValue always returns the stored shared parameter name. GetCurrentLabel
            // returns it only while shared parameter mode is on for this key and returns an empty
            // string otherwise. When no applicable predicate is passed, as for the description
            // parameter, IsApplicable is left null.
            return new McpField<EditInstanceViewModel>
            {
                Key = parentKey + "Parameter", Label = label, Kind = McpFieldKind.Text,
                CustomMode = CustomValueMode.Text,
                GetCurrentValue = vm => vm.Mcp_GetSharedParamName(parentKey),
                GetCurrentLabel = vm => vm.Mcp_IsSharedParamMode(parentKey)
                    ? vm.Mcp_GetSharedParamName(parentKey) : "",
                SetValue       = (vm, v) => vm.Mcp_SetSharedParamName(parentKey, v),
                IsApplicable   = applicable,
                // Only described while shared parameter mode is on.
                IncludeInDescribe = vm => vm.Mcp_IsSharedParamMode(parentKey)
            };
        }
    }
}
