using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>JSON construction helpers shared by the read model and the tools.</summary>
    internal static class McpJson
    {
        /// <summary>long ids as a JSON array</summary>
        public static JArray Ids(IEnumerable<long> ids) => new JArray(ids.Cast<object>().ToArray());

        /// <summary>the getter's string, or null when it returns null or throws</summary>
        public static JToken StrOrNull(Func<string> f)
        {
            try
            {
                // A getter returning null and a getter that throws both give a JSON null, never a
                // missing token.
                var s = f();
                return s == null ? JValue.CreateNull() : (JToken)s;
            }
            catch { return JValue.CreateNull(); }
        }
    }
}
