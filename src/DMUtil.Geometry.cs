using System;

using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>
    /// Plane geometry of the riser drawing (in the XY plane of a drafting view): angles, polar
    /// points, line intersections and boxes.
    /// </summary>
    public static partial class DMUtil
    {
        /// <summary>
        /// Two values closer than this are the same point or coordinate.
        /// </summary>
        private const double dTolerance = 1.0e-6;

        public static bool Eq(this XYZ p1, XYZ p2)
        {
            return p1.IsAlmostEqualTo(p2, dTolerance);
        }

        public static bool EqualX(this XYZ p1, XYZ p2)
        {
            return Math.Abs(p1.X - p2.X) < dTolerance;
        }

        public static bool EqualY(this XYZ p1, XYZ p2)
        {
            return Math.Abs(p1.Y - p2.Y) < dTolerance;
        }

        /// <summary>
        /// True when the point lies at the given Y.
        /// </summary>
        public static bool EqualY(this XYZ p, double dY)
        {
            return Math.Abs(p.Y - dY) < dTolerance;
        }

        /// <summary>
        /// The angle in the XY plane from p1 to p2, counter-clockwise from the X axis, from 0 to
        /// 2 pi.
        /// </summary>
        public static double Angle(XYZ p1, XYZ p2)
        {
            double a = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>
        /// The point at the distance from p along the angle in the XY plane (Z kept).
        /// </summary>
        public static XYZ Polar(this XYZ p, double dAngle, double dDistance)
        {
            return new XYZ(p.X + dDistance * Math.Cos(dAngle), p.Y + dDistance * Math.Sin(dAngle), p.Z);
        }

        /// <summary>
        /// Of the two angles square to the given one, the one that points down (or, for a vertical
        /// line, to the right).
        /// </summary>
        public static double RotateBelow(double dAngle)
        {
            double a = Math.Cos(dAngle) >= -dTolerance ? dAngle - Math.PI / 2 : dAngle + Math.PI / 2;
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>
        /// Where the line through p1 and p2 meets the line through p3 and p4 in the XY plane.
        /// False for parallel lines.
        /// </summary>
        public static bool Inters(XYZ p1, XYZ p2, XYZ p3, XYZ p4, out XYZ pInters)
        {
            return Inters(p1, p2, p3, p4, false, out pInters);
        }

        /// <summary>
        /// As Inters, but the point must lie on both segments.
        /// </summary>
        public static bool SegmentInters(XYZ p1, XYZ p2, XYZ p3, XYZ p4, out XYZ pInters)
        {
            return Inters(p1, p2, p3, p4, true, out pInters);
        }

        private static bool Inters(XYZ p1, XYZ p2, XYZ p3, XYZ p4, bool bOnSegments, out XYZ pInters)
        {
            pInters = null;
            double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;
            double den = d1x * d2y - d1y * d2x;
            double len = Math.Sqrt(d1x * d1x + d1y * d1y) * Math.Sqrt(d2x * d2x + d2y * d2y);
            if (len < dTolerance || Math.Abs(den) < dTolerance * len)
                return false;
            double t = ((p3.X - p1.X) * d2y - (p3.Y - p1.Y) * d2x) / den;
            double u = ((p3.X - p1.X) * d1y - (p3.Y - p1.Y) * d1x) / den;
            if (bOnSegments)
            {
                double e1 = dTolerance / Math.Sqrt(d1x * d1x + d1y * d1y);
                double e2 = dTolerance / Math.Sqrt(d2x * d2x + d2y * d2y);
                if (t < -e1 || t > 1 + e1 || u < -e2 || u > 1 + e2)
                    return false;
            }
            pInters = new XYZ(p1.X + t * d1x, p1.Y + t * d1y, p1.Z);
            return true;
        }

        public static bool VectorParallel(XYZ v1, XYZ v2)
        {
            double len = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y) * Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
            return Math.Abs(v1.X * v2.Y - v1.Y * v2.X) <= dTolerance * Math.Max(len, 1.0);
        }

        /// <summary>
        /// True when the line through p1 and p2 runs the same way as the line through p3 and p4
        /// (either direction).
        /// </summary>
        public static bool LinesParallel(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            return VectorParallel(p2 - p1, p4 - p3);
        }

        /// <summary>
        /// The distance in the XY plane from p to the line through p1 and p2.
        /// </summary>
        public static double DistanceFromLine(XYZ p1, XYZ p2, XYZ p)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < dTolerance)
                return Math.Sqrt((p.X - p1.X) * (p.X - p1.X) + (p.Y - p1.Y) * (p.Y - p1.Y));
            return Math.Abs(dx * (p.Y - p1.Y) - dy * (p.X - p1.X)) / len;
        }

        /// <summary>
        /// True when p lies on the segment from p1 to p2 (ends included).
        /// </summary>
        public static bool OnLine(XYZ p1, XYZ p2, XYZ p)
        {
            if (DistanceFromLine(p1, p2, p) > dTolerance)
                return false;
            return p.X >= Math.Min(p1.X, p2.X) - dTolerance && p.X <= Math.Max(p1.X, p2.X) + dTolerance &&
                   p.Y >= Math.Min(p1.Y, p2.Y) - dTolerance && p.Y <= Math.Max(p1.Y, p2.Y) + dTolerance;
        }

        /// <summary>
        /// True when the segments p1-p2 and p3-p4 lie on the same line and share more than a point.
        /// </summary>
        public static bool SegmentOverlap(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            if (!LinesParallel(p1, p2, p3, p4) || DistanceFromLine(p1, p2, p3) > dTolerance)
                return false;
            XYZ dir = (p2 - p1).Normalize();
            double a1 = 0, a2 = (p2 - p1).DotProduct(dir);
            double b1 = (p3 - p1).DotProduct(dir), b2 = (p4 - p1).DotProduct(dir);
            double lo = Math.Max(Math.Min(a1, a2), Math.Min(b1, b2));
            double hi = Math.Min(Math.Max(a1, a2), Math.Max(b1, b2));
            return hi - lo > dTolerance;
        }

        /// <summary>
        /// The length of the vector measured along the given angle.
        /// </summary>
        public static double VectorDistanceWithAngle(this System.Windows.Vector v, double dAngle)
        {
            return Math.Abs(v.X * Math.Cos(dAngle) + v.Y * Math.Sin(dAngle));
        }

        /// <summary>
        /// A model length for a size given on paper at the 1:12 scale the riser drawing is made for.
        /// </summary>
        public static double Dimscale(View view, double dValue)
        {
            return dValue * view.Scale / 12.0;
        }

        /// <summary>
        /// Volts from Revit's internal electrical potential, which is measured with feet: one
        /// internal unit is a square foot in square metres (0.09290304) of a volt.
        /// </summary>
        public static double RevitGetVoltsConversion(double dInternal)
        {
            return dInternal * 0.09290304;
        }

        public static BoundingBoxXYZ Copy(BoundingBoxXYZ box)
        {
            if (box == null) return null;
            return new BoundingBoxXYZ { Min = box.Min, Max = box.Max };
        }

        /// <summary>
        /// Grows the first box to take in the second.
        /// </summary>
        public static void Union(BoundingBoxXYZ box, BoundingBoxXYZ other)
        {
            if (box == null || other == null) return;
            box.Min = new XYZ(Math.Min(box.Min.X, other.Min.X), Math.Min(box.Min.Y, other.Min.Y), Math.Min(box.Min.Z, other.Min.Z));
            box.Max = new XYZ(Math.Max(box.Max.X, other.Max.X), Math.Max(box.Max.Y, other.Max.Y), Math.Max(box.Max.Z, other.Max.Z));
        }

        /// <summary>
        /// True when the point lies in the box in the XY plane (edges included).
        /// </summary>
        public static bool Contains(BoundingBoxXYZ box, XYZ p)
        {
            return p.X >= box.Min.X - dTolerance && p.X <= box.Max.X + dTolerance &&
                   p.Y >= box.Min.Y - dTolerance && p.Y <= box.Max.Y + dTolerance;
        }

        /// <summary>
        /// True when the two boxes share any part of the XY plane (touching edges included).
        /// </summary>
        public static bool Overlaps(this BoundingBoxXYZ box, BoundingBoxXYZ other)
        {
            return box.Min.X <= other.Max.X + dTolerance && other.Min.X <= box.Max.X + dTolerance &&
                   box.Min.Y <= other.Max.Y + dTolerance && other.Min.Y <= box.Max.Y + dTolerance;
        }

        public static double Width(BoundingBoxXYZ box)
        {
            return box.Max.X - box.Min.X;
        }
    }
}
