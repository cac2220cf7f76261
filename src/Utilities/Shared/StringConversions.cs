using System;
using System.Globalization;

using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Lengths as the user reads and types them: in the document's length unit and accuracy,
    /// while the add-in keeps them in feet (Revit's internal unit).
    /// </summary>
    public static class StringConversions
    {
        /// <summary>
        /// The length (in feet) in the document's length unit, rounded to the unit's accuracy,
        /// with the unit's symbol after it when showUnits is set ("12.5 ft", "3810 mm").
        /// </summary>
        public static string GetLengthAsRevitString(Document doc, double dFeet, bool showUnits)
        {
            FormatOptions fo = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
            double value = UnitUtils.ConvertFromInternalUnits(dFeet, fo.GetUnitTypeId());
            double accuracy = fo.Accuracy > 0 ? fo.Accuracy : 0.01;
            value = Math.Round(value / accuracy) * accuracy;
            int decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(accuracy) - 1e-9));
            string s = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
            if (!showUnits)
                return s;
            return s + " " + LabelUtils.GetLabelForSymbol(fo.GetSymbolTypeId());
        }

        /// <summary>
        /// Reads a length typed with a unit symbol, or a bare number in the document's length unit,
        /// into feet. False when the text is not such a length.
        /// </summary>
        public static bool TryParseLength(Document doc, string sText, out double dFeet)
        {
            return UnitFormatUtils.TryParse(doc.GetUnits(), SpecTypeId.Length, sText, out dFeet);
        }
    }
}
