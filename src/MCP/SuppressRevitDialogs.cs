using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// While in scope, the dialogs Revit would show are answered for the user (see McpIntent) and
    /// their text is gathered (first seen first), so a call with nobody watching does not stop on a
    /// dialog and can still report what Revit said.
    /// </summary>
    public sealed class SuppressRevitDialogs : IDisposable
    {
        /// <summary>The answer given to a suppressed dialog: its OK / default button.</summary>
        private const int IdOk = 1;

        private readonly UIApplication uiapp;
        private readonly List<string> intercepted = new List<string>();

        public SuppressRevitDialogs(UIApplication uiapp, int intent)
        {
            this.uiapp = uiapp;
            Intent = intent;
            if (uiapp != null) uiapp.DialogBoxShowing += OnDialogBoxShowing;
        }

        /// <summary>Why the dialogs are suppressed (McpIntent).</summary>
        public int Intent { get; }

        public IReadOnlyList<string> InterceptedMessages => intercepted;

        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            string text = "Dialog: " + (e is TaskDialogShowingEventArgs td && td.Message != "" ? td.Message : e.DialogId);
            if (!intercepted.Contains(text)) intercepted.Add(text);
            e.OverrideResult(IdOk);
        }

        /// <summary>The gathered messages, or null when there are none.</summary>
        public JArray WarningsOrNull() => Warnings.OrNull(intercepted);

        /// <summary>Adds the gathered messages to a reply's "warnings" (only when there are some).</summary>
        public void AttachWarnings(JObject result) => Warnings.Attach(result, intercepted);

        public void Dispose()
        {
            if (uiapp != null) uiapp.DialogBoxShowing -= OnDialogBoxShowing;
        }
    }
}
