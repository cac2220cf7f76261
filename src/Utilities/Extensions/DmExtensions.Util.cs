namespace ZallaNix.Utilities.Extensions
{
    public static partial class DmExtensions
    {
        /// <summary>The value read as a number the way DMUtil.atof reads text.</summary>
        public static double atof(this object value) => DMUtil.atof(value?.ToString());
    }
}
