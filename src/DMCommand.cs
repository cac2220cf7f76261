using System;
using Segment.Model;

namespace ZallaNix
{
    /// <summary>
    /// What a command does when something goes wrong: exceptions it handles itself are logged,
    /// the others are reported to the user (see HandleException), and both are recorded in
    /// analytics with the command's name.
    /// </summary>
    public static partial class DMCommand
    {
        /// <summary>Records an exception the code caught and recovered from; the user sees nothing.</summary>
        public static void LogHandledException(string name, Exception ex, Properties props = null)
        {
            Trace.WriteLine(name + ": " + ex);
            DMAnalytics.Track("Handled Exception", name, ExceptionProperties(ex, props));
        }

        /// <summary>Records a failure the code noticed without an exception; the user sees nothing.</summary>
        public static void LogHandledError(string name, Properties props)
        {
            Trace.WriteLine(name);
            DMAnalytics.Track("Handled Error", name, props);
        }

        /// <summary>Records an exception that ended a command, without telling the user.</summary>
        public static void TrackException(string name, Exception ex, Properties props)
        {
            DMAnalytics.CommandFailed();
            DMAnalytics.Track("Exception", name, ExceptionProperties(ex, props));
        }

        private static Properties ExceptionProperties(Exception ex, Properties props)
        {
            props = props ?? new Properties();
            props["exception"] = ex?.GetType().FullName ?? "";
            props["message"] = ex?.Message ?? "";
            return props;
        }
    }
}
