// Stand-in for the Revit API (not Autodesk's code): element ids as plain long values.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter bip) { Value = (long)bip; }
        public ElementId(BuiltInCategory bic) { Value = (long)bic; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId id && Equals(id);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
        public static bool operator <=(ElementId a, ElementId b) => a.Value <= b.Value;
        public static bool operator >=(ElementId a, ElementId b) => a.Value >= b.Value;
    }
}
