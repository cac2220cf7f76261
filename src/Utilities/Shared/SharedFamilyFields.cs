using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>Keys of the flags a family keeps for every app that edits it (fire, electrical, data).</summary>
    public static class SharedFamilyFields
    {
        public static string bIsFire = "bIsFire";
        public static string bIsElec = "bIsElec";
        public static string bIsData = "bIsData";
    }

    public static class ElementInfoShared
    {
        /// <summary>The family's data that the flags of SharedFamilyFields are kept in.</summary>
        public static DMElementInfo GetSharedFamilyInfo(Family family) => ElementInfo.GetFamilyInfo(family);
    }

    public static class SetFamilyConnectorLoad
    {
        public static string sTransactionName = "Set family connector load";
    }
}
