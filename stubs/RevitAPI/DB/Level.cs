// Stand-in for the Revit API (not Autodesk's code): a level of the building.
namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }
}
