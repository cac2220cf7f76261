using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Units at the MCP seam. Lengths go out and come in in the length unit of the document the
    /// call acts on (DocumentTarget makes it current), so an agent reads and writes the numbers
    /// the user sees; Revit keeps them in internal feet.
    /// </summary>
    internal static class McpUnits
    {
        /// <summary>A spec's display unit in a document.</summary>
        internal sealed class UnitInfo
        {
            public ForgeTypeId UnitTypeId { get; set; }
            public string Symbol { get; set; }
            /// <summary>Decimal places the document shows.</summary>
            public int Decimals { get; set; }
        }

        [ThreadStatic] private static Document current;

        /// <summary>Makes the document's units the current ones for this call (on Revit's thread).</summary>
        internal static void Use(Document doc) => current = doc;

        private static UnitInfo LengthUnit => For(current, SpecTypeId.Length)
            ?? new UnitInfo { UnitTypeId = UnitTypeId.Feet, Symbol = "ft", Decimals = 2 };

        /// <summary>The current length unit's symbol ("ft", "mm", ...).</summary>
        public static string LengthSymbol => LengthUnit.Symbol;

        /// <summary>Internal feet in the current length unit.</summary>
        public static double Len(double internalFeet) => Round(UnitUtils.ConvertFromInternalUnits(internalFeet, LengthUnit.UnitTypeId));

        /// <summary>A length in the current unit to internal feet.</summary>
        internal static double LenToInternal(double value) => UnitUtils.ConvertToInternalUnits(value, LengthUnit.UnitTypeId);

        public static string LenText(double internalFeet) => DmNumberText(Len(internalFeet)) + " " + LengthSymbol;

        /// <summary>Internal square feet in the document's area unit.</summary>
        public static double Area(double internalSqFt)
        {
            var unit = For(current, SpecTypeId.Area);
            return Round(unit == null ? internalSqFt : UnitUtils.ConvertFromInternalUnits(internalSqFt, unit.UnitTypeId));
        }

        /// <summary>A length argument (a number in the current unit, or text with its unit) as internal feet; null when absent.</summary>
        public static double? ReadLength(JToken token, string key)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return LenToInternal((double)token);
            return ParseQuantity(current, SpecTypeId.Length, token.ToString(), key, out _);
        }

        /// <summary>The text a length field of the add-in's editors takes for a value in the current unit.</summary>
        public static string DocLengthInput(double value, Document doc)
        {
            UnitInfo unit = doc == null ? LengthUnit : For(doc, SpecTypeId.Length) ?? LengthUnit;
            return DmNumberText(value) + " " + unit.Symbol;
        }

        /// <summary>The document's display unit for a measurable spec, or null.</summary>
        public static UnitInfo For(Document doc, ForgeTypeId spec)
        {
            if (doc == null || spec == null || spec.Empty() || !UnitUtils.IsMeasurableSpec(spec)) return null;
            FormatOptions fo = doc.GetUnits().GetFormatOptions(spec);
            ForgeTypeId unitId = fo.GetUnitTypeId();
            string symbol = null;
            try
            {
                ForgeTypeId symbolId = fo.GetSymbolTypeId();
                if (symbolId != null && !symbolId.Empty()) symbol = LabelUtils.GetLabelForSymbol(symbolId);
            }
            catch { }
            if (string.IsNullOrEmpty(symbol)) symbol = LabelUtils.GetLabelForUnit(unitId);
            int decimals = fo.Accuracy > 0 ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(fo.Accuracy) - 1e-9)) : 2;
            return new UnitInfo { UnitTypeId = unitId, Symbol = symbol, Decimals = decimals };
        }

        /// <summary>
        /// A value for a measurable spec as internal units: a bare number is in the document's unit,
        /// text with a unit ("110 ft", "3.5 cm") is read as written.
        /// </summary>
        public static double ParseQuantity(Document doc, ForgeTypeId spec, string value, string what, out UnitInfo unit)
        {
            unit = For(doc, spec);
            string s = (value ?? "").Trim();
            if (TryParseBareNumber(s, out double bare))
                return unit == null ? bare : UnitUtils.ConvertToInternalUnits(bare, unit.UnitTypeId);
            if (doc != null && UnitFormatUtils.TryParse(doc.GetUnits(), spec, s, out double parsed))
                return parsed;
            throw new McpException(JsonRpcErrors.InvalidParams,
                $"'{value}' is not a value for {what}. Pass a number in {unit?.Symbol ?? "its unit"}, or a number with its unit.",
                new JObject { ["kind"] = "BadQuantity" });
        }

        /// <summary>A plain number in invariant form (no unit, no thousands separator).</summary>
        public static bool TryParseBareNumber(string text, out double value)
            => double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);

        private static readonly Regex FieldNumber = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*([a-zA-Zµ]*)\s*$");

        /// <summary>
        /// A number in <paramref name="unitSymbol"/> ("0.04"), or with that unit or a milli/micro/kilo
        /// form of it ("40 mA" gives 0.04 for "A").
        /// </summary>
        public static bool TryReadFieldNumber(string text, string unitSymbol, out double value)
        {
            value = 0;
            Match m = FieldNumber.Match(text ?? "");
            if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return false;
            string u = m.Groups[2].Value;
            double scale;
            if (u.Length == 0 || string.Equals(u, unitSymbol, StringComparison.OrdinalIgnoreCase)) scale = 1;
            else if (u.Length == unitSymbol.Length + 1 && u.EndsWith(unitSymbol, StringComparison.OrdinalIgnoreCase))
            {
                switch (u[0])
                {
                    case 'm': scale = 1e-3; break;
                    case 'u': case 'µ': scale = 1e-6; break;
                    case 'k': case 'K': scale = 1e3; break;
                    default: return false;
                }
            }
            else return false;
            value = n * scale;
            return true;
        }

        /// <summary>A measurable parameter's value in the document's display unit, or null.</summary>
        public static JToken ParamValue(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double) return null;
            ForgeTypeId spec = p.Definition?.GetDataType();
            UnitInfo unit = For(p.Element?.Document, spec);
            if (unit == null) return null;
            return new JValue(Math.Round(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unit.UnitTypeId), Math.Max(unit.Decimals, 6)));
        }

        /// <summary>The number at the start of one of the add-in's labels ("24 V", "1,200"), or null.</summary>
        public static double? DmNumber(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            Match m = Regex.Match(label.Trim(), @"^[-+]?(?:\d{1,3}(?:,\d{3})+|\d+)?(?:\.\d+)?");
            string s = m.Value.Replace(",", "");
            return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
        }

        /// <summary>A number as the add-in writes it: invariant, up to six decimals, no trailing zeros.</summary>
        public static string DmNumberText(double value) => Round(value).ToString("0.######", CultureInfo.InvariantCulture);

        private static double Round(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return v;
            double r = Math.Round(v, 6, MidpointRounding.AwayFromZero);
            return r == 0 ? 0 : r;
        }
    }
}
