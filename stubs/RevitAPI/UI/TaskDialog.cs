// Stand-in for the Revit API (not Autodesk's code): a task dialog that answers from plain state (no windows).
// Stand-in for the Revit API (not Autodesk's code): the task dialog; no window opens, the answer comes from plain state.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    [System.Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public partial class TaskDialog
    {
        /// <summary>Stand-in: the answers the next dialogs give, in order; with none left a dialog answers its default button.</summary>
        public static Queue<TaskDialogResult> PendingResults { get; } = new Queue<TaskDialogResult>();
        /// <summary>Stand-in: whether the next dialogs come back with their extra check box ticked.</summary>
        public static bool PendingVerificationChecked { get; set; }
        /// <summary>Stand-in: the dialogs shown so far (title and main instruction).</summary>
        public static List<string> Shown { get; } = new List<string>();

        private readonly Dictionary<TaskDialogCommandLinkId, string> links = new Dictionary<TaskDialogCommandLinkId, string>();
        private bool verified;

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public partial class TaskDialog
    {
        /// <summary>
        /// Answers a shown dialog (stand-in: set by a test or the host). Unset, a dialog answers with its default
        /// button, else its first command link, else Ok or Close.
        /// </summary>
        public static Func<TaskDialog, TaskDialogResult> Responder { get; set; }

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExtraCheckBoxText { get; set; } = "";
        public string VerificationText { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction) => links[id] = mainInstruction;
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction, string supportingText) => links[id] = mainInstruction;
        public bool WasExtraCheckBoxChecked() => verified;
        public bool WasVerificationChecked() => verified;

        public TaskDialogResult Show()
        {
            Shown.Add(Title + ": " + MainInstruction);
            verified = PendingVerificationChecked;
            if (PendingResults.Count > 0) return PendingResults.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            return CommonButtons == TaskDialogCommonButtons.None ? TaskDialogResult.Cancel : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        public TaskDialogIcon MainIcon { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public IDictionary<TaskDialogCommandLinkId, string> CommandLinks { get; } = new SortedDictionary<TaskDialogCommandLinkId, string>();
        /// <summary>the state of the extra check box after Show (stand-in: a responder may set it)</summary>
        public bool ExtraCheckBoxChecked { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => CommandLinks[id] = mainContent;
        public bool WasExtraCheckBoxChecked() => ExtraCheckBoxChecked;

        public TaskDialogResult Show()
        {
            if (Responder != null) return Responder(this);
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            foreach (var id in CommandLinks.Keys) return (TaskDialogResult)id;
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}
