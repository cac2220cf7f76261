// Stand-in for the Revit API (not Autodesk's code): a type of the family being edited in a family document.
namespace Autodesk.Revit.DB
{
    public partial class FamilyType
    {
        public FamilyType(string name) { Name = name ?? ""; }
        public string Name { get; set; }

        internal readonly System.Collections.Generic.Dictionary<FamilyParameter, object> values = new System.Collections.Generic.Dictionary<FamilyParameter, object>();
        public bool HasValue(FamilyParameter p) => values.ContainsKey(p);
        public double? AsDouble(FamilyParameter p) => values.TryGetValue(p, out var v) && p.StorageType == StorageType.Double ? System.Convert.ToDouble(v) : (double?)null;
        public int? AsInteger(FamilyParameter p) => values.TryGetValue(p, out var v) && p.StorageType == StorageType.Integer ? System.Convert.ToInt32(v) : (int?)null;
        public string AsString(FamilyParameter p) => values.TryGetValue(p, out var v) && p.StorageType == StorageType.String ? (string)v : null;
    }
}
