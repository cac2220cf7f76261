/*
 * Points Revit's application-wide shared-parameter file at a given path for one call and puts back
 * the previous path on Dispose, so it belongs in a using block around the work that reads
 * definitions. RequireDefinition opens the file in force once, keeps it, and finds exactly one
 * definition by name, optionally within one group. DefinitionJson and SafeDefName shape
 * definitions into reply JSON, turning read errors into nulls.
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The shared-parameter file for one call: the one named (put in force until the scope ends,
    /// then the user's own is restored), or the one Revit has set.
    /// </summary>
    internal sealed class SharedParameterFileScope : IDisposable
    {
        private readonly Application app;
        private readonly string previous;
        /// <summary>
        /// True only when a different, existing path was put in force. Dispose restores only then,
        /// so a scope that changed nothing never rewrites the setting.
        /// </summary>
        private readonly bool switched;
        private DefinitionFile file;

        public SharedParameterFileScope(Application app, string path)
        {
            this.app = app;
            previous = app.SharedParametersFilename;
            // A blank path, or one equal to the current setting after trimming and ignoring case,
            // keeps Revit's own file in force.
            if (!string.IsNullOrWhiteSpace(path) && !string.Equals(path.Trim(), previous, StringComparison.OrdinalIgnoreCase))
            {
                // Checked before the setting changes, so a missing file throws from the
                // constructor with the user's setting untouched and nothing to restore.
                if (!System.IO.File.Exists(path.Trim()))
                    throw new McpException(JsonRpcErrors.InvalidParams, $"sharedParameterFile '{path}' does not exist.",
                        new JObject { ["kind"] = "SharedParameterFileNotFound" });
                app.SharedParametersFilename = path.Trim();
                switched = true;
            }
        }

        public JToken FilePath => string.IsNullOrEmpty(app.SharedParametersFilename) ? JValue.CreateNull() : (JToken)app.SharedParametersFilename;

        /// <summary>The definition named <paramref name="name"/> (in <paramref name="group"/> when given); refused when there is none or several.</summary>
        public ExternalDefinition RequireDefinition(string name, string group)
        {
            // Opened on first use and cached, so several lookups in one scope reuse one
            // DefinitionFile. Throws when Revit has no file set.
            file ??= app.OpenSharedParameterFile()
                ?? throw new McpException(JsonRpcErrors.InvalidParams,
                    "No shared-parameter file is set in Revit; pass sharedParameterFile.", new JObject { ["kind"] = "SharedParameterFileNotSet" });
            // Group and name compare case-insensitively against the trimmed arguments. For
            // example, name Width found in groups A and B with no group given yields two hits and
            // the ambiguous error.
            var hits = file.Groups.Cast<DefinitionGroup>()
                .Where(g => string.IsNullOrWhiteSpace(group) || string.Equals(g.Name, group.Trim(), StringComparison.OrdinalIgnoreCase))
                .SelectMany(g => g.Definitions.Cast<Definition>())
                .OfType<ExternalDefinition>()
                .Where(d => string.Equals(d.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0];
            throw new McpException(JsonRpcErrors.InvalidParams,
                hits.Count == 0
                    ? $"The shared-parameter file has no parameter '{name}'{(string.IsNullOrWhiteSpace(group) ? "" : $" in group '{group}'")}."
                    : $"'{name}' is in {hits.Count} groups of the shared-parameter file; pass sharedParameterGroup.",
                new JObject { ["kind"] = hits.Count == 0 ? "SharedParameterNotFound" : "SharedParameterAmbiguous", ["sharedParameterFile"] = FilePath });
        }

        /// <summary>A shared definition as the tools report it.</summary>
        public static JObject DefinitionJson(DefinitionGroup group, ExternalDefinition def, bool inFamily) => new JObject
        {
            ["name"] = SafeDefName(def),
            ["guid"] = FieldEngine.SafeStr(() => def.GUID.ToString()),
            ["group"] = FieldEngine.SafeStr(() => (group ?? def.OwnerGroup)?.Name),
            ["parameterType"] = FieldEngine.SafeStr(() => McpTypeIds.Bare(def.GetDataType())),
            ["inFamily"] = inFamily,
        };

        public static string SafeDefName(ExternalDefinition def)
        {
            try { return def?.Name; } catch { return null; }
        }

        public void Dispose()
        {
            // Puts back the exact previous value, even an empty one, so the user's setting is as
            // it was before the call.
            if (switched) app.SharedParametersFilename = previous;
        }
    }
}
