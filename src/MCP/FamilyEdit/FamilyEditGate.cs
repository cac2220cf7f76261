using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>
    /// The gate every family edit of the add-in's fields passes (set_family_type, the family's
    /// riser graphics and load table), and the field engine options those fields are described and
    /// written with.
    /// </summary>
    internal static class FamilyEditGate
    {
        public static readonly FieldEngineOptions Options = new()
        {
            TargetNoun = "family type",
            DescribeToolName = "describe_family_type",
            IdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "familyDocument", "ownerFamilyName", "familyType", "familyTypes" },
        };

        /// <summary>Refuses a document that is not an editable fire-alarm family of the add-in, and every family without a licence.</summary>
        public static void GateCommon(Document famDoc)
        {
            if (famDoc == null || !famDoc.IsFamilyDocument)
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{famDoc?.Title}' is not a family document.",
                    new JObject { ["kind"] = "NotAFamilyDocument" });
            // The family editor's Family Edit checks the licence silently; here the agent is told.
            if (!DMLicense.CheckJustLicense(showMessage: false, null, Main.releaseDate))
                throw new McpException(JsonRpcErrors.LicenseRequired,
                    $"A {McpServerHost.Product} license is needed to read or edit a family's {McpServerHost.Product} fields, and none in force on this computer covers this version. Tell the user to activate one (Help > Update License).",
                    new JObject { ["kind"] = "LicenseRequired" });
            if (famDoc.IsReadOnly)
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{famDoc.Title}' is read-only; it can't be changed.",
                    new JObject { ["kind"] = "DocumentReadOnly" });
            if (!ElectricalSchemas.CheckIfIsFireBIMFamily(famDoc))
                throw new McpException(JsonRpcErrors.InvalidParams,
                    $"'{famDoc.Title}' is not a {McpServerHost.Product} fire-alarm family (a device or panel family of its categories), so it has no {McpServerHost.Product} fields.",
                    new JObject { ["kind"] = "NotAFireFamily" });
        }
    }
}
