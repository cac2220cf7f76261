// Stand-in for the Revit API (not Autodesk's code): the task dialog; no window opens, the answer comes from plain state.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public partial class TaskDialog
    {
        /// <summary>
        /// Answers a shown dialog (stand-in: set by a test or the host) that no DialogBoxShowing handler answered first. Unset,
        /// a dialog answers with its default button, else its first command link, else Ok or Close.
        /// </summary>
        public static Func<TaskDialog, TaskDialogResult> Responder { get; set; }

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExtraCheckBoxText { get; set; } = "";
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
            if (UIApplication.OnDialogBoxShowing(new Events.TaskDialogShowingEventArgs("", MainInstruction)) is int answer) return (TaskDialogResult)answer;
            if (Responder != null) return Responder(this);
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            foreach (var id in CommandLinks.Keys) return (TaskDialogResult)id;
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}
