// Stand-in for the Revit API (not Autodesk's code): the arguments of a document's changed event.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
    }
}
