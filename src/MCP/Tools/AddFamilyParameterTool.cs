using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Cuts one family parameter into the family open for editing. Exactly ONE definition form
/// per call — each kind maps to exactly one Revit creation API:
///   parameterType        → FamilyManager.AddParameter(name, groupTypeId, specTypeId, isInstance) —
///                           a FAMILY-LOCAL parameter. parameterType names a PARAMETER TYPE
///                           (Length, YesNo, Text, Integer, Number, Angle, Material, …), not
///                           a unit. name is REQUIRED.
///   familyTypeCategory   → FamilyManager.AddParameter(name, groupTypeId, category,
///                           isInstance): a "Family Type" parameter DEFINED BY CATEGORY,
///                           selecting a nested family of that category. A failure of this
///                           overload is reported as the parameter kind being unavailable.
///   sharedParameterName  → loads an EXISTING SHARED parameter out of the shared-parameter
///                           file, by name, optionally within sharedParameterGroup and from
///                           sharedParameterFile. name does not apply: the parameter keeps
///                           the name and GUID it has in the file.
///
/// NEW PARAMETER, NO VALUE YET. A fresh parameter has no value on any type: valuing it is
/// edit_family op set_parameter.
///
/// GUARDS. A name already used in the family is refused. A shared parameter already in the
/// family returns alreadyPresent without changes.
/// </summary>
static class AddFamilyParameterTool
{
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");

        string? name = args.Value<string>("name");
        string? specName = args.Value<string>("parameterType");
        string? categoryName = args.Value<string>("familyTypeCategory");
        string? sharedName = args.Value<string>("sharedParameterName");
        string? sharedGroup = args.Value<string>("sharedParameterGroup");
        string? sharedFile = args.Value<string>("sharedParameterFile");
        bool hasSpec = !string.IsNullOrWhiteSpace(specName);
        bool hasCategory = !string.IsNullOrWhiteSpace(categoryName);
        bool hasShared = !string.IsNullOrWhiteSpace(sharedName);
        // Blank strings do not count as a given kind, so a parameterType of only whitespace
        // together with a sharedParameterName counts as one kind.
        int kinds = (hasSpec ? 1 : 0) + (hasCategory ? 1 : 0) + (hasShared ? 1 : 0);
        if (kinds != 1)
            throw new McpException(-32602,
                "Provide exactly ONE of: parameterType (a Revit parameter type such as 'Length', 'Text', 'Yes/No' — "
                + "creates a family-LOCAL parameter), sharedParameterName (loads an existing SHARED parameter out of "
                + "the shared-parameter file), or familyTypeCategory (a BuiltInCategory name, for a \"Family Type\" "
                + "parameter selecting a nested family).");

        if (hasShared)
        {
            // For shared parameters, the name comes from the definition file, so a given name is
            // refused rather than ignored.
            if (!string.IsNullOrWhiteSpace(name))
                throw new McpException(-32602,
                    "name does not apply when loading a SHARED parameter: it keeps the name and GUID it has in "
                    + "the shared-parameter file, and renaming it there is not possible from here. Drop `name` — "
                    + "or use parameterType to create a family-local parameter called that instead.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(-32602, "name is required (the new parameter's name).");
            // The trimmed name is what gets checked for duplicates and what gets created, so a
            // name with padding matches an existing parameter.
            name = name!.Trim();
            if (!string.IsNullOrWhiteSpace(sharedGroup) || !string.IsNullOrWhiteSpace(sharedFile))
                throw new McpException(-32602,
                    "sharedParameterGroup / sharedParameterFile apply only when loading a SHARED parameter. Pass "
                    + "sharedParameterName to do that, or drop them.");
        }

        string? groupName = args.Value<string>("group");
        bool isInstance = args.Value<bool?>("isInstance") ?? false;

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document famDoc = FamilyManagerCommon.Resolve(uiapp, args);
            FamilyManagerCommon.RequireWritable(famDoc);
            FamilyManager fm = famDoc.FamilyManager;

            // The shared path skips the name-duplicate check. Its presence test is by definition,
            // inside AddShared.
            if (hasShared)
                return AddShared(uiapp, famDoc, fm, sharedName!, sharedGroup, sharedFile,
                                 groupName, isInstance);

            if (FamilyManagerCommon.FindParameter(famDoc, name!) != null)
                throw new McpException(-32602,
                    $"'{famDoc.Title}' already has a parameter named '{name}'.",
                    new JObject { ["kind"] = "FamilyParameterExists" });

            ForgeTypeId groupId = FamilyManagerCommon.ResolveGroup(groupName, fm);

            ForgeTypeId? specTypeId = hasSpec ? FamilyManagerCommon.ResolveSpec(specName!) : null;

            Category? cat = null;
            BuiltInCategory bic = BuiltInCategory.INVALID;
            if (hasCategory)
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric strings. INVALID
                // is refused explicitly.
                if (!System.Enum.TryParse(categoryName!.Trim(), out bic) || bic == BuiltInCategory.INVALID)
                    throw new McpException(-32602,
                        $"'{categoryName}' is not a BuiltInCategory enum name (e.g. OST_LightingFixtures, OST_ElectricalFixtures).",
                        new JObject { ["kind"] = "CategoryInvalid" });
                // If the category indexer throws, cat stays null and the call is refused with
                // CategoryInvalid.
                try { cat = famDoc.Settings.Categories[bic]; } catch { }
                if (cat == null)
                    throw new McpException(-32602,
                        $"Revit has no category '{categoryName}' in this document.",
                        new JObject { ["kind"] = "CategoryInvalid" });
            }

            using var scope = new McpWriteScope(uiapp, expectedTransactions: 1);
            FamilyParameter? fp;
            try
            {
                using var t = new Transaction(famDoc, "Add family parameter (MCP)");
                t.Start();
                // Exactly one of hasSpec and hasCategory is true on this path, so when hasSpec is
                // false, cat is known to be non-null.
                fp = hasSpec
                    ? fm.AddParameter(name!, groupId, specTypeId!, isInstance)
                    : fm.AddParameter(name!, groupId, cat!, isInstance);
                scope.Commit(t, "Add family parameter (MCP)");
                // The commit comes before the null check. A null return therefore still leaves the
                // committed transaction in place.
                if (fp == null)
                    throw new McpException(-32000, $"Revit returned no parameter for '{name}'.",
                        new JObject { ["kind"] = "RevitReturnedNothing" });
            }
            catch (McpException) { throw; }
            catch (Autodesk.Revit.Exceptions.ArgumentException aex)
            {
                // ArgumentException from Revit is reported as bad input (-32602), whatever the
                // definition form. The category-specific handling below applies only to other
                // exceptions.
                throw new McpException(-32602,
                    $"Revit rejected the new parameter '{name}': {aex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope,
                        new JObject { ["kind"] = "ParameterRejected" }));
            }
            catch (System.Exception ex)
            {
                // A failure of the category overload is reported as the "Family Type"
                // parameter being unavailable rather than as a problem with the arguments.
                if (hasCategory)
                    throw new McpException(-32003,
                        $"Revit refused to create the \"Family Type\" parameter '{name}' bound to {categoryName}: "
                        + $"{ex.Message}. This overload was rejected on every family and category tested "
                        + "(Revit 2026), while ordinary parameters (parameterType) create normally — so treat it "
                        + "as not currently available rather than as a problem with your arguments. Add the "
                        + "Family Type parameter in Revit's Family Types dialog; once it exists, "
                        + "get_family_parameter and edit_family op set_parameter read and write it (including by "
                        + "nested-family type name). Nothing was created.",
                        FamilyManagerCommon.WithIntercepted(scope, new JObject
                        {
                            ["kind"] = "FamilyTypeParameterUnsupported",
                            ["familyTypeCategory"] = categoryName,
                            ["revitMessage"] = ex.Message,
                        }));
                // Parameters made by type (parameterType) that fail with anything other than
                // ArgumentException end up here.
                throw new McpException(-32000, $"Could not add parameter '{name}': {ex.Message}",
                    FamilyManagerCommon.WithIntercepted(scope, new JObject { ["kind"] = "RevitApiFailed" }));
            }

            FamilyType? current = null;
            // If reading the current type fails, current stays null and ParameterJson is called
            // without a type.
            try { current = fm.CurrentType; } catch { }

            var result = FamilyManagerCommon.Header(famDoc);
            result["created"] = true;
            result["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, fp!, current, includeValues: true);
            var opts = FamilyManagerCommon.OptionsJson(famDoc, fp!);
            if (opts != null) result["elementOptions"] = opts;
            result["note"] = "A new parameter has no value on any type yet — set one with edit_family op set_parameter "
                + "(or give it a formula). It reaches a project only via manage_families op load_into_project.";
            scope.AttachWarnings(result);
            return result;
        });
    }

    /// <summary>
    /// Loads an existing shared parameter out of a shared-parameter file into the open
    /// family. A shared parameter already in the family is reported rather than re-added.
    /// </summary>
    private static JObject AddShared(UIApplication uiapp, Document famDoc, FamilyManager fm,
        string sharedName, string? sharedGroup, string? sharedFile, string? groupName, bool isInstance)
    {
        // The shared-parameter file scope covers the whole phase.
        using var sharedScope = new SharedParameterFileScope(uiapp.Application, sharedFile);
        // Lookup happens while the scope is alive, and that scope also covers the add below, so
        // the chosen file stays in force until AddShared returns.
        ExternalDefinition def = sharedScope.RequireDefinition(sharedName, sharedGroup);

        // A shared parameter already in the family is reported, never re-added.
        ForgeTypeId groupId = FamilyManagerCommon.ResolveGroup(groupName, fm);   // resolved before the presence check
        FamilyParameter? existing = null;
        // If the lookup throws, existing stays null and an add is attempted. A real duplicate
        // would then surface as SharedParameterLoadFailed.
        try { existing = fm.get_Parameter(def); } catch { }
        if (existing != null)
        {
            FamilyType? here = null;
            try { here = fm.CurrentType; } catch { }
            var already = FamilyManagerCommon.Header(famDoc);
            already["created"] = false;
            already["alreadyPresent"] = true;
            already["sharedParameterFile"] = sharedScope.FilePath;
            already["sharedParameter"] = SharedParameterFileScope.DefinitionJson(null, def, inFamily: true);
            already["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, existing, here, includeValues: true);
            // This returns without opening a write scope or a transaction, so an already-present
            // parameter leaves the document unchanged.
            return already;
        }

        using var scope = new McpWriteScope(uiapp, expectedTransactions: 1);
        FamilyParameter? fp;
        try
        {
            using var t = new Transaction(famDoc, "Add shared parameter (MCP)");
            t.Start();
            // The definition's name and GUID are used as they are, which is why name is refused
            // for shared parameters.
            fp = fm.AddParameter(def, groupId, isInstance);
            scope.Commit(t, "Add shared parameter (MCP)");
            if (fp == null)
                throw new McpException(-32000, $"Revit returned no parameter when loading shared parameter '{SharedParameterFileScope.SafeDefName(def)}'.",
                    new JObject { ["kind"] = "RevitReturnedNothing" });
        }
        catch (McpException) { throw; }
        catch (System.Exception ex)
        {
            throw new McpException(-32000,
                $"Could not load shared parameter '{SharedParameterFileScope.SafeDefName(def)}' into " +
                $"'{famDoc.Title}': {ex.Message}",
                FamilyManagerCommon.WithIntercepted(scope,
                    new JObject { ["kind"] = "SharedParameterLoadFailed",
                        ["sharedParameterFile"] = sharedScope.FilePath }));
        }

        FamilyType? current = null;
        try { current = fm.CurrentType; } catch { }

        var result = FamilyManagerCommon.Header(famDoc);
        result["created"] = true;
        result["sharedParameterFile"] = sharedScope.FilePath;
        result["sharedParameter"] = SharedParameterFileScope.DefinitionJson(null, def, inFamily: true);
        result["parameter"] = FamilyManagerCommon.ParameterJson(famDoc, fp!, current, includeValues: true);
        result["note"] = "The shared parameter now exists in the FAMILY with no value on any type — set one with "
            + "edit_family op set_parameter. It reaches a project via manage_families op load_into_project, and because "
            + "it is shared it can then be scheduled and tagged there (a family-local parameter cannot).";
        scope.AttachWarnings(result);
        return result;
    }
}
