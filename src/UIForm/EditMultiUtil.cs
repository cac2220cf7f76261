namespace ZallaNix.UIForm
{
    /// <summary>
    /// The texts an edit dialog shows in a field when several items are edited together: "Varies"
    /// when their values differ, "Default (...)" when the value comes from a setting elsewhere,
    /// "None" for no value.
    /// </summary>
    public static class EditMultiUtil
    {
        public const string Varies = "Varies";
        private const string sNone = "None";
        private const string sDefaultPrefix = "Default (";
        private const string sUseProjectOptions = "Use project options setting";
        private const string sUseCircuitTypeSettings = "Use circuit type setting";

        public static bool IsVaries(string value) => value == Varies;

        public static bool IsNone(string value) => value == sNone;

        /// <summary>
        /// Any text starting with "Default (" counts, so labels built by MakeDefault are covered;
        /// the bare option texts are matched as well.
        /// </summary>
        public static bool IsDefault(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            return value.StartsWith(sDefaultPrefix, System.StringComparison.Ordinal)
                || value == sUseProjectOptions || value == sUseCircuitTypeSettings;
        }

        public static string MakeDefault(string value) => sDefaultPrefix + value + ")";
    }
}
