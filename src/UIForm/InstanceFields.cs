/*
 * Holds the string keys for the instance fields and the integer codes for their option values. The
 * standby and alarm keys come from SharedInstanceFields, so both classes use the same keys. Codes
 * in Values overlap across fields. For example, 30 is the family-type description option, the
 * quarter-watt speaker, the 15 strobe rating and automatic address numbering. A code has meaning
 * only together with the field key it is stored under.
 */
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
    public class InstanceFields
    {
        public InstanceFields()
        {
        }

        public static string device_iIG = "device_iIG";

        /// <summary>
        /// Option codes: a small general set from -1 to 4, then per-field sets that each start at
        /// 30.
        /// </summary>
        public class Values
        {
            /// <summary>
            /// This is a compile-time const, while the other codes are static fields.
            /// </summary>
            public const int iDeviceDescription_usefamilytype = 30;

            public Values()
            {
            }

            /// <summary>
            /// These general choices (default, custom, yes, no, shared parameter, standard input)
            /// are the codes from -1 to 4.
            /// </summary>
            public static int iDefault = -1;
            public static int iCustom = 0;
            public static int iYes = 1;
            public static int iNo = 2;
            public static int iUseSharedParameter = 3;
            public static int iStandardInput = 4;

            /// <summary>
            /// Speaker wattage codes run from 30 to 34, but not in wattage order. The eighth-watt
            /// entry is 34, after 2 W at 33.
            /// </summary>
            public static int iSpeaker_eighthW = 34;
            public static int iSpeaker_quarterW = 30;
            public static int iSpeaker_halfW = 31;
            public static int iSpeaker_1W = 32;
            public static int iSpeaker_2W = 33;
            
            /// <summary>
            /// Strobe codes rise with the rating, from 15 at code 30 to 185 at code 40.
            /// </summary>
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
            /// Address numbering has two codes: 30 for automatic and 31 for fixed.
            /// </summary>
            public static int iCircuitAddressNumbering_auto = 30;
            public static int iCircuitAddressNumbering_fixed = 31;
            
        }
        public static string iShowOnOneLine = "iShowOnOneLine";
        
        /// <summary>
        /// These alias the shared keys, so standby and alarm loads resolve to the same stored
        /// values through either class.
        /// </summary>
        public static string iStandbyLoad = SharedInstanceFields.iStandbyLoad;
        public static string sStandbyLoad_SharedParameter = SharedInstanceFields.sStandbyLoad_SharedParameter;
        public static string dStandbyLoad = SharedInstanceFields.dStandbyLoad;
        
        public static string iAlarmLoad = SharedInstanceFields.iAlarmLoad;
        public static string sAlarmLoad_SharedParameter = SharedInstanceFields.sAlarmLoad_SharedParameter;
        public static string dAlarmLoad = SharedInstanceFields.dAlarmLoad;
        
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
    }
}
