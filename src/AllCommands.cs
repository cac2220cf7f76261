/*
 * Entry points for ribbon commands on the Revit platform. Each class implements IExternalCommand,
 * and its Execute follows one pattern: open an analytics scope from DMAnalytics.BeginCommand,
 * usually reset DMThread.currentForm, check the active document (and for most diagram commands the
 * active view), call ArmCommand with the command's name, then hand the work to one helper.
 * Document work mostly runs inside disposable cache scopes and, for some commands, a
 * TransactionGroup, so caches and undo grouping end when the helper returns or throws. In most
 * commands an exception is caught, passed to DMCommand.HandleException and turned into
 * Result.Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Shared;
using ZallaNix.UIForm;

namespace ZallaNix
{
    /// <summary>
    /// Launches a helper executable from the install location. Manual transaction mode means the
    /// platform opens no transaction for the command, and this command never edits the document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_02_Help_RemoteSupport : IExternalCommand
    {
        /// <summary>
        /// Used as the display name and as the key passed to ArmCommand and HandleException. It is
        /// a public mutable static, so reassigning it changes what every later run reports.
        /// </summary>
        public static string name = "Remote Support";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The scope returned by BeginCommand is disposed however Execute leaves, including the
            // early returns of Result.Failed inside the try.
            using (DMAnalytics.BeginCommand())
            {
                // Resets the shared static form reference before the try, so the reset happens
                // even when a later step throws.
                DMThread.currentForm = null;
                try
                {
                    // Called inside the try, so an exception from ArmCommand itself reaches
                    // HandleException and does not escape to the platform.
                    DMAnalytics.ArmCommand(name);

                    // The path is checked before launching because Process.Start on a missing file
                    // throws. That exception would reach the generic handler instead of the
                    // specific warning below.
                    string exePath = DMUtil.InstallFilePath("remotesupport.exe");

                    if (System.IO.File.Exists(exePath))
                    {
                        // Process.Start returns once the process has launched. The command does
                        // not wait for the helper to exit and reports success straight after the
                        // launch.
                        System.Diagnostics.Process.Start(exePath);
                    }
                    else
                    {
                        // The warning includes the full path that was checked, so the user can see
                        // where the file was expected. The command then reports Result.Failed
                        // without raising an exception.
                        DMUtil.MessageBoxWarning("Remote Support could not be started because remotesupport.exe was not found.\n\n" + exePath + "\n\nIt may have been excluded when FireBIM was installed. Run the FireBIM installer again with \"Include Remote Support\" checked to restore it. For help, contact support@vendor.example or 555-0100 x2.");
                        return Result.Failed;
                    }
                }
                catch (Exception ex)
                {
                    // Passes the command name and the application-level object
                    // (commandData.Application.Application, not the UI application) to the shared
                    // handler, then reports failure to the platform.
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                // Reached only when the launch succeeded, since the missing-file branch and the
                // catch both return early.
                return Result.Succeeded;
            }
        }
    }


    /// <summary>
    /// Opens the default mail handler on a support address. Unlike most commands here, it does not
    /// reset DMThread.currentForm and does not route errors through HandleException.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_03_Help_EmailSupport : IExternalCommand
    {
        public static string name = "Send Email";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // A mailto URI is not an executable, so UseShellExecute = true is needed for
                    // the shell to resolve it to the registered mail client. With it false,
                    // Process.Start would try to run the string as a file and throw.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@vendor.example") { UseShellExecute = true });
                }
                catch (Exception)
                {
                    // Any failure, for example when no mail handler is registered, is shown with
                    // the address to write to by hand. The exception is swallowed.
                    DMUtil.MessageBox("Error sending email.\n\nManually send an email to support@vendor.example.");
                }
                // Returned on both paths, so the platform never sees this command as failed.
                return Result.Succeeded;
            }
        }
    }


    /// <summary>
    /// Opens a web page through the shell in the default browser. The same UseShellExecute
    /// requirement as the mail command applies to the URL.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_04_Help_SendProject : IExternalCommand
    {
        public static string name = "Send Project";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/send") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // Unlike the mail command, a failure to open the page goes to the shared
                    // handler and yields Result.Failed.
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }
    /// <summary>
    /// Calls DMLicense.CloseNetworkSession with clearDatabase set to true. It neither checks nor
    /// reads a document, so it can run with no project open.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_06_Help_CheckInLicense : IExternalCommand
    {
        public static string name = "Check In Floating License";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    DMAnalytics.ArmCommand(name);
                    DMLicense.CloseNetworkSession(clearDatabase: true);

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

    /// <summary>
    /// Calls DMParameters.RemoveSharedParameters on the active document and, only when that call
    /// returns true, calls DMLicense.RemoveDocument for the same document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Z_08_Help_RemoveParameters : IExternalCommand
    {
        public static string name = "Remove Parameters";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    DMAnalytics.ArmCommand(name);
                    // There is no CheckProjectDocument here. With no open document,
                    // ActiveUIDocument is null, the dereference throws, and the catch turns it
                    // into Result.Failed. The label passed in is name after RemoveLinebreaks.
                    if (DMParameters.RemoveSharedParameters(
                        commandData.Application.ActiveUIDocument.Document,
                        DMUtil.RemoveLinebreaks(name)))
                    {
                        // Runs only after a true result, so a false result from the removal leaves
                        // DMLicense untouched for this document.
                        DMLicense.RemoveDocument(commandData.Application.ActiveUIDocument.Document);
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

    /// <summary>
    /// Shows a modal editor over the active document. Every transaction committed while it is open
    /// is gathered into one TransactionGroup.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_03_Custom_CableTypes : IExternalCommand
    {
        public static string name = "Cable Types";
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    // When CheckProjectDocument returns false, nothing is armed or opened and the
                    // command still returns Result.Succeeded.
                    if (DMCommand.CheckProjectDocument(commandData))
                    {
                        DMAnalytics.ArmCommand(name);
                        // WorkeshareCaches wraps all document work. The inner using blocks are
                        // disposed first, so this scope ends only after the transaction group is
                        // closed.
                        using (new DMUtil.WorkeshareCaches())
                        {
                            // Model, view model and view are built in that order, each taking the
                            // previous one, so the view reaches the document only through the view
                            // model.
                            EditWireSizeModel model = new EditWireSizeModel(commandData.Application.ActiveUIDocument.Document);
                            EditWireSizeViewModel viewModel = new EditWireSizeViewModel(model);
                            EditWireSizeView dlg = new EditWireSizeView(viewModel);

                            // The group is named with name passed through RemoveLinebreaks. It is
                            // the platform's TransactionGroup, which bundles the transactions
                            // committed inside it.
                            using (TransactionGroup g = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(name)))
                            {
                                g.Start();
                                // ShowDialog blocks until the editor closes. Any transactions the
                                // editor commits while it is open fall inside the started group.
                                dlg.ShowDialog();
                                // Assimilate merges all committed inner transactions into one undo
                                // entry named after the group, whatever way the dialog was closed.
                                // If an exception escapes first, the group is disposed while still
                                // started and the platform rolls its changes back.
                                g.Assimilate();
                            }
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

    /// <summary>
    /// Calls ExportCustomization.DoExport on the active UI document, inside a transaction group
    /// labelled with transactionName rather than name.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_07_Custom_Export : IExternalCommand
    {
        public static string name = "Export";
        /// <summary>
        /// Kept separate from name. Name goes to analytics and error reporting, while
        /// transactionName labels the undo entry.
        /// </summary>
        public static string transactionName = "Export Customization";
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
                            using (TransactionGroup g = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(transactionName)))
                            {
                                g.Start();
                                // Transactions committed by DoExport are merged by the Assimilate
                                // below. If DoExport throws, Assimilate is skipped and disposing
                                // the group rolls them back.
                                ExportCustomization.DoExport(commandData.Application.ActiveUIDocument);
                                g.Assimilate();
                            }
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

    /// <summary>
    /// Same structure as the export command, but it calls ImportCustomization.DoImport. Because of
    /// the group, an import that commits several transactions can be undone in one step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_X_08_Custom_Import : IExternalCommand
    {
        public static string name = "Import";
        public static string transactionName = "Import Customization";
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
                            using (TransactionGroup g = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, DMUtil.RemoveLinebreaks(transactionName)))
                            {
                                g.Start();
                                // If DoImport throws partway, the group is never assimilated.
                                // Disposing it rolls back whatever the import had already
                                // committed, so the project is not left with only part of the
                                // import applied.
                                ImportCustomization.DoImport(commandData.Application.ActiveUIDocument);
                                g.Assimilate();
                            }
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

    /// <summary>
    /// Diagram command that passes the whole command data to OneLineDiagram.InsertDevice. It
    /// requires both a project document and a view that OneLineDiagram.CheckView accepts.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_2_1_PanelInsert : IExternalCommand
    {
        /// <summary>
        /// Contains a line break. Where a single-line label is needed, the code passes the name
        /// through RemoveLinebreaks first.
        /// </summary>
        public static string name = "Panel\nInsert";
        /// <summary>
        /// Static field initializers run in textual order, so name is already set when
        /// RiserErrorName reads it; moving this line above name would pass null. The diagram
        /// commands hand this derived errorName, not name, to their helpers and to HandleException.
        /// </summary>
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    // && short-circuits, so CheckView runs only after the project check has
                    // passed. If either check returns false, the command returns Result.Succeeded
                    // without arming analytics.
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        // OneLineDiagram.Caches is opened outside WorkeshareCaches, so it is
                        // disposed last, after the worksharing caches have been released.
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                // There is no TransactionGroup around this call, so each
                                // transaction InsertDevice commits stays its own undo entry.
                                OneLineDiagram.InsertDevice(commandData, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported under errorName, so they carry the derived name rather
                    // than the raw ribbon label.
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Runs OneLineDiagram.Edit inside a transaction group. Unlike most diagram commands, it checks
    /// only the project document and not the view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_1_1_Edit : IExternalCommand
    {
        public static string name = "Edit";
        public static string errorName = DMCommand.RiserErrorName(name);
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
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                // The group is opened inside both cache scopes, so the caches
                                // outlive it. It is named with errorName directly, without
                                // RemoveLinebreaks.
                                using (TransactionGroup g = new TransactionGroup(commandData.Application.ActiveUIDocument.Document, errorName))
                                {
                                    g.Start();
                                    OneLineDiagram.Edit(commandData, errorName);
                                    // Collapses the transactions Edit committed into one undo
                                    // entry. An exception in Edit skips this line, and disposing
                                    // the group rolls them back.
                                    g.Assimilate();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls OneLineDiagram.Delete with the UIDocument and DMProduct.Fire. Only the worksharing
    /// cache scope is opened, not OneLineDiagram.Caches.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_5_3_DeleteFromModel : IExternalCommand
    {
        public static string name = "Delete\nfrom Model";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new DMUtil.WorkeshareCaches())
                        {
                            OneLineDiagram.Delete(commandData.Application.ActiveUIDocument, errorName, DMProduct.Fire);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Passes the UIApplication (commandData.Application), not the UIDocument, to
    /// OneLineDiagram.AddModifyGraphic together with DMProduct.Fire, inside both cache scopes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_5_1_AddModifyGraphic : IExternalCommand
    {
        public static string name = "Modify\nGraphic";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.AddModifyGraphic(commandData.Application, errorName, DMProduct.Fire);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Checks only the project document, not the view, and opens no cache scope or transaction
    /// group before calling OneLineDiagram.Highlight.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_5_4_HighlightDevice : IExternalCommand
    {
        public static string name = "Highlight\nDevice";
        public static string errorName = DMCommand.RiserErrorName(name);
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
                        OneLineDiagram.Highlight(commandData.Application.ActiveUIDocument, errorName);
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// The class name and the displayed name differ. Analytics and error reports see only the
    /// display name and the errorName derived from it. ConnectUI is called with no cache scopes
    /// around it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_5_5_Power : IExternalCommand
    {
        public static string name = "Panel\nConnect";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        OneLineDiagram.ConnectUI(commandData.Application.ActiveUIDocument, errorName);
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Runs inside both cache scopes. Exceptions are reported under errorName.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_5_2_MatchLabels : IExternalCommand
    {
        public static string name = "Match\nLabels";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                // MatchLabelsCommand is given name passed through
                                // RemoveLinebreaks, not errorName, unlike the other diagram
                                // helpers.
                                OneLineDiagram.MatchLabelsCommand(commandData.Application.ActiveUIDocument, DMUtil.RemoveLinebreaks(name));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// The path and segment commands from here on share one shape: project and view checks,
    /// ArmCommand, usually both cache scopes, then one OneLineDiagram call taking the UIDocument
    /// and errorName. They do not reset DMThread.currentForm.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_02_PathManualDraw : IExternalCommand
    {
        public static string name = "Path\nManual Draw";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                // RedrawFeederFree runs with both caches live. Without a
                                // transaction group, each transaction it commits is a separate
                                // undo entry.
                                OneLineDiagram.RedrawFeederFree(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Same structure as the manual path command, but it calls RedrawFeederAutomatic instead of
    /// RedrawFeederFree.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_01_PathAutoDraw : IExternalCommand
    {
        public static string name = "Path\nAuto Draw";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.RedrawFeederAutomatic(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentAdd inside OneLineDiagram.Caches and then WorkeshareCaches, which are
    /// released in reverse order on exit or on an exception.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_05_SegmentInsert : IExternalCommand
    {
        public static string name = "Segment\nInsert";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.FeederSegmentAdd(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentOffset with the same checks and cache scopes as the other segment
    /// commands.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_07_SegmentOffset : IExternalCommand
    {
        public static string name = "Segment\nOffset";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.FeederSegmentOffset(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentAlign. A false result from either check skips the call and still reports
    /// success.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_08_SegmentAlign : IExternalCommand
    {
        public static string name = "Segment\nAlign";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.FeederSegmentAlign(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentSwap directly, with no cache scopes around it, unlike the neighbouring
    /// segment commands.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_03_PathSwap : IExternalCommand
    {
        public static string name = "Path\nSwap";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        OneLineDiagram.FeederSegmentSwap(commandData.Application.ActiveUIDocument, errorName);
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentDelete inside both cache scopes. Any exception is reported under
    /// errorName and yields Result.Failed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_10_SegmentDelete : IExternalCommand
    {
        public static string name = "Segment\nDelete";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.FeederSegmentDelete(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Calls FeederSegmentBreak with the same guard and scope order as the insert, offset and align
    /// commands.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_06_SegmentBreak : IExternalCommand
    {
        public static string name = "Segment\nBreak";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new OneLineDiagram.Caches())
                        {
                            using (new DMUtil.WorkeshareCaches())
                            {
                                OneLineDiagram.FeederSegmentBreak(commandData.Application.ActiveUIDocument, errorName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }

    /// <summary>
    /// Resets DMThread.currentForm, opens only WorkeshareCaches, and passes the full command data
    /// to ChangeLink rather than just the UIDocument.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_Riser_4_11_ChangeLink : IExternalCommand
    {
        public static string name = "Change\nLink";
        public static string errorName = DMCommand.RiserErrorName(name);
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                DMThread.currentForm = null;
                try
                {
                    if (DMCommand.CheckProjectDocument(commandData) && OneLineDiagram.CheckView(commandData.Application.ActiveUIDocument.Document))
                    {
                        DMAnalytics.ArmCommand(name);
                        using (new DMUtil.WorkeshareCaches())
                        {
                            OneLineDiagram.ChangeLink(commandData, errorName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(errorName, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }
    }
}
