using System;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Segment.Model;

namespace ZallaNix
{
    /// <summary>
    /// Usage analytics. A command runs inside a BeginCommand scope and is recorded when the scope
    /// ends, but only if ArmCommand named it (so a command that stops at its document or view
    /// check is never counted). A command that reports its own event (Calculate sends one per run
    /// with its scope, result and duration through TrackCommand) calls DeferCommand instead.
    /// </summary>
    public static class DMAnalytics
    {
        /// <summary>The analytics library's project key (none: nothing is sent from this build).</summary>
        private const string WriteKey = "";

        private static string revitVersion = "";
        private static CommandScope current;

        public static void Init(ControlledApplication application)
        {
            revitVersion = application?.VersionNumber ?? "";
            Segment.Analytics.Initialize(WriteKey);
        }

        /// <summary>Opens the scope of one command run; disposing it records the armed command.</summary>
        public static IDisposable BeginCommand() => current = new CommandScope(current);

        /// <summary>Names the running command, to be recorded when its scope ends.</summary>
        public static void ArmCommand(string name)
        {
            if (current != null) current.Name = name;
        }

        /// <summary>The running command records its own event; its scope records none.</summary>
        public static void DeferCommand(string name)
        {
            if (current != null) current.Name = null;
        }

        /// <summary>Marks the running command as failed, so its event says so.</summary>
        internal static void CommandFailed()
        {
            if (current != null) current.Failed = true;
        }

        public static void TrackCommand(string name, Properties props) => Track("Command", name, props);

        internal static void Track(string eventName, string name, Properties props)
        {
            if (Segment.Analytics.Client == null) return;
            props = props ?? new Properties();
            props["name"] = name;
            props["revit_version"] = revitVersion;
            Segment.Analytics.Client.Track(Environment.UserName, eventName, props);
        }

        /// <summary>Hands the queued events to the library before Revit closes.</summary>
        public static void Flush() => Segment.Analytics.Client?.Flush();

        private sealed class CommandScope : IDisposable
        {
            private readonly CommandScope outer;
            private readonly Stopwatch watch = Stopwatch.StartNew();

            public CommandScope(CommandScope outer) { this.outer = outer; }

            public string Name { get; set; }
            public bool Failed { get; set; }

            public void Dispose()
            {
                if (current == this) current = outer;
                if (Name == null) return;
                Properties props = new Properties();
                props["result"] = Failed ? "error" : "ok";
                props["duration_ms"] = watch.ElapsedMilliseconds;
                TrackCommand(Name, props);
                Name = null;
            }
        }
    }
}
