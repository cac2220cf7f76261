using System;
using System.Runtime.InteropServices;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The Win32 WINDOWPLACEMENT structure that WPFUtil reads and writes with Get/SetWindowPlacement
    /// and stores as XML. Field order and types follow the Win32 layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }
}
