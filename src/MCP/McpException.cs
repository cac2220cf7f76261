using System;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// A tool's refusal or failure: the server answers it as a JSON-RPC error with this code,
    /// message and data (the codes are in <see cref="JsonRpcErrors"/>).
    /// </summary>
    internal class McpException : Exception
    {
        /// <summary>-32602, the code most refusals use.</summary>
        public const int InvalidParams = JsonRpcErrors.InvalidParams;

        public McpException(int code, string message, JObject data = null) : base(message)
        {
            Code = code;
            ErrorData = data;
        }

        public int Code { get; }

        /// <summary>The error's data object (its <c>kind</c> and the like), or null.</summary>
        public JToken ErrorData { get; }
    }
}
