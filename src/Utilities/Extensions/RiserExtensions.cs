using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix.Utilities.Extensions
{
    public static class RiserExtensions
    {
        /// <summary>
        /// Text height of a tag type. TEXT_SIZE is a paper size, so callers multiply it by the view
        /// scale to get model units.
        /// </summary>
        public static double TagTextHeight(this FamilySymbol fsTag)
        {
            return DMUtil.GetParamDouble(fsTag, BuiltInParameter.TEXT_SIZE);
        }

        /// <summary>
        /// Whether two boxes of a drafting view meet in plan (X and Y); boxes that only touch meet.
        /// </summary>
        public static bool Overlaps(this BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
        }

        /// <summary>
        /// The voltage type's actual value in volts. Revit keeps electrical potential in internal
        /// units, of which one volt is 10.7639104 (a square metre's worth of square feet).
        /// </summary>
        public static double Actual(this VoltageType vt)
        {
            return vt.ActualValue * 0.09290304;
        }
    }
}
