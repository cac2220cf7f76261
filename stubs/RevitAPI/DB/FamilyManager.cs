// Stand-in for the Revit API (not Autodesk's code): a family document's types and their parameter values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FamilyParameter
    {
        public FamilyParameter(Definition definition) { Definition = definition; }
        public Definition Definition { get; }
    }

    public partial class FamilyType
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public FamilyType(string name) { Name = name; }
        public string Name { get; }
        public bool HasValue(FamilyParameter p) => p != null && values.ContainsKey(p.Definition.Name);
        public double? AsDouble(FamilyParameter p) => p != null && values.TryGetValue(p.Definition.Name, out var v) && v is double d ? d : (double?)null;
        public string AsString(FamilyParameter p) => p != null && values.TryGetValue(p.Definition.Name, out var v) ? v as string : null;
        /// <summary>Stand-in: a value of the type (how a family is built).</summary>
        public void SetValue(FamilyParameter p, object value) => values[p.Definition.Name] = value;
    }

    public partial class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> items = new List<FamilyType>();
        internal FamilyTypeSet(IEnumerable<FamilyType> types) { items.AddRange(types); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class FamilyManager
    {
        private readonly List<FamilyType> types = new List<FamilyType>();
        private readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        public FamilyTypeSet Types => new FamilyTypeSet(types);
        public FamilyType CurrentType { get; set; }
        public IList<FamilyParameter> GetParameters() => parameters.ToList();
        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>Stand-in: how a family document is built.</summary>
        public FamilyType AddType(string name) { var t = new FamilyType(name); types.Add(t); CurrentType ??= t; return t; }
        public FamilyParameter AddParameter(string name) { var p = new FamilyParameter(new InternalDefinition(name)); parameters.Add(p); return p; }
    }

    public partial class Document
    {
        private FamilyManager familyManager;
        /// <summary>The family document's types; null in a project.</summary>
        public FamilyManager FamilyManager => IsFamilyDocument ? familyManager ??= new FamilyManager() : null;
    }
}
