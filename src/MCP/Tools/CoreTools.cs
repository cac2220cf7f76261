/*
 * These are MCP tools that validate JSON arguments on the calling side and then run their Revit
 * work through RevitDispatcher.RunAsync, so a bad request fails before the model is touched.
 * SetParameterTool resolves an element and one of its parameters and refuses values the product
 * manages. It routes panel name and family-type edits through PanelEditFireService. Any other
 * value is turned from text into the parameter's storage type and written in a single undo step,
 * then read back. The circuit tools turn their selectors into id lists or McpFieldEdit batches for
 * CircuitEditService, and RiserGraphicsToolShared maps ids to circuits, panels and devices.
 * Argument errors use -32602, missing or wrong elements -32002, refused writes -32010 and failed
 * writes -32000, each usually carrying a "kind" in its data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Writes one parameter on one element, or refuses it with an McpException whose code and
    /// "kind" say why.
    /// </summary>
    internal static class SetParameterTool
    {
        /// <summary>
        /// All argument checks run here, before dispatch, so a malformed request never reaches the
        /// Revit thread. The value is turned into a single string, which SetTyped later parses
        /// according to the parameter's storage type.
        /// </summary>
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            long elementId = args.Value<long?>("elementId") ?? throw new McpException(-32602, "elementId is required.");
            string paramName = args.Value<string>("parameter")
                ?? throw new McpException(-32602, "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).");
            JToken valueToken = args["value"];
            if (valueToken == null || valueToken.Type == JTokenType.Undefined)
                throw new McpException(-32602, "value is required.");
            // A JSON null becomes an empty string. A float is formatted round-trip ("R") in the
            // invariant culture, so 0.1 stays "0.1" and never gets a locale comma. Any other token
            // uses its ToString, which gives a string's raw text without quotes.
            string value = valueToken.Type == JTokenType.Null
                ? ""
                : valueToken.Type == JTokenType.Float
                    ? ((double)valueToken).ToString("R", CultureInfo.InvariantCulture)
                    : valueToken.ToString();
            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;
                Element element = doc.GetElement(elementId.MakeElementId());
                if (element == null)
                {
                    var d = new JObject { ["kind"] = "NotFound" };
                    throw new McpException(-32002, $"elementId {elementId} not found.", d);
                }

                // ResolveParameterOnElement takes any of the name forms listed in the message
                // above; a null result means none of them matched.
                Parameter p = ArgParse.ResolveParameterOnElement(element, paramName);
                if (p == null)
                {
                    throw new McpException(-32602, $"parameter '{paramName}' not found on element {elementId}. Use get_element_data (AllParameters) to see available parameters.");
                }

                // A derived output is computed from the model's inputs and can't be set directly.
                if (ManagedParameters.IsManagedOutput(p))
                {
                    var d = new JObject { ["kind"] = "ManagedOutputParameter" };
                    throw new McpException(-32010, $"'{p.Definition?.Name}' is an output/display parameter computed by {McpServerHost.Product} — it is derived from the model's inputs and can't be set directly. " + InputHint(), d);
                }

                // A managed panel field: the name and family type are routed through the panel
                // editor, which applies their side effects; any other panel input is refused.
                if (DocumentTarget.IsDmProject(doc)
                    && ManagedParameters.TryGetSetPanelField(p, out string managedField)
                    && element is FamilyInstance routedFi
                    && DistributionEquipment.IsPanel(routedFi))
                {
                    // Only these two panel fields can be written through this tool. They go to
                    // SetMany as a one-item batch, so the outcome is read from the first entry of
                    // its "panels" array.
                    if (managedField == "deviceName" || managedField == "familyType")
                    {
                        DocumentTarget.EnsureDmConfigured(uidoc);
                        var routed = PanelEditFireService.SetMany(uidoc, new[]
                        {
                            new McpFieldEdit(elementId, new JObject { [managedField] = value })
                        }, "panel", "compact", false);
                        var item = (routed["panels"] as JArray)?.FirstOrDefault() as JObject;
                        var err = item?["error"] as JObject;
                        // A routed failure keeps the editor's own "kind" when it has one and falls
                        // back to "RoutedWriteFailed" otherwise.
                        if (err != null)
                            throw new McpException(-32000,
                                $"Routing '{paramName}' through set_fire_panel failed: {err["message"]}",
                                new JObject { ["kind"] = err["kind"]?.DeepClone() ?? "RoutedWriteFailed" });
                        // The routed path returns here and skips the transaction below, because
                        // the panel editor made the change itself.
                        return new JObject
                        {
                            ["elementId"] = elementId,
                            ["parameter"] = paramName,
                            ["routedTo"] = "set_fire_panel",
                            ["fieldKey"] = managedField,
                            ["applied"] = item?["applied"],
                            ["recalculateNeeded"] = false,
                        };
                    }

                    var d = new JObject { ["kind"] = "ManagedInputParameter" };
                    throw new McpException(-32010,
                        $"'{p.Definition?.Name}' drives {McpServerHost.Product} panel logic — setting it as a raw parameter would " +
                        "skip its " + McpServerHost.Product + " side effects. " + InputHint(), d);
                }

                // Stock Revit parameters whose value the product owns are refused.
                if (ManagedParameters.TryGetNativeRule(p, out ManagedParameters.NativeParameterRule r))
                {
                    var d = new JObject { ["kind"] = "ProductOwnedParameter" };
                    throw new McpException(-32010,
                        $"'{p.Definition?.Name}' is a stock Revit parameter whose value {McpServerHost.Product} owns — writing it here would not change the design. " + ManagedParameters.GuidanceFor(r, doc), d);
                }

                // Read-only is checked after the product-specific refusals, so a managed or
                // product-owned parameter gets its own "kind" and hint instead of a plain ReadOnly
                // error.
                if (p.IsReadOnly)
                {
                    string rename = RenameHint(p);
                    var d = new JObject { ["kind"] = "ReadOnly" };
                    throw new McpException(-32602, $"parameter '{p.Definition?.Name}' is read-only.{rename}", d);
                }

                // scope is declared outside the using so it can still be reached after disposal,
                // when AttachWarnings copies its warnings into the result.
                McpWriteScope scope = null;
                JToken changed;
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    // The group is assimilated on success, which merges its transaction into one
                    // undo entry. On any failure it is rolled back.
                    using (var tg = new TransactionGroup(doc, "Set parameter (MCP)"))
                    {
                        tg.Start();
                        try
                        {
                            using (var trans = new Transaction(doc, "Set parameter (MCP)"))
                            {
                                trans.Start();
                                // SetTyped runs inside the open transaction. It can throw
                                // McpException for unparseable text, and that exception is
                                // rethrown unchanged below so the caller keeps the -32602 code.
                                changed = SetTyped(p, value);
                                scope.Commit(trans, "Set parameter (MCP)");
                            }
                            tg.Assimilate();
                        }
                        catch (McpException) { try { tg.RollBack(); } catch { } throw; }
                        catch (Exception ex)
                        {
                            // An exception thrown by the rollback itself is swallowed so the
                            // original failure is the one reported. Other exceptions are wrapped
                            // as RevitApiFailed with their message.
                            try { tg.RollBack(); } catch { }
                            var di = new JObject { ["kind"] = "RevitApiFailed" };
                            throw new McpException(-32000, "Set parameter failed: " + ex.Message, di);
                        }
                    }
                }

                var result = new JObject
                {
                    ["elementId"] = elementId,
                    ["parameter"] = p.Definition?.Name,
                    ["storageType"] = p.StorageType.ToString(),
                    ["value"] = changed,
                };
                // unitApplied is worked out from the caller's original text, not from the value
                // read back.
                AddUnitApplied(result, doc, p, value);
                scope.AttachWarnings(result);
                return (JToken)result;
            });
        }

        /// <summary>
        /// Reports how a numeric value that was written was read: a bare number in the
        /// display units of its spec, anything else "as written". Stored as "unitApplied".
        /// </summary>
        internal static void AddUnitApplied(JObject result, Document doc, Parameter p, string value)
        {
            // Both public overloads funnel into the private worker with the definition and storage
            // type; a null parameter adds nothing.
            if (p != null) AddUnitApplied(result, doc, p.Definition, p.StorageType, value);
        }

        internal static void AddUnitApplied(JObject result, Document doc, FamilyParameter fp, string value)
        {
            if (fp != null) AddUnitApplied(result, doc, fp.Definition, fp.StorageType, value);
        }

        /// <summary>Label of the symbol a unit is displayed in for a spec — the format options'
        /// symbol when <paramref name="unit"/> is that unit, else the unit's first labelled
        /// symbol, else the unit's label.</summary>
        internal static string UnitSymbol(Document doc, ForgeTypeId spec, ForgeTypeId unit)
        {
            // A null or empty unit gives null. After that come three tiers: the format options'
            // symbol, used only when the spec is displayed in this very unit; then a lettered
            // valid-symbol label; then the unit's own label. An exception at any tier moves on to
            // the next one.
            if (unit == null || unit.Empty()) return null;
            try
            {
                FormatOptions fo = doc?.GetUnits().GetFormatOptions(spec);
                ForgeTypeId sym = fo != null && unit.Equals(fo.GetUnitTypeId()) ? fo.GetSymbolTypeId() : null;
                if (sym != null && !sym.Empty())
                {
                    string label = LabelUtils.GetLabelForSymbol(sym);
                    if (!string.IsNullOrEmpty(label)) return label;
                }
            }
            catch { }
            // Prefer a symbol label carrying a letter; otherwise keep the first label found.
            string fallback = null;
            try
            {
                foreach (ForgeTypeId v in FormatOptions.GetValidSymbols(unit))
                {
                    if (v == null || v.Empty()) continue;
                    string label = LabelUtils.GetLabelForSymbol(v);
                    if (string.IsNullOrEmpty(label)) continue;
                    if (label.Any(char.IsLetter)) return label;
                    fallback = fallback ?? label;
                }
            }
            catch { }
            // Only when no lettered symbol exists is the first non-empty label used, and only when
            // there is none at all is the unit label tried.
            if (fallback != null) return fallback;
            try { return LabelUtils.GetLabelForUnit(unit); } catch { return null; }
        }

        /// <summary>
        /// Only Double storage with a measurable spec gets "unitApplied". For example, "12" reports
        /// the display symbol from McpUnits.For (null if that gives nothing), while "12 ft" reports
        /// "as written". Exceptions are swallowed so the report can't fail a write that is already
        /// committed.
        /// </summary>
        private static void AddUnitApplied(JObject result, Document doc, Definition def, StorageType storage, string value)
        {
            try
            {
                if (storage != StorageType.Double) return;
                ForgeTypeId spec = def?.GetDataType();
                if (spec == null || spec.Empty() || !UnitUtils.IsMeasurableSpec(spec)) return;
                bool bare = McpUnits.TryParseBareNumber((value ?? "").Trim(), out _);
                result["unitApplied"] = bare ? McpUnits.For(doc, spec)?.Symbol : "as written";
            }
            catch { }
        }

        /// <summary>Where a panel value's designed input is changed instead.</summary>
        internal static string InputHint() => "Change the underlying value with set_fire_panel " +
            "(describe_fire_panel shows the fields), set_circuit or set_instance, then recalculate.";

        /// <summary>Says where a rename has to go for a read-only type name or family name
        /// parameter.</summary>
        private static string RenameHint(Parameter p)
        {
            // If the BuiltInParameter can't be read it stays INVALID, and the hint is empty, so
            // the message ends at "read-only.".
            var bip = BuiltInParameter.INVALID;
            try { if (p.Definition is InternalDefinition id) bip = id.BuiltInParameter; }
            catch { }
            if (bip == BuiltInParameter.SYMBOL_NAME_PARAM)
                return " To rename the type, use rename_type (pass the TYPE's id) — placed instances follow it.";
            if (bip == BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)
                return " To rename the family, use manage_families op rename.";
            return "";
        }

        /// <summary>
        /// Resolves a type name (or "Family: Type") to one of the element's valid types,
        /// matched case-insensitively. Succeeds only on a single exact match.
        /// </summary>
        private static bool TryResolveTypeIdByName(Parameter p, string name, out ElementId id)
        {
            // Candidates are the element's valid types, matched by bare type name or by "Family:
            // Type". For example, if two families each have a type called "Standard", the name
            // gives two matches and is refused. Passing "FamilyA: Standard" narrows it to one.
            id = ElementId.InvalidElementId;
            if (string.IsNullOrWhiteSpace(name)) return false;
            Element element = p?.Element;
            Document doc = element?.Document;
            if (doc == null) return false;
            string want = name.Trim();
            var matches = new List<ElementId>();
            try
            {
                foreach (ElementId candidateId in element.GetValidTypes())
                {
                    if (!(doc.GetElement(candidateId) is ElementType et)) continue;
                    string typeName = et.Name ?? "";
                    string displayName = et.FamilyName + ": " + typeName;
                    if (typeName.Equals(want, StringComparison.OrdinalIgnoreCase)
                        || displayName.Equals(want, StringComparison.OrdinalIgnoreCase))
                        matches.Add(candidateId);
                }
            }
            catch { return false; }
            // An exception while listing types also returns false, so resolving by name never
            // picks a type by guesswork.
            if (matches.Count != 1) return false; // one exact match only — never guess
            id = matches[0];
            return true;
        }

        /// <summary>Whether the id is among the valid types of the parameter's element.</summary>
        private static bool IsValidTypeId(Parameter p, ElementId id)
        {
            // Any exception while fetching the valid types counts as not valid.
            if (id == null) return false;
            try
            {
                ICollection<ElementId> validTypes = p?.Element?.GetValidTypes();
                return validTypes != null && validTypes.Contains(id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Converts the text to the storage type, sets it, then regenerates the document so the
        /// read-back reflects any dependent values. The value returned is what ReadValue reports,
        /// not the input.
        /// </summary>
        internal static JToken SetTyped(Parameter p, string value)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(value);
                    break;
                case StorageType.Integer:
                {
                    // Parsing is left to ArgParse.TryParseInteger; text it rejects becomes an
                    // argument error that names the parameter.
                    if (!ArgParse.TryParseInteger(value, out int iv))
                        throw new McpException(-32602, $"'{value}' is not an integer for parameter '{p.Definition?.Name}'. Yes/No parameters also accept true/false.");
                    p.Set(iv);
                    break;
                }
                case StorageType.Double:
                {
                    // A measurable parameter accepts a unit-bearing string ("110 ft", "3.5 cm").
                    p.Set(ParseDouble(p.Element?.Document, p.Definition, value, p.Definition?.Name));
                    break;
                }
                case StorageType.ElementId:
                {
                    // A numeric value is an ElementId, unless it isn't a valid type and the text
                    // names one; a non-numeric value must name exactly one valid type.
                    bool numeric = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long idVal);
                    ElementId candidateId = numeric ? idVal.MakeElementId() : ElementId.InvalidElementId;
                    if (numeric && !IsValidTypeId(p, candidateId)
                        && TryResolveTypeIdByName(p, value, out ElementId resolved))
                    {
                        p.Set(resolved);
                        break;
                    }
                    if (numeric)
                    {
                        p.Set(candidateId);
                        break;
                    }
                    if (!TryResolveTypeIdByName(p, value, out ElementId idFromName))
                        throw new McpException(-32602,
                            $"'{value}' is not an ElementId for parameter '{p.Definition?.Name}', and no valid type of " +
                            "this element has that name. Pass a numeric ElementId, or the exact type name (list_family_symbols shows both).");
                    p.Set(idFromName);
                    break;
                }
                default:
                    // Storage types outside these four cases are refused as an argument error.
                    throw new McpException(-32602, $"parameter '{p.Definition?.Name}' has no settable storage type.");
            }
            p.Element?.Document?.Regenerate();
            return ReadValue(p);
        }

        /// <summary>Parse a numeric parameter value. A measurable spec goes through
        /// McpUnits.ParseQuantity; otherwise the value must be a plain invariant-culture
        /// number.</summary>
        internal static double ParseDouble(Document doc, Definition def, string value, string what)
        {
            // A failure to read the spec, or to test whether it is measurable, is treated as a
            // plain number. Measurable specs go to McpUnits.ParseQuantity, which accepts text with
            // units.
            ForgeTypeId spec = null;
            try { spec = def?.GetDataType(); } catch { }
            bool measurable = false;
            try { measurable = spec != null && !spec.Empty() && UnitUtils.IsMeasurableSpec(spec); } catch { }
            if (measurable)
                return McpUnits.ParseQuantity(doc, spec, value, $"'{what}'", out _);
            // Plain numbers use NumberStyles.Float in the invariant culture, so "1.5e3" gives
            // 1500, while "1,5" and an empty or null value are rejected.
            if (double.TryParse((value ?? "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double bare))
                return bare;
            throw new McpException(-32602, $"'{value}' is not a number for '{what}'.");
        }

        /// <summary>
        /// Converts the parameter back to JSON for the response. Yes/No integers become booleans,
        /// doubles prefer McpUnits.ParamValue and fall back to the raw internal double, and
        /// ElementIds become their numeric id value.
        /// </summary>
        private static JToken ReadValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();
                case StorageType.Integer:
                    return ProjectSettingsShared.IsYesNo(p.Definition) ? (p.AsInteger() != 0) : (JToken)p.AsInteger();
                case StorageType.Double:
                    return McpUnits.ParamValue(p) ?? new JValue(p.AsDouble());
                case StorageType.ElementId:
                    return p.AsElementId().GetIdValue();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Describes one circuit or several. Exactly one of circuitId and circuitIds must be given, and
    /// a single id is turned into a one-item list so DescribeMany always gets a list.
    /// </summary>
    internal static class DescribeCircuitTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            long? single = args?.Value<long?>("circuitId");
            System.Collections.Generic.List<long> ids = ArgParse.ReadIdList(args?["circuitIds"]);
            if (single.HasValue && ids.Count > 0)
                throw new McpException(-32602, "Pass circuitId (one circuit) or circuitIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (!single.HasValue && ids.Count == 0) throw new McpException(-32602, "circuitId or circuitIds is required.");
            if (single.HasValue) ids = new System.Collections.Generic.List<long> { single.Value };

            var spec = McpDescribeSpec.Parse(args);
            // The result count defaults to 50 when maxResults is absent.
            int maxResults = ArgParse.ReadMaxResults(args, 50);

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                // The document is checked as configured before describing, just as SetCircuitTool
                // does before writing.
                DocumentTarget.EnsureDmConfigured(uidoc);
                return (JToken)ZallaNix.MCP.CircuitEdit.CircuitEditService.DescribeMany(uidoc, ids, spec, maxResults);
            });
        }
    }

    /// <summary>
    /// Applies field edits to circuits as one batch through CircuitEditService.SetMany, passing
    /// along the response, stopOnError and recompute options.
    /// </summary>
    internal static class SetCircuitTool
    {
        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            // recompute is read first because ReadEdits lets a missing fields object through only
            // when recompute is true; the fields then become an empty object.
            bool recompute = args.Value<bool?>("recompute") ?? false;
            var edits = ReadEdits(args, recompute);
            string response = args.Value<string>("response");
            bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                return (JToken)ZallaNix.MCP.CircuitEdit.CircuitEditService.SetMany(
                    uidoc, edits, response, stopOnError, recompute);
            });
        }

        /// <summary>
        /// Accepts two exclusive shapes: an `edits` array with one circuitId and fields per entry,
        /// or circuitId/circuitIds with one `fields` object applied to each. Mixing the shapes is
        /// refused as ConflictingSelectors.
        /// </summary>
        private static System.Collections.Generic.List<McpFieldEdit> ReadEdits(JObject args, bool recompute)
        {
            var edits = new System.Collections.Generic.List<McpFieldEdit>();
            JArray batch = args["edits"] as JArray;
            long? single = args.Value<long?>("circuitId");
            var ids = ArgParse.ReadIdList(args["circuitIds"]);
            JObject fields = args["fields"] as JObject;

            if (batch != null && (single.HasValue || ids.Count > 0 || fields != null))
                throw new McpException(-32602,
                    "Pass `edits` (per-circuit values) OR circuitId/circuitIds + `fields` (the same values on each), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });

            if (batch != null)
            {
                // i is incremented before it is used, so messages cite the zero-based index; a bad
                // third entry is reported as edits[2].
                int i = 0;
                foreach (JToken t in batch)
                {
                    i++;
                    JObject o = t as JObject ?? throw new McpException(-32602, $"edits[{i - 1}] must be an object {{ circuitId, fields }}.");
                    long cid = o.Value<long?>("circuitId") ?? throw new McpException(-32602, $"edits[{i - 1}] needs a circuitId.");
                    JObject f = o["fields"] as JObject;
                    if (f == null)
                    {
                        if (!recompute) throw new McpException(-32602, $"edits[{i - 1}] (circuitId {cid}) needs a fields object.");
                        f = new JObject();
                    }
                    edits.Add(new McpFieldEdit(cid, f));
                }
                // An empty `edits` array is an error, not a no-op.
                if (edits.Count == 0) throw new McpException(-32602, "`edits` is empty.");
                return edits;
            }

            if (single.HasValue && ids.Count > 0)
                throw new McpException(-32602, "Pass circuitId (one circuit) or circuitIds (several), not both.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            if (!single.HasValue && ids.Count == 0)
                throw new McpException(-32602, "circuitId, circuitIds or edits is required.");
            if (fields == null && recompute) fields = new JObject();
            if (fields == null)
                throw new McpException(-32602, "fields is required and must be an object of { fieldKey: value }. (Use `edits` to give each circuit its own values, or recompute:true to refresh without changing a field.)");
            // In the shared shape, every McpFieldEdit gets the same fields JObject instance.
            var targets = single.HasValue ? new[] { single.Value } : (long[])ids.ToArray();
            foreach (long cid in targets) edits.Add(new McpFieldEdit(cid, fields));
            return edits;
        }
    }

    /// <summary>
    /// Shared element/type resolution for the riser graphics and connect tools.
    /// </summary>
    internal static class RiserGraphicsToolShared
    {
        /// <summary>
        /// Panel names used in the error messages below.
        /// </summary>
        private const string PanelNoun = "FireBIM panel / FACP";
        private const string PanelNounShort = "panel/FACP";

        /// <summary>
        /// Throws NotFound for a missing id and NotACircuit when the element isn't an
        /// ElectricalSystem.
        /// </summary>
        public static ElectricalSystem ResolveCircuit(Document doc, long circuitId)
        {
            Element e = doc.GetElement(circuitId.MakeElementId());
            if (e == null) throw new McpException(-32002, $"circuitId {circuitId} not found.", new JObject { ["kind"] = "NotFound" });
            if (!(e is ElectricalSystem c)) throw new McpException(-32002, $"circuitId {circuitId} ('{e.Name}') is not a circuit (ElectricalSystem).", new JObject { ["kind"] = "NotACircuit" });
            return c;
        }

        /// <summary>
        /// Accepts an element that is either a panel or a fire panel, once
        /// DMUtil.GetFamilyInstanceFromElement has given a family instance. Anything else is
        /// NotAPanel.
        /// </summary>
        public static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            Element e = doc.GetElement(panelId.MakeElementId());
            if (e == null) throw new McpException(-32002, $"panelId {panelId} not found.", new JObject { ["kind"] = "NotFound" });
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
            if (fi == null || (!DistributionEquipment.IsPanel(fi) && !DistributionEquipment.IsFirePanel(fi)))
                throw new McpException(-32002, $"panelId {panelId} ('{e.Name}') is not a {PanelNoun}.", new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        /// <summary>
        /// A device must be a family instance that is not a panel or fire panel. Passing a panel
        /// here throws UsePanelId and puts the panel's id in the data, so the caller can retry with
        /// panelId.
        /// </summary>
        public static FamilyInstance ResolveDevice(Document doc, long instanceId)
        {
            Element e = doc.GetElement(instanceId.MakeElementId());
            if (e == null) throw new McpException(-32002, $"instanceId {instanceId} not found.", new JObject { ["kind"] = "NotFound" });
            FamilyInstance fi = DMUtil.GetFamilyInstanceFromElement(e);
            if (fi == null) throw new McpException(-32002, $"instanceId {instanceId} ('{e.Name}') is not a family instance.", new JObject { ["kind"] = "NotAFamilyInstance" });
            if (DistributionEquipment.IsPanel(fi) || DistributionEquipment.IsFirePanel(fi))
                throw new McpException(-32002, $"instanceId {instanceId} ('{e.Name}') is a {PanelNounShort}; pass it as panelId instead.",
                    new JObject { ["kind"] = "UsePanelId", ["panelId"] = fi.Id.GetIdValue() });
            return fi;
        }

        /// <summary>
        /// Returns null when args is null or the key is absent.
        /// </summary>
        public static long? Id(JObject args, string key) => args?.Value<long?>(key);
        /// <summary>
        /// A blank or whitespace circuitType counts as absent (null); otherwise it is returned
        /// trimmed.
        /// </summary>
        public static string CircuitTypeName(JObject args) { string n = args.Value<string>("circuitType"); return string.IsNullOrWhiteSpace(n) ? null : n.Trim(); }
        /// <summary>
        /// True only when none of circuitId, instanceId, panelId or circuitType is given.
        /// </summary>
        public static bool IsFamilyTarget(JObject args) => Id(args, "circuitId") == null && Id(args, "instanceId") == null && Id(args, "panelId") == null && CircuitTypeName(args) == null;
    }
}
