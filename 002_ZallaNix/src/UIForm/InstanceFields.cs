/*
 * Holds the names of the instance parameters that the edit forms read and write, and the integer
 * codes those parameters take. The standby and alarm load keys come from the shared field
 * definitions, so this class and that one resolve to the same strings. The nested Values class
 * holds the option codes. The general choices run from -1 to 4, and the device-specific choices
 * start at 30. Speaker and strobe codes overlap, so 30 is a quarter watt for a speaker and 15
 * candela for a strobe.
 */
namespace ZallaNix.UIForm
{
    public class InstanceFields
    {
        public InstanceFields()
        {
        }

        /* Instance Parameters */
        public static string device_iIG = "device_iIG";
        public static string iShowOnOneLine = "iShowOnOneLine";

        /// <summary>
        /// These three keys are read from SharedInstanceFields when this class is first used, not
        /// written as literals here.
        /// </summary>
        public static string iStandbyLoad = Utilities.Shared.SharedInstanceFields.iStandbyLoad;
        public static string sStandbyLoad_SharedParameter = Utilities.Shared.SharedInstanceFields.sStandbyLoad_SharedParameter;
        public static string dStandbyLoad = Utilities.Shared.SharedInstanceFields.dStandbyLoad;

        public static string iAlarmLoad = Utilities.Shared.SharedInstanceFields.iAlarmLoad;
        public static string sAlarmLoad_SharedParameter = Utilities.Shared.SharedInstanceFields.sAlarmLoad_SharedParameter;
        public static string dAlarmLoad = Utilities.Shared.SharedInstanceFields.dAlarmLoad;

        public static string iDeviceDescription = "iDeviceDescription";
        public static string sDeviceDescription = "sDeviceDescription";
        public static string sDeviceDescription_SharedParameter = "sDeviceDescription_SharedParameter";

        public static string iSpeaker = "iSpeaker";
        public static string iSpeakerWattage = "iSpeakerWattage";
        public static string dSpeakerWattage = "dSpeakerWattage";
        public static string sSpeakerWattage_SharedParameter = "sSpeakerWattage_SharedParameter";

        public static string iStrobe = "iStrobe";
        public static string iStrobeCandelaRating = "iStrobeCandelaRating";
        public static string dStrobeCandelaRating = "dStrobeCandelaRating";
        public static string sStrobeCandelaRating_SharedParameter = "sStrobeCandelaRating_SharedParameter";

        public static string iCircuitAddressNumbering = "iCircuitAddressNumbering";
        public static string sCircuitAddress = "sCircuitAddress";


        public class Values
        {
            /// <summary>
            /// This sits outside every other code, so it stays distinct from the custom, yes, no,
            /// shared-parameter and standard-input choices.
            /// </summary>
            public static int iDefault = -1;

            public static int iCustom = 0;
            public static int iYes = 1;
            public static int iNo = 2;
            public static int iUseSharedParameter = 3;
            public static int iStandardInput = 4;

            /// <summary>
            /// The speaker codes run from 30 to 34 in this order: quarter, half, 1 and 2 watt, then
            /// eighth watt at 34.
            /// </summary>
            public static int iSpeaker_eighthW = 34;
            public static int iSpeaker_quarterW = 30;
            public static int iSpeaker_halfW = 31;
            public static int iSpeaker_1W = 32;
            public static int iSpeaker_2W = 33;

            public static int iStrobe_15 = 30;
            public static int iStrobe_30 = 31;
            public static int iStrobe_60 = 32;
            public static int iStrobe_75 = 33;
            public static int iStrobe_95 = 34;
            public static int iStrobe_110 = 35;
            public static int iStrobe_115 = 36;
            public static int iStrobe_135 = 37;
            public static int iStrobe_150 = 38;
            public static int iStrobe_177 = 39;
            public static int iStrobe_185 = 40;

            /// <summary>
            /// Unlike the other codes this one is const, so it can appear in a switch case label.
            /// </summary>
            public const int iDeviceDescription_usefamilytype = 30;

            public static int iCircuitAddressNumbering_auto = 30;
            public static int iCircuitAddressNumbering_fixed = 31;
        }
    }
}
