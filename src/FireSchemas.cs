/*
 * Holds constant strings: a vendor prefix that GetSchemaName puts before a given name, and a set
 * of circuit-type field keys.
 */
namespace ZallaNix
{
    public static class FireSchemas
    {
        public const string sVendorId = "FireBIM";

        /// <summary>
        /// Joins the vendor id and the name with an underscore, so "Circuit" gives
        /// "FireBIM_Circuit"; a null name gives "FireBIM_".
        /// </summary>
        public static string GetSchemaName(string sName)
        {
            return sVendorId + "_" + sName;
        }

        /// <summary>
        /// Most values repeat the constant's own name, but the two segment keys add an underscore
        /// and sx has a different value.
        /// </summary>
        public static class CircuitType
        {
            public const string sName = "sName";
            public const string sLabel = "sLabel";
            public const string sAddressPrefix = "sAddressPrefix";
            public const string sAddressSuffix = "sAddressSuffix";
            public const string sSegmentFamily = "sSegment_family";
            public const string sSegmentType = "sSegment_type";
            public const string sx = "sxCircuitType";
            public const string iEolGraphicClassA = "iEolGraphicClassA";
            public const string sEolGraphicClassA = "sEolGraphicClassA";
            public const string sEolTypeClassA = "sEolTypeClassA";
            public const string iEolGraphicClassB = "iEolGraphicClassB";
            public const string sEolGraphicClassB = "sEolGraphicClassB";
            public const string sEolTypeClassB = "sEolTypeClassB";
            public const string sEolDeviceLabel = "sEolDeviceLabel";
        }
    }
}
