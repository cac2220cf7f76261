/*
 * Shared helpers for tools that read and edit a family document through its FamilyManager: they
 * resolve the document, its types, parameters, groups and specs by name, and report parameters and
 * per-type values as JSON. Parameter lookups try an exact name first, then a case-insensitive one,
 * and refusals carry a kind and, where useful, the valid choices. Many Revit reads are wrapped in
 * Safe, SafeLabel or FieldEngine.SafeStr, so a property that throws becomes null or a default in
 * the reply instead of failing the call. RequireWritable refuses read-only documents, and
 * WithIntercepted adds a write scope's caught messages to error data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// What the family-document tools (describe_family_type, set_family_type, edit_family) share:
    /// the family document, its types and parameters by name, and how a parameter and its value
    /// per type are reported.
    /// </summary>
    internal static class FamilyManagerCommon
    {
        /// <summary>The family document the call acts on (familyDocument, or the active family).</summary>
        public static Document Resolve(UIApplication uiapp, JObject args) => DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");

        public static void RequireWritable(Document famDoc)
        {
            // A read-only family document is refused before any change is attempted, with kind
            // DocumentReadOnly.
            if (famDoc.IsReadOnly)
                throw new McpException(JsonRpcErrors.InvalidParams, $"'{famDoc.Title}' is read-only; it can't be changed.",
                    new JObject { ["kind"] = "DocumentReadOnly" });
        }

        /// <summary>The document identity every family reply starts with.</summary>
        public static JObject Header(Document famDoc) => new JObject
        {
            ["familyDocument"] = famDoc.Title,
            ["ownerFamilyName"] = FieldEngine.SafeStr(() => DocumentTarget.FamilyNameOf(famDoc)),
            ["familyCategory"] = FieldEngine.SafeStr(() => famDoc.OwnerFamily?.FamilyCategory?.Name),
        };

        /// <summary>A type's name; a family without named types has one unnamed type.</summary>
        public static string NameOf(FamilyType type) => type?.Name?.Trim() ?? "";

        /// <summary>
        /// Null entries in the type set are dropped, so NameOf and name matching never see a null
        /// type.
        /// </summary>
        public static IEnumerable<FamilyType> TypeList(Document famDoc) => famDoc.FamilyManager.Types.Cast<FamilyType>().Where(t => t != null);

        public static JToken TypesJson(Document famDoc) => new JArray(TypeList(famDoc).Select(NameOf).ToArray());

        /// <summary>The type args[key] names (any case), or the current type when absent.</summary>
        public static FamilyType TargetType(Document famDoc, JObject args, string key)
        {
            string name = args?.Value<string>(key)?.Trim();
            FamilyManager fm = famDoc.FamilyManager;
            // With no name given, the current type is used, then the first type in the set; only a
            // family with no types at all is refused.
            if (string.IsNullOrEmpty(name))
                return fm.CurrentType ?? TypeList(famDoc).FirstOrDefault()
                    ?? throw new McpException(JsonRpcErrors.InvalidParams, $"'{famDoc.Title}' has no family types.", new JObject { ["kind"] = "NoFamilyTypes" });
            // Names compare trimmed and in any case, and the refusal lists every type name so the
            // caller can pick one.
            return TypeList(famDoc).FirstOrDefault(t => string.Equals(NameOf(t), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new McpException(JsonRpcErrors.InvalidParams, $"{key} '{name}': '{famDoc.Title}' has no type of that name.",
                    new JObject { ["kind"] = "FamilyTypeNotFound", ["availableFamilyTypes"] = TypesJson(famDoc) });
        }

        public static FamilyParameter FindParameter(Document famDoc, string name)
        {
            var all = famDoc.FamilyManager.GetParameters();
            // An exact match wins over a case-insensitive one, so when two parameters differ only
            // in case, the exact spelling picks its own; only the fallback trims the name.
            return all.FirstOrDefault(p => DefName(p) == name)
                ?? all.FirstOrDefault(p => string.Equals(DefName(p), name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns FindParameter's null into a refusal that names the document and the parameter.
        /// </summary>
        public static FamilyParameter RequireParameter(Document famDoc, string name)
            => FindParameter(famDoc, name)
               ?? throw new McpException(JsonRpcErrors.InvalidParams, $"'{famDoc.Title}' has no parameter named '{name}'.",
                   new JObject { ["kind"] = "FamilyParameterNotFound" });

        public static string DefName(FamilyParameter fp)
        {
            // A definition that can't be read gives null instead of throwing, so sorting and
            // matching by name carry on.
            try { return fp?.Definition?.Name; } catch { return null; }
        }

        public static string FormulaOf(FamilyParameter fp)
        {
            // An empty formula is reported as null, so the reply shows no formula rather than an
            // empty string.
            try { return string.IsNullOrEmpty(fp?.Formula) ? null : fp.Formula; } catch { return null; }
        }

        /// <summary>A parameter group by its label or name (any case); General when none is given.</summary>
        public static ForgeTypeId ResolveGroup(string groupName, FamilyManager fm)
        {
            if (string.IsNullOrWhiteSpace(groupName)) return GroupTypeId.General;
            string g = groupName.Trim();
            var groups = ParameterUtils.GetAllBuiltInGroups();
            // The label Revit shows is tried before the last segment of the group's id, so both
            // forms are accepted, and a label that throws counts as no match.
            ForgeTypeId hit = groups.FirstOrDefault(id => string.Equals(SafeLabel(() => LabelUtils.GetLabelForGroup(id)), g, StringComparison.OrdinalIgnoreCase))
                ?? groups.FirstOrDefault(id => string.Equals(LastSegment(id), g, StringComparison.OrdinalIgnoreCase));
            return hit ?? throw new McpException(JsonRpcErrors.InvalidParams,
                $"'{groupName}' is not a parameter group. Groups: {string.Join(", ", groups.Select(id => SafeLabel(() => LabelUtils.GetLabelForGroup(id))).Where(s => s != null))}.",
                new JObject { ["kind"] = "CannotResolveGroup" });
        }

        /// <summary>A parameter type (spec) by its label or name (Length, YesNo, Text, ...).</summary>
        public static ForgeTypeId ResolveSpec(string specName)
        {
            // Spaces and slashes are stripped from the input and from each label, so "Yes/No",
            // "Yes No" and "YesNo" all become "YesNo"; the id's last segment is tried before the
            // label.
            string s = specName.Trim().Replace(" ", "").Replace("/", "");
            var specs = SpecUtils.GetAllSpecs();
            ForgeTypeId hit = specs.FirstOrDefault(id => string.Equals(LastSegment(id), s, StringComparison.OrdinalIgnoreCase))
                ?? specs.FirstOrDefault(id => string.Equals((SafeLabel(() => LabelUtils.GetLabelForSpec(id)) ?? "").Replace(" ", "").Replace("/", ""), s, StringComparison.OrdinalIgnoreCase));
            return hit ?? throw new McpException(JsonRpcErrors.InvalidParams,
                $"'{specName}' is not a parameter type (e.g. Length, YesNo, Text, Integer, Number, Angle, Material).",
                new JObject { ["kind"] = "ParameterTypeInvalid" });
        }

        /// <summary>A parameter: its name, kind, type, group, formula, and with includeValues its value on the type.</summary>
        public static JObject ParameterJson(Document famDoc, FamilyParameter fp, FamilyType type, bool includeValues)
        {
            // Each field that reads the definition is guarded, so a parameter whose type or group
            // can't be read still reports its name and flags.
            var o = new JObject
            {
                ["name"] = DefName(fp),
                ["isInstance"] = fp.IsInstance,
                ["isShared"] = fp.IsShared,
                ["storageType"] = fp.StorageType.ToString(),
                ["parameterType"] = FieldEngine.SafeStr(() => McpTypeIds.Bare(fp.Definition.GetDataType())),
                ["group"] = FieldEngine.SafeStr(() => LastSegment(fp.Definition.GetGroupTypeId())),
                ["formula"] = FormulaOf(fp),
                ["isReadOnly"] = Safe(() => fp.IsReadOnly),
            };
            // The GUID is added only for shared parameters.
            if (fp.IsShared) o["guid"] = FieldEngine.SafeStr(() => fp.GUID.ToString());
            // Values need both includeValues and a type; without a type the row describes only the
            // parameter.
            if (includeValues && type != null) o["value"] = ValueJson(famDoc, fp, type);
            return o;
        }

        /// <summary>The parameter's value on one type: the value (doubles in the document's display unit) and Revit's text for it.</summary>
        public static JObject ValueJson(Document famDoc, FamilyParameter fp, FamilyType type)
        {
            var o = new JObject();
            bool has = Safe(() => type.HasValue(fp));
            o["hasValue"] = has;
            // A failed HasValue counts as no value, and the early return means no valueString is
            // written.
            if (!has) { o["value"] = JValue.CreateNull(); return o; }
            switch (fp.StorageType)
            {
                case StorageType.String: o["value"] = type.AsString(fp); break;
                case StorageType.Integer:
                    int? i = type.AsInteger(fp);
                    // Yes/No parameters report true or false instead of 1 or 0; other integers
                    // stay numbers.
                    o["value"] = i.HasValue && ProjectSettingsShared.IsYesNo(fp.Definition) ? (JToken)(i.Value != 0) : i;
                    break;
                case StorageType.Double:
                    double? d = type.AsDouble(fp);
                    var unit = Safe(() => McpUnits.For(famDoc, fp.Definition.GetDataType()));
                    // Doubles go out in the document's display unit, rounded to six decimals, with
                    // its symbol; with no measurable unit, the internal value goes out unchanged
                    // and no unit key is written.
                    o["value"] = d.HasValue && unit != null ? Math.Round(UnitUtils.ConvertFromInternalUnits(d.Value, unit.UnitTypeId), 6) : d;
                    if (unit != null) o["unit"] = unit.Symbol;
                    break;
                case StorageType.ElementId:
                    ElementId id = type.AsElementId(fp);
                    // An unset or invalid id is null; elementName is looked up on its own and is
                    // null when the id names no element.
                    o["value"] = id == null || id == ElementId.InvalidElementId ? JValue.CreateNull() : (JToken)id.Value;
                    o["elementName"] = FieldEngine.SafeStr(() => famDoc.GetElement(id)?.Name);
                    break;
            }
            // Revit's own formatted text for the value, or null when formatting throws.
            o["valueString"] = FieldEngine.SafeStr(() => type.AsValueString(fp));
            return o;
        }

        /// <summary>The elements a Family Type parameter can take (id and name), or null for other parameters.</summary>
        public static JArray OptionsJson(Document famDoc, FamilyParameter fp)
        {
            // Only ElementId parameters have options, and null also comes back when Revit won't
            // list them.
            if (fp.StorageType != StorageType.ElementId) return null;
            var values = Safe(() => famDoc.FamilyManager.GetFamilyTypeParameterValues(fp));
            if (values == null) return null;
            return new JArray(values.Select(id => new JObject { ["id"] = id.Value, ["name"] = FieldEngine.SafeStr(() => famDoc.GetElement(id)?.Name) }));
        }

        /// <summary>An ElementId value: a numeric id, or the name of one of the parameter's options.</summary>
        public static ElementId ResolveElementIdValue(Document famDoc, FamilyParameter fp, string value)
        {
            string v = (value ?? "").Trim();
            // Numeric text is used as an id as given; any other text is matched by name against
            // the parameter's options.
            if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) return new ElementId(id);
            var options = Safe(() => famDoc.FamilyManager.GetFamilyTypeParameterValues(fp)) ?? (ICollection<ElementId>)new List<ElementId>();
            var named = options.Where(o => string.Equals(famDoc.GetElement(o)?.Name, v, StringComparison.OrdinalIgnoreCase)).ToList();
            // Exactly one name match is needed, because options can share a name; otherwise the
            // refusal asks for the id and lists all options.
            if (named.Count == 1) return named[0];
            throw new McpException(JsonRpcErrors.InvalidParams,
                named.Count > 1 ? $"'{value}' names {named.Count} options of '{DefName(fp)}'; pass the element id." : $"'{value}' is not an option of '{DefName(fp)}'.",
                new JObject { ["kind"] = "ParameterValueInvalid", ["options"] = OptionsJson(famDoc, fp) });
        }

        /// <summary>The error data with the messages Revit raised in the scope, when there are some.</summary>
        public static JObject WithIntercepted(McpWriteScope scope, JObject data)
        {
            // The intercepted key is added only when the scope caught messages, so data from a
            // scope that caught none is returned unchanged.
            if (scope != null && scope.InterceptedMessages.Count > 0) data["intercepted"] = new JArray(scope.InterceptedMessages);
            return data;
        }

        private static string LastSegment(ForgeTypeId id)
        {
            string bare = McpTypeIds.Bare(id) ?? "";
            int colon = bare.LastIndexOf(':');
            // Returns the text after the last colon of the bare id, or the whole id when it has no
            // colon; e.g. "x:y:z" gives "z", and a null bare id gives "".
            return colon >= 0 ? bare.Substring(colon + 1) : bare;
        }

        private static string SafeLabel(Func<string> get)
        {
            // Any exception from the label lookup becomes null, which the callers treat as no
            // match or leave out of the list.
            try { return get(); } catch { return null; }
        }

        private static T Safe<T>(Func<T> get)
        {
            // Any exception becomes the type's default, so isReadOnly reports false and HasValue
            // counts as no value when the read throws.
            try { return get(); } catch { return default; }
        }
    }
}
