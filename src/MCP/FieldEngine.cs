/*
 * Turns a list of McpField descriptors into JSON descriptions and applies JSON writes to a view
 * model of type TVm through each field's delegates. DescribeAll filters the fields by the spec's
 * requested keys, by hidden sections and by each field's own tests, and Describe then reads the
 * options, label, number and unit of each field that is left. ApplyFields first resolves every
 * key, by key and then by alias, and refuses unknown or identity keys before anything is written.
 * It then runs Check, ToText and Write for each entry and reads the label back. Getter failures
 * are swallowed by Read and Try into null or default, so a throwing delegate shows up as a missing
 * value rather than as an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Describes and writes an editor's fields through its view model, so MCP reads and writes go
    /// through the same logic as the editor's window.
    /// </summary>
    internal static class FieldEngine
    {
        /// <summary>
        /// The trailing text that SharedParamParentKey strips, compared without regard to case.
        /// </summary>
        private const string SharedParamSuffix = "Parameter";

        /// <summary>The getter's string, or null when it returns null or throws.</summary>
        public static JToken SafeStr(Func<string> get)
        {
            // Any exception from the getter also gives JSON null, so a caller cannot tell a null
            // from a failure; a string becomes a JSON string.
            try { string s = get(); return s == null ? JValue.CreateNull() : (JToken)s; }
            catch { return JValue.CreateNull(); }
        }

        /// <summary>A parent field key for a shared-parameter companion: trimmed, without a trailing "Parameter".</summary>
        public static string SharedParamParentKey(string key)
        {
            key = (key ?? "").Trim();
            // The key must be longer than the suffix, so "Parameter" alone stays as it is, while
            // "VoltageParameter" (or "voltageparameter") gives "Voltage" (or "voltage").
            return key.Length > SharedParamSuffix.Length && key.EndsWith(SharedParamSuffix, StringComparison.OrdinalIgnoreCase)
                ? key.Substring(0, key.Length - SharedParamSuffix.Length) : key;
        }

        /// <summary>true for "compact" (the default), false for "full".</summary>
        public static bool ParseCompactResponse(string response)
        {
            // A null, empty or all-blank response counts as compact, and the comparison ignores
            // case and surrounding spaces.
            string r = (response ?? "").Trim().ToLowerInvariant();
            if (r == "" || r == "compact") return true;
            if (r == "full") return false;
            throw new McpException(JsonRpcErrors.InvalidParams, $"Unknown response '{response}'. Use 'compact' (default) or 'full'.");
        }

        public static JToken ResponseLabel(bool compact) => compact ? "compact" : "full";

        /// <summary>The leading number of a label ("24 V" gives 24), or null.</summary>
        public static double? ParseNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string s = text.Trim();
            int end = 0;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.' || s[end] == '-' || s[end] == '+' || s[end] == 'e' || s[end] == 'E')) end++;
            // Shrinks the run one character at a time until an invariant-culture parse succeeds.
            // For "12-3 V" the loop tries "12-3" and "12-" and returns 12 from "12"; for "2,5" it
            // returns 2; for "V24" the run is empty and the result is null.
            for (; end > 0; end--)
                if (double.TryParse(s.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            return null;
        }

        /// <summary>Lets the field be written under other keys too.</summary>
        public static McpField<TVm> Alias<TVm>(McpField<TVm> field, string[] aliases)
        {
            // Appends to any aliases already set rather than replacing them, and changes the given
            // field in place before returning it.
            field.Aliases = (field.Aliases ?? new string[0]).Concat(aliases).ToArray();
            return field;
        }

        // ------------------------------------------------------------------ describe

        /// <summary>The applicable fields, as the spec's detail level and field keys ask.</summary>
        public static JArray DescribeAll<TVm>(TVm vm, IEnumerable<McpField<TVm>> fields, FieldEngineOptions opts, McpDescribeSpec spec)
        {
            // A null spec means the default spec; with detail None the result is empty before the
            // spec hears of any key.
            spec ??= new McpDescribeSpec();
            var result = new JArray();
            if (spec.Detail == McpDetailLevel.None) return result;
            var all = fields.ToList();
            // The spec is told every key and alias, including those of fields that are skipped
            // below.
            spec.NoteKnownKeys(all.SelectMany(f => new[] { f.Key }.Concat(f.Aliases ?? new string[0])));
            foreach (var f in all)
            {
                bool asked = spec.Asks(f.Key);
                // When the spec names field keys, only those fields are described, by key and not
                // by alias.
                if (spec.HasFieldKeys && !asked) continue;
                // Without an explicit ask, a field in one of the options' hidden sections is
                // skipped unless the spec asks for that section; a field asked for by key is
                // described whatever its section.
                if (!asked && f.Section != null && opts?.StandardHiddenSections != null
                    && opts.StandardHiddenSections.Contains(f.Section) && !spec.AsksSection(f.Section)) continue;
                // A missing IsApplicable or IncludeInDescribe test counts as passing.
                if (!Test(f.IsApplicable, vm, true) || !Test(f.IncludeInDescribe, vm, true)) continue;
                result.Add(Describe(vm, f, spec.Detail));
            }
            return result;
        }

        private static JObject Describe<TVm>(TVm vm, McpField<TVm> f, McpDetailLevel detail)
        {
            // The options are read first, as the dialog binds them first: a view model's option
            // list getter is what loads its selected item.
            var options = f.GetOptions != null ? Try(() => f.GetOptions(vm)?.ToList()) : null;
            // The label is null when the getter is missing or throws, so "value" can be JSON null.
            string label = Read(f.GetCurrentLabel, vm);
            var o = new JObject { ["key"] = f.Key, ["value"] = label };
            double? number = f.GetNumber != null ? Try(() => f.GetNumber(vm)) : null;
            // A per-view-model unit getter wins over the fixed Unit.
            string unit = f.GetUnit != null ? Read(f.GetUnit, vm) : f.Unit;
            if (number.HasValue) o["number"] = number.Value;
            // The unit is only shown next to a number, or for a Number field whose number could
            // not be read.
            if (unit != null && (number.HasValue || f.Kind == McpFieldKind.Number)) o["unit"] = unit;
            // customText appears only while the field's label equals its sentinel, i.e. while the
            // custom entry is selected.
            if (f.CustomMode == CustomValueMode.ViaCustomText && f.GetCustomText != null
                && string.Equals(label, f.CustomSentinel, StringComparison.OrdinalIgnoreCase))
                o["customText"] = Read(f.GetCustomText, vm);
            // Min detail stops here, with at most key, value, number, unit and customText.
            if (detail == McpDetailLevel.Min) return o;

            o["label"] = f.Label;
            o["kind"] = f.Kind.ToString();
            if (f.Section != null) o["section"] = f.Section;
            if (f.GetCurrentValue != null) o["storedValue"] = Read(f.GetCurrentValue, vm);
            // A ReadOnly field is never editable, whatever IsEditable says; lockedReason is kept
            // for fields that are writable in general but locked now.
            bool editable = !f.ReadOnly && Test(f.IsEditable, vm, true);
            o["editable"] = editable;
            if (!f.ReadOnly && !editable && f.LockedReason != null) o["lockedReason"] = Read(f.LockedReason, vm);
            if (options != null) o["options"] = new JArray(options);
            // The hint about values outside the options is given only for writable Enum fields
            // that take a custom value.
            if (!f.ReadOnly && f.CustomMode != CustomValueMode.None && f.Kind == McpFieldKind.Enum)
                o["custom"] = f.CustomMode == CustomValueMode.ViaCustomText
                    ? $"Any {(f.CustomIsNumeric ? "number" : "text")} not in options is taken (the field switches to '{f.CustomSentinel}')."
                    : "A value not in options is taken as it is.";
            // Only one default hint is given, in this order: family, then project, then the list
            // of default labels.
            if (f.DefaultIsFamilyDefault) o["default"] = "family";
            else if (f.DefaultIsProjectDefault) o["default"] = "project";
            else if (f.DefaultLabels != null) o["defaultLabels"] = new JArray(f.DefaultLabels);
            if (f.Aliases != null) o["aliases"] = new JArray(f.Aliases);
            return o;
        }

        // ------------------------------------------------------------------ apply

        /// <summary>
        /// Writes each { fieldKey: value } through the view model (ApplyFirst fields first, then in
        /// the order given), calling <paramref name="afterWrite"/> after each write, and returns what
        /// each field reads back.
        /// </summary>
        public static JArray ApplyFields<TVm>(TVm vm, IEnumerable<McpField<TVm>> fields, JObject values, FieldEngineOptions opts,
            Action<TVm> afterWrite = null)
        {
            // Every key is resolved before any write, so one unknown key fails the call with
            // nothing written.
            var all = fields.ToList();
            var writes = new List<(McpField<TVm> field, JProperty prop)>();
            foreach (JProperty prop in values.Properties())
            {
                var f = Find(all, prop.Name);
                if (f == null)
                {
                    // A key that names the target itself gets its own IdentityKey error instead of
                    // UnknownField.
                    if (opts?.IdentityKeys != null && opts.IdentityKeys.Contains(prop.Name))
                        throw new McpException(JsonRpcErrors.InvalidParams,
                            $"'{prop.Name}' identifies the {opts.TargetNoun}; it is not a field that can be set.",
                            new JObject { ["kind"] = "IdentityKey", ["field"] = prop.Name });
                    throw new McpException(JsonRpcErrors.InvalidParams,
                        $"Unknown field '{prop.Name}' for a {opts?.TargetNoun ?? "target"}. {opts?.DescribeToolName ?? "The describe tool"} lists the field keys.",
                        new JObject { ["kind"] = "UnknownField", ["field"] = prop.Name });
                }
                writes.Add((f, prop));
            }

            var applied = new JArray();
            // ApplyFirst entries run first, then the rest; each group keeps the order of the JSON
            // object.
            foreach (var (f, prop) in writes.Where(w => w.field.ApplyFirst).Concat(writes.Where(w => !w.field.ApplyFirst)))
            {
                // Each check runs after the earlier writes, so applicability and lock state
                // reflect the values written so far in this call.
                Check(vm, f, opts);
                string text = ToText(vm, f, prop.Value);
                Write(vm, f, text);
                // The hook runs before the read-back, so "value" shows the state after the hook.
                afterWrite?.Invoke(vm);
                string now = Read(f.GetCurrentLabel, vm);
                // "requested" is a copy of the input token, so the result does not share it with
                // the caller's object.
                var one = new JObject { ["field"] = f.Key, ["requested"] = prop.Value.DeepClone(), ["value"] = now };
                if (f.CustomMode == CustomValueMode.ViaCustomText && f.GetCustomText != null
                    && string.Equals(now, f.CustomSentinel, StringComparison.OrdinalIgnoreCase))
                    one["customText"] = Read(f.GetCustomText, vm);
                double? number = f.GetNumber != null ? Try(() => f.GetNumber(vm)) : null;
                if (number.HasValue) one["number"] = number.Value;
                applied.Add(one);
            }
            return applied;
        }

        /// <summary>
        /// A match on a key wins over a match on an alias; both ignore case, and among several
        /// matches the first field in the list wins.
        /// </summary>
        private static McpField<TVm> Find<TVm>(List<McpField<TVm>> all, string key)
            => all.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(f => f.Aliases != null && f.Aliases.Any(a => string.Equals(a, key, StringComparison.OrdinalIgnoreCase)));

        private static void Check<TVm>(TVm vm, McpField<TVm> f, FieldEngineOptions opts)
        {
            // The options are read and then thrown away, for the same reason as in Describe.
            if (f.GetOptions != null) Try(() => f.GetOptions(vm)?.ToList());
            if (!Test(f.IsApplicable, vm, true))
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{f.Key}' does not apply to this {opts?.TargetNoun ?? "target"}.",
                    new JObject { ["kind"] = "NotApplicable", ["field"] = f.Key });
            // Checked after applicability, so a field that does not apply reports NotApplicable
            // even if it is read-only.
            if (f.ReadOnly)
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{f.Key}' ({f.Label}) is calculated and can't be set.",
                    new JObject { ["kind"] = "ReadOnlyField", ["field"] = f.Key });
            if (!Test(f.IsEditable, vm, true))
                throw new McpException(JsonRpcErrors.InvalidParams,
                    $"'{f.Key}' ({f.Label}) can't be set now" + (f.LockedReason != null ? ": " + Read(f.LockedReason, vm) + "." : "."),
                    new JObject { ["kind"] = "Locked", ["field"] = f.Key });
        }

        /// <summary>The text to write: a JSON number goes through NumberToInput when the field has one.</summary>
        private static string ToText<TVm>(TVm vm, McpField<TVm> f, JToken value)
        {
            // A null or JSON null value selects the first default label, such as a field's default
            // choice; with no default labels it is a MissingValue error.
            if (value == null || value.Type == JTokenType.Null)
            {
                if (f.DefaultLabels != null && f.DefaultLabels.Length > 0) return f.DefaultLabels[0];
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{f.Key}' needs a value.", new JObject { ["kind"] = "MissingValue", ["field"] = f.Key });
            }
            // Integers and floats go through NumberToInput when the field has one. Without it, a
            // float is written in round-trip invariant form (2.5 gives "2.5"), an integer falls
            // through to ToString (24 gives "24"), a boolean becomes "Yes" or "No", and a string
            // is used as it is.
            if ((value.Type == JTokenType.Integer || value.Type == JTokenType.Float) && f.NumberToInput != null)
                return f.NumberToInput(vm, value.Value<double>());
            if (value.Type == JTokenType.Float) return value.Value<double>().ToString("R", CultureInfo.InvariantCulture);
            if (value.Type == JTokenType.Boolean) return value.Value<bool>() ? "Yes" : "No";
            return value.ToString();
        }

        private static void Write<TVm>(TVm vm, McpField<TVm> f, string text)
        {
            List<string> options = f.GetOptions != null ? Try(() => f.GetOptions(vm)?.ToList()) : null;
            // The match ignores case but writes the option's own spelling, so "yes" selects "Yes".
            string option = options?.FirstOrDefault(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
            // Text equal to the sentinel is not written as a plain option; it goes through the
            // custom-value path below.
            if (options != null && option != null && !string.Equals(option, f.CustomSentinel, StringComparison.OrdinalIgnoreCase))
            {
                f.SetValue(vm, option);
                return;
            }
            // Fields that are neither numeric-custom nor Number kind always pass this test; the
            // others need ParseNumber to find a leading number, so "24 V" passes and "high" does
            // not.
            bool numericOk = !f.CustomIsNumeric && f.Kind != McpFieldKind.Number || ParseNumber(text) != null;
            // Only Enum fields use their CustomMode; every other kind is handled as free text.
            switch (f.Kind == McpFieldKind.Enum ? f.CustomMode : CustomValueMode.Text)
            {
                // The sentinel is selected first and the text is written to the custom-text
                // property after it.
                case CustomValueMode.ViaCustomText when f.SetCustomText != null && numericOk:
                    f.SetValue(vm, f.CustomSentinel);
                    f.SetCustomText(vm, text);
                    return;
                // ViaSelectedItem writes any text, numeric or not, straight to the value.
                case CustomValueMode.ViaSelectedItem:
                case CustomValueMode.Text when numericOk:
                    f.SetValue(vm, text);
                    return;
            }
            // When no case matched, a failed number test is reported first; otherwise it is a
            // BadOption error that lists the options, or an empty list when there are none.
            if (!numericOk)
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{f.Key}' takes a number; '{text}' is not one.",
                    new JObject { ["kind"] = "NotANumber", ["field"] = f.Key });
            throw new McpException(JsonRpcErrors.InvalidParams,
                $"'{text}' is not an option of '{f.Key}' ({f.Label}). Options: {string.Join(", ", options ?? new List<string>())}.",
                new JObject { ["kind"] = "BadOption", ["field"] = f.Key, ["options"] = new JArray(options ?? new List<string>()) });
        }

        /// <summary>
        /// A missing test returns whenNull, which every caller here passes as true.
        /// </summary>
        private static bool Test<TVm>(Func<TVm, bool> test, TVm vm, bool whenNull) => test == null ? whenNull : test(vm);

        private static string Read<TVm>(Func<TVm, string> get, TVm vm)
        {
            // A missing getter gives null, and so does a getter that throws.
            try { return get?.Invoke(vm); } catch { return null; }
        }

        private static T Try<T>(Func<T> get)
        {
            // Any exception gives default(T): null for lists and for double?.
            try { return get(); } catch { return default; }
        }
    }
}
