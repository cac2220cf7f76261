/*
 * Shared helpers for the Electrical Settings tools. They read the action argument, find elements
 * by id or by case-insensitive name, refuse duplicate names, parse enums and voltages, and turn
 * demand factors, distribution systems and load classifications into JSON rows. Every name lookup
 * goes through All<T>, a collector over all elements of the class, so each lookup scans the
 * document. Powers and voltages cross this seam in VA and V: ToVA converts an incoming value to
 * Revit's internal unit, and FromInternal converts values back for the rows, rounded to six
 * places.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the Electrical Settings tools (demand factors, distribution systems, load
    /// classifications) share: the action, lookups by id or name, name clashes, and the rows
    /// they report.
    /// </summary>
    internal static class ElectricalSettingsShared
    {
        // Revit keeps power and voltage in feet-based SI units: one VA (or V) is 1 / 0.09290304 of them.
        private const double SquareFootInSquareMetres = 0.09290304;

        /// <summary>The <c>action</c> argument, one of <paramref name="allowed"/>.</summary>
        public static string Action(JObject args, params string[] allowed)
        {
            // The action is trimmed and lowered before the check, so " Add " matches "add"; an
            // allowed value must therefore be written in lower case to ever match.
            string action = args.Value<string>("action")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(action) || !allowed.Contains(action))
                throw new McpException(JsonRpcErrors.InvalidParams, $"action is required: {string.Join(", ", allowed)}.",
                    new JObject { ["kind"] = "InvalidAction" });
            return action;
        }

        public static ElectricalSetting Settings(Document doc) => ElectricalSetting.GetElectricalSettings(doc);

        /// <summary>
        /// The element args[idKey] names (an id that names none is refused), else the one whose name
        /// is args["name"] (any case), else null.
        /// </summary>
        public static T Find<T>(Document doc, JObject args, string idKey, string noun) where T : Element
        {
            // An id takes precedence over the name, and the name is then never read. An id that
            // names no element, or an element of another type, is a NotFound error rather than a
            // fall-through to the name.
            long? id = args.Value<long?>(idKey);
            if (id.HasValue)
                return doc.GetElement(new ElementId(id.Value)) as T
                    ?? throw new McpException(JsonRpcErrors.NotFound, $"{idKey} {id}: no {noun} has this id.", new JObject { ["kind"] = "NotFound" });
            string name = args.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            // Takes the first case-insensitive match in collector order. Null means neither key
            // was given or no element has the name, and the caller decides what that means.
            return All<T>(doc).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Refuses a new name that another element of the kind already has.</summary>
        public static void CheckNewName<T>(Document doc, string newName, ElementId self, string noun) where T : Element
        {
            if (string.IsNullOrEmpty(newName)) return;
            // The element itself is skipped by id, so keeping its own name, or only changing its
            // case, passes.
            var other = All<T>(doc).FirstOrDefault(e => e.Id != self && string.Equals(e.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (other != null)
                throw new McpException(JsonRpcErrors.InvalidParams, $"Another {noun} is already named '{other.Name}'.",
                    new JObject { ["kind"] = "NameInUse" });
        }

        public static T ParseEnum<T>(string value, string key) where T : struct, Enum
        {
            // Names match in any case. A numeric string is refused even though Enum.TryParse would
            // accept it, and IsDefined rejects values outside the enum; e.g. "threephase" passes
            // for a member named ThreePhase, while "1" is refused.
            if (Enum.TryParse(value?.Trim(), true, out T parsed) && Enum.IsDefined(typeof(T), parsed) && !int.TryParse(value, out _))
                return parsed;
            throw new McpException(JsonRpcErrors.InvalidParams, $"{key}: one of {string.Join(", ", Enum.GetNames(typeof(T)))}.");
        }

        /// <summary>A voltage by id or name.</summary>
        public static VoltageType FindVoltage(Document doc, JToken value, string key)
        {
            string s = value.ToString().Trim();
            var voltages = All<VoltageType>(doc).ToList();
            // Numeric text is tried first as an element id; when no voltage has that id, the same
            // text is tried as a name, so a voltage named "120" still matches by name.
            VoltageType v = long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                ? voltages.FirstOrDefault(x => x.Id.Value == id) : null;
            v = v ?? voltages.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            // The refusal lists every voltage name in the document, so the caller can retry with
            // one of them.
            return v ?? throw new McpException(JsonRpcErrors.InvalidParams,
                $"{key}: no voltage '{s}'. Voltages: {string.Join(", ", voltages.Select(x => x.Name))}; or null/'none' to clear.",
                new JObject { ["kind"] = "NotFound" });
        }

        /// <summary>Rules whose ranges are loads (VA) rather than counts.</summary>
        public static bool IsPowerRule(ElectricalDemandFactorRule rule)
            => rule == ElectricalDemandFactorRule.LoadTable || rule == ElectricalDemandFactorRule.LoadTablePerPortion;

        /// <summary>VA as Revit's API takes a power.</summary>
        public static double ToVA(double va) => va / SquareFootInSquareMetres;

        /// <summary>
        /// Inverse of ToVA: ToVA(100) gives about 1076.39, and FromInternal of that returns 100
        /// after rounding to six decimals.
        /// </summary>
        private static double FromInternal(double value) => Math.Round(value * SquareFootInSquareMetres, 6);

        public static JObject DemandRow(ElectricalDemandFactorDefinition d)
        {
            bool power = IsPowerRule(d.RuleType);
            var values = new JArray();
            foreach (var v in d.GetValues())
            {
                // Load-table rules report their ranges in VA converted from internal units, and
                // other rules report counts as stored; the key names differ so a reader can tell
                // which kind it has.
                var row = new JObject { [power ? "minVA" : "minQuantity"] = power ? FromInternal(v.MinRange) : v.MinRange };
                // An unlimited upper bound is shown by leaving out the max key rather than by
                // writing a sentinel number.
                if (!v.IsMaxRangeUnlimited) row[power ? "maxVA" : "maxQuantity"] = power ? FromInternal(v.MaxRange) : v.MaxRange;
                row["factor"] = v.Factor;
                values.Add(row);
            }
            // additionalLoadVA is 0 whenever the definition does not include an additional load,
            // whatever amount is stored.
            return new JObject
            {
                ["id"] = d.Id.Value,
                ["name"] = d.Name,
                ["rule"] = d.RuleType.ToString(),
                ["values"] = values,
                ["additionalLoadVA"] = d.IncludeAdditionalLoad ? FromInternal(d.AdditionalLoad) : 0,
            };
        }

        /// <summary>
        /// Any phase other than SinglePhase is reported as "three"; a voltage that is not set
        /// becomes null through VoltageRow.
        /// </summary>
        public static JObject DistributionRow(DistributionSysType d) => new JObject
        {
            ["id"] = d.Id.Value,
            ["name"] = d.Name,
            ["phase"] = d.ElectricalPhase == ElectricalPhase.SinglePhase ? "single" : "three",
            ["configuration"] = d.ElectricalPhaseConfiguration.ToString(),
            ["wires"] = d.NumWires,
            ["lineToLine"] = VoltageRow(d.VoltageLineToLine),
            ["lineToGround"] = VoltageRow(d.VoltageLineToGround),
            ["inUse"] = d.IsInUse,
        };

        public static JObject LoadClassRow(Document doc, ElectricalLoadClassification c)
        {
            // demandFactor is null when the classification's demand factor id names no element.
            var demand = doc.GetElement(c.DemandFactorId);
            return new JObject
            {
                ["id"] = c.Id.Value,
                ["name"] = c.Name,
                ["abbreviation"] = c.Abbreviation,
                ["demandFactor"] = demand == null ? JValue.CreateNull() : new JObject { ["id"] = demand.Id.Value, ["name"] = demand.Name },
            };
        }

        /// <summary>
        /// Volts are converted from internal units in the same way as powers.
        /// </summary>
        private static JToken VoltageRow(VoltageType v) => v == null ? JValue.CreateNull()
            : new JObject { ["id"] = v.Id.Value, ["name"] = v.Name, ["volts"] = FromInternal(v.ActualValue) };

        /// <summary>
        /// OfClass filters by the exact Revit class of T, and the Cast then types each element.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> All<T>(Document doc) where T : Element
            => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();
    }
}
