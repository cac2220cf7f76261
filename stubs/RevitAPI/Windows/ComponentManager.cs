// Stand-in for the Revit API (not Autodesk's code): the ribbon framework's component manager, only the main window handle.
using System;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        /// <summary>Handle of Revit's main window; zero here, where there is no Revit window (a dialog then has no owner).</summary>
        public static IntPtr ApplicationWindow { get; set; } = IntPtr.Zero;
    }
}
