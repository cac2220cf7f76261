// Stand-in for the Revit API (not Autodesk's code): levels and tags, plain elements.
namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }

    public partial class IndependentTag : Element
    {
    }
}
