// Stand-in for the Revit API (not Autodesk's code): the arguments of the application's document events (created, opened, saving, closing).
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public abstract partial class RevitAPIPostDocEventArgs : EventArgs
    {
        protected RevitAPIPostDocEventArgs(Document document, RevitAPIEventStatus status) { Document = document; Status = status; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; }
    }

    public abstract partial class RevitAPIPreDocEventArgs : EventArgs
    {
        /// <summary>
        /// This pre-event base derives straight from EventArgs here, whereas in Revit it derives
        /// from RevitAPIPreEventArgs, the class that lets a handler cancel the event.
        /// </summary>
        protected RevitAPIPreDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentCreatingEventArgs : EventArgs
    {
        /// <summary>
        /// Derives straight from EventArgs here; in Revit it also derives from
        /// RevitAPIPreEventArgs.
        /// </summary>
        public DocumentCreatingEventArgs(DocumentType documentType) { DocumentType = documentType; }
        public DocumentType DocumentType { get; }
    }

    public partial class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentCreatedEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
    }

    public partial class DocumentOpeningEventArgs : EventArgs
    {
        public DocumentOpeningEventArgs(string pathName, DocumentType documentType) { PathName = pathName; DocumentType = documentType; }
        public string PathName { get; }
        public DocumentType DocumentType { get; }
    }

    public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
    }

    public partial class DocumentSavingEventArgs : RevitAPIPreDocEventArgs
    {
        public DocumentSavingEventArgs(Document document) : base(document) { }
    }

    public partial class DocumentSavingAsEventArgs : RevitAPIPreDocEventArgs
    {
        public DocumentSavingAsEventArgs(Document document, string pathName) : base(document) { PathName = pathName; }
        public string PathName { get; }
    }

    public partial class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
        public DocumentClosingEventArgs(Document document) : base(document) { }
    }

    public partial class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(RevitAPIEventStatus status) { Status = status; }
        public RevitAPIEventStatus Status { get; }
    }
}
