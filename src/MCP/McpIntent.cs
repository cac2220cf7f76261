namespace ZallaNix.MCP
{
    /// <summary>Why Revit's dialogs are suppressed (the second argument of SuppressRevitDialogs).</summary>
    internal static class McpIntent
    {
        /// <summary>An MCP call with no user watching: every dialog is answered and kept out of sight.</summary>
        public const int HeadlessPrivate = 1;
    }
}
