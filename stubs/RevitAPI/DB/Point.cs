// Stand-in for the Revit API (not Autodesk's code): a point as a geometry object.
namespace Autodesk.Revit.DB
{
    public partial class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }
        public static Point Create(XYZ coord) => new Point(coord);
        public XYZ Coord { get; }
    }
}
