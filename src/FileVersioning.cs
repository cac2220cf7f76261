using System.IO;

using Autodesk.Revit.DB;

using ZallaNix.Customization;

namespace ZallaNix
{
    /// <summary>
    /// Where the library files (riser families and projects) are found: in the user's
    /// customization folder, or among the files installed with the add-in.
    /// </summary>
    public static class FileVersioning
    {
        public static string AppDataFilePath(Document doc, string sName, string sExtension)
        {
            return AppDataFilePath(doc, sName, sExtension, false);
        }

        /// <summary>
        /// The full path of the file of that name and extension; "" for an empty name. The file
        /// need not exist: callers check.
        /// </summary>
        public static string AppDataFilePath(Document doc, string sName, string sExtension, bool bUseCustomizationPath)
        {
            if (string.IsNullOrEmpty(sName))
                return "";
            string sFile = sName.EndsWith(sExtension, System.StringComparison.OrdinalIgnoreCase) ? sName : sName + sExtension;
            if (bUseCustomizationPath)
                return Path.Combine(UserOptions.CustomizationPath(), sFile);
            return DMUtil.InstallFilePath(sFile);
        }
    }
}
