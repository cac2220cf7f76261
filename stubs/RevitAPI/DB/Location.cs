// Stand-in for the Revit API (not Autodesk's code): where an element is placed, a point with a rotation.
namespace Autodesk.Revit.DB
{
    public partial class Location
    {
        public virtual bool Move(XYZ translation) => false;
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        /// <summary>the rotation in radians about the Z axis</summary>
        public double Rotation { get; set; }
        public override bool Move(XYZ translation)
        {
            Point = Point + translation;
            return true;
        }
    }
}
