/*
 * Holds the shared string keys and integer codes for family settings. Outer static fields are key
 * names; most hold a string equal to their own field name, and the three riser keys take their
 * values from OneLineFieldName. The nested Values class holds the codes and defaults stored under
 * those keys. Its codes are unique only within one setting: the general choices use -1 to 6, and
 * the circuit class, speaker and strobe codes all start again at 30. A stored number can therefore
 * be read only together with the key it was stored under.
 */
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram;

namespace ZallaNix.UIForm
{
    public class FamilyFields
    {
        public FamilyFields()
        {
        }
        public static string bFamilyTypesConfigured = "bFamilyTypesConfigured";
        public static string bIsTypeConfigured = "bIsTypeConfigured";
        /// <summary>
        /// Codes and default values written under the keys of the outer class, not key names.
        /// </summary>
        public class Values
        {
            public Values()
            {
            }
            /// <summary>
            /// General choice codes shared by many keys; they stay below 30, so they never collide
            /// with the per-setting codes below.
            /// </summary>
            public static int iDefault = -1;
            public static int iCustom = 0;
            public static int iYes = 1;
            public static int iNo = 2;

            public static int iUseSharedParameter = 3;

            public static int iStandardInput = 4;

            public static int iBasedOnSpeakerPower = 6;


            /// <summary>
            /// Circuit class codes; 30 and 31 also mean quarter-watt and half-watt under the
            /// speaker key and 15 and 30 candela under the strobe key.
            /// </summary>
            public static int iCircuitClass_A = 30;
            public static int iCircuitClass_B = 31;

            /// <summary>
            /// Speaker wattage codes are not ordered by wattage: the eighth-watt code is 34, higher
            /// than the 2 W code of 33, so codes must not be compared to rank wattages.
            /// </summary>
            public static int iSpeaker_eighthW = 34;
            public static int iSpeaker_quarterW = 30;
            public static int iSpeaker_halfW = 31;
            public static int iSpeaker_1W = 32;
            public static int iSpeaker_2W = 33;

            /// <summary>
            /// Strobe candela codes run from 30 to 40 in rising candela order. For example, 95
            /// candela is stored as 34, the same number as the eighth-watt speaker code, so the
            /// strobe key tells them apart.
            /// </summary>
            public static int iStrobe_15 = 30;
            public static int iStrobe_30 = 31;
            public static int iStrobe_60 = 32;
            public static int iStrobe_75 = 33;
            public static int iStrobe_95 = 34;
            public static int iStrobe_110= 35;
            public static int iStrobe_115= 36;
            public static int iStrobe_135= 37;
            public static int iStrobe_150 = 38;
            public static int iStrobe_177= 39;
            public static int iStrobe_185= 40;

            /// <summary>
            /// Default segment family and type names, distinct from the sSegmentFamily and
            /// sSegmentType key names declared at the end of the outer class.
            /// </summary>
            public static string sSegmentFamily = "Light Dashed";
            public static string sSegmentType = "DME-FDR";
        }
        /// <summary>
        /// From here on the fields are key names: each holds the text under which a setting is
        /// stored.
        /// </summary>
        public static string iDeviceType = "iDeviceType";
        public static string iShowOnOneLine = "iShowOnOneLine";

        /// <summary>
        /// The riser keys reuse the names defined by OneLineFieldName, so both classes read and
        /// write the same stored entries.
        /// </summary>
        public static string iRiserFamily0 = OneLineFieldName.iRiserFamily0;
        public static string sRiserFamily0 = OneLineFieldName.sRiserFamily0;
        public static string sRiserType0 = OneLineFieldName.sRiserType0;

        public static string iCircuitClass = "iCircuitClass";

        /// <summary>
        /// Most load, time, voltage and rating settings come as a set of three keys with the same
        /// stem, one per prefix shown.
        /// </summary>
        public static string iStandbyLoad = "iStandbyLoad";
        public static string sStandbyLoad_SharedParameter = "sStandbyLoad_SharedParameter";
        public static string dStandbyLoad = "dStandbyLoad";

        public static string iAlarmLoad = "iAlarmLoad";
        public static string sAlarmLoad_SharedParameter = "sAlarmLoad_SharedParameter";
        public static string dAlarmLoad = "dAlarmLoad";

        public static string iStandbyTime = "iStandbyTime";
        public static string sStandbyTime_SharedParameter = "sStandbyTime_SharedParameter";
        public static string dStandbyTime = "dStandbyTime";

        public static string iAlarmTime = "iAlarmTime";
        public static string sAlarmTime_SharedParameter = "sAlarmTime_SharedParameter";
        public static string dAlarmTime = "dAlarmTime";

        public static string iBatterySafetyFactor = "iBatterySafetyFactor";
        public static string sBatterySafetyFactor_SharedParameter = "sBatterySafetyFactor_SharedParameter";
        public static string dBatterySafetyFactor = "dBatterySafetyFactor";

        public static string iSystemVoltage = "iSystemVoltage";
        public static string dSystemVoltage = "dSystemVoltage";
        public static string sSystemVoltage_SharedParameter = "sSystemVoltage_SharedParameter";

        public static string iCircuitStartVoltage = "iCircuitStartVoltage";
        public static string dCircuitStartVoltage = "dCircuitStartVoltage";
        public static string sCircuitStartVoltage_SharedParameter = "sCircuitStartVoltage_SharedParameter";

        public static string iCircuitMinVoltage = "iCircuitMinVoltage";
        public static string dCircuitMinVoltage = "dCircuitMinVoltage";
        public static string sCircuitMinVoltage_SharedParameter = "sCircuitMinVoltage_SharedParameter";

        public static string iCircuitType = "iCircuitType";
        public static string sCircuitType = "sCircuitType";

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

        /// <summary>
        /// These key names match the names of the Values defaults above, but their values are the
        /// key text, not the default family and type.
        /// </summary>
        public static string iSegmentFamily = "iSegmentFamily";
        public static string sSegmentFamily = "sSegmentFamily";
        public static string sSegmentType = "sSegmentType";
    }
}
