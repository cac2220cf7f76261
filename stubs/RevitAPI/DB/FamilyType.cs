// Stand-in for the Revit API (not Autodesk's code): a type of the family being edited in a family document.
namespace Autodesk.Revit.DB
{
    public partial class FamilyType
    {
        public FamilyType(string name) { Name = name ?? ""; }
        public string Name { get; set; }

    }
}
