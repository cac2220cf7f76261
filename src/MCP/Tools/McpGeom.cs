using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Geometry JSON shapes, shared by the read model and the routing tools.</summary>
    internal static class McpGeom
    {
        /// <summary>decimals for directional values — a display unit's decimal place would smear a [0,1] vector's components together</summary>
        public const int VectorDecimals = 6;

        // Lengths delegate to McpUnits
        public static double Len(double internalFeet) => McpUnits.Len(internalFeet);
        /// <summary>
        /// Lengths come in as internal feet and leave in McpUnits' display unit; vectors are
        /// unitless and only rounded.
        /// </summary>
        public static string LenText(double internalFeet) => McpUnits.LenText(internalFeet);
        public static double Vec(double v) => Fix(v, VectorDecimals);
        public static double Area(double internalSqFt) => McpUnits.Area(internalSqFt);

        private static double Fix(double v, int decimals)
        {
            // NaN and infinities pass through, since Math.Round leaves them unchanged anyway.
            if (double.IsNaN(v) || double.IsInfinity(v)) return v;
            // Example: 0.7071065 rounds to 0.707107, and -0.0000001 rounds to -0, which the next
            // line turns into 0.
            double r = System.Math.Round(v, decimals, System.MidpointRounding.AwayFromZero);
            return r == 0 ? 0 : r;               // normalize -0
        }

        /// <summary>
        /// Points go through Len, so their coordinates are in display units; Direction does not.
        /// </summary>
        public static JObject Point(XYZ p) => new JObject
        {
            ["x"] = Len(p.X), ["y"] = Len(p.Y), ["z"] = Len(p.Z)
        };
        public static JObject Point2D(XYZ p) => new JObject
        {
            ["x"] = Len(p.X), ["y"] = Len(p.Y)
        };
        public static JObject Direction(XYZ v) => new JObject { ["x"] = Vec(v.X), ["y"] = Vec(v.Y), ["z"] = Vec(v.Z) };

        /// <summary>bbox, or null</summary>
        public static JObject Bbox(BoundingBoxXYZ bb) => bb == null ? null : new JObject
        {
            ["minXYZ"] = Point(bb.Min), ["maxXYZ"] = Point(bb.Max)
        };
    }
}
