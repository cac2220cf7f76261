// Stand-in for the Revit API (not Autodesk's code): the bindings of (shared) parameters to categories of a document, and the parameter groups.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>
    /// The document's parameter bindings. Binding a definition gives every element of a bound
    /// category that lacks it the parameter (no value yet); it needs an open transaction.
    /// </summary>
    public partial class BindingMap
    {
        private readonly Document document;
        private readonly List<KeyValuePair<Definition, Binding>> map = new List<KeyValuePair<Definition, Binding>>();
        private readonly Dictionary<Definition, ForgeTypeId> groups = new Dictionary<Definition, ForgeTypeId>();

        internal BindingMap(Document document) { this.document = document; }

        /// <summary>the definition's binding (found by the definition or its name), or null</summary>
        public Binding this[Definition key] => map.FirstOrDefault(p => Same(p.Key, key)).Value;

        public bool Insert(Definition key, Binding item) => Insert(key, item, null);
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || item == null || this[key] != null) return false;
            Put(key, item, groupTypeId);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || item == null) return false;
            Put(key, item, groupTypeId);
            return true;
        }

        public bool Contains(Definition key) => this[key] != null;

        /// <summary>Removes the definition's binding (elements keep their parameters); needs an open transaction.</summary>
        public bool Remove(Definition key)
        {
            if (key == null || this[key] == null) return false;
            document.CheckModifiable();
            var before = map.ToList();
            map.RemoveAll(p => Same(p.Key, key));
            document.RecordUndo(() => { map.Clear(); map.AddRange(before); });
            return true;
        }
        public int Size => map.Count;

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(map.ToList());

        private void Put(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            document.CheckModifiable();
            // the map keeps its own copy of the categories: changing a binding after inserting it changes nothing until ReInsert
            if (item is InstanceBinding ib) { var categories = new CategorySet(); categories.UnionWith(ib.Categories); item = new InstanceBinding(categories); }
            var before = map.ToList();
            map.RemoveAll(p => Same(p.Key, key));
            map.Add(new KeyValuePair<Definition, Binding>(key, item));
            if (groupTypeId != null) groups[key] = groupTypeId;
            document.RecordUndo(() => { map.Clear(); map.AddRange(before); });
            foreach (Element e in document.AllElements.ToList())
                if (Apply(e, key, item) is Parameter added) document.RecordUndo(() => e.RemoveParameter(added));
        }

        /// <summary>Gives an element added to the document the parameters bound to its category.</summary>
        internal void Apply(Element e)
        {
            foreach (var p in map) Apply(e, p.Key, p.Value);
        }

        private static Parameter Apply(Element e, Definition key, Binding item) =>
            item is ElementBinding eb && e.Category != null && eb.Categories.Contains(e.Category) && e.get_Parameter(key) == null
                ? e.AddParameter(new Parameter(key, StorageOf(key))) : null;

        private static bool Same(Definition a, Definition b) =>
            a == b || (a is ExternalDefinition ea && b is ExternalDefinition eb ? ea.GUID == eb.GUID : a.Name == b?.Name);

        /// <summary>the storage of a definition's spec: yes/no and integers in an Integer, texts (and no spec) in a String, measures in a Double</summary>
        internal static StorageType StorageOf(Definition def)
        {
            ForgeTypeId spec = def.GetDataType();
            if (spec == SpecTypeId.Boolean.YesNo || spec == SpecTypeId.Int.Integer) return StorageType.Integer;
            if (spec == null || spec.Empty() || spec == SpecTypeId.Custom || spec == SpecTypeId.String.Text || spec == SpecTypeId.String.MultilineText) return StorageType.String;
            return StorageType.Double;
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> items;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
        public Definition Key => items[index].Key;
        public object Current => items[index].Value;
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId General { get; } = new ForgeTypeId("group:general");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
        public static ForgeTypeId FireProtection { get; } = new ForgeTypeId("group:fireProtection");
    }

    public partial class Document
    {
        private BindingMap parameterBindings;
        public BindingMap ParameterBindings => parameterBindings ??= new BindingMap(this);
    }
}
