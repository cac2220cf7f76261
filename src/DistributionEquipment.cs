/*
 * Caches each open document's wire-size list, sorted by resistance, behind a version number stored
 * in the document's own info, and defines the design commands. The commands update the whole or
 * part of the project, edit panels, circuits, devices and schedules, and insert battery and
 * voltage-drop schedules. GetList rebuilds only when the stored number differs from the cached
 * one. BumpVersion raises that number and drops the entry, and FindById and FindByName scan the
 * cached list. Every command runs in an analytics scope, checks for a project document, opens
 * disposable cache scopes with using, passes the line-break-free command name on, and reports
 * exceptions through DMCommand.HandleException as Failed.
 */
using Newtonsoft.Json.Linq;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix;

public static class WireSizeCache
{
    /// <summary>
    /// Pairs a list with the document version it was built at. Both are set together under the lock
    /// and not changed afterwards.
    /// </summary>
    private sealed class Entry
    {
        public int Version;
        public List<WireSize> Data;
    }

    private static readonly object _sync = new();
    /// <summary>
    /// Keyed by the document's file path, or by its title when the path is empty.
    /// </summary>
    private static readonly Dictionary<string, Entry> _sizesByDoc = new();
    private static readonly string _versionField = "iWireSizeVersion";

    public static IReadOnlyList<WireSize> GetList(Document doc)
    {
        // The version is read from the document before taking the lock, so the lock only guards
        // the dictionary.
        string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
        int ver = GetVersionFromDoc(doc);

        lock (_sync)
        {
            // Example: the stored version is 4 and the entry was built at 4, so the same list
            // instance is returned to every caller. After BumpVersion writes 5, the entry is gone,
            // and the next call rebuilds it at 5. Callers share the returned list and must not
            // change it.
            if (_sizesByDoc.TryGetValue(key, out var e) &&
                e.Version == ver &&
                e.Data != null)
            {
                return e.Data;
            }

            var fresh = WireSize.GetList(doc);
            // Sorting here fixes the order FindById and FindByName scan in. When several entries
            // match, the one CompareResistance places first is returned.
            fresh.Sort(WireSize.CompareResistance);
            _sizesByDoc[key] = new Entry { Version = ver, Data = fresh };
            return fresh;
        }
    }

    public static void BumpVersion(Document doc)
    {
        using (var tx = new Transaction(doc, "Bump wire size version"))
        {
            // The flag returned here decides whether this method commits at the end. When it is
            // false, committing is left to whoever holds the transaction.
            bool startedHere = tx.StartIfModifiable(doc);

            DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(doc);
            int crntVersion = eiDoc.GetInt(_versionField);
            // Incrementing, rather than writing a fixed value, makes any cached entry stale
            // whatever version it was built at.
            eiDoc.SetInt(_versionField, crntVersion + 1);
            eiDoc.SaveDuringTransaction();

            // The entry is dropped immediately as well, so a GetList call later in the same
            // transaction already rebuilds.
            Clear(doc);

            if (startedHere)
            {
                tx.CommitIfStarted(doc, true);
            }
        }
    }

    public static void Clear(Document doc)
    {
        string key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
        lock (_sync)
        {
            _sizesByDoc.Remove(key);
        }
    }

    private static int GetVersionFromDoc(Document doc)
    {
        var eiDoc = ElementInfo.GetDocumentInfo(doc);
        int ver = eiDoc.GetInt(_versionField);
        return ver;
    }

    // Fast lookups that rebuild only if the ordered list changed
    public static WireSize? FindById(Document doc, int ixWireSize)
    {
        // Zero or negative indexes return null without touching the cache, so they never trigger a
        // rebuild.
        if (ixWireSize <= 0) return null;

        var list = GetList(doc);
        for (int i = 0; i < list.Count; i++)
        {
            var ws = list[i];
            if (ws != null && ws.ixWireSize == ixWireSize)
                return ws;
        }
        return null;
    }

    public static WireSize? FindByName(Document doc, string name, bool ignoreCase = true)
    {
        // Null, empty and whitespace-only names return null before the cache is read. Matching is
        // ordinal and ignores case by default, so "12 awg" finds "12 AWG" unless ignoreCase is
        // false.
        if (string.IsNullOrWhiteSpace(name)) return null;

        var list = GetList(doc);
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        for (int i = 0; i < list.Count; i++)
        {
            var ws = list[i];
            if (ws != null && ws.sName != null && string.Equals(ws.sName, name, comparison))
                return ws;
        }
        return null;
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_1_1_UpdateWholeProj : IExternalCommand
{
    /// <summary>
    /// The name contains a line break. RemoveLinebreaks strips it before the name becomes the
    /// transaction group title, while analytics and HandleException receive it unchanged.
    /// </summary>
    public static string name = "Update\nWhole Project";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                // When the document check fails, the body is skipped, but SyncWithRelinquishing
                // below still runs and the command still returns Succeeded.
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.DeferCommand(name);
                    SyncWithRelinquishingClass.ClearRunCommand();

                    using (new DMUtil.WorkeshareCaches())
                    using (new OneLineDiagram.Caches())
                    using (var t = new TransactionGroup(commandData.Application.ActiveUIDocument.Document,
                               DMUtil.RemoveLinebreaks(name)))
                    {
                        // If the group does not reach the Started state, the command stops before
                        // any calculation is attempted.
                        t.Start();
                        if (t.GetStatus() != TransactionStatus.Started)
                        {
                            DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                            return Result.Failed;
                        }
                        
                        // The not-modifiable cache is cleared and its report filter set before the
                        // calculation, so Report afterwards reflects only this run.
                        NotModifiableSingleton.Instance.ClearCache();

                        NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;

                        Calculate.EverythingCommand(commandData.Application.ActiveUIDocument, name);

                        NotModifiableSingleton.Instance.Report();
                        
                        // The status is checked again after the calculation. If the group is no
                        // longer started, the command returns Failed without calling Assimilate.
                        if (t.GetStatus() != TransactionStatus.Started)
                        {
                            DMUtil.MessageBox(
                                $"Error in Revit saving changes.\n\nTransaction Status: {t.GetStatus().ToString()}");
                            return Result.Failed;
                        }
                        // Assimilate merges every transaction committed inside the group into a
                        // single undo entry carrying the group's title.
                        t.Assimilate();
                    }
                }
                SyncWithRelinquishingClass.SyncWithRelinquishing(commandData.Application.ActiveUIDocument.Document);

            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_1_2_UpdatePartOfProj : IExternalCommand
{
    public static string name = "Update\nPart of Project";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            // Here ClearRunCommand runs before the try, so it happens even when the document check
            // fails.
            SyncWithRelinquishingClass.ClearRunCommand();

            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.DeferCommand(name);
                    using (new OneLineDiagram.Caches())
                    using (new DMUtil.WorkeshareCaches())
                    {
                        NotModifiableSingleton.Instance.ClearCache();

                        NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;

                        // Unlike the whole-project update, no transaction group is opened around
                        // this call. Calculate.Part receives the command data and the title
                        // directly.
                        Calculate.Part(commandData, DMUtil.RemoveLinebreaks(name));

                        NotModifiableSingleton.Instance.Report();
                    }
                }
                SyncWithRelinquishingClass.SyncWithRelinquishing(commandData.Application.ActiveUIDocument.Document);

            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_1_3_PanelEdit : IExternalCommand
{
    public static string name = "Panel\nEdit";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    // Both cache scopes are disposed in reverse order of creation when the edit
                    // returns or throws.
                    using (new OneLineDiagram.Caches())
                    using (new DMUtil.WorkeshareCaches())
                    {
                        DistributionEquipment.PanelEditMultipleCommand(commandData, DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_1_4_CircuitEdit : IExternalCommand
{
    public static string name = "Circuit\nEdit";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    using (new OneLineDiagram.Caches())
                    using (new DMUtil.WorkeshareCaches())
                    {
                        EditCircuits.EditCircuitCommand(commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_1_5_DeviceEdit : IExternalCommand
{
    public static string name = "Device\nEdit";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    using (new OneLineDiagram.Caches())
                    {
                        EditInstance.InstanceEditCommand(commandData, DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

//BATTERY CALCS
[Transaction(TransactionMode.Manual)]
public class cmd_Design_2_2_BatteryInsert : IExternalCommand
{
    public static string name = "Battery\nSchedule";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    // The schedule insert and update commands open only the worksharing cache
                    // scope, not the one-line diagram scope.
                    using (new DMUtil.WorkeshareCaches())
                    {
                        Battery.CommandInsertSchedule(commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

//INSERT BUTTONS
[Transaction(TransactionMode.Manual)]
public class cmd_Design_2_1_VoltageDropInsert : IExternalCommand
{
    public static string name = "Voltage Drop\nSchedule";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        VoltageDrop.CommandInsertSchedule(commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_2_4_ScheduleUpdate : IExternalCommand
{
    public static string name = "Schedule\nUpdate";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    using (new DMUtil.WorkeshareCaches())
                    {
                        DistributionEquipment.CommandUpdateSchedule(commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Design_2_3_ScheduleEdit : IExternalCommand
{
    public static string name = "Schedule\nEdit";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            DMThread.currentForm = null;
            try
            {
                if (DMCommand.CheckProjectDocument(commandData))
                {
                    DMAnalytics.ArmCommand(name);
                    // Schedule editing opens both cache scopes, unlike schedule insert and
                    // schedule update.
                    using (new OneLineDiagram.Caches())
                    using (new DMUtil.WorkeshareCaches())
                    {
                        DistributionEquipment.CommandEditSchedule(commandData.Application.ActiveUIDocument,
                            DMUtil.RemoveLinebreaks(name));
                    }
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
