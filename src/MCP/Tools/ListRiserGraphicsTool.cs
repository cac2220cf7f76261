/*
 * Provides three tools that list a target's riser graphics, list the graphic types one graphic can
 * take, and assign a type. They share one target-selection order. A family-document target is
 * checked first, then a circuit type name, an instanceId (device), a panelId, and finally a
 * circuit id, which also needs a slot. When several selectors are given, that order decides which
 * one is used. The other selectors are ignored. Only the non-family paths resolve the project
 * document and call EnsureDmConfigured. The assign tool runs inside an McpWriteScope and attaches
 * its warnings to object results.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Threading.Tasks; using Autodesk.Revit.DB; using Autodesk.Revit.UI; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.MCP.InstanceEdit;
using ZallaNix.MCP.PanelEditFire;
using ZallaNix.MCP.CircuitEdit;

namespace ZallaNix.MCP.Tools {
    /// <summary>Lists the riser graphics registered for a (circuit type, slot) or (family type, slot).</summary>
    internal static class ListRiserGraphicsTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            // A null request becomes an empty object, so the argument reads below do not throw.
            // Choosing a target and reporting a missing one is left to the services.
            args = args ?? new JObject();
            // The ids and the circuit type name are read before dispatch through
            // RiserGraphicsToolShared.
            long? circuitId = RiserGraphicsToolShared.Id(args, "circuitId");
            long? instanceId = RiserGraphicsToolShared.Id(args, "instanceId");
            long? panelId = RiserGraphicsToolShared.Id(args, "panelId");
            string familyType = args.Value<string>("familyType");
            string circuitType = RiserGraphicsToolShared.CircuitTypeName(args);
            return RevitDispatcher.RunAsync(uiapp => {
                // The family test comes first, so a family target wins over any ids.
                // EnsureDmConfigured is not called on this path. familyType and slot are passed
                // even when null.
                if (RiserGraphicsToolShared.IsFamilyTarget(args)) return FamilyGraphicsService.ListGraphics(
                    DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument"), familyType, args.Value<string>("slot"));
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                // The circuit type is checked before the ids. For example, circuitType together
                // with instanceId lists the circuit type's graphics. The slot may be null here.
                if (circuitType != null) return CircuitTypeGraphicsService.ListGraphics(uidoc.Document, circuitType, args.Value<string>("slot"));
                // The device and panel paths take no slot. Their services receive the resolved
                // element instead.
                if (instanceId != null) return DeviceRiserGraphicsService.ListGraphics(uidoc, RiserGraphicsToolShared.ResolveDevice(uidoc.Document, instanceId.Value));
                if (panelId != null) return PanelRiserGraphicsService.ListGraphics(uidoc, RiserGraphicsToolShared.ResolvePanel(uidoc.Document, panelId.Value));
                // A slot is required only on this last branch, which is reached when no family,
                // circuit type, device or panel was selected.
                string slot = args.Value<string>("slot") ?? throw new McpException(-32602, "slot is required for a circuit.");
                return RiserGraphicsService.ListGraphics(uidoc.Document, RiserGraphicsToolShared.ResolveCircuit(uidoc.Document, circuitId.Value), slot);
            });
        }
    }

    /// <summary>Lists the graphic types that can be assigned for one graphic slot.</summary>
    internal static class ListRiserGraphicTypesTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            args = args ?? new JObject();
            long? circuitId = RiserGraphicsToolShared.Id(args, "circuitId");
            long? instanceId = RiserGraphicsToolShared.Id(args, "instanceId");
            long? panelId = RiserGraphicsToolShared.Id(args, "panelId");
            // graphic is checked before dispatch, so a missing value fails without touching any
            // document.
            string graphic = args.Value<string>("graphic") ?? throw new McpException(-32602, "graphic is required.");
            string familyType = args.Value<string>("familyType");
            string circuitType = RiserGraphicsToolShared.CircuitTypeName(args);
            return RevitDispatcher.RunAsync(uiapp => {
                if (RiserGraphicsToolShared.IsFamilyTarget(args)) return FamilyGraphicsService.ListTypes(
                    DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument"), familyType, args.Value<string>("slot"), graphic);
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                // The circuit type is preferred over the ids, with the same order as in the
                // listing tool.
                if (circuitType != null) return CircuitTypeGraphicsService.ListTypes(uidoc.Document, circuitType, args.Value<string>("slot"), graphic);
                if (instanceId != null) return DeviceRiserGraphicsService.ListTypes(uidoc, RiserGraphicsToolShared.ResolveDevice(uidoc.Document, instanceId.Value), graphic);
                if (panelId != null) return PanelRiserGraphicsService.ListTypes(uidoc, RiserGraphicsToolShared.ResolvePanel(uidoc.Document, panelId.Value), graphic);
                string slot = args.Value<string>("slot") ?? throw new McpException(-32602, "slot is required for a circuit.");
                return RiserGraphicsService.ListTypes(uidoc.Document, RiserGraphicsToolShared.ResolveCircuit(uidoc.Document, circuitId.Value), slot, graphic);
            });
        }
    }

    /// <summary>Assigns a registered graphic type to one riser slot.</summary>
    internal static class SetRiserGraphicsTool {
        public static Task<JToken> ExecuteAsync(JObject args) {
            args = args ?? new JObject();
            long? circuitId = RiserGraphicsToolShared.Id(args, "circuitId");
            long? instanceId = RiserGraphicsToolShared.Id(args, "instanceId");
            long? panelId = RiserGraphicsToolShared.Id(args, "panelId");
            // Both graphic and type are read up front. Only graphic is required here, and type is
            // passed to each Set unchecked.
            string graphic = args.Value<string>("graphic") ?? throw new McpException(-32602, "graphic is required.");
            string type = args.Value<string>("type");
            string familyType = args.Value<string>("familyType");
            string circuitType = RiserGraphicsToolShared.CircuitTypeName(args);
            return RevitDispatcher.RunAsync(uiapp => {
                // The write scope spans every branch. It is disposed when the callback returns,
                // after its warnings have been attached.
                using var writeScope = new McpWriteScope(uiapp, 1);
                JToken result;
                // The family target is checked first, as in the listing tools. Its Set receives
                // the family document instead of a UIDocument.
                if (RiserGraphicsToolShared.IsFamilyTarget(args)) result = FamilyGraphicsService.Set(
                    DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument"), familyType, args.Value<string>("slot"), graphic, type);
                else {
                    UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                    DocumentTarget.EnsureDmConfigured(uidoc);
                    // Project-side Set calls take the UIDocument, while the listing tools pass
                    // only uidoc.Document for the circuit type and circuit paths.
                    if (circuitType != null) result = CircuitTypeGraphicsService.Set(uidoc, circuitType, args.Value<string>("slot"), graphic, type);
                    else if (instanceId != null) result = DeviceRiserGraphicsService.Set(uidoc, RiserGraphicsToolShared.ResolveDevice(uidoc.Document, instanceId.Value), graphic, type);
                    else if (panelId != null) result = PanelRiserGraphicsService.Set(uidoc, RiserGraphicsToolShared.ResolvePanel(uidoc.Document, panelId.Value), graphic, type);
                    else {
                        // A missing slot throws inside the write scope, before any Set call is
                        // made.
                        string slot = args.Value<string>("slot") ?? throw new McpException(-32602, "slot is required for a circuit.");
                        result = RiserGraphicsService.Set(uidoc, RiserGraphicsToolShared.ResolveCircuit(uidoc.Document, circuitId.Value), slot, graphic, type);
                    }
                }
                // Warnings are attached only when the result is a JObject. Other token shapes are
                // returned without them.
                if (result is JObject resultObject) writeScope.AttachWarnings(resultObject);
                return result;
            });
        }
    }
}
