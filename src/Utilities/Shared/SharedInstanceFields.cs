using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Keys of the load fields that device instances store per connector, shared by the
    /// instance editors; they are the keys the family fields use.
    /// </summary>
    public static class SharedInstanceFields
    {
        public static string iStandbyLoad = FamilyFields.iStandbyLoad;
        public static string sStandbyLoad_SharedParameter = FamilyFields.sStandbyLoad_SharedParameter;
        public static string dStandbyLoad = FamilyFields.dStandbyLoad;

        public static string iAlarmLoad = FamilyFields.iAlarmLoad;
        public static string sAlarmLoad_SharedParameter = FamilyFields.sAlarmLoad_SharedParameter;
        public static string dAlarmLoad = FamilyFields.dAlarmLoad;
    }
}
