/*
 * Central list of panel setting names and their integer option codes. The names come in families
 * that share a stem, for example iAlarmLoad, dAlarmLoad and sAlarmLoad_SharedParameter. Values
 * holds the codes those settings can take.
 */
namespace ZallaNix.UIForm;
public static class PanelFields 
{
    public class Values
    {
        /// <summary>
        /// The general codes run from -1 to 5, and the field-specific codes below sit above that
        /// range.
        /// </summary>
        public const int iDefault = -1;
        public const int iCustom = 0;
        public const int iYes = 1;
        public const int iNo = 2;
        public const int iSharedParameter_UseParameter = 3;
        public const int iUseProjectOptions = 4;
        public const int iNone = 5;

        /// <summary>
        /// The class codes and the distance-method codes overlap, with 30 and 31 in both sets, so a
        /// code means something only together with the field it is read from.
        /// </summary>
        public const int iCircuitClass_A = 30;
        public const int iCircuitClass_B = 31;

        public const int iCircuitDistanceMethod_shortest = 30;
        public const int iCircuitDistanceMethod_orthogonal = 31;
        public const int iCircuitDistanceMethod_revit = 32;
    }

    public static string iShowOnOneLine = "iShowOnOneLine";

    public static string iCircuitDistanceMethod = "iCircuitDistanceMethod";
    public static string dCircuitBuildingAngle = "dCircuitBuildingAngle";

    public static string iCircuitMakeup = "iCircuitMakeup";
    public static string dCircuitMakeup = "dCircuitMakeup";

    public static string iCircuitMakeupEachDevice = "iCircuitMakeupEachDevice";

    /// <summary>
    /// The riser entries reuse OneLineDiagram.OneLineFieldName, so both classes share one spelling
    /// for each key.
    /// </summary>
    public static string iRiserFamily0 = OneLineDiagram.OneLineFieldName.iRiserFamily0;
    public static string sRiserFamily0 = OneLineDiagram.OneLineFieldName.sRiserFamily0;
    public static string sRiserType0 = OneLineDiagram.OneLineFieldName.sRiserType0;
    public static string iCircuitClass = "iCircuitClass";
    public static string iStandbyLoad = "iStandbyLoad";
    public static string dStandbyLoad = "dStandbyLoad";
    public static string sStandbyLoad_SharedParameter = "sStandbyLoad_SharedParameter";
    public static string iAlarmLoad = "iAlarmLoad";
    public static string dAlarmLoad = "dAlarmLoad";
    public static string sAlarmLoad_SharedParameter = "sAlarmLoad_SharedParameter";
    public static string iStandbyTime = "iStandbyTime";
    public static string dStandbyTime = "dStandbyTime";
    public static string sStandbyTime_SharedParameter = "sStandbyTime_SharedParameter";
    public static string iAlarmTime = "iAlarmTime";
    public static string dAlarmTime = "dAlarmTime";
    public static string sAlarmTime_SharedParameter = "sAlarmTime_SharedParameter";

    public static string iBatterySafetyFactor = "iBatterySafetyFactor";
    public static string dBatterySafetyFactor = "dBatterySafetyFactor";
    public static string sBatterySafetyFactor_SharedParameter = "sBatterySafetyFactor_SharedParameter";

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
    public static string iIncludePanelNameInAddress = "iIncludePanelNameInAddress";
}
