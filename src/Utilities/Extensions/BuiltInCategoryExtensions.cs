using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
    public static class BuiltInCategoryExtensions
    {
        /// <summary>
        /// Stamps the element's last-modified parameter with the current date and time, so the
        /// not-modifiable report can show when the add-in last updated it. An element without the
        /// parameter, or with a read-only one, is left as it is.
        /// </summary>
        public static void SetModifiedTimeStamp(this Element e)
        {
            Parameter p = e?.get_Parameter(DMP.LastModified);
            if (p == null || p.IsReadOnly) return;
            p.Set(DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
        }
    }
}
