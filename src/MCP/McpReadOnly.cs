using ZallaNix.Customization;

namespace ZallaNix.MCP
{
    /// <summary>Read-only mode: a user option that makes the server refuse every model-changing tool.</summary>
    internal static class McpReadOnly
    {
        /// <summary>Read on every call, so a change of the option takes effect at once.</summary>
        public static bool IsReadOnly() => UserOptions.McpReadOnly;
    }
}
