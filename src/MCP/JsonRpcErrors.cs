namespace ZallaNix.MCP
{
    /// <summary>
    /// The JSON-RPC error codes the server and the tools answer with. The tools also name this
    /// table McpErrors, MCPErrorCode, DmErrorCode and JsonRpc (aliases in their files).
    /// </summary>
    internal static class JsonRpcErrors
    {
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;

        /// <summary>A Revit API call failed (kind RevitApiFailed and the like).</summary>
        public const int RevitApiFailed = -32000;
        /// <summary>An id or name that names nothing (kind NotFound).</summary>
        public const int NotFound = -32002;
        /// <summary>The model's state refuses the change (kind AlreadyInserted, InUse, ...).</summary>
        public const int Conflict = -32003;
        /// <summary>A parameter the add-in manages: set it through its tool.</summary>
        public const int ManagedField = -32010;
        /// <summary>Read-only mode refuses every model-changing tool (kind ReadOnly).</summary>
        public const int ReadOnly = -32011;
        /// <summary>No licence is in force: the family edits refuse (kind LicenseRequired).</summary>
        public const int LicenseRequired = -32012;
    }
}
