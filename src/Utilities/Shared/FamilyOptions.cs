namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Pulldown texts of the family and instance editors. The stored codes behind them are in
    /// FamilyFields.Values and InstanceFields.Values.
    /// </summary>
    public static class FamilyOptions
    {
        public static string sSharedParameter_UseParameter = "Use shared parameter";
        public static string sSharedParameter_StandardInput = "Standard input";
        public static string sSharedParameter_BasedOnSpeakerPower = "Based on speaker power";
        public static string sYes_AlreadyInserted = "Yes (Already inserted)";

        /// <summary>Speaker wattage presets (watts), in the order the pulldowns list them.</summary>
        public static string[] sSpeaker_wattages = { "1/8", "1/4", "1/2", "1", "2" };

        /// <summary>Strobe candela presets, in the order the pulldowns list them.</summary>
        public static string[] sStrobe_ratings = { "15", "30", "60", "75", "95", "110", "115", "135", "150", "177", "185" };

        /// <summary>The text of a stored device type code (32 device, 64 panel; see the family editor's GetDeviceType).</summary>
        public static string GetDeviceType(int iDeviceType)
        {
            if (iDeviceType == 32) return "Fire Alarm Device";
            if (iDeviceType == 64) return "Fire Alarm Panel";
            return "Unknown Device";
        }
    }
}
