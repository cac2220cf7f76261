using System;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ZallaNix
{
    public static partial class DMUtil
    {
        /// <summary>
        /// The shared parameters file the application points at; null (after telling the user,
        /// under the command's name) when it cannot be read.
        /// </summary>
        public static DefinitionFile OpenSharedParameterFile(Application app, string sCommandName)
        {
            try
            {
                return app.OpenSharedParameterFile();
            }
            catch (Exception ex)
            {
                MessageBox(sCommandName + "\n\nThe shared parameters file could not be read:\n" + app.SharedParametersFilename, ex.Message);
                return null;
            }
        }
    }
}
