using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>The tools' argument readers: points, id lists, the result budget, integers, parameters by name.</summary>
    internal static class ArgParse
    {
        /// <summary>Most targets any describe call reports.</summary>
        public const int MaxResultsCeiling = 500;

        /// <summary>
        /// A point {x, y[, z]} in the document's length unit (McpUnits), as internal feet; null when
        /// absent and not required.
        /// </summary>
        public static XYZ ReadPoint(JToken token, string key, bool required)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                if (required) throw new McpException(JsonRpcErrors.InvalidParams, $"{key} is required: {{ \"x\": ..., \"y\": ... }} in {McpUnits.LengthSymbol}.");
                return null;
            }
            if (!(token is JObject o))
                throw new McpException(JsonRpcErrors.InvalidParams, $"{key} must be an object {{ \"x\": ..., \"y\": ... }}.");
            double x = Coordinate(o, "x", key, true), y = Coordinate(o, "y", key, true), z = Coordinate(o, "z", key, false);
            return new XYZ(McpUnits.LenToInternal(x), McpUnits.LenToInternal(y), McpUnits.LenToInternal(z));
        }

        private static double Coordinate(JObject o, string c, string key, bool required)
        {
            JToken t = o[c];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) throw new McpException(JsonRpcErrors.InvalidParams, $"{key}.{c} is required.");
                return 0;
            }
            if ((t.Type != JTokenType.Integer && t.Type != JTokenType.Float) || double.IsNaN((double)t) || double.IsInfinity((double)t))
                throw new McpException(JsonRpcErrors.InvalidParams, $"{key}.{c} must be a number.");
            return (double)t;
        }

        /// <summary>An array of element ids (numbers or numeric strings); empty when absent.</summary>
        public static List<long> ReadIdList(JToken token)
        {
            var ids = new List<long>();
            if (token == null || token.Type == JTokenType.Null) return ids;
            if (!(token is JArray arr)) throw new McpException(JsonRpcErrors.InvalidParams, "An id list must be an array of element ids.");
            for (int i = 0; i < arr.Count; i++)
            {
                if (!long.TryParse(arr[i].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"Id list entry [{i}] '{arr[i]}' is not an element id.");
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>maxResults: 1 to MaxResultsCeiling, the default when absent.</summary>
        public static int ReadMaxResults(JObject args, int defaultValue)
        {
            JToken t = args?["maxResults"];
            if (t == null || t.Type == JTokenType.Null) return defaultValue;
            if (t.Type != JTokenType.Integer || (long)t < 1 || (long)t > MaxResultsCeiling)
                throw new McpException(JsonRpcErrors.InvalidParams, $"maxResults must be an integer from 1 to {MaxResultsCeiling}.");
            return (int)t;
        }

        /// <summary>An integer in invariant form; true/false and yes/no give 1/0 (Yes/No parameters).</summary>
        public static bool TryParseInteger(string text, out int value)
        {
            string s = (text ?? "").Trim();
            switch (s.ToLowerInvariant())
            {
                case "true": case "yes": value = 1; return true;
                case "false": case "no": value = 0; return true;
            }
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The element's parameter named by a BuiltInParameter name, a shared-parameter GUID, or its
        /// display name (first exact, then case-insensitive); null when none matches.
        /// </summary>
        public static Parameter ResolveParameterOnElement(Element element, string name)
        {
            if (element == null || string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim();
            if (Guid.TryParse(n, out Guid guid))
            {
                Parameter byGuid = element.get_Parameter(guid);
                if (byGuid != null) return byGuid;
            }
            if (Enum.TryParse(n, false, out BuiltInParameter bip) && !int.TryParse(n, out _))
            {
                Parameter byBip = element.get_Parameter(bip);
                if (byBip != null) return byBip;
            }
            return element.LookupParameter(n)
                ?? element.Parameters.Cast<Parameter>().FirstOrDefault(p => string.Equals(p.Definition?.Name, n, StringComparison.OrdinalIgnoreCase));
        }
    }
}
