using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// describe_family_type's Revit parameter table: every family parameter (or only
    /// requestedParameters) with its value on one type.
    /// </summary>
    internal static class FamilyParameterTable
    {
        private const string Key = "requestedParameters";

        /// <summary>requestedParameters, when given, is an array of parameter names.</summary>
        public static void Validate(JObject args)
        {
            JToken t = args?[Key];
            if (t == null || t.Type == JTokenType.Null) return;
            if (!(t is JArray arr) || arr.Count == 0)
                throw new McpException(JsonRpcErrors.InvalidParams, $"{Key} must be a non-empty array of parameter names.");
            for (int i = 0; i < arr.Count; i++)
                if (arr[i].Type != JTokenType.String || string.IsNullOrWhiteSpace((string)arr[i]))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"{Key}[{i}] must be a parameter name.");
        }

        /// <summary>The parameters with their values on the type, sorted by name; names that match none are listed.</summary>
        public static JToken Build(Document famDoc, FamilyType type, JObject args)
        {
            var all = famDoc.FamilyManager.GetParameters().ToList();
            var wanted = (args?[Key] as JArray)?.Select(x => ((string)x).Trim()).ToList();
            var picked = wanted == null ? all
                : all.Where(p => wanted.Any(w => string.Equals(w, FamilyManagerCommon.DefName(p), StringComparison.OrdinalIgnoreCase))).ToList();
            var rows = new JArray(McpSort.ByName(picked, FamilyManagerCommon.DefName)
                .Select(p => FamilyManagerCommon.ParameterJson(famDoc, p, type, includeValues: true)));
            var table = new JObject { ["count"] = rows.Count, ["parameters"] = rows };
            if (wanted != null)
            {
                var missing = wanted.Where(w => !all.Any(p => string.Equals(w, FamilyManagerCommon.DefName(p), StringComparison.OrdinalIgnoreCase))).ToList();
                if (missing.Count > 0) table["notFoundParameters"] = new JArray(missing);
            }
            return table;
        }
    }
}
