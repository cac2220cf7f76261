using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Sets the VALUE of one family parameter — on one family type, or with applyToAllTypes true
/// on every type — or its FORMULA, in the family document answered by FamilyManagerCommon.Resolve.
///
/// value and formula are exclusive. A formula belongs to the parameter and so governs every
/// type; formula:null clears it. A read-only parameter, one driven by a formula and a stock
/// parameter the product owns refuse a value write. Each value write is read back, and a write
/// Revit silently ignored is reported as an error.
/// </summary>
static class SetFamilyParameterTool
{
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");
        var paramName = args.Value<string>("parameter");
        if (string.IsNullOrWhiteSpace(paramName))
            throw new McpException(-32602, "parameter is required.");
        // A present key holding JSON null still counts as given, so formula:null reaches the clear
        // path instead of failing the "neither" check.
        bool hasValue = args["value"] != null && args["value"]!.Type != JTokenType.Undefined;
        bool hasFormula = args["formula"] != null && args["formula"]!.Type != JTokenType.Undefined;
        if (!hasValue && !hasFormula)
            throw new McpException(-32602,
                "Provide `value` (the parameter's value: a number in the unit reads report it in, "
                + "or a value with its unit) or `formula` (the expression that drives it; pass null "
                + "to clear an existing formula). A parameter driven by a formula rejects a value "
                + "write — clear the formula first.");

        // value and formula together are refused.
        if (hasValue && hasFormula)
            throw new McpException(-32602,
                "Provide `value` OR `formula`, not both: a formula-driven parameter computes its value, "
                + "so setting both is contradictory. Clear the formula (formula:null) in one call, then set the value.");

        // A JSON null value is written as empty text; a float keeps its round-trip form.
        JToken? valueToken = args["value"];
        // Floats use the "R" form with the invariant culture so a value such as 0.1 is passed on
        // as "0.1", never rounded or written with a comma decimal separator. A JSON null becomes
        // empty text.
        string? value = !hasValue ? null
            : valueToken!.Type == JTokenType.Null
                ? ""
            : valueToken!.Type == JTokenType.Float
                ? ((double)valueToken).ToString("R", CultureInfo.InvariantCulture)
                : valueToken.ToString();
        JToken? formulaToken = args["formula"];
        // A null formula token stays null, and SetFormula passes null to Revit, which clears the
        // formula.
        string? formula = !hasFormula ? null
            : formulaToken!.Type == JTokenType.Null ? null
            : formulaToken.Value<string>();
        bool allTypes = args.Value<bool?>("applyToAllTypes") ?? false;

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
            FamilyManagerCommon.RequireWritable(famDoc);

            FamilyManager fm = famDoc.FamilyManager;
            FamilyParameter fp = FamilyManagerCommon.RequireParameter(famDoc, paramName);
            string label = FamilyManagerCommon.DefName(fp) ?? paramName;

            // A stock Revit parameter whose value the product owns is refused.
            if (ManagedParameters.TryGetNativeRule(fp, out var nativeRule))
                throw new McpException(-32010,
                    $"'{label}' is a stock Revit parameter whose value {McpServerHost.Product} owns — writing it "
                    + "here would not change the family. " + ManagedParameters.FamilyGuidanceFor(nativeRule, famDoc),
                    new JObject { ["kind"] = "ProductOwnedParameter" });

        // THE FORMULA OPERATION — a formula belongs to the parameter, so it governs every type.
        if (hasFormula)
        {
            if (allTypes)
                throw new McpException(-32602,
                    "applyToAllTypes does not apply to `formula`: a formula belongs to the PARAMETER, "
                    + "not to one family type, so setting it already governs every type. Drop applyToAllTypes.");

            bool canAssign = true;
            // If reading CanAssignFormula throws, the formula is still attempted and Revit's own
            // rejection is reported by SetFormula.
            try { canAssign = fp.CanAssignFormula; } catch { }
            // Clearing (formula null) is allowed even when CanAssignFormula is false, so an
            // existing formula can still be removed.
            if (!canAssign && formula != null)
                throw new McpException(-32003,
                    $"'{label}' cannot be driven by a formula (Revit reports CanAssignFormula=false — "
                    + "reporting parameters, shared parameters bound as instance-reporting, and some "
                    + "built-ins are excluded).",
                    new JObject { ["kind"] = "FormulaNotAssignable" });

            return SetFormula(uiapp, famDoc, fp, label, formula);
        }

        // THE VALUE OPERATION — a read-only parameter or one driven by a formula takes no direct value.
        if (((APIObject)fp).IsReadOnly)
            throw new McpException(-32602, $"Family parameter '{label}' is read-only.",
                new JObject { ["kind"] = "ReadOnly" });

        // This check runs before any transaction starts, so a parameter driven by a formula leaves
        // the document untouched.
        string? driving = FamilyManagerCommon.FormulaOf(fp);
        if (driving != null)
            throw new McpException(-32003,
                $"'{label}' is driven by the formula \"{driving}\", so its value cannot be set directly "
                + "(Revit ignores the write silently rather than refusing it). Clear the formula first — "
                + "edit_family op set_parameter with formula:null — then set the value.",
                new JObject { ["kind"] = "DeterminedByFormula", ["formula"] = driving });

        var types = new List<FamilyType>();
        if (allTypes)
        {
            // A familyType holding JSON null is treated as absent, so it may be sent together with
            // applyToAllTypes.
            if (args["familyType"] != null && args["familyType"]!.Type != JTokenType.Null)
                throw new McpException(-32602,
                    "familyType and applyToAllTypes:true contradict each other — one names a single "
                    + "type, the other writes every type. Pass one or the other.");
            types.AddRange(FamilyManagerCommon.TypeList(famDoc));
        }
        else
        {
            types.Add(FamilyManagerCommon.TargetType(famDoc, args, "familyType"));
        }
        // With applyToAllTypes on a family with no types, the list is empty and nothing would be
        // written, so an empty request is refused rather than reported as success.
        if (types.Count == 0)
            throw new McpException(-32003,
                $"'{famDoc.Title}' has no family types to set a value on. Add one with edit_family op create_type.",
                new JObject { ["kind"] = "NoFamilyTypes" });

        // Each target type is made current in turn, because FamilyManager.Set writes the current
        // type; the type that was current going in is restored afterwards. All writes run in one
        // transaction inside a transaction group that is rolled back on failure.
        using var scope = new McpWriteScope(uiapp, expectedTransactions: 1);
        using var group = new TransactionGroup(famDoc, "Set family parameter (MCP)");
        group.Start();
        try
        {
            var applied = new JArray();
            using (var t = new Transaction(famDoc, "Set family parameter (MCP)"))
            {
                t.Start();
                string? entryTypeName = null;
                // The entry type is remembered by name, not by reference. If reading it fails, the
                // name stays null and no restore is tried.
                try { entryTypeName = FamilyManagerCommon.NameOf(fm.CurrentType); } catch { }
                try
                {
                    foreach (var ft in types)
                    {
                        // FamilyManager.Set always writes the current type, so this assignment
                        // must come before SetTyped.
                        fm.CurrentType = ft;                 // make the target current
                        var before = FamilyManagerCommon.ValueJson(famDoc, fp, ft);
                        SetTyped(famDoc, fm, fp, label, value!);
                        // Regenerate comes before the read-back so that the after value reflects
                        // the write and not a stale cache.
                        famDoc.Regenerate();
                        var after = FamilyManagerCommon.ValueJson(famDoc, fp, ft);
                        after["familyType"] = FamilyManagerCommon.NameOf(ft);
                        // A write Revit accepted but did not apply is reported as an error.
                        VerifyLanded(famDoc, fp, label, value!, before, after);
                        applied.Add(after);
                    }
                }
                finally
                {
                    // The restore sits in finally so the entry type comes back even when a write
                    // or VerifyLanded throws. Its own errors are swallowed so they cannot mask the
                    // original exception.
                    if (!string.IsNullOrEmpty(entryTypeName))
                    {
                        try
                        {
                            var back = FamilyManagerCommon.TypeList(famDoc)
                                .FirstOrDefault(t2 => string.Equals(
                                    FamilyManagerCommon.NameOf(t2), entryTypeName, StringComparison.Ordinal));
                            if (back != null) fm.CurrentType = back;
                        }
                        catch { }
                    }
                }

                // The commit follows the restore, so switching the current type back is part of
                // the same transaction.
                scope.Commit(t, "Set family parameter (MCP)");
            }
            // Assimilate merges the group into one undo step. On any exception the group is rolled
            // back, which undoes every type's write together.
            group.Assimilate();

            var result = FamilyManagerCommon.Header(famDoc);
            result["parameter"] = label;
            result["storageType"] = fp.StorageType.ToString();
            result["requested"] = value;
            result["appliedToTypeCount"] = applied.Count;
            result["applied"] = applied;
            SetParameterTool.AddUnitApplied(result, famDoc, fp, value!);

            scope.AttachWarnings(result);
            return result;
        }
        catch (McpException) { try { group.RollBack(); } catch { } throw; }
        catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(-32000, $"Setting '{label}' failed: {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" }); }
        });
    }

    private static string? SafeFormula(FamilyParameter fp)
    {
        // An empty string stands for both "no formula" and "unreadable", so the result never holds
        // null.
        try { return fp.Formula ?? ""; } catch { return ""; }
    }

    // ── VALUE CONFIRMATION ────────────────────────────────────────────────────────────

    /// <summary>
    /// Refuses a value write whose read-back is neither the requested value nor different from
    /// the value before the write — Revit accepted the call but applied nothing. A read-back that
    /// moved, just not to exactly the requested value, is accepted, and so is a parameter with
    /// no readable value.
    /// </summary>
    private static void VerifyLanded(Document famDoc, FamilyParameter fp, string label,
        string requested, JObject before, JObject after)
    {
        JToken? actual = after["value"];
        // A parameter with no readable value cannot be confirmed, so the write is accepted as is.
        if (actual == null) return;       // nothing readable to confirm against

        if (Matches(famDoc, fp, requested, actual)) return;

        JToken? previous = before["value"];
        // The write fails only when the value is unchanged and also differs from the request.
        // Asking for a value that is already stored matches earlier, at the Matches check.
        if (!JToken.DeepEquals(previous, actual)) return;   // it moved, just not where asked

        throw new McpException(-32000,
            $"Revit accepted the write to '{label}' but its value did not change (still {actual}). The write was "
            + "silently ignored rather than refused, so nothing was applied. A formula on the parameter is the "
            + "usual cause — check `formula` from get_family_parameter; a reporting parameter or one driven by "
            + "geometry behaves the same way.",
            new JObject
            {
                ["kind"] = "WriteIgnored",
                ["parameter"] = label,
                ["requested"] = requested,
                ["unchangedValue"] = actual.DeepClone(),
            });
    }

    /// <summary>
    /// True when the read-back is the requested value — unit-aware for numbers, so a 0.5 ft
    /// write read back as 0.5000001 (unit rounding) still confirms. Integers (also yes/no and
    /// true/false) and strings must match exactly; other storage types, a request that does not
    /// parse as a number, and a comparison that fails are treated as confirmed.
    /// </summary>
    private static bool Matches(Document famDoc, FamilyParameter fp, string requested, JToken actual)
    {
        string raw = (requested ?? "").Trim();
        try
        {
            switch (fp.StorageType)
            {
                case StorageType.Double:
                    // A request given with its unit, such as "6 in", does not parse here and
                    // counts as confirmed. Only bare numbers are compared.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double want))
                        return true;
                    double have = actual.Value<double>();
                    // The tolerance is relative, with a floor of 1e-6. For want = 12, it is
                    // max(1e-6, 1.2e-5) = 1.2e-5.
                    double tol = Math.Max(1e-6, Math.Abs(want) * 1e-6);
                    try
                    {
                        var unit = McpUnits.For(famDoc, fp.Definition?.GetDataType());
                        if (unit != null)
                            tol = Math.Max(tol, 0.5 * Math.Pow(10, -unit.Decimals) + 1e-12);
                    }
                    catch { }
                    return Math.Abs(have - want) <= tol;

                case StorageType.Integer:
                    bool isTrue = raw.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    bool isFalse = raw.Equals("false", StringComparison.OrdinalIgnoreCase)
                        || raw.Equals("no", StringComparison.OrdinalIgnoreCase);
                    int iWant;
                    if (isTrue) iWant = 1;
                    else if (isFalse) iWant = 0;
                    else if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out iWant))
                        return true;
                    // Yes/No values compare as 1 or 0, so "yes" matches a read-back of 1.
                    return actual.Value<int>() == iWant;

                case StorageType.String:
                    // The read-back must equal the trimmed request exactly, with case-sensitive
                    // ordinal comparison. A null read-back counts as empty text.
                    return string.Equals(actual.Value<string>() ?? "", raw, StringComparison.Ordinal);

                default:
                    return true;
            }
        }
        catch { return true; }   // unexpected comparison shape — do not convert a landed write into an error
    }

    /// <summary>
    /// The FORMULA operation: SetFormula runs in the same shape as a value write — a
    /// TransactionGroup, a Regenerate inside the transaction, and a write scope. Returns the
    /// formula as Revit stores it together with the value it gives on each family type.
    /// </summary>
    private static JObject SetFormula(UIApplication uiapp, Document famDoc, FamilyParameter fp, string label,
        string? formula)
    {
        using var scope = new McpWriteScope(uiapp, expectedTransactions: 1);
        using var group = new TransactionGroup(famDoc, "Set family parameter formula (MCP)");
        group.Start();
        try
        {
            using (var t = new Transaction(famDoc, "Set family parameter formula (MCP)"))
            {
                t.Start();
                // Blank or whitespace text is sent as null, so formula:"" clears the formula the
                // same way formula:null does.
                famDoc.FamilyManager.SetFormula(fp, string.IsNullOrWhiteSpace(formula) ? null : formula);
                famDoc.Regenerate();
                scope.Commit(t, "Set family parameter formula (MCP)");
            }
            group.Assimilate();
        }
        catch (McpException) { try { group.RollBack(); } catch { } throw; }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException ioe)
        {
            try { group.RollBack(); } catch { }
            // Revit's InvalidOperationException is reported as bad input (-32602), not as an API
            // failure.
            throw new McpException(-32602,
                $"Revit rejected the formula for '{label}': {ioe.Message} (a formula must be valid for the "
                + "parameter's type, reference only parameters of this family, and must not form a cycle).",
                new JObject { ["kind"] = "FormulaInvalid" });
        }
        catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(-32000, $"Setting the formula for '{label}' failed: {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" }); }

        // The result is built after the group is committed. Values are read for every type because
        // the formula applies to all of them.
        var result = FamilyManagerCommon.Header(famDoc);
        result["parameter"] = label;
        result["formula"] = SafeFormula(fp);
        result["formulaCleared"] = string.IsNullOrWhiteSpace(formula);
        var types = new JArray();
        foreach (var ft in FamilyManagerCommon.TypeList(famDoc))
        {
            var vj = FamilyManagerCommon.ValueJson(famDoc, fp, ft);
            vj["familyType"] = FamilyManagerCommon.NameOf(ft);
            types.Add(vj);
        }
        result["valuesByType"] = types;
        scope.AttachWarnings(result);
        return result;
    }

    /// <summary>Applies the value with the setter its StorageType requires.</summary>
    private static void SetTyped(Document famDoc, FamilyManager fm, FamilyParameter fp, string label, string value)
    {
        switch (fp.StorageType)
        {
            case StorageType.String:
                // Empty text from a JSON null writes an empty string.
                fm.Set(fp, value ?? "");
                break;

            case StorageType.Integer:
                string v = (value ?? "").Trim();
                bool isTrue = v.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
                bool isFalse = v.Equals("false", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("no", StringComparison.OrdinalIgnoreCase);
                // true/yes and false/no become 1 and 0 before any integer parse. Any other text
                // that is not an integer is refused before writing.
                if (isTrue) fm.Set(fp, 1);
                else if (isFalse) fm.Set(fp, 0);
                else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv)) fm.Set(fp, iv);
                else throw new McpException(-32602,
                        $"'{value}' is not an integer for '{label}'. Yes/No parameters also accept true/false.",
                        new JObject { ["kind"] = "ParameterValueInvalid" });
                break;

            case StorageType.Double:
                double d;
                // The parse error is re-thrown with a hint about the unit, and it keeps the
                // ParameterValueInvalid kind.
                try { d = SetParameterTool.ParseDouble(famDoc, fp.Definition, value, label); }
                catch (McpException ex) { throw new McpException(-32602, ex.Message + " get_family_parameter reports the unit each value is read and written in.", new JObject { ["kind"] = "ParameterValueInvalid" }); }
                fm.Set(fp, d);
                break;

            case StorageType.ElementId:
                fm.Set(fp, FamilyManagerCommon.ResolveElementIdValue(famDoc, fp, value));
                break;

            default:
                throw new McpException(-32602, $"'{label}' has no settable storage type.", new JObject { ["kind"] = "NotSettable" });
        }
    }
}
