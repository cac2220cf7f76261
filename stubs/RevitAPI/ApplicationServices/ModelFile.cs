// Stand-in for the Revit API (not Autodesk's code): the stand-in's own model file, read into a document when a file is opened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// A model file is one JSON object; every key is optional and every element carries its own id:
    /// <c>levels</c> [{id, name, elevation}], <c>views</c> [{id, name, viewType, scale, active}],
    /// <c>families</c> [{id, name, category (a BuiltInCategory), connectors [an ElectricalSystemType, or
    /// {systemType, description}], types [{id, name, parameters}]}], <c>elements</c> (family instances)
    /// [{id, type, level, location [x, y, z], rotation, parameters}] and <c>circuits</c> [{id, panel,
    /// number, startSlot, loadName, systemType, voltage, elements [ids], parameters}]. A parameter is
    /// <c>"name": value</c>: a BuiltInParameter name or else a display name, or <c>"name|guid"</c> for a
    /// shared parameter; a string is stored as String, a number with a point as Double, a whole number
    /// or true/false as Integer, <c>{"id": n}</c> as ElementId. A family file (.rfa) may name its own
    /// <c>category</c> and its <c>types</c> [{name, parameters}] (type parameters of the family).
    /// An empty file opens as an empty document.
    /// </summary>
    internal static class ModelFile
    {
        public static Document Read(Application app, string fileName)
        {
            var doc = new Document(app, Path.GetFileNameWithoutExtension(fileName), fileName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
            string text = File.ReadAllText(fileName);
            if (string.IsNullOrWhiteSpace(text)) return doc;
            using var json = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            JsonElement root = json.RootElement;
            if (doc.IsFamilyDocument && root.TryGetProperty("category", out var own))
                doc.OwnerFamily.FamilyCategory = doc.Settings.Categories[Enum.Parse<BuiltInCategory>(own.GetString())];
            foreach (var t in doc.IsFamilyDocument ? Items(root, "types") : Enumerable.Empty<JsonElement>())
            {
                var type = doc.FamilyManager.AddType(new FamilyType(Str(t, "name")));
                foreach (var (def, storage, value) in Parameters(t))
                    type.SetValue(doc.FamilyManager.get_Parameter(def.Name) ?? doc.FamilyManager.AddParameter(new FamilyParameter(def, storage)), value);
            }

            foreach (var l in Items(root, "levels"))
                doc.AddElement(new Level { Id = IdOf(l, "id"), Name = Str(l, "name"), Elevation = Num(l, "elevation") });

            foreach (var v in Items(root, "views"))
            {
                bool drafting = v.TryGetProperty("viewType", out var vt) && vt.GetString() == nameof(ViewType.DraftingView);
                var view = drafting ? new ViewDrafting() : new View();
                view.Id = IdOf(v, "id");
                view.Name = Str(v, "name");
                doc.AddElement(view);
                if (vt.ValueKind == JsonValueKind.String) view.ViewType = Enum.Parse<ViewType>(vt.GetString());
                if (v.TryGetProperty("scale", out var sc)) view.Scale = sc.GetInt32();
                if (v.TryGetProperty("active", out var a) && a.GetBoolean()) doc.ActiveView = view;
            }

            var connectorsOf = new Dictionary<Family, List<(ElectricalSystemType, string)>>();
            foreach (var f in Items(root, "families"))
            {
                var family = doc.AddElement(new Family { Id = IdOf(f, "id"), Name = Str(f, "name") });
                if (f.TryGetProperty("category", out var c))
                    family.FamilyCategory = family.Category = doc.Settings.Categories[Enum.Parse<BuiltInCategory>(c.GetString())];
                connectorsOf[family] = Items(f, "connectors").Select(x => x.ValueKind == JsonValueKind.String
                    ? (Enum.Parse<ElectricalSystemType>(x.GetString()), "") : (Enum.Parse<ElectricalSystemType>(Str(x, "systemType")), Str(x, "description"))).ToList();
                foreach (var t in Items(f, "types"))
                    AddParameters(doc.AddElement(new FamilySymbol { Id = IdOf(t, "id"), Name = Str(t, "name"), Family = family, Category = family.FamilyCategory }), t);
            }

            foreach (var e in Items(root, "elements"))
            {
                var symbol = (FamilySymbol)doc.GetElement(IdOf(e, "type"));
                var fi = doc.AddElement(new FamilyInstance(symbol) { Id = IdOf(e, "id"), LevelId = IdOf(e, "level") });
                if (e.TryGetProperty("location", out var p))
                    fi.Location = new LocationPoint(new XYZ(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble()), Num(e, "rotation"));
                foreach (var (kind, description) in connectorsOf[symbol.Family]) fi.AddConnector(Domain.DomainElectrical, kind, description);
                AddParameters(fi, e);
            }

            foreach (var s in Items(root, "circuits"))
            {
                var circuit = doc.AddElement(new ElectricalSystem
                {
                    Id = IdOf(s, "id"),
                    CircuitNumber = Str(s, "number"),
                    StartSlot = (int)Num(s, "startSlot"),
                    LoadName = Str(s, "loadName"),
                    Voltage = Num(s, "voltage"),
                    Category = doc.Settings.Categories[BuiltInCategory.OST_ElectricalCircuit],
                });
                if (s.TryGetProperty("systemType", out var st)) circuit.SystemType = Enum.Parse<ElectricalSystemType>(st.GetString());
                circuit.Name = circuit.CircuitNumber;
                circuit.BaseEquipment = (FamilyInstance)doc.GetElement(IdOf(s, "panel"));
                foreach (var m in Items(s, "elements"))
                {
                    var member = doc.GetElement(new ElementId(m.GetInt64()));
                    circuit.members.Add(member);
                    circuit.JoinConnector(member, circuit.SystemType);
                }
                AddParameters(circuit, s);
            }
            return doc;
        }

        private static IEnumerable<JsonElement> Items(JsonElement o, string key) =>
            o.TryGetProperty(key, out var a) ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

        private static ElementId IdOf(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) ? new ElementId(v.GetInt64()) : ElementId.InvalidElementId;

        private static string Str(JsonElement o, string key) => o.TryGetProperty(key, out var v) ? v.GetString() : "";

        private static double Num(JsonElement o, string key) => o.TryGetProperty(key, out var v) ? v.GetDouble() : 0;

        private static void AddParameters(Element element, JsonElement o)
        {
            foreach (var (def, storage, value) in Parameters(o)) element.AddParameter(new Parameter(def, storage, value));
        }

        private static IEnumerable<(Definition, StorageType, object)> Parameters(JsonElement o)
        {
            if (!o.TryGetProperty("parameters", out var ps)) yield break;
            foreach (var p in ps.EnumerateObject())
            {
                var (storage, value) = ValueOf(p.Value);
                string[] nameGuid = p.Name.Split('|');
                Definition def = nameGuid.Length == 2 ? new ExternalDefinition(nameGuid[0], Guid.Parse(nameGuid[1]))
                    : Enum.TryParse<BuiltInParameter>(p.Name, out var bip) ? new InternalDefinition(p.Name, bip)
                    : new InternalDefinition(p.Name);
                yield return (def, storage, value);
            }
        }

        private static (StorageType, object) ValueOf(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => (StorageType.String, v.GetString()),
            JsonValueKind.True => (StorageType.Integer, 1),
            JsonValueKind.False => (StorageType.Integer, 0),
            JsonValueKind.Number when v.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 => (StorageType.Double, v.GetDouble()),
            JsonValueKind.Number => (StorageType.Integer, v.GetInt32()),
            JsonValueKind.Object => (StorageType.ElementId, new ElementId(v.GetProperty("id").GetInt64())),
            _ => throw new Exceptions.ArgumentException("A parameter value must be a string, a number, true/false or {\"id\": n}: " + v.GetRawText()),
        };
    }
}
