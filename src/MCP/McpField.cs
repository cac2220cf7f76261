using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>How a field's value is read and written.</summary>
    internal enum McpFieldKind
    {
        /// <summary>Free text.</summary>
        Text,
        /// <summary>A number, written as text the editor parses.</summary>
        Number,
        /// <summary>One of the editor's drop-down options.</summary>
        Enum,
        /// <summary>Shown by the editor, never written.</summary>
        Calculated,
    }

    /// <summary>How a value outside the options (or any value of a text field) is taken.</summary>
    internal enum CustomValueMode
    {
        /// <summary>Only the listed options are taken.</summary>
        None,
        /// <summary>The value is written as it is through SetValue.</summary>
        Text,
        /// <summary>The sentinel option is selected, and the value goes into the custom text.</summary>
        ViaCustomText,
        /// <summary>The value is written as the selected item even when it is not listed.</summary>
        ViaSelectedItem,
    }

    /// <summary>
    /// One field of an editor's view model, as the MCP describe and set tools see it: its key and
    /// label, how to read and write it, and when it applies.
    /// </summary>
    internal sealed class McpField<TVm>
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public McpFieldKind Kind { get; set; }
        /// <summary>Groups fields; a section in FieldEngineOptions.StandardHiddenSections is described only when asked for.</summary>
        public string Section { get; set; }
        /// <summary>Other keys a caller may write the field under.</summary>
        public string[] Aliases { get; set; }

        public string Unit { get; set; }
        public Func<TVm, string> GetUnit { get; set; }
        /// <summary>The value as a number in <see cref="Unit"/>, or null when it is not one.</summary>
        public Func<TVm, double?> GetNumber { get; set; }
        /// <summary>Turns a JSON number into the text the editor takes (a length into the document's unit).</summary>
        public Func<TVm, double, string> NumberToInput { get; set; }

        public Func<TVm, IEnumerable<string>> GetOptions { get; set; }
        /// <summary>What the editor shows.</summary>
        public Func<TVm, string> GetCurrentLabel { get; set; }
        /// <summary>The stored value when it differs from what is shown (a shared-parameter name).</summary>
        public Func<TVm, string> GetCurrentValue { get; set; }
        public Action<TVm, string> SetValue { get; set; }

        public CustomValueMode CustomMode { get; set; }
        /// <summary>The option that switches the field to its custom text ("Custom", "Fixed").</summary>
        public string CustomSentinel { get; set; }
        public Func<TVm, string> GetCustomText { get; set; }
        public Action<TVm, string> SetCustomText { get; set; }
        public bool CustomIsNumeric { get; set; }

        /// <summary>The default comes from the family type.</summary>
        public bool DefaultIsFamilyDefault { get; set; }
        /// <summary>The default comes from the project options.</summary>
        public bool DefaultIsProjectDefault { get; set; }
        /// <summary>Labels that mean "the default value".</summary>
        public string[] DefaultLabels { get; set; }

        /// <summary>Null means always.</summary>
        public Func<TVm, bool> IsApplicable { get; set; }
        /// <summary>Null means always.</summary>
        public Func<TVm, bool> IsEditable { get; set; }
        /// <summary>Null means always.</summary>
        public Func<TVm, bool> IncludeInDescribe { get; set; }
        public Func<TVm, string> LockedReason { get; set; }

        /// <summary>Written before the other fields of an edit (fields that others read).</summary>
        public bool ApplyFirst { get; set; }

        public bool ReadOnly => Kind == McpFieldKind.Calculated || SetValue == null;
    }

    /// <summary>The options an editor's field set is described and written with.</summary>
    internal sealed class FieldEngineOptions
    {
        /// <summary>"panel", "device", ... for messages.</summary>
        public string TargetNoun { get; set; }
        public string DescribeToolName { get; set; }
        /// <summary>Keys that identify the target in a description; they are not fields and are not written.</summary>
        public HashSet<string> IdentityKeys { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> StandardHiddenSections { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The fields to write on one target.</summary>
    internal sealed class McpFieldEdit
    {
        public McpFieldEdit(long id, JObject fields)
        {
            Id = id;
            Fields = fields;
        }

        public long Id { get; }
        public JObject Fields { get; }
    }

    /// <summary>A stored result read back for a field: its text, and its number when it is one.</summary>
    internal sealed class FieldValue
    {
        public string Label { get; set; }
        public double? Number { get; set; }
        public string Unit { get; set; }
    }
}
