using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// While in scope, the failures Revit raises when any transaction commits are gathered as
    /// "Severity: text" (first seen first) instead of being left to Revit's warning box. Warnings are
    /// dismissed unless showToolTip leaves them to Revit's own non-blocking warning; with bForce an
    /// error rolls its transaction back quietly instead of stopping on Revit's error dialog.
    /// </summary>
    public sealed class SuppressRevitWarnings : IDisposable
    {
        private readonly Application app;
        private readonly bool bForce;
        private readonly bool showToolTip;
        private readonly List<string> intercepted = new List<string>();

        public SuppressRevitWarnings(Application app, bool bForce = false, bool showToolTip = false)
        {
            this.app = app;
            this.bForce = bForce;
            this.showToolTip = showToolTip;
            if (app != null) app.FailuresProcessing += OnFailuresProcessing;
        }

        public IReadOnlyList<string> InterceptedMessages => intercepted;

        private void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor fa = e.GetFailuresAccessor();
            bool error = false;
            foreach (FailureMessageAccessor m in fa.GetFailureMessages())
            {
                string text = m.GetSeverity() + ": " + m.GetDescriptionText();
                if (!intercepted.Contains(text)) intercepted.Add(text);
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    if (!showToolTip) fa.DeleteWarning(m);
                }
                else error = true;
            }
            if (error && bForce) e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
        }

        /// <summary>The gathered messages, or null when there are none.</summary>
        public JArray WarningsOrNull() => Warnings.OrNull(intercepted);

        /// <summary>Adds the gathered messages to a reply's "warnings" (only when there are some).</summary>
        public void AttachWarnings(JObject result) => Warnings.Attach(result, intercepted);

        public void Dispose()
        {
            if (app != null) app.FailuresProcessing -= OnFailuresProcessing;
        }
    }

    /// <summary>The "warnings" array that the suppressors add to a reply.</summary>
    internal static class Warnings
    {
        public static JArray OrNull(IReadOnlyList<string> messages) => messages.Count == 0 ? null : new JArray(messages);

        /// <summary>Appends the messages that the reply's "warnings" does not hold yet.</summary>
        public static void Attach(JObject result, IReadOnlyList<string> messages)
        {
            if (result == null || messages.Count == 0) return;
            JArray warnings = result["warnings"] as JArray ?? new JArray();
            foreach (string m in messages)
                if (!warnings.Values<string>().Contains(m)) warnings.Add(m);
            result["warnings"] = warnings;
        }
    }
}
