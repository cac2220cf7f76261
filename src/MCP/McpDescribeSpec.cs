using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>How much a describe tool reports per field.</summary>
    internal enum McpDetailLevel
    {
        /// <summary>Identity only, no fields.</summary>
        None,
        /// <summary>Each field's key and value.</summary>
        Min,
        /// <summary>Everything needed to edit: labels, options, editability, defaults.</summary>
        Edit,
    }

    /// <summary>
    /// What a describe call asks for: the detail level (<c>detail</c>), and optionally only some
    /// fields (<c>fieldKeys</c>) and hidden sections (<c>sections</c>). Field keys that name no
    /// field are reported back.
    /// </summary>
    internal sealed class McpDescribeSpec
    {
        private HashSet<string> fieldKeys;
        private HashSet<string> sections;
        private readonly HashSet<string> knownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public McpDetailLevel Detail { get; private set; } = McpDetailLevel.Edit;

        /// <summary>True for a target described inside a batch, where the batch reports the detail once.</summary>
        public bool InCollection { get; private set; }

        public JToken DetailLabel => Detail.ToString().ToLowerInvariant();

        public bool HasFieldKeys => fieldKeys != null && fieldKeys.Count > 0;

        public static implicit operator McpDescribeSpec(McpDetailLevel detail) => new McpDescribeSpec { Detail = detail };

        /// <summary>Reads detail ("none", "min", "edit"; default "edit"), fieldKeys and sections.</summary>
        public static McpDescribeSpec Parse(JObject args)
        {
            var spec = new McpDescribeSpec();
            string detail = args?.Value<string>("detail")?.Trim();
            if (!string.IsNullOrEmpty(detail))
            {
                if (!Enum.TryParse(detail, true, out McpDetailLevel level) || !Enum.IsDefined(typeof(McpDetailLevel), level) || int.TryParse(detail, out _))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"Unknown detail '{detail}'. Use 'none', 'min' or 'edit' (default).");
                spec.Detail = level;
            }
            spec.fieldKeys = ReadNames(args?["fieldKeys"], "fieldKeys");
            spec.sections = ReadNames(args?["sections"], "sections");
            if (spec.HasFieldKeys && spec.Detail == McpDetailLevel.None)
                throw new McpException(JsonRpcErrors.InvalidParams, "fieldKeys asks for fields, but detail 'none' reports none.");
            return spec;
        }

        private static HashSet<string> ReadNames(JToken token, string key)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (!(token is JArray arr) || arr.Any(t => t.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)t)))
                throw new McpException(JsonRpcErrors.InvalidParams, $"{key} must be an array of names.");
            return new HashSet<string>(arr.Select(t => ((string)t).Trim()), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The spec for the next target of a batch: the same request, its own report.</summary>
        public McpDescribeSpec CloneForNextTarget() => new McpDescribeSpec
        {
            Detail = Detail,
            fieldKeys = fieldKeys,
            sections = sections,
            InCollection = true,
        };

        internal bool Asks(string key) => fieldKeys != null && fieldKeys.Contains(key);
        internal bool AsksSection(string section) => sections != null && sections.Contains(section);
        internal void NoteKnownKeys(IEnumerable<string> keys) { foreach (var k in keys) knownKeys.Add(k); }

        /// <summary>The field keys asked for that named no field.</summary>
        internal IEnumerable<string> UnknownFieldKeys => knownKeys.Count == 0 || fieldKeys == null
            ? Enumerable.Empty<string>() : fieldKeys.Where(k => !knownKeys.Contains(k));

        /// <summary>Adds what the caller should know about the request (unknown field keys) and returns the description.</summary>
        public JObject AttachReport(JObject description)
        {
            var unknown = UnknownFieldKeys.ToList();
            if (unknown.Count > 0 && !InCollection)
                description["unknownFieldKeys"] = new JArray(unknown);
            return description;
        }
    }

    /// <summary>
    /// The result of a describe over many targets: the descriptions up to the budget, the ids
    /// that were rejected (by bucket, with the reason), and what was left out.
    /// </summary>
    internal sealed class McpDescribeCollection
    {
        private readonly JArray items = new JArray();
        private readonly Rejections rejected = new Rejections();
        private readonly HashSet<string> unknownFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many targets resolved (described or left out by the budget).</summary>
        public int ResolvedCount { get; set; }

        public void Reject(string bucket, long id, string reason = null) => rejected.Add(bucket, id, reason);
        public void Reject(string bucket, JToken id, string reason) => rejected.Add(bucket, id, reason);

        public bool IsFull(int maxResults) => items.Count >= maxResults;

        public void Add(JObject item, McpDescribeSpec itemSpec)
        {
            foreach (var k in itemSpec.UnknownFieldKeys) unknownFieldKeys.Add(k);
            items.Add(item);
        }

        public JObject ToJson(string itemsKey, McpDescribeSpec spec, string overflowHint)
        {
            var o = new JObject
            {
                ["detail"] = spec.DetailLabel,
                ["count"] = items.Count,
                ["totalCount"] = ResolvedCount,
                [itemsKey] = items,
            };
            if (ResolvedCount > items.Count)
                o["truncated"] = new JObject { ["omitted"] = ResolvedCount - items.Count, ["hint"] = overflowHint };
            if (unknownFieldKeys.Count > 0) o["unknownFieldKeys"] = new JArray(unknownFieldKeys);
            rejected.AddTo(o);
            return o;
        }
    }

    /// <summary>
    /// The result of a batched edit: each target's outcome, the ids rejected before any edit, and
    /// whether a stopOnError abort rolled everything back.
    /// </summary>
    internal sealed class McpEditCollection
    {
        private readonly JArray succeeded = new JArray();
        private readonly JArray failed = new JArray();
        private readonly Rejections rejected = new Rejections();
        private bool rolledBack;

        public int ResolvedCount { get; set; }

        public void Reject(string bucket, long id, string reason = null) => rejected.Add(bucket, id, reason);
        public void Reject(string bucket, string id, string reason) => rejected.Add(bucket, id, reason);

        public void Succeeded(JObject outcome)
        {
            outcome["ok"] = true;
            succeeded.Add(outcome);
        }

        public void Failed(JObject outcome, string message, JToken data)
        {
            outcome["ok"] = false;
            var error = new JObject { ["message"] = message };
            if (data is JObject d && d["kind"] != null) error["kind"] = d["kind"].DeepClone();
            if (data != null) error["data"] = data.DeepClone();
            outcome["error"] = error;
            failed.Add(outcome);
        }

        /// <summary>After stopOnError rolled the whole call back: nothing that succeeded is kept.</summary>
        public void MarkAllRolledBack()
        {
            rolledBack = true;
            foreach (JObject o in succeeded) o["rolledBack"] = true;
        }

        /// <summary>Adds to one target's outcome the warnings and dialogs raised since the given counts.</summary>
        public static void AttachSlice(JObject outcome, IEnumerable<string> warnings, int warnBase, IEnumerable<string> dialogs, int dialogBase)
        {
            var w = (warnings ?? Enumerable.Empty<string>()).Skip(warnBase).ToList();
            var d = (dialogs ?? Enumerable.Empty<string>()).Skip(dialogBase).ToList();
            if (w.Count > 0) outcome["warnings"] = new JArray(w);
            if (d.Count > 0) outcome["dialogs"] = new JArray(d);
        }

        public JObject ToJson(string itemsKey, JObject extra)
        {
            var items = new JArray(succeeded.Concat(failed));
            var o = new JObject
            {
                ["succeeded"] = rolledBack ? 0 : succeeded.Count,
                ["failed"] = failed.Count,
                ["totalCount"] = ResolvedCount,
                [itemsKey] = items,
            };
            if (rolledBack)
                o["rolledBack"] = "stopOnError: the first failure undid every change of this call; nothing was kept.";
            rejected.AddTo(o);
            if (extra != null) foreach (var p in extra.Properties()) o[p.Name] = p.Value;
            return o;
        }
    }

    /// <summary>Ids rejected before any work, by bucket ("notFoundPanelIds", ...), with each bucket's reason.</summary>
    internal sealed class Rejections
    {
        private readonly Dictionary<string, JArray> ids = new Dictionary<string, JArray>();
        private readonly Dictionary<string, string> reasons = new Dictionary<string, string>();

        public void Add(string bucket, JToken id, string reason)
        {
            if (!ids.TryGetValue(bucket, out var arr)) ids[bucket] = arr = new JArray();
            arr.Add(id);
            if (reason != null) reasons[bucket] = reason;
        }

        public void AddTo(JObject o)
        {
            foreach (var kv in ids) o[kv.Key] = kv.Value;
            if (reasons.Count > 0) o["rejectedReasons"] = JObject.FromObject(reasons);
        }
    }

    /// <summary>Sorting of named items for the list tools.</summary>
    internal static class McpSort
    {
        /// <summary>By name, case-insensitively, numbers in names in numeric order ("Type 2" before "Type 10").</summary>
        public static IEnumerable<T> ByName<T>(IEnumerable<T> items, Func<T, string> name)
            => items.OrderBy(x => name(x) ?? "", NaturalComparer.Instance);

        private sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();

            public int Compare(string a, string b)
            {
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int si = i, sj = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                        int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                        if (c != 0) return c;
                    }
                    else
                    {
                        int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                        if (c != 0) return c;
                        i++; j++;
                    }
                }
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }
    }
}
