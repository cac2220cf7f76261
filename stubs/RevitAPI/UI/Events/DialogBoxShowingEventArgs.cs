// Stand-in for the Revit API (not Autodesk's code): a Revit dialog about to be shown, which a handler may answer instead of the user.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId ?? ""; }

        public string DialogId { get; }

        /// <summary>The answer a handler gave, or null when the dialog is to be shown.</summary>
        internal int? Override { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            Override = resultCode;
            return true;
        }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message ?? ""; }

        public string Message { get; }
    }
}
