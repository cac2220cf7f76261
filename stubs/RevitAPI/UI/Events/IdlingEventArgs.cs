// Stand-in for the Revit API (not Autodesk's code): the arguments of the application's idling event.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
    }
}
