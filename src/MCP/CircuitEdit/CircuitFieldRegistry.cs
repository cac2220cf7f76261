/*
 * Defines one static list of circuit fields that are read and written against an
 * EditCircuitsViewModel. Each entry is made by a builder (Enum, EnumOpen, EnumText, Text or Calc),
 * which fills an McpField with a key, label, kind and view-model getters and setters.
 * Configurators then wrap the entry to add a default-value marker, a section tag, length or
 * voltage number handling, or an alias. Each configurator changes and returns the same field, so
 * they nest. Their order matters where one reads what another set: Volts copies GetCurrentLabel,
 * and Length checks ReadOnly at the moment it is applied. StoredResults is an empty read-only
 * dictionary keyed by string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.Tools;
using ZallaNix.UIForm;

namespace ZallaNix.MCP.CircuitEdit
{
    /// <summary>
    /// The field set lives once, here, and every tool reads and writes through
    /// it — the Edit Circuits window, the Excel round-trip, and Claude.
    /// Adding a property means adding one entry, so the three paths cannot
    /// drift apart.
    /// </summary>
    internal static class CircuitFieldRegistry
    {
        // ---- configurators --------------------------------------------------

        private static McpField<EditCircuitsViewModel> Volts(
            McpField<EditCircuitsViewModel> f)
        {
            // Copies the label getter into a local when Volts is applied, so Volts must run after
            // the builder has set GetCurrentLabel. On a field without one, the local is null and
            // calling GetNumber would throw. In the shown list Volts wraps only the voltageDrop
            // Calc, whose label comes from VoltageDropText.
            Func<EditCircuitsViewModel, string> label = f.GetCurrentLabel;
            // The unit is a fixed string, unlike Length, which reads the unit on every call
            // through GetUnit.
            f.Unit = "V";
            // The number is parsed out of the label text by McpUnits.DmNumber instead of coming
            // from a separate numeric source, so the number and the label always come from the
            // same text.
            f.GetNumber = vm => McpUnits.DmNumber(label(vm));
            // Returns the same instance it was given, which lets Volts wrap a builder call inline
            // inside the Fields initializer.
            return f;
        }

        /// <summary>
        /// Sets only the grouping section. The shown list passes "length" for four fields (Circuit
        /// Length, Building Angle, Wire Make-Up and Make-Up Each Device), and in each case Tag is
        /// the outermost configurator.
        /// </summary>
        private static McpField<EditCircuitsViewModel> Tag(
            McpField<EditCircuitsViewModel> f, string section)
        {
            // Overwrites any section already set, so a field belongs to a single section.
            f.Section = section;
            return f;
        }

        /// <summary>
        /// Marks a field as a length, which is how the core converts it to
        /// and from feet. <paramref name="feet"/> reads the decimal-feet
        /// document value, since it is the same number the window is showing.
        ///
        /// GetUnit and GetNumber read the current length unit, so a number
        /// written back is taken in the current unit.
        ///
        /// NumberToInput is what puts a written number back into the
        /// document's unit — McpUnits supplies it. Without it a bare number
        /// written to a length would be read as feet in an mm document.
        /// </summary>
        private static McpField<EditCircuitsViewModel> Length(
            McpField<EditCircuitsViewModel> f, Func<EditCircuitsViewModel, double?> feet)
        {
            // Evaluated on every call, so a change to the current length unit is picked up without
            // rebuilding Fields, which is built only once.
            f.GetUnit = vm => McpUnits.LengthSymbol;
            // A null from the feet reader stays null, so an unset length yields no number.
            // Otherwise the decimal-feet value is converted by McpUnits.Len into the current unit.
            f.GetNumber = vm => { var v = feet(vm); return v == null ? (double?)null : McpUnits.Len(v.Value); };
            // The check reads ReadOnly when Length is applied, so ReadOnly must already be set by
            // an earlier call in the chain. A read-only field gets no NumberToInput and keeps
            // whatever it had.
            if (!f.ReadOnly)
                f.NumberToInput = (vm, v) => McpUnits.DocLengthInput(v, null);

            return f;
        }

        // ---- file-format labels ----------------------------------------------
        // The spreadsheet's labels for a field's default value.

        private static string[] SizeAutomatically { get => new[] { "Size automatically" }; }
        /// <summary>
        /// Like SizeAutomatically above, each access builds a fresh array, so every field receives
        /// its own copy. AutomaticNumbering goes to Circuit Number and SizeAutomatically goes to
        /// Wire Size.
        /// </summary>
        private static string[] AutomaticNumbering { get => new[] { "Automatic" }; }
        /// <summary>
        /// Building Angle's default label is the text "0", given through AtDefault on a Number-kind
        /// Text field.
        /// </summary>
        private static string[] ZeroDegrees { get => new[] { "0" }; }

        /// <summary>
        /// Records the labels that mark the field's default value. In the shown list it is used on
        /// Circuit Number, Wire Size and Building Angle, and no field takes both AtDefault and
        /// AtProjectDefault.
        /// </summary>
        private static McpField<EditCircuitsViewModel> AtDefault(
            McpField<EditCircuitsViewModel> f, string[] labels)
        {
            // Stores the array reference as given; the label properties above supply a new array
            // on each access.
            f.DefaultLabels = labels;
            return f;
        }

        /// <summary>
        /// Flags the default as the project default instead of naming a label. Six fields use it:
        /// Circuit Class, Circuit Type, EOL Device Label, Circuit Length, Wire Make-Up and Make-Up
        /// Each Device.
        /// </summary>
        private static McpField<EditCircuitsViewModel> AtProjectDefault(
            McpField<EditCircuitsViewModel> f)
        {
            f.DefaultIsProjectDefault = true;
            return f;
        }

        // ---- builders --------------------------------------------------------

        private static McpField<EditCircuitsViewModel> Enum(
            string key, string label,
            Func<EditCircuitsViewModel, IEnumerable<string>> options,
            Func<EditCircuitsViewModel, string> current,
            Action<EditCircuitsViewModel, string> set,
            Func<EditCircuitsViewModel, bool> applicable = null,
            Func<EditCircuitsViewModel, bool> editable = null)
            => new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Enum,
                GetOptions = options, GetCurrentLabel = current, SetValue = set,
                IsApplicable = applicable, IsEditable = editable
            };

        /// <summary>
        /// An enum that will also take a label outside the list — Wire Size.
        /// </summary>
        private static McpField<EditCircuitsViewModel> EnumOpen(
            string key, string label,
            Func<EditCircuitsViewModel, IEnumerable<string>> options,
            Func<EditCircuitsViewModel, string> current,
            Action<EditCircuitsViewModel, string> set,
            Func<EditCircuitsViewModel, bool> applicable = null)
            => new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaSelectedItem,
                GetOptions = options, GetCurrentLabel = current, SetValue = set,
                IsApplicable = applicable
            };

        /// <summary>
        /// Builds an enum whose list holds one sentinel option that stands for free text. The
        /// option choice goes through current and set, and the text goes through getText and
        /// setText. Callers pass "Custom" for Circuit Number, EOL Device Label and Wire Make-Up,
        /// and "Fixed" for Circuit Length; Circuit Length and Wire Make-Up are also wrapped by
        /// Length. No editable predicate is taken, so IsEditable stays unset.
        /// </summary>
        private static McpField<EditCircuitsViewModel> EnumText(
            string key, string label,
            Func<EditCircuitsViewModel, IEnumerable<string>> options,
            Func<EditCircuitsViewModel, string> current,
            Action<EditCircuitsViewModel, string> set,
            string sentinel,
            Func<EditCircuitsViewModel, string> getText,
            Action<EditCircuitsViewModel, string> setText,
            Func<EditCircuitsViewModel, bool> applicable = null)
            => new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Enum,
                CustomMode = CustomValueMode.ViaCustomText, CustomSentinel = sentinel,
                GetOptions = options, GetCurrentLabel = current, SetValue = set,
                GetCustomText = getText, SetCustomText = setText,
                IsApplicable = applicable
            };

        /// <param name="kind">
        ///   Number lets BuildingAngle trip when it takes a letter — a Text
        ///   property has nothing to say no to.
        /// </param>
        private static McpField<EditCircuitsViewModel> Text(
            string key, string label,
            Func<EditCircuitsViewModel, string> current,
            Action<EditCircuitsViewModel, string> set,
            Func<EditCircuitsViewModel, bool> applicable = null,
            Func<EditCircuitsViewModel, bool> editable = null,
            McpFieldKind kind = McpFieldKind.Text)
            => new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = kind,
                CustomMode = CustomValueMode.Text, CustomIsNumeric = kind == McpFieldKind.Number,
                GetCurrentLabel = current, SetValue = set,
                IsApplicable = applicable, IsEditable = editable
            };

        /// <summary>
        /// Builds a display-only field: Kind is Calculated, and neither SetValue nor IsEditable is
        /// assigned. Wire Size (computed) uses the same visibility predicate as Wire Size.
        /// End-of-Line Voltage passes no predicate, so its IsApplicable stays null, and it gets its
        /// number through Volts.
        /// </summary>
        private static McpField<EditCircuitsViewModel> Calc(
            string key, string label,
            Func<EditCircuitsViewModel, string> current,
            Func<EditCircuitsViewModel, bool> applicable = null)
            => new McpField<EditCircuitsViewModel>
            {
                Key = key, Label = label, Kind = McpFieldKind.Calculated,
                GetCurrentLabel = current, IsApplicable = applicable
            };

        // ---- the set ---------------------------------------------------------

        public static readonly IReadOnlyList<McpField<EditCircuitsViewModel>> Fields = new List<McpField<EditCircuitsViewModel>>
        {
            Text("description", "Description",
                vm => vm.DescriptionText,
                (vm, v) => vm.DescriptionText = v,
                applicable: vm => vm.DescriptionIsVisible,
                editable: vm => !vm.IsSelectedCircuitDescriptionReadOnly),

            AtProjectDefault(Enum("circuitClass", "Circuit Class",
                vm => vm.CircuitClassItemSource,
                vm => vm.CircuitClassSelectedItem,
                (vm, v) => vm.CircuitClassSelectedItem = v,
                applicable: vm => vm.CircuitClassIsVisible)),

            AtProjectDefault(Enum("circuitType", "Circuit Type",
                vm => vm.CircuitTypeItemSource,
                vm => vm.CircuitTypeSelectedItem,
                (vm, v) => vm.CircuitTypeSelectedItem = v,
                applicable: vm => vm.CircuitTypeIsVisible)),

            AtDefault(EnumText("circuitNumberMethod", "Circuit Number",
                vm => vm.CircuitNumberMethodItemSource,
                vm => vm.CircuitNumberMethodSelectedItem,
                (vm, v) => vm.CircuitNumberMethodSelectedItem = v,
                sentinel: "Custom",
                getText: vm => vm.CircuitNumberText,
                setText: (vm, v) => vm.CircuitNumberText = v,
                applicable: vm => vm.CircuitNumberMethodIsVisible),
                AutomaticNumbering),

            AtProjectDefault(EnumText("eolDeviceLabel", "EOL Device Label",
                vm => vm.EolDeviceLabelItemSource,
                vm => vm.EolDeviceLabelSelectedItem,
                (vm, v) => vm.EolDeviceLabelSelectedItem = v,
                sentinel: "Custom",
                getText: vm => vm.EolDeviceLabelText,
                setText: (vm, v) => vm.EolDeviceLabelText = v,
                applicable: vm => vm.EolDeviceLabelIsVisible)),

            FieldEngine.Alias(AtDefault(EnumOpen("wireSize", "Wire Size",
                vm => vm.WireSizeItemSource,
                vm => vm.WireSizeSelectedItem,
                (vm, v) => vm.WireSizeSelectedItem = v,
                applicable: vm => vm.WireSizeIsVisible),
                SizeAutomatically),
                new[] { "conductor" }),

            Calc("wireSizeComputed", "Wire Size (computed)",
                vm => vm.WireSizeLabelText,
                applicable: vm => vm.WireSizeIsVisible),

            Tag(Length(AtProjectDefault(EnumText("circuitLength", "Circuit Length",
                vm => vm.CircuitLengthItemSource,
                vm => vm.CircuitLengthSelectedItem,
                (vm, v) => vm.CircuitLengthSelectedItem = v,
                sentinel: "Fixed",
                getText: vm => vm.CircuitLengthText,
                setText: (vm, v) => vm.CircuitLengthText = v,
                applicable: vm => vm.CircuitLengthIsVisible)),
                vm => vm.Mcp_CircuitLengthFeet()), "length"),

            Tag(AtDefault(Text("buildingAngle", "Building Angle",
                vm => vm.BuildingAngleText,
                (vm, v) => vm.BuildingAngleText = v,
                applicable: vm => vm.BuildingAngleIsVisible,
                editable: vm => vm.BuildingAngleIsEnabled,
                kind: McpFieldKind.Number),
                ZeroDegrees), "length"),

            Tag(Length(AtProjectDefault(EnumText("circuitMakeup", "Wire Make-Up",
                vm => vm.CircuitMakeupItemSource,
                vm => vm.CircuitMakeupSelectedItem,
                (vm, v) => vm.CircuitMakeupSelectedItem = v,
                sentinel: "Custom",
                getText: vm => vm.CircuitMakeupText,
                setText: (vm, v) => vm.CircuitMakeupText = v,
                applicable: vm => vm.CircuitMakeupIsVisible)),
                vm => vm.Mcp_CircuitMakeupFeet()), "length"),

            Tag(AtProjectDefault(Enum("circuitMakeupEachDevice", "Make-Up Each Device",
                vm => vm.CircuitMakeupEachDeviceItemSource,
                vm => vm.CircuitMakeupEachDeviceSelectedItem,
                (vm, v) => vm.CircuitMakeupEachDeviceSelectedItem = v,
                applicable: vm => vm.CircuitMakeupEachDeviceIsVisible)), "length"),

            Volts(Calc("voltageDrop", "End-of-Line Voltage",
                vm => vm.VoltageDropText)),
        };

        // ---- derived readbacks ------------------------------------------------

        internal static readonly IReadOnlyDictionary<string, Func<ElectricalSystem, FieldValue>> StoredResults
            = new Dictionary<string, Func<ElectricalSystem, FieldValue>>();
    }
}
