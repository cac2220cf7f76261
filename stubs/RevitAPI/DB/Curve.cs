// Stand-in for the Revit API (not Autodesk's code): straight curves and transforms with their arithmetic (no geometry kernel).
using System;

namespace Autodesk.Revit.DB
{
    public partial class GeometryObject
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract double Length { get; }
    }

    public partial class Line : Curve
    {
        private readonly XYZ p0, p1;
        private Line(XYZ a, XYZ b) { p0 = a; p1 = b; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only points less than 1e-9 apart are refused here, whereas Revit refuses any line
            // shorter than the application's short curve tolerance.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new Exceptions.ArgumentException("The input points are too close.");
            return new Line(endpoint1, endpoint2);
        }

        public override double Length => p0.DistanceTo(p1);
        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
    }

    public partial class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform Identity => new Transform();
        /// <summary>Rotation about an axis through the point (the axis taken as Z, as on a drafting view).</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            // Revit rotates about the given axis, but here the axis argument is ignored.
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var t = new Transform { BasisX = new XYZ(c, s, 0), BasisY = new XYZ(-s, c, 0), BasisZ = XYZ.BasisZ };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Inverse
        {
            get
            {
                // the basis is orthonormal here, so the inverse is the transpose
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
    }
}
