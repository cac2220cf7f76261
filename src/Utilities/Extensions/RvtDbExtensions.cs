using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
    /// <summary>Extension methods on Revit database objects.</summary>
    public static partial class RvtDbExtensions
    {
        /// <summary>The id as an int, the form the add-in's caches and stored lists use.</summary>
        public static int GetIntValue(this ElementId id) => (int)id.Value;

        public static long GetIdValue(this ElementId id) => id.Value;

        /// <summary>A built-in category's id as the category's name (without OST_); any other id as its number.</summary>
        public static string MapToString(this ElementId id) => System.Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value)
            ? ((BuiltInCategory)id.Value).ToString().Replace("OST_", "") : id.Value.ToString();

        public static bool IsInGroup(this Element e) => e.GroupId != ElementId.InvalidElementId;

        /// <summary>
        /// Writes an empty last-modified value to the element in a transaction of its own, so that
        /// Revit raises its own message for an element the user cannot edit (for example one that
        /// another user owns).
        /// </summary>
        public static void ForceRevitError(this Element e)
        {
            using (Transaction t = new Transaction(e.Document, "Forcing Revit Error"))
            {
                t.Start();
                e.get_Parameter(DMP.LastModified)?.Set("");
                t.Commit();
            }
        }
    }
}
