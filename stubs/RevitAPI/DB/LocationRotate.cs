// Stand-in for the Revit API (not Autodesk's code): turning an element's point location about an axis.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Location
    {
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public partial class LocationPoint
    {
        /// <summary>Turns the point about the (vertical) axis and adds the angle to the rotation; the element's box turns with it.</summary>
        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            var oldP = Point; var oldR = Rotation;
            Point = t.OfPoint(oldP);
            Rotation = oldR + angle;
            return true;
        }
    }

    public partial class Element
    {
        /// <summary>Turns the element (its point and box) about the axis, undone with the transaction.</summary>
        internal void RotateBy(Line axis, double angle)
        {
            Document?.CheckModifiable();
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (Location is LocationPoint lp)
            {
                var p = lp.Point; var r = lp.Rotation;
                Document?.RecordUndo(() => { lp.Point = p; lp.Rotation = r; }, this);
                lp.Rotate(axis, angle);
            }
            if (BoundingBox != null)
            {
                var box = BoundingBox;
                Document?.RecordUndo(() => BoundingBox = box, this);
                XYZ a = t.OfPoint(box.Min), b = t.OfPoint(new XYZ(box.Max.X, box.Min.Y, box.Min.Z)),
                    c = t.OfPoint(new XYZ(box.Min.X, box.Max.Y, box.Max.Z)), d = t.OfPoint(box.Max);
                BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)), Math.Min(box.Min.Z, box.Max.Z)),
                    Max = new XYZ(Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)), Math.Max(box.Min.Z, box.Max.Z)),
                };
            }
        }
    }
}
