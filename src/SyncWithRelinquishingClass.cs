using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>
    /// "Synchronize and relinquish" after an update: a command arms it (the user's choice in the
    /// update prompt, or the stored setting) and runs SyncWithRelinquishing when it ends; running
    /// disarms it, so a choice never carries into a later command.
    /// </summary>
    public static class SyncWithRelinquishingClass
    {
        private static bool bRunCommand;

        public static void SetRunCommand(bool bRun) => bRunCommand = bRun;

        public static void ClearRunCommand() => bRunCommand = false;

        /// <summary>Synchronizes the workshared document with its central model, giving back every element this user holds.</summary>
        public static void SyncWithRelinquishing(Document doc)
        {
            if (!bRunCommand) return;
            bRunCommand = false;
            if (doc == null || !doc.IsWorkshared) return;

            SynchronizeWithCentralOptions options = new SynchronizeWithCentralOptions();
            options.SetRelinquishOptions(new RelinquishOptions(true));
            options.Comment = "Synchronized after update";
            doc.SynchronizeWithCentral(new TransactWithCentralOptions(), options);
        }
    }
}
