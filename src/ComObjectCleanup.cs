using System;

namespace ZallaNix
{
    /// <summary>
    /// The add-in's dialogs and file pickers hold COM objects through runtime wrappers. When Revit
    /// closes, the wrappers are released while COM is still running, rather than left to the
    /// finalizer thread after it has stopped.
    /// </summary>
    public static class ComObjectCleanup
    {
        private static bool bInstalled;

        public static void Install()
        {
            if (bInstalled) return;
            bInstalled = true;
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Release();
        }

        private static void Release()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
