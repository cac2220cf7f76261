using Autodesk.Revit.UI;

namespace ZallaNix
{
    public static partial class DMCommand
    {
        /// <summary>
        /// The gate of every project command: a project (not a family) must be active, and it is
        /// configured for the add-in before the command's first use in it (set-up, migration of older
        /// project data, schema upgrades). False when the command must not run; the user has been told
        /// why, except when configuring was refused or failed, which reports itself.
        /// </summary>
        public static bool CheckProjectDocument(ExternalCommandData commandData)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                DMUtil.MessageBox("Open a project before running this command.");
                return false;
            }
            if (uidoc.Document.IsFamilyDocument)
            {
                DMUtil.MessageBox("This command works in projects only.", "Open a project and run the command again.");
                return false;
            }
            return Main.ConfigureDocumentDuringCommand(uidoc);
        }
    }
}
