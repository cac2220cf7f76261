/*
 * Keeps a list of circuit type records in one extensible storage entity on the DataStorage element
 * returned by ElementInfo.GetDocumentDataStorage, stored as parallel maps keyed by an integer
 * index plus one map from name to index. Load reads every map, substitutes empty maps and default
 * values for anything absent, and builds one model per entry of the name-to-index map. Save
 * rebuilds all of those maps from the supplied models and writes the entity inside its own
 * transaction. The static helpers read the same stored data, plus the circuits and panels of a
 * document, to list where a circuit type name or cable value is in use. CircuitTypeUsers adds the
 * project default check on top of the element search.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System;


namespace ZallaNix
{
    /// <summary>
    /// Reads and writes the stored CircuitType design rules
    /// (Document Info "CircuitTypeDataStorage" entity).
    /// Read-side safety comes from GetValueOrDefault, which tolerates missing
    /// or partial entries.
    /// </summary>
    public class CircuitTypeStorageHelper
    {
        private readonly Document _doc;
        /// <summary>
        /// Fetched once per helper; every field below is looked up by its string name, so each name
        /// must match a field the schema declares.
        /// </summary>
        private readonly Schema _schema;

        public CircuitTypeStorageHelper(Document doc)
        {
            _doc = doc;
            _schema = ElectricalSchemas.GetCircuitTypeSchema();
        }

        /// <summary>
        /// Load every stored CircuitType into models. Name validation is applied
        /// through the supplied predicate.
        /// </summary>
        public IList<CircuitTypeModel> Load(Func<CircuitTypeModel, string, bool> nameValidator)
        {
            // Reading needs no transaction, unlike Save.
            DataStorage storage = ElementInfo.GetDocumentDataStorage(_doc);
            Entity entity = storage.GetEntity(_schema);

            // A document with nothing stored yet gets a fresh entity, so the reads below still
            // run. The ?? fallbacks cover any map that comes back null.
            if (!entity.IsValid())
                entity = new Entity(_schema);

            // Name-to-index map; it alone drives the loop below. Values in the other maps whose
            // key is not listed here are never turned into models.
            IDictionary<string, int> index =
                entity.Get<IDictionary<string, int>>(
                    _schema.GetField("sxCircuitType"))
                ?? new Dictionary<string, int>();

            IDictionary<int, string> names =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sName"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> labels =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sLabel"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> addressPrefixes =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sAddressPrefix"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> addressSuffixes =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sAddressSuffix"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> segmentFamilies =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sSegment_family"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> segmentTypes =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sSegment_type"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> cableTypes =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sCableType"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> cableSizes =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sCableSize"))
                ?? new Dictionary<int, string>();
            IDictionary<int, bool> upsizeForVds =
                entity.Get<IDictionary<int, bool>>(_schema.GetField("bUpsizeForVoltageDrop"))
                ?? new Dictionary<int, bool>();
            IDictionary<int, bool> calcVds =
                entity.Get<IDictionary<int, bool>>(_schema.GetField("bCalculateVoltageDrop"))
                ?? new Dictionary<int, bool>();
            IDictionary<int, int> eolGraphicClassA =
                entity.Get<IDictionary<int, int>>(_schema.GetField("iEolGraphicClassA"))
                ?? new Dictionary<int, int>();
            IDictionary<int, string> eolDeviceTypeClassA =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sEolGraphicClassA"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> eolLocationClassA =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sEolTypeClassA"))
                ?? new Dictionary<int, string>();
            IDictionary<int, int> eolGraphicClassB =
                entity.Get<IDictionary<int, int>>(_schema.GetField("iEolGraphicClassB"))
                ?? new Dictionary<int, int>();
            IDictionary<int, string> eolDeviceTypeClassB =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sEolGraphicClassB"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> eolLocationClassB =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sEolTypeClassB"))
                ?? new Dictionary<int, string>();
            IDictionary<int, string> eolDeviceLabels =
                entity.Get<IDictionary<int, string>>(_schema.GetField("sEolDeviceLabel"))
                ?? new Dictionary<int, string>();

            List<CircuitTypeModel> results = new List<CircuitTypeModel>();
            // Worked example: index {"Lighting": 3}, names {3: "Lighting"}, labels with no key 3 →
            // one model with Ix 3, Name "Lighting", Label "". If two names point at the same key,
            // two models share that Ix and all its values.
            foreach (KeyValuePair<string, int> kvp in index)
            {
                int key = kvp.Value;
                // The same validator instance is handed to every model created here.
                CircuitTypeModel model = new CircuitTypeModel(nameValidator)
                {
                    Ix = key,
                    Name = names.GetValueOrDefault(key, ""),
                    Label = labels.GetValueOrDefault(key, ""),
                    AddressPrefix = addressPrefixes.GetValueOrDefault(key, ""),
                    AddressSuffix = addressSuffixes.GetValueOrDefault(key, ""),
                    SegmentFamily = segmentFamilies.GetValueOrDefault(key, ""),
                    SegmentType = segmentTypes.GetValueOrDefault(key, ""),
                    DefaultCableGroup = cableTypes.GetValueOrDefault(key, ""),
                    DefaultCableSize = cableSizes.GetValueOrDefault(key, ""),
                    UpsizeForVd = upsizeForVds.GetValueOrDefault(key, false),
                    CanCalcVd = calcVds.GetValueOrDefault(key, false),
                    iEolGraphicClassA = eolGraphicClassA.GetValueOrDefault(key, 0),
                    sEolGraphicClassA = eolDeviceTypeClassA.GetValueOrDefault(key, ""),
                    sEolTypeClassA = eolLocationClassA.GetValueOrDefault(key, ""),
                    iEolGraphicClassB = eolGraphicClassB.GetValueOrDefault(key, 0),
                    sEolGraphicClassB = eolDeviceTypeClassB.GetValueOrDefault(key, ""),
                    sEolTypeClassB = eolLocationClassB.GetValueOrDefault(key, ""),
                    sEolDeviceLabel = eolDeviceLabels.GetValueOrDefault(key, ""),
                };
                results.Add(model);
            }
            return results;
        }

        /// <summary>
        /// Build the complete copy of the Entity and write it back in one transaction.
        /// Every map is written end-to-end, so each key maps to its own model.
        /// </summary>
        public void Save(IEnumerable<CircuitTypeModel> models)
        {
            DataStorage storage = ElementInfo.GetDocumentDataStorage(_doc);

            // The stored entity is reused when present, so any schema field not set below keeps
            // its stored value.
            Entity entity = storage.GetEntity(_schema);
            if (!entity.IsValid())
                entity = new Entity(_schema);

            // All maps start empty, so the save replaces the stored contents: a model left out of
            // models is dropped from every map.
            IDictionary<string, int> index = new Dictionary<string, int>();
            IDictionary<int, string> names = new Dictionary<int, string>();
            IDictionary<int, string> labels = new Dictionary<int, string>();
            IDictionary<int, string> addressPrefixes = new Dictionary<int, string>();
            IDictionary<int, string> addressSuffixes = new Dictionary<int, string>();
            IDictionary<int, string> segmentFamilies = new Dictionary<int, string>();
            IDictionary<int, string> segmentTypes = new Dictionary<int, string>();
            IDictionary<int, string> cableTypes = new Dictionary<int, string>();
            IDictionary<int, string> cableSizes = new Dictionary<int, string>();
            IDictionary<int, bool> upsizeForVds = new Dictionary<int, bool>();
            IDictionary<int, bool> calcVds = new Dictionary<int, bool>();
            IDictionary<int, int> eolGraphicClassA = new Dictionary<int, int>();
            IDictionary<int, string> eolDeviceTypeClassA = new Dictionary<int, string>();
            IDictionary<int, string> eolLocationClassA = new Dictionary<int, string>();
            IDictionary<int, int> eolGraphicClassB = new Dictionary<int, int>();
            IDictionary<int, string> eolDeviceTypeClassB = new Dictionary<int, string>();
            IDictionary<int, string> eolLocationClassB = new Dictionary<int, string>();
            IDictionary<int, string> eolDeviceLabels = new Dictionary<int, string>();

            foreach (CircuitTypeModel model in models)
            {
                // A null Name is stored as "". Models sharing a name overwrite each other in the
                // index: with A (Ix 1) and B (Ix 2) both named "X", index holds only "X" → 2,
                // while both keys still get per-field entries, and Load then returns only B.
                string name = model.Name ?? "";
                // Models sharing an Ix overwrite each other's per-key values, while each distinct
                // name still gets an index entry pointing at that Ix, so Load later builds one
                // model per name, all with the last writer's values.
                index[name] = model.Ix;
                names[model.Ix] = name;
                labels[model.Ix] = model.Label ?? "";
                addressPrefixes[model.Ix] = model.AddressPrefix ?? "";
                addressSuffixes[model.Ix] = model.AddressSuffix ?? "";
                segmentFamilies[model.Ix] = model.SegmentFamily ?? "";
                segmentTypes[model.Ix] = model.SegmentType ?? "";
                cableTypes[model.Ix] = model.DefaultCableGroup ?? "";
                cableSizes[model.Ix] = model.DefaultCableSize ?? "";
                upsizeForVds[model.Ix] = model.UpsizeForVd;
                calcVds[model.Ix] = model.CanCalcVd;
                eolGraphicClassA[model.Ix] = model.iEolGraphicClassA;
                eolDeviceTypeClassA[model.Ix] = model.sEolGraphicClassA ?? "";
                eolLocationClassA[model.Ix] = model.sEolTypeClassA ?? "";
                eolGraphicClassB[model.Ix] = model.iEolGraphicClassB;
                eolDeviceTypeClassB[model.Ix] = model.sEolGraphicClassB ?? "";
                eolLocationClassB[model.Ix] = model.sEolTypeClassB ?? "";
                eolDeviceLabels[model.Ix] = model.sEolDeviceLabel ?? "";
            }

            // Each map is written with the value type the Load side reads back for the same field
            // name, keeping the two methods symmetric.
            entity.Set(_schema.GetField("sxCircuitType"), index);
            entity.Set(_schema.GetField("sName"), names);
            entity.Set(_schema.GetField("sLabel"), labels);
            entity.Set(_schema.GetField("sAddressPrefix"), addressPrefixes);
            entity.Set(_schema.GetField("sAddressSuffix"), addressSuffixes);
            entity.Set(_schema.GetField("sSegment_family"), segmentFamilies);
            entity.Set(_schema.GetField("sSegment_type"), segmentTypes);
            entity.Set(_schema.GetField("sCableType"), cableTypes);
            entity.Set(_schema.GetField("sCableSize"), cableSizes);
            entity.Set(_schema.GetField("bUpsizeForVoltageDrop"), upsizeForVds);
            entity.Set(_schema.GetField("bCalculateVoltageDrop"), calcVds);
            entity.Set(_schema.GetField("iEolGraphicClassA"), eolGraphicClassA);
            entity.Set(_schema.GetField("sEolGraphicClassA"), eolDeviceTypeClassA);
            entity.Set(_schema.GetField("sEolTypeClassA"), eolLocationClassA);
            entity.Set(_schema.GetField("iEolGraphicClassB"), eolGraphicClassB);
            entity.Set(_schema.GetField("sEolGraphicClassB"), eolDeviceTypeClassB);
            entity.Set(_schema.GetField("sEolTypeClassB"), eolLocationClassB);
            entity.Set(_schema.GetField("sEolDeviceLabel"), eolDeviceLabels);

            // The entity change only reaches the document through SetEntity inside a transaction.
            // Starting this one fails if another transaction is already open in the document.
            using (Transaction transaction = new Transaction(_doc, "Save Circuit Types"))
            {
                transaction.Start();
                storage.SetEntity(entity);
                transaction.Commit();
            }
        }

        /// <summary>Circuit Types whose Cable Type field equals the given cable group.</summary>
        public static List<string> CircuitTypesUsingCableGroup(Document doc, string group)
            => CircuitTypesUsingField(doc, "sCableType", group);

        /// <summary>Circuit Types whose Cable Size field equals the given cable's name.</summary>
        public static List<string> CircuitTypesUsingCable(Document doc, string cableName)
            => CircuitTypesUsingField(doc, "sCableSize", cableName);

        /// <summary>
        /// Case-sensitive exact match on one string field of every stored circuit type, reporting
        /// each match by its stored name.
        /// </summary>
        private static List<string> CircuitTypesUsingField(Document doc, string field, string value)
        {
            var names = new List<string>();
            // An empty or null value returns an empty list before any storage is read.
            if (string.IsNullOrEmpty(value)) return names;
            var table = new DMTable(ElectricalSchemas.GetCircuitTypeSchema(),
                ElementInfo.GetDocumentDataStorage(doc));
            // sName is read once up front so each matching key can be turned into a display name.
            IDictionary<int, string> nameMap = table.GetMapString("sName");
            foreach (KeyValuePair<int, string> kv in table.GetMapString(field))
            {
                if (kv.Value != value) continue;
                // Falls back to "#" plus the key when the name is absent or empty, e.g. key 7 with
                // no name gives "#7".
                string name = nameMap.TryGetValue(kv.Key, out string n) && !string.IsNullOrEmpty(n)
                    ? n : "#" + kv.Key;
                // Duplicates are suppressed, so two keys with the same name appear once.
                if (!names.Contains(name)) names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Element-level users of a Circuit Type — the circuits and panels that
        /// have it explicitly assigned. (Project-default users are tracked
        /// separately; see <see cref="IsProjectDefaultCircuitType"/>.) Each entry
        /// is a short human-readable label.
        /// </summary>
        public static List<string> CircuitTypeElementUsers(Document doc, string circuitTypeName)
        {
            var names = new List<string>();
            // An empty name matches nothing and short-circuits both the circuit and panel scans.
            if (string.IsNullOrEmpty(circuitTypeName)) return names;

            // Circuits with an explicit Circuit Type assigned.
            foreach (Element el in Circuit.FindAllCircuits(doc))
            {
                // Only ElectricalSystem elements carry circuit info; anything else from
                // FindAllCircuits is passed over.
                if (!(el is ElectricalSystem circuit)) continue;
                DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);
                // -1 marks a circuit with no explicit type, so its stored name string is not
                // compared at all.
                if (info.GetInt(CircuitFields.iCircuitType) == -1) continue;
                if (info.GetString(CircuitFields.sCircuitType) != circuitTypeName) continue;
                // Example: PanelName "LP1", CircuitNumber "12" gives "Circuit LP1(12)"; the list
                // skips a label already present.
                string label = "Circuit " + circuit.PanelName + "(" + circuit.CircuitNumber + ")";
                if (!names.Contains(label)) names.Add(label);
            }

            // Panels (distribution board family instances).
            var seen = new HashSet<string>();
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
            {
                DMElementInfo info = ElementInfo.GetPanelInfo(panel);
                // Three paths follow. A value of 4 skips the panel, -1 sends it to the family type
                // check, and any other value compares the panel's own stored name.
                int typeIx = info.GetInt(PanelFields.iCircuitType);
                if (typeIx == 4) continue;

                if (typeIx != -1)
                {
                    // Element-level explicit Circuit Type.
                    if (info.GetString(PanelFields.sCircuitType) != circuitTypeName)
                        continue;
                    string label = "Panel " + panel.Name;
                    if (!names.Contains(label)) names.Add(label);
                    continue;
                }

                // Default: picks up its FamilyType's Circuit Type.
                Autodesk.Revit.DB.FamilySymbol? symbol = panel.Symbol;
                if (symbol == null) continue;
                // Example key: family "Panelboard", type "208V" gives "Panelboard : 208V"; a
                // symbol with no Family gives " : 208V".
                string key = (symbol.Family != null ? symbol.Family.Name : "")
                    + " : " + symbol.Name;
                // The key is recorded before the checks below, so later panels of the same family
                // type are skipped even when this first one did not match.
                if (!seen.Add(key)) continue;   // report each family type once
                DMElementInfo famInfo = ElementInfo.GetFamilyInfo(panel);
                // The family info holds one row per type name; famIx selects this symbol's row for
                // the two reads that follow.
                int famIx = famInfo.GetInt(ElementInfo.DMFamily.TypeName(symbol.Name));
                // A family type left at iDefault has no explicit circuit type of its own and is
                // not reported.
                if (famInfo.GetInt(famIx, FamilyFields.iCircuitType)
                    == FamilyFields.Values.iDefault) continue;
                if (famInfo.GetString(famIx, FamilyFields.sCircuitType)
                    != circuitTypeName) continue;
                string famLabel = "Panel family type " + key;
                if (!names.Contains(famLabel)) names.Add(famLabel);
            }

            return names;
        }

        /// <summary>True when the Circuit Type is the project default (TalleTra Options).</summary>
        public static bool IsProjectDefaultCircuitType(Document doc, string circuitTypeName)
            => !string.IsNullOrEmpty(circuitTypeName)
               && ElementInfo.GetDocumentInfo(doc).GetString("sCircuitType")
                  == circuitTypeName;

        /// <summary>
        /// All current users of a Circuit Type — element uses plus the project
        /// default. This is what should guard deleting the Circuit Type.
        /// </summary>
        public static List<string> CircuitTypeUsers(Document doc, string circuitTypeName)
        {
            // The element search returns a new list each call, so appending to it here changes
            // nothing held elsewhere. An empty name yields an empty list from both checks.
            List<string> users = CircuitTypeElementUsers(doc, circuitTypeName);
            if (IsProjectDefaultCircuitType(doc, circuitTypeName))
            {
                // Added last, after any circuit and panel labels, so callers see element users
                // first.
                users.Add("the project default circuit type (TalleTra Options)");
            }
            return users;
        }
    }
}
