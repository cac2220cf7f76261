/*
 * Strips a trailing dash segment made only of digits and dots from type id strings, so ids that
 * differ only in that segment compare equal.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Spec identity: the type id string with the trailing version segment dropped.
    /// </summary>
    internal static class McpTypeIds
    {
        public static string Bare(ForgeTypeId id)
        {
            string full = null;
            // A null id, or a failure reading TypeId, leaves full null, which is returned
            // unchanged.
            try { full = id?.TypeId; } catch { }
            return Bare(full);
        }

        public static string Bare(string typeId)
        {
            int dash = typeId?.LastIndexOf('-') ?? -1;
            // For example, "abc-1.2" becomes "abc"; an id with no dash, a leading dash or a
            // trailing dash is returned as is.
            if (dash <= 0 || dash == typeId.Length - 1) return typeId;
            for (int i = dash + 1; i < typeId.Length; i++)
                if (!char.IsDigit(typeId[i]) && typeId[i] != '.') return typeId;
            return typeId.Substring(0, dash);
        }

        /// <summary>
        /// Ordinal comparison; two null ids compare equal.
        /// </summary>
        public static bool Same(ForgeTypeId a, ForgeTypeId b) => string.Equals(Bare(a), Bare(b), System.StringComparison.Ordinal);
    }
}
