// Stand-in for the Revit API (not Autodesk's code): an axis-aligned box given by its two corners.
namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }
}
