using Autodesk.Revit.DB;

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
    }
}
