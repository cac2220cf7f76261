// Stand-in for the Revit API (not Autodesk's code): the types and parameters of the family edited in a family document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FamilyParameter : APIObject
    {
        public FamilyParameter(Definition definition, StorageType storageType, bool isInstance = false)
        {
            Definition = definition;
            StorageType = storageType;
            IsInstance = isInstance;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsInstance { get; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => Definition is ExternalDefinition d ? d.GUID : throw new Exceptions.InvalidOperationException("Not a shared parameter.");
        /// <summary>The formula that gives the value, "" for none (stand-in state).</summary>
        public string Formula { get; set; } = "";
        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);

        /// <summary>whether a formula may drive the parameter: not for a read-only one nor a built-in one</summary>
        public bool CanAssignFormula => !IsReadOnly && !(Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID);
    }

    public partial class FamilyManager
    {
        private readonly Document document;
        private readonly List<FamilyType> types = new List<FamilyType>();
        private readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        private FamilyType currentType;

        internal FamilyManager(Document document) { this.document = document; }

        public IEnumerable<FamilyType> Types => types.ToList();
        public IList<FamilyParameter> Parameters => parameters.ToList();

        /// <summary>The type whose values are read and set; setting it needs an open transaction.</summary>
        public FamilyType CurrentType
        {
            get => currentType;
            set
            {
                document.CheckModifiable();
                var old = currentType;
                document.RecordUndo(() => currentType = old, document.OwnerFamily);
                currentType = value;
            }
        }

        /// <summary>Adds a type to the family (stand-in: how a family document is built).</summary>
        public FamilyType AddType(FamilyType type)
        {
            types.Add(type);
            type.Document = document;
            currentType ??= type;
            return type;
        }

        /// <summary>Adds a parameter to the family (stand-in: how a family document is built).</summary>
        public FamilyParameter AddParameter(FamilyParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }

        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        public void Set(FamilyParameter parameter, double value) => Store(parameter, StorageType.Double, value);
        public void Set(FamilyParameter parameter, int value) => Store(parameter, StorageType.Integer, value);
        public void Set(FamilyParameter parameter, string value) => Store(parameter, StorageType.String, value);

        private void Store(FamilyParameter parameter, StorageType type, object value)
        {
            if (parameter.StorageType != type) throw new Exceptions.ArgumentException("The parameter's storage type is " + parameter.StorageType + ".");
            if (currentType == null) throw new Exceptions.InvalidOperationException("The family has no current type.");
            document.CheckModifiable();
            var t = currentType;
            bool had = t.values.TryGetValue(parameter, out var old);
            document.RecordUndo(() => { if (had) t.values[parameter] = old; else t.values.Remove(parameter); }, document.OwnerFamily);
            t.values[parameter] = value;
        }
        public IList<FamilyParameter> GetParameters() => parameters.ToList();
        public FamilyParameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public FamilyParameter get_Parameter(BuiltInParameter bip) => parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == bip);

        /// <summary>A new type of that name with the current type's values, made current (needs an open transaction).</summary>
        public FamilyType NewType(string typeName)
        {
            document.CheckModifiable();
            if (string.IsNullOrEmpty(typeName) || types.Any(t => t.Name == typeName))
                throw new Exceptions.ArgumentException("The type name is empty or already in use.");
            var type = new FamilyType(typeName) { Document = document };
            if (currentType != null)
                foreach (var v in currentType.values) type.values[v.Key] = v.Value;
            types.Add(type);
            document.RecordUndo(() => types.Remove(type), document.OwnerFamily);
            CurrentType = type;
            return type;
        }

        /// <summary>Renames the current type (needs an open transaction).</summary>
        public void RenameCurrentType(string typeName)
        {
            document.CheckModifiable();
            if (currentType == null) throw new Exceptions.InvalidOperationException("There is no current type.");
            if (string.IsNullOrEmpty(typeName) || types.Any(t => t != currentType && t.Name == typeName))
                throw new Exceptions.ArgumentException("The type name is empty or already in use.");
            var type = currentType; var old = type.Name;
            document.RecordUndo(() => type.Name = old, document.OwnerFamily);
            type.Name = typeName;
        }

        /// <summary>Deletes the current type; another type becomes current (needs an open transaction).</summary>
        public void DeleteCurrentType()
        {
            document.CheckModifiable();
            if (currentType == null) throw new Exceptions.InvalidOperationException("There is no current type.");
            var type = currentType; int ix = types.IndexOf(type);
            types.Remove(type);
            document.RecordUndo(() => types.Insert(ix, type), document.OwnerFamily);
            CurrentType = types.FirstOrDefault();
        }

        /// <summary>the family parameter of that definition (a shared one by its GUID), or null</summary>
        public FamilyParameter get_Parameter(Definition definition) =>
            definition is ExternalDefinition ed ? get_Parameter(ed.GUID) : parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);

        /// <summary>Adds a shared parameter to the family; needs an open transaction, and the name must be new.</summary>
        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            document.CheckModifiable();
            if (familyDefinition == null || get_Parameter(familyDefinition.Name) != null)
                throw new Exceptions.InvalidOperationException("The family already has a parameter of that name.");
            var parameter = new FamilyParameter(familyDefinition, BindingMap.StorageOf(familyDefinition), isInstance);
            parameters.Add(parameter);
            document.RecordUndo(() => parameters.Remove(parameter), document.OwnerFamily);
            return parameter;
        }

        /// <summary>Removes a parameter and its values from every type; needs an open transaction.</summary>
        public void RemoveParameter(FamilyParameter familyParameter)
        {
            document.CheckModifiable();
            int index = parameters.IndexOf(familyParameter);
            if (index < 0) throw new Exceptions.ArgumentException("The parameter is not in this family.");
            var values = types.Where(t => t.values.ContainsKey(familyParameter)).ToDictionary(t => t, t => t.values[familyParameter]);
            parameters.RemoveAt(index);
            foreach (var t in values.Keys) t.values.Remove(familyParameter);
            document.RecordUndo(() => { parameters.Insert(index, familyParameter); foreach (var kv in values) kv.Key.values[familyParameter] = kv.Value; }, document.OwnerFamily);
        }

        private readonly Dictionary<Parameter, FamilyParameter> associations = new Dictionary<Parameter, FamilyParameter>();
        /// <summary>the family parameter an element's parameter is tied to, or null</summary>
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) =>
            elementParameter != null && associations.TryGetValue(elementParameter, out var p) ? p : null;

        /// <summary>Sets (or with null clears) the parameter's formula; needs an open transaction.</summary>
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            document.CheckModifiable();
            if (familyParameter == null || !parameters.Contains(familyParameter)) throw new Exceptions.ArgumentException("The parameter is not in this family.");
            string old = familyParameter.Formula;
            familyParameter.Formula = formula ?? "";
            document.RecordUndo(() => familyParameter.Formula = old, document.OwnerFamily);
        }

        public void Set(FamilyParameter parameter, ElementId value) => Store(parameter, StorageType.ElementId, value);

        /// <summary>Adds a family parameter of a spec (its storage follows the spec); needs an open transaction, and the name must be new.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            var definition = new InternalDefinition(parameterName) { GroupTypeId = groupTypeId ?? new ForgeTypeId(), DataType = specTypeId ?? new ForgeTypeId() };
            return AddLocal(definition, BindingMap.StorageOf(definition), isInstance);
        }

        /// <summary>Adds a "Family Type" parameter (an element id) choosing a nested family of that category; needs an open transaction, and the name must be new.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, Category familyCategory, bool isInstance)
        {
            if (familyCategory == null) throw new Exceptions.ArgumentException("The category is null.");
            return AddLocal(new InternalDefinition(parameterName) { GroupTypeId = groupTypeId ?? new ForgeTypeId() }, StorageType.ElementId, isInstance);
        }

        private FamilyParameter AddLocal(InternalDefinition definition, StorageType storage, bool isInstance)
        {
            document.CheckModifiable();
            if (string.IsNullOrEmpty(definition.Name) || get_Parameter(definition.Name) != null)
                throw new Exceptions.ArgumentException("The parameter name is empty or already in use in this family.");
            var parameter = new FamilyParameter(definition, storage, isInstance);
            parameters.Add(parameter);
            document.RecordUndo(() => parameters.Remove(parameter), document.OwnerFamily);
            return parameter;
        }

        /// <summary>the types a Family Type parameter can take: the family document's loaded family symbols</summary>
        public ISet<ElementId> GetFamilyTypeParameterValues(FamilyParameter familyParameter)
        {
            if (familyParameter == null || familyParameter.StorageType != StorageType.ElementId)
                throw new Exceptions.ArgumentException("The parameter is not a Family Type parameter.");
            return new HashSet<ElementId>(document.AllElements.OfType<FamilySymbol>().Select(s => s.Id));
        }
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> values = new Dictionary<FamilyParameter, object>();

        /// <summary>Sets the type's value of a parameter (stand-in: how a family type gets its values).</summary>
        public void SetValue(FamilyParameter p, object value) => values[p] = value;
        public bool HasValue(FamilyParameter p) => p != null && values.ContainsKey(p);
        public string AsString(FamilyParameter p) => p != null && values.TryGetValue(p, out var v) && p.StorageType == StorageType.String ? (string)v : null;
        public double? AsDouble(FamilyParameter p) => p != null && values.TryGetValue(p, out var v) && p.StorageType == StorageType.Double ? Convert.ToDouble(v) : null;
        public int? AsInteger(FamilyParameter p) => p != null && values.TryGetValue(p, out var v) && p.StorageType == StorageType.Integer ? Convert.ToInt32(v) : null;
        /// <summary>the family document the type belongs to (set when it is added)</summary>
        internal Document Document { get; set; }
        public ElementId AsElementId(FamilyParameter p) => p != null && values.TryGetValue(p, out var v) && p.StorageType == StorageType.ElementId ? (ElementId)v : null;
        /// <summary>the value as text: numbers plainly, a Family Type by its element's name</summary>
        public string AsValueString(FamilyParameter p) => p == null || !values.TryGetValue(p, out var v) || v == null ? null : p.StorageType switch
        {
            StorageType.String => (string)v,
            StorageType.Double => Convert.ToDouble(v).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture),
            StorageType.Integer => Convert.ToInt32(v).ToString(System.Globalization.CultureInfo.CurrentCulture),
            StorageType.ElementId => Document?.GetElement((ElementId)v)?.Name,
            _ => null,
        };
    }
}
