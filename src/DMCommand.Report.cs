using System;
using Autodesk.Revit.ApplicationServices;
using Segment.Model;

namespace ZallaNix
{
    public static partial class DMCommand
    {
        /// <summary>
        /// Reports an exception that ended a command: it is recorded, and the user is shown the
        /// error with the choice of sending it to support. The user cancelling a pick ends the
        /// command the same way and is not an error.
        /// </summary>
        public static void HandleException(string name, Application app, Exception ex) =>
            Report(name, app?.VersionNumber, ex);

        public static void HandleException(string name, ControlledApplication app, Exception ex) =>
            Report(name, app?.VersionNumber, ex);

        private static void Report(string name, string revitVersion, Exception ex)
        {
            if (ex is Autodesk.Revit.Exceptions.OperationCanceledException) return;
            TrackException(name, ex, null);
            string command = DMUtil.RemoveLinebreaks(name ?? "");
            DMUtil.EmailTaskDialog(
                "An error occurred in \"" + command + "\".", ex.Message, command + " Error",
                "***ERROR***\n" +
                "Command: " + command + "\n" +
                "Revit: " + (revitVersion ?? "") + "\n\n" +
                ex);
        }

        /// <summary>
        /// Reports a handled exception with the caller's own message: it is recorded under name,
        /// and the message is shown with the title as its detail.
        /// </summary>
        public static void HandleExceptionMessage(string message, string title, string name, Exception ex, Properties props = null)
        {
            TrackException(name, ex, props);
            DMUtil.MessageBox(message, title);
        }

        public static void HandleExceptionMessage(string message, string title, Application app, string name, Exception ex, Properties props)
            => HandleExceptionMessage(message, title, name, ex, props);
    }
}
