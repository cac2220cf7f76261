// Stand-in for the Revit API (not Autodesk's code): families, their types (symbols) and placed instances.
namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
    }

    public partial class FamilySymbol : ElementType
    {
        /// <summary>the family the type belongs to (stand-in: set by whoever builds the model)</summary>
        public Family Family { get; set; }
    }

    public partial class FamilyInstance : Element
    {
        /// <summary>the instance's type (stand-in: set by whoever builds the model)</summary>
        public FamilySymbol Symbol { get; set; }
    }
}
