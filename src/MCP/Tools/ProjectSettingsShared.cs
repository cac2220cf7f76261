using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>What the project-settings reads and writes share.</summary>
    internal static class ProjectSettingsShared
    {
        /// <summary>A Yes/No parameter (an integer Revit shows as a check box).</summary>
        public static bool IsYesNo(Definition definition)
        {
            ForgeTypeId spec = null;
            try { spec = definition?.GetDataType(); } catch { }
            return spec != null && spec == SpecTypeId.Boolean.YesNo;
        }
    }
}
