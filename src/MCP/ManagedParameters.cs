using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Parameters the add-in manages, which a raw parameter write (set_parameter, edit_family op
    /// set_parameter) must not change: the shared parameters the add-in writes as its output, the
    /// panel parameters its panel editor drives, and the stock Revit parameters whose value it owns.
    /// </summary>
    internal static class ManagedParameters
    {
        /// <summary>A stock Revit parameter the add-in owns, and the field that sets it instead.</summary>
        internal sealed class NativeParameterRule
        {
            public BuiltInParameter Parameter { get; set; }
            /// <summary>The describe/set tool pair of the field, in a project.</summary>
            public string DescribeTool { get; set; }
            public string SetTool { get; set; }
            public string Field { get; set; }
            /// <summary>The set_family_type field for the same value in a family, or null.</summary>
            public string FamilyField { get; set; }
        }

        // The panel parameters the panel editor (set_fire_panel) drives, by the field that sets them.
        private static readonly Dictionary<BuiltInParameter, string> panelFieldsByBip = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.RBS_ELEC_PANEL_NAME] = "deviceName",
            [BuiltInParameter.ELEM_TYPE_PARAM] = "familyType",
            [BuiltInParameter.SYMBOL_ID_PARAM] = "familyType",
            [BuiltInParameter.RBS_ELEC_MOUNTING] = "mounting",
            [BuiltInParameter.RBS_ELEC_ENCLOSURE] = "enclosure",
        };

        private static readonly Dictionary<Guid, string> panelFieldsByGuid = new Dictionary<Guid, string>
        {
            [DMP.SYVAREN_Revit_Mounting] = "mounting",
            [DMP.SYVAREN_Revit_Enclosure] = "enclosure",
        };

        private static readonly NativeParameterRule[] nativeRules =
        {
            new NativeParameterRule { Parameter = BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM, DescribeTool = "describe_circuit", SetTool = "set_circuit", Field = "circuitLength" },
        };

        /// <summary>One of the add-in's shared parameters, which its calculation writes.</summary>
        public static bool IsManagedOutput(Parameter p)
        {
            Guid guid;
            try { if (p == null || !p.IsShared) return false; guid = p.GUID; }
            catch { return false; }
            return DMP.all_Guid_List.Contains(guid) && !panelFieldsByGuid.ContainsKey(guid);
        }

        /// <summary>A panel parameter the panel editor drives, with the set_fire_panel field for it.</summary>
        public static bool TryGetSetPanelField(Parameter p, out string field)
        {
            field = null;
            if (p == null) return false;
            try
            {
                if (p.IsShared) return panelFieldsByGuid.TryGetValue(p.GUID, out field);
                return p.Definition is InternalDefinition d && panelFieldsByBip.TryGetValue(d.BuiltInParameter, out field);
            }
            catch { return false; }
        }

        /// <summary>A stock Revit parameter whose value the add-in owns.</summary>
        public static bool TryGetNativeRule(Parameter p, out NativeParameterRule rule)
            => TryGetNativeRule(p?.Definition, out rule);

        /// <summary>The same, for a family's parameter.</summary>
        public static bool TryGetNativeRule(FamilyParameter fp, out NativeParameterRule rule)
            => TryGetNativeRule(fp?.Definition, out rule);

        private static bool TryGetNativeRule(Definition definition, out NativeParameterRule rule)
        {
            rule = definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
                ? nativeRules.FirstOrDefault(r => r.Parameter == d.BuiltInParameter) : null;
            return rule != null;
        }

        /// <summary>Where the value is set instead, in a project.</summary>
        public static string GuidanceFor(NativeParameterRule rule, Document doc)
            => $"Set it with {rule.SetTool} field '{rule.Field}' ({rule.DescribeTool} shows it){(DocumentTarget.IsDmProject(doc) ? "" : " once the project is set up for " + McpServerHost.Product)}.";

        /// <summary>Where the value is set instead, in a family.</summary>
        public static string FamilyGuidanceFor(NativeParameterRule rule, Document famDoc)
            => rule.FamilyField != null
                ? $"Set it with set_family_type field '{rule.FamilyField}' (describe_family_type shows it)."
                : $"{McpServerHost.Product} sets it in the project ({rule.SetTool} field '{rule.Field}'), not in the family '{famDoc?.Title}'.";
    }
}
