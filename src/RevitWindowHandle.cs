using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>Revit's main window as the owner of a WinForms dialog, so the dialog stays in front of it.</summary>
    public class RevitWindowHandle : IWin32Window
    {
        public RevitWindowHandle(UIApplication uiapp) { Handle = uiapp.MainWindowHandle; }

        public IntPtr Handle { get; }
    }
}
