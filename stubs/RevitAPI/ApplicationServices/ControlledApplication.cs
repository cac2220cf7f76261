// Stand-in for the Revit API (not Autodesk's code): the application as an external application sees it at startup.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        private readonly Application application;
        public ControlledApplication(Application application) { this.application = application; }

        // The document events are the session application's.
        public event System.EventHandler<DocumentCreatingEventArgs> DocumentCreating { add => application.DocumentCreating += value; remove => application.DocumentCreating -= value; }
        public event System.EventHandler<DocumentCreatedEventArgs> DocumentCreated { add => application.DocumentCreated += value; remove => application.DocumentCreated -= value; }
        public event System.EventHandler<DocumentOpeningEventArgs> DocumentOpening { add => application.DocumentOpening += value; remove => application.DocumentOpening -= value; }
        public event System.EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => application.DocumentOpened += value; remove => application.DocumentOpened -= value; }
        public event System.EventHandler<DocumentSavingEventArgs> DocumentSaving { add => application.DocumentSaving += value; remove => application.DocumentSaving -= value; }
        public event System.EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs { add => application.DocumentSavingAs += value; remove => application.DocumentSavingAs -= value; }
        public event System.EventHandler<DocumentClosingEventArgs> DocumentClosing { add => application.DocumentClosing += value; remove => application.DocumentClosing -= value; }
        public event System.EventHandler<DocumentClosedEventArgs> DocumentClosed { add => application.DocumentClosed += value; remove => application.DocumentClosed -= value; }
        public event System.EventHandler<DocumentChangedEventArgs> DocumentChanged { add => application.DocumentChanged += value; remove => application.DocumentChanged -= value; }
        /// <summary>
        /// In this stub the version is a settable value that starts at "2025" and is kept apart
        /// from Application.VersionNumber. In Revit it is read-only and gives the running version.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public string VersionName => "Autodesk Revit " + VersionNumber;
    }
}
