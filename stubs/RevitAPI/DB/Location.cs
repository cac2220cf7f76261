// Stand-in for the Revit API (not Autodesk's code): where an element stands (a point with a rotation, or a curve).
using System;

// Stand-in for the Revit API (not Autodesk's code): where an element is placed, a point with a rotation.
namespace Autodesk.Revit.DB
{
    public partial class Location
    {
        internal Element Owner;

        /// <summary>Moves the element by the vector; changes need an open transaction.</summary>
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;

        protected void Change(Action doIt, Action undoIt)
        {
            Owner?.Document?.CheckModifiable();
            Owner?.Document?.RecordUndo(undoIt);
            doIt();
        }
        public virtual bool Move(XYZ translation) => false;
    }

    public partial class LocationPoint : Location
    {
        private XYZ point = XYZ.Zero;
        private double rotation;

        public LocationPoint(XYZ p = null, double rotation = 0) { point = p ?? XYZ.Zero; this.rotation = rotation; }

        public XYZ Point
        {
            get => point;
            set { var old = point; Change(() => point = value, () => point = old); }
        }
        public double Rotation => rotation;

        public override bool Move(XYZ translation)
        {
            var old = point;
            Change(() => point = old + translation, () => point = old);
            return true;
        }

        /// <summary>Turns the point about the axis (in the XY plane) and adds the angle to the rotation.</summary>
        public override bool Rotate(Line axis, double angle)
        {
            var oldP = point; var oldR = rotation;
            var c = axis.Origin;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            var d = point - c;
            var np = new XYZ(c.X + d.X * cos - d.Y * sin, c.Y + d.X * sin + d.Y * cos, point.Z);
            Change(() => { point = np; rotation = oldR + angle; }, () => { point = oldP; rotation = oldR; });
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve curve;
        public LocationCurve(Curve c) { curve = c; }
        public Curve Curve
        {
            get => curve;
            set { var old = curve; Change(() => curve = value, () => curve = old); }
        }
        public override bool Move(XYZ translation)
        {
            var old = curve;
            Change(() => curve = old.CreateTransformed(Transform.CreateTranslation(translation)), () => curve = old);
            return true;
        }
    }

    public partial class Element
    {
        private Location location;
        /// <summary>Stand-in: set by whoever builds the model or places the element.</summary>
        public Location Location
        {
            get => location;
            set { location = value; if (value != null) value.Owner = this; }
        }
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
