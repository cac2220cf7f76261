/*
 * Defines the string keys under which circuit settings are stored, and the integer codes those
 * settings can hold. Each key is a public static string whose text is the same as its field name.
 * The nested Values class collects the numeric choices.
 */
namespace ZallaNix.UIForm
{
    public class CircuitFields
    {
        // --- Circuit info fields only ---
        public static string iRoomNameInCircuit = "iRoomNameInCircuit";
        /// <summary>
        /// The key text matches the field name, but renaming a field does not change that text, so
        /// data stored under the old key is still found. Changing the string itself would stop this
        /// key from reaching data stored under the old text.
        /// </summary>
        public static string iDeviceCount = "iDeviceCount";
        public static string iCircuitDistanceMethod = "iCircuitDistanceMethod";
        public static string dCircuitLength = "dCircuitLength";
        public static string dBuildingAngle = "dBuildingAngle";
        public static string iCircuitMakeup = "iCircuitMakeup";
        public static string dCircuitMakeup = "dCircuitMakeup";
        public static string iCircuitMakeupEachDevice = "iCircuitMakeupEachDevice";
        public static string iCircuitClass = "iCircuitClass";

        public static string iFeederSegmentFamily = "iFeederSegmentFamily";
        public static string sFeederSegmentFamily = "sFeederSegmentFamily";
        public static string sFeederSegmentType = "sFeederSegmentType";

        public static string iCircuitType = "iCircuitType";
        public static string sCircuitType = "sCircuitType";
        public static string iCircuitNumberingMethod = "iCircuitNumberingMethod";
        public static string sCircuitNumber = "sCircuitNumber";

        public static string iIncludePanelNameInAddress = "iIncludePanelNameInAddress";

        public static string iWireSize = "iWireSize";
        public static string sxWireSize = "sxWireSize";
        public static string sWireSize = "sWireSize";

        public static string iEOLDeviceLabel = "iEOLDeviceLabel";
        public static string sEOLDeviceLabel = "sEOLDeviceLabel";

        public static string iClassAEndOfLineGraphic = "iClassAEndOfLineGraphic";
        public static string sClassAEndOfLineGraphic = "sClassAEndOfLineGraphic";
        public static string sClassAEndOfLineType = "sClassAEndOfLineType";
        public static string iClassBEndOfLineGraphic = "iClassBEndOfLineGraphic";
        public static string sClassBEndOfLineGraphic = "sClassBEndOfLineGraphic";
        public static string sClassBEndOfLineType = "sClassBEndOfLineType";

        public static string dLoad = "dLoad";
        public static string dVoltageDrop = "dVoltageDrop";
        public static string dEndOfLineVoltage = "dEndOfLineVoltage";
        public static string dResistance = "dResistance";

        // Values
        public class Values
        {
            /// <summary>
            /// At -1, iDefault lies outside every other code here (0 to 4 and 30 to 33), so it
            /// cannot be mistaken for a real choice.
            /// </summary>
            public const int iDefault = -1;

            /// <summary>
            /// Codes 0 to 4 are shared choices. The setting-specific codes below start at 30, so
            /// they never collide with these.
            /// </summary>
            public const int iYes = 0;
            public const int iNo = 1;
            public const int iCustom = 2;
            public const int iNone = 3;
            public const int iUseProjectOptions = 4;

            public const int iCircuitDistanceMethod_orthogonal = 30;
            public const int iCircuitDistanceMethod_shortest = 31;
            public const int iCircuitDistanceMethod_revit = 32;
            public const int iCircuitDistanceMethod_fixed = 33;

            /// <summary>
            /// Setting-specific codes reuse the same numbers. For example, 30 is also
            /// iCircuitDistanceMethod_orthogonal, iCircuitClass_A and iWireSize_Group, so a code
            /// only has meaning together with the key it was read from.
            /// </summary>
            public const int iCircuitMakeupCustom = 30;

            public const int iCircuitClass_A = 30;
            public const int iCircuitClass_B = 31;

            /// <summary>
            /// This code is 31, not 30, which is the same value as iCircuitDistanceMethod_shortest
            /// and iCircuitClass_B.
            /// </summary>
            public const int iFeederSegmentFamily_custom = 31;
            public const int iWireSize_Group = 30;
        }
    }
}
