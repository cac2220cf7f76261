using System.Reflection;

using Autodesk.Revit.ApplicationServices;

namespace ZallaNix
{
    /// <summary>
    /// The installed add-in's version and build, as shown in About and stamped into projects.
    /// </summary>
    public static class Version
    {
        private static readonly Assembly assembly = typeof(Version).Assembly;

        public static string Name => "Version " + assembly.GetName().Version.ToString(3);

        public static string Build
        {
            get
            {
                var file = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                return "Build " + (file?.Version ?? assembly.GetName().Version.ToString());
            }
        }

        /// <summary>
        /// The update check. No update source is known to the add-in, so a check asked for by the
        /// user tells what is installed and where it runs; an automatic check says nothing.
        /// </summary>
        public static void Check(bool bUserRequest, Application app)
        {
            if (!bUserRequest)
                return;
            DMUtil.MessageBox("Installed " + Name + "\nInstalled " + Build,
                app == null ? "" : "Running in " + app.VersionName + ".");
        }
    }
}
