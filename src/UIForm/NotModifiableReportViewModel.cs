using System.Collections.Generic;
using ZallaNix.Utilities;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The elements a command could not change because other users have them checked out, with
    /// their owners, for NotModifiableReportView.
    /// </summary>
    public class NotModifiableReportViewModel : ViewModelBase
    {
        /// <summary>
        /// A null message shows the standard one.
        /// </summary>
        public NotModifiableReportViewModel(List<NotModifiableElement> elements, string message)
        {
            Elements = elements ?? new List<NotModifiableElement>();
            Message = message ?? "These elements are checked out by other users and could not be updated. Have their owners relinquish them, then run the command again.";
        }

        public List<NotModifiableElement> Elements { get; }
        public string Message { get; }
    }
}
