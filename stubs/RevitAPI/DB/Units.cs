// Stand-in for the Revit API (not Autodesk's code): a document's display units, unit conversion to and from Revit's internal units, and parsing of values with units.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }

    public static partial class SymbolTypeId
    {
        public static ForgeTypeId Ft { get; } = new ForgeTypeId("autodesk.unit.symbol:ft-1.0.1");
        public static ForgeTypeId InchDoubleQuote { get; } = new ForgeTypeId("autodesk.unit.symbol:inchDoubleQuote-1.0.1");
        public static ForgeTypeId Mm { get; } = new ForgeTypeId("autodesk.unit.symbol:mm-1.0.1");
        public static ForgeTypeId Cm { get; } = new ForgeTypeId("autodesk.unit.symbol:cm-1.0.1");
        public static ForgeTypeId Meter { get; } = new ForgeTypeId("autodesk.unit.symbol:meter-1.0.1");
        public static ForgeTypeId FtSup2 { get; } = new ForgeTypeId("autodesk.unit.symbol:ftSup2-1.0.1");
        public static ForgeTypeId MSup2 { get; } = new ForgeTypeId("autodesk.unit.symbol:mSup2-1.0.1");
    }

    /// <summary>Stand-in: the units the stand-in knows, with how many of each make one internal unit and their symbols.</summary>
    internal static class UnitTable
    {
        internal sealed class Row
        {
            public ForgeTypeId Unit, Spec, Symbol;
            public double PerInternal;
            public string Label;
        }

        internal static readonly List<Row> Rows = new List<Row>
        {
            new Row { Unit = UnitTypeId.Feet, Spec = SpecTypeId.Length, Symbol = SymbolTypeId.Ft, PerInternal = 1, Label = "ft" },
            new Row { Unit = UnitTypeId.Inches, Spec = SpecTypeId.Length, Symbol = SymbolTypeId.InchDoubleQuote, PerInternal = 12, Label = "\"" },
            new Row { Unit = UnitTypeId.Millimeters, Spec = SpecTypeId.Length, Symbol = SymbolTypeId.Mm, PerInternal = 304.8, Label = "mm" },
            new Row { Unit = UnitTypeId.Centimeters, Spec = SpecTypeId.Length, Symbol = SymbolTypeId.Cm, PerInternal = 30.48, Label = "cm" },
            new Row { Unit = UnitTypeId.Meters, Spec = SpecTypeId.Length, Symbol = SymbolTypeId.Meter, PerInternal = 0.3048, Label = "m" },
            new Row { Unit = UnitTypeId.SquareFeet, Spec = SpecTypeId.Area, Symbol = SymbolTypeId.FtSup2, PerInternal = 1, Label = "ft²" },
            new Row { Unit = UnitTypeId.SquareMeters, Spec = SpecTypeId.Area, Symbol = SymbolTypeId.MSup2, PerInternal = 0.09290304, Label = "m²" },
        };

        internal static Row ForUnit(ForgeTypeId unit) => Rows.FirstOrDefault(r => r.Unit == unit)
            ?? throw new Exceptions.ArgumentException("The unit is not a valid unit.");

        /// <summary>Current (internal unit: amperes) and the fractional length units.</summary>
        static UnitTable()
        {
            Rows.Add(new Row { Unit = UnitTypeId.Amperes, Spec = SpecTypeId.Current, Symbol = SymbolTypeId.Amp, PerInternal = 1, Label = "A" });
            Rows.Add(new Row { Unit = UnitTypeId.Milliamperes, Spec = SpecTypeId.Current, Symbol = SymbolTypeId.MA, PerInternal = 1000, Label = "mA" });
            Rows.Add(new Row { Unit = UnitTypeId.Kiloamperes, Spec = SpecTypeId.Current, Symbol = SymbolTypeId.KA, PerInternal = 0.001, Label = "kA" });
            Rows.Add(new Row { Unit = UnitTypeId.FeetFractionalInches, Spec = SpecTypeId.Length, Symbol = new ForgeTypeId(), PerInternal = 1, Label = "" });
            Rows.Add(new Row { Unit = UnitTypeId.FractionalInches, Spec = SpecTypeId.Length, Symbol = new ForgeTypeId(), PerInternal = 12, Label = "" });
            Rows.Add(new Row { Unit = UnitTypeId.SquareInches, Spec = SpecTypeId.Area, Symbol = new ForgeTypeId(), PerInternal = 144, Label = "" });
            // Revit keeps power in kg·ft²/s³: one watt is 10.7639104 of them
            Rows.Add(new Row { Unit = UnitTypeId.Watts, Spec = new ForgeTypeId(), Symbol = new ForgeTypeId(), PerInternal = 0.09290304, Label = "" });
        }
    }

    public partial class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { SetUnitTypeId(unitTypeId); }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { SetUnitTypeId(unitTypeId); SetSymbolTypeId(symbolTypeId); }

        private ForgeTypeId unit = new ForgeTypeId(), symbol = new ForgeTypeId();
        public double Accuracy { get; set; } = 0.01;
        public ForgeTypeId GetUnitTypeId() => unit;
        public void SetUnitTypeId(ForgeTypeId unitTypeId) { unit = unitTypeId; symbol = UnitTable.ForUnit(unitTypeId).Symbol; }
        public ForgeTypeId GetSymbolTypeId() => symbol;
        public void SetSymbolTypeId(ForgeTypeId symbolTypeId) => symbol = symbolTypeId ?? new ForgeTypeId();

        /// <summary>the symbols a unit can be shown with (an empty id where the unit has none)</summary>
        public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
        {
            UnitTable.ForUnit(unitTypeId);
            return UnitTable.Rows.Where(r => r.Unit == unitTypeId).Select(r => r.Symbol).ToList();
        }
    }

    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            bool metric = unitSystem == UnitSystem.Metric;
            options[SpecTypeId.Length] = new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.Feet) { Accuracy = metric ? 1 : 0.01 };
            options[SpecTypeId.Area] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
            options[SpecTypeId.Current] = new FormatOptions(UnitTypeId.Amperes);
        }

        /// <summary>
        /// Only the Length, Area and Current specs have format options here. Any other spec, Volume
        /// for example, throws, while a Units object in Revit has format options for every
        /// measurable spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => options.TryGetValue(specTypeId, out var fo) ? fo
            : throw new Exceptions.ArgumentException("The spec is not a measurable spec.");
    }

    public static partial class UnitUtils
    {
        /// <summary>
        /// The answer is true only for specs that have a row in UnitTable. Volume therefore gives
        /// false here, although Revit counts it as measurable.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitTable.Rows.Any(r => r.Spec == specTypeId);
        /// <summary>
        /// Only the units listed in UnitTable can be converted; any other unit throws
        /// ArgumentException. Revit converts every unit it defines, and here a value in millimeters
        /// is multiplied by 304.8, so 2 ft gives 609.6.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTable.ForUnit(unitTypeId).PerInternal;
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTable.ForUnit(unitTypeId).PerInternal;
    }

    public static partial class LabelUtils
    {
        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => UnitTable.Rows.FirstOrDefault(r => r.Symbol == symbolTypeId)?.Label
            ?? throw new Exceptions.ArgumentException("The symbol is not a valid symbol.");
        /// <summary>
        /// The label is the bare fragment of the id, not Revit's display name. For millimeters,
        /// splitting "…:millimeters-1.0.1" at ':' and then at '-' gives "millimeters" where Revit
        /// gives "Millimeters".
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTable.ForUnit(unitTypeId).Unit.TypeId.Split(':').Last().Split('-').First();

        public static string GetLabelForGroup(ForgeTypeId groupTypeId) =>
            groupTypeId != null && ParameterUtils.Groups.TryGetValue(groupTypeId, out string label) ? label
                : throw new Exceptions.ArgumentException("The group is not a built-in parameter group.");

        public static string GetLabelForSpec(ForgeTypeId specTypeId) =>
            specTypeId != null && SpecUtils.Specs.TryGetValue(specTypeId, out string label) ? label
                : throw new Exceptions.ArgumentException("The spec is not a valid spec.");
    }

    public static partial class UnitFormatUtils
    {
        /// <summary>
        /// Only one number followed by an optional symbol is read. A mixed value such as 5' 6",
        /// which Revit accepts, fails to match here, so TryParse returns false.
        /// </summary>
        private static readonly Regex NumberWithUnit = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+))\s*(\S*)\s*$");

        /// <summary>A number followed by a unit symbol of the spec, or a bare number in the document's unit.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            Match m = NumberWithUnit.Match(stringToParse ?? "");
            if (!m.Success || !UnitUtils.IsMeasurableSpec(specTypeId)) return false;
            double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            string sym = m.Groups[2].Value;
            var row = sym.Length == 0
                ? UnitTable.ForUnit(units.GetFormatOptions(specTypeId).GetUnitTypeId())
                : UnitTable.Rows.FirstOrDefault(r => r.Spec == specTypeId && (r.Label == sym || (sym == "'" && r.Unit == UnitTypeId.Feet) || (sym == "in" && r.Unit == UnitTypeId.Inches)));
            if (row == null) return false;
            value = n / row.PerInternal;
            return true;
        }
    }
}
