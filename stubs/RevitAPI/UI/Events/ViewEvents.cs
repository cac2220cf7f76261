// Stand-in for the Revit API (not Autodesk's code): the arguments of the UI's view-activated and theme-changed events.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView, RevitAPIEventStatus status)
        {
            Document = document; PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView; Status = status;
        }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public RevitAPIEventStatus Status { get; }
    }

    public partial class ThemeChangedEventArgs : EventArgs
    {
    }
}
