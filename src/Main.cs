/*
 * Registers the add-in with Revit at startup. It builds two ribbon tabs whose buttons all launch
 * command classes from a separate loader assembly, and it subscribes to theme, view, document and
 * idling events. Every panel is created twice, once for the light theme and once for the dark
 * theme; on each theme change or view activation, DMRibbon is told which set matches the current
 * theme and whether a family document is active. The document handlers share two static fields:
 * dtBeingCreated carries the document type from the Creating or Opening event to the Created or
 * Opened event, and bDisabledDocumentChanged mutes DocumentChanged while the add-in edits a
 * document itself. Family changes flagged in DocumentChanged are applied later by the Idling
 * handler, which updates family types and detects a renamed connector. The Configure* methods set
 * up project and family documents inside one transaction group, which is rolled back as a whole if
 * any step fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

using WinUI = Autodesk.Revit.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Extensions;

using System.Security.Cryptography;
using System.Windows.Threading;
using System.Net.Mail;
using System.Net.Http;
using System.Runtime.Intrinsics.Arm;
using System.Xml.Linq;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode means nothing here runs inside an automatic transaction; ConfigureDocument and
    /// ConfigureFamily open their own transaction groups and transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction( Autodesk.Revit.Attributes.TransactionMode.Manual )]
    public class Main : IExternalApplication
    {
        // Note that these properties must only be changed manually for distribution.
        static string _fireBimName = "FireBIM";

        public static DateTime releaseDate = new DateTime( 2026, 11, 9 );

        /// <summary>
        /// Assigned once in OnStartup and held in a static field, so the mutex object stays
        /// referenced for as long as the add-in is loaded.
        /// </summary>
        private static Mutex installerMutex = null;

        //this flag indicates whether the application started successfully.
        public static bool bStartupComplete = false;

        /// <summary>
        /// Public base for help links. sUrlBase adds a trailing slash so each button's help URL can
        /// be built as sUrlBase + relative path, for example sUrlBase + "design/project/update".
        /// </summary>
        public static string sDocBase = "https://www.dorlera.biz/help/firebim/command-reference";
        /// <summary>
        /// Static field initializers run in textual order, so sDocBase already holds its value when
        /// this concatenation runs.
        /// </summary>
        private static string sUrlBase = sDocBase + "/";

        /// <summary>
        /// Holds the document type announced by the most recent DocumentCreating or DocumentOpening
        /// event. DocumentCreated and DocumentOpened read it to choose a setup path and then reset
        /// it to DocumentType.Other. The Configure*DuringCreation methods return without doing
        /// anything unless it still matches.
        /// </summary>
        static DocumentType dtBeingCreated;
        /// <summary>
        /// While true, DocumentChanged returns immediately. Handlers raise it around their own
        /// edits so those edits are not taken for user changes to families or connectors. OnIdling
        /// saves the previous value and restores it rather than clearing it.
        /// </summary>
        public static bool bDisabledDocumentChanged = false;

        /// <summary>
        ///     OnStartup() creates new menu item on Revit UI
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public WinUI.Result OnStartup( WinUI.UIControlledApplication application )
        {
            // Any exception before the MCP step aborts startup: it is reported, Revit receives
            // Failed, and bStartupComplete stays false.
            try
            {
                // create a mutex with a unique.
                installerMutex = new Mutex( true, "FireBIM" );
                // Analytics is initialized with the controlled application here and flushed in
                // OnShutdown.
                DMAnalytics.Init(application.ControlledApplication);
                ComObjectCleanup.Install();
                // With a handler attached, unhandled exceptions on Windows Forms UI threads go to
                // DMThread.Exception instead of the default Windows Forms error dialog.
                System.Windows.Forms.Application.ThreadException += DMThread.Exception; // Add exception handler for STA-thread

                // The ribbon is built before any event is subscribed, so the visibility handlers
                // below always find the tabs and panels already in place.
                CreateRibbon( application );

                // The theme and view events refresh the ribbon, and view activation also tries to
                // configure a family. The document events below drive setup, saving and
                // per-document cleanup.
                application.ThemeChanged += application_ThemeChanged;
                application.ViewActivated += application_ViewActivated;
                application.ControlledApplication.DocumentCreating += DocumentCreating;
                application.ControlledApplication.DocumentCreated += DocumentCreated;
                application.ControlledApplication.DocumentOpening += DocumentOpening;
                application.ControlledApplication.DocumentOpened += DocumentOpened;
                application.ControlledApplication.DocumentSavingAs += DocumentSavingAs;
                application.ControlledApplication.DocumentSaving += DocumentSaving;
                application.ControlledApplication.DocumentClosing += DocumentClosing;
                application.ControlledApplication.DocumentClosed += DocumentClosed;
                application.ControlledApplication.DocumentChanged += DocumentChanged;
                // Idling applies the family-type and connector updates that DocumentChanged only
                // flags, because Revit does not allow a document to be modified from inside
                // DocumentChanged.
                application.Idling += OnIdling;
                
                // Set only after the ribbon exists and every handler above is attached.
                bStartupComplete = true;
                // The external-event handler singleton is requested here at startup, so it exists
                // before any command uses it.
                Utilities.DMExternalEventHandlerSingleton.Instance();

                // The MCP server has its own try block, so a failure to start it is reported but
                // does not fail the add-in; the method still returns Succeeded.
                try
                {
                    MCP.McpServerHost.Start();
                }
                catch (Exception ex)
                {
                    // The failure is reported with a label that separates it from a general
                    // startup failure.
                    DMCommand.HandleException("MCP server startup", application.ControlledApplication, ex);
                }

                return WinUI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                DMCommand.HandleException("Startup", application.ControlledApplication, ex);
                return WinUI.Result.Failed;
            }
        }

        // ==============================
        // RIBBON WORK
        // ==============================
        void application_ThemeChanged( object sender, Autodesk.Revit.UI.Events.ThemeChangedEventArgs e )
        {
            // A theme switch needs no document work; only the light or dark panel set changes.
            UpdateRibbonVisibility(sender);
        }

        void application_ViewActivated( object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e )
        {
            // Cancelled or failed activations are ignored, so neither family configuration nor the
            // ribbon refresh runs for them.
            if (e.Status != Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded) return;

            // Family configuration is tried on every successful activation, before the ribbon
            // refresh. ConfigureFamilyOnActivate returns at once for anything but an editable,
            // unconfigured family that ElectricalSchemas recognizes.
            ConfigureFamilyOnActivate(e.Document);
            UpdateRibbonVisibility(sender);
        }

        /// <summary>
        /// Lets a family that was not configured when it was created or opened be set up once one
        /// of its views becomes active. Each guard returns quietly. Exceptions are reported rather
        /// than rethrown, so the view activation itself is not disturbed.
        /// </summary>
        void ConfigureFamilyOnActivate(Document doc)
        {
            try
            {
                if (doc == null || !doc.IsValidObject || doc.IsReadOnly || !doc.IsFamilyDocument) return;
                // Already configured families are skipped, so repeated activations of the same
                // family cost only this check.
                if (DMLicense.IsDocConfigured(doc)) return;
                if(!ElectricalSchemas.CheckIfIsFireBIMFamily(doc)) return;
                ConfigureFamily(doc);
            }
            catch (Exception ex)
            {
                // The null-conditional keeps the handler from throwing again when doc is null.
                DMCommand.HandleException("Configure Family On Activate", doc?.Application, ex);
            }
        }

        void UpdateRibbonVisibility(object sender)
        {
            // For these UI events Revit passes the UIApplication as sender; any other sender
            // leaves the ribbon untouched.
            UIApplication uiApp = sender as UIApplication;
            if (uiApp == null) return;

            // With no active document, for example when only the start screen is open, the check
            // counts as not a family document.
            bool isFamilyDoc = uiApp.ActiveUIDocument?.Document?.IsFamilyDocument ?? false;
            string sSuffix = "-light";
            // Only UITheme.Dark maps to "-dark"; every other theme selects the light set. These
            // suffixes match the panel names created in CreateRibbon.
            if (UIThemeManager.CurrentTheme == UITheme.Dark) sSuffix = "-dark";
            // Both tabs are refreshed with the same suffix and the same family flag.
            DMRibbon.ApplyVisibility("FireBIM Design", sSuffix, isFamilyDoc);
            DMRibbon.ApplyVisibility("FireBIM Riser", sSuffix, isFamilyDoc);
        }

        // Create a push button and get the text box
        PushButtonData CreatePushButton( string sInternalName, string sLabel, string sCommand, string sTooltip, string sHelpUrl )
        {
            // This overload leaves out the availability class, so the button follows Revit's
            // default availability rules.
            return CreatePushButton(sInternalName, sLabel, sCommand, sTooltip, sHelpUrl, false);
        }

        PushButtonData CreatePushButton( string sInternalName, string sLabel, string sCommand, string sTooltip, string sHelpUrl, bool bAvailable )
        {
            // Every button targets the same loader assembly, found in a Loader folder beside this
            // assembly, rather than this assembly itself.
            string sAssemblyLocation = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
            sAssemblyLocation = sAssemblyLocation + @"\Loader\" + "FireBIMLoader2025.dll";
            // The class name is "DMLoader." plus the command string, so "cmd_Design_1_3_PanelEdit"
            // becomes "DMLoader.cmd_Design_1_3_PanelEdit".
            var pushButtonData = new PushButtonData(
                sInternalName,
                sLabel,
                sAssemblyLocation,
                "DMLoader." + sCommand );
            pushButtonData.ToolTip = sTooltip;
            // The help URL is attached as contextual help for the button.
            pushButtonData.SetContextualHelp( new ContextualHelp( ContextualHelpType.Url, sHelpUrl ) );
            if (bAvailable)
            {
                // Revit asks this named class whether the command is enabled. In this file it is
                // set for the AI setup button and for every help entry except parameter removal.
                pushButtonData.AvailabilityClassName = "DMLoader.AlwaysAvailable";
            }

            return pushButtonData;
        }

        /// <summary>
        /// Adds one command as a large panel button. When a pulldown is given, it adds a second
        /// button for the same command to that pulldown, so the quick-access pulldown mirrors the
        /// panel. sRibbonName and sPulldownName each serve as both internal name and label within
        /// their own container.
        /// </summary>
        PushButton CreateButtons( RibbonPanel panel, PulldownButton pulldown,
            string sRibbonName, string sPulldownName, string sCommand, string sTooltip, string sHelpUrl,
            string sLargeImage, string sSmallImage )
        {
            // Each container needs its own PushButtonData, so CreatePushButton is called
            // separately for the panel button and for the pulldown copy.
            PushButton button = panel.AddItem( CreatePushButton( sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl ) ) as PushButton;
            AddImages(ref button, sLargeImage, sSmallImage);
            if (pulldown != null)
            {
                // The pulldown copy gets the same tooltip, help URL and icons as the panel button.
                PushButton pbPulldown = pulldown.AddPushButton(CreatePushButton(sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl));
                AddImages(ref pbPulldown, sLargeImage, sSmallImage);
            }
            return button;
        }

        /// <summary>
        /// The large and small images are loaded in separate try blocks, so a missing large icon
        /// does not stop the small one from loading. An empty name skips that image. A missing file
        /// or folder is only logged; any other exception reaches the caller.
        /// </summary>
        void AddImages(ref PushButton button, string sLargeImage, string sSmallImage)
        {
            try
            {
                // Image paths are resolved through DMUtil.InstallFilePath under an Images folder.
                if (sLargeImage != "")
                    button.LargeImage = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\" + sLargeImage)));
            }
            catch (FileNotFoundException ex) { DMCommand.LogHandledException("AddImages FileNotFound", ex); }
            catch (DirectoryNotFoundException ex) { DMCommand.LogHandledException("AddImages DirectoryNotFound", ex); }
            try
            {
                if (sSmallImage != "")
                    button.Image = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"\Images\" + sSmallImage)));
            }
            catch (FileNotFoundException ex) { DMCommand.LogHandledException("AddImages FileNotFound", ex); }
            catch (DirectoryNotFoundException ex) { DMCommand.LogHandledException("AddImages DirectoryNotFound", ex); }
        }

        /// <summary>
        /// Follows the same loading rules as the PushButton overload, for a pulldown's own icons.
        /// </summary>
        void AddImages(ref PulldownButton button, string sLargeImage, string sSmallImage)
        {
            try
            {
                if (sLargeImage != "")
                    button.LargeImage = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\" + sLargeImage)));
            }
            catch (FileNotFoundException ex) { DMCommand.LogHandledException("AddImages FileNotFound", ex); }
            catch (DirectoryNotFoundException ex) { DMCommand.LogHandledException("AddImages DirectoryNotFound", ex); }
            try
            {
                if (sSmallImage != "")
                    button.Image = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\" + sSmallImage)));
            }
            catch (FileNotFoundException ex) { DMCommand.LogHandledException("AddImages FileNotFound", ex); }
            catch (DirectoryNotFoundException ex) { DMCommand.LogHandledException("AddImages DirectoryNotFound", ex); }
        }

        /// <summary>
        /// Stacks two small buttons vertically in one panel slot. No images are assigned and no
        /// pulldown copy is made.
        /// </summary>
        void CreateButtons( RibbonPanel panel,
            string sInternalName1, string sLabel1, string sCommand1, string sTooltip1, string sHelpUrl1,
            string sInternalName2, string sLabel2, string sCommand2, string sTooltip2, string sHelpUrl2 )
        {
            panel.AddStackedItems(
                CreatePushButton( sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1 ),
                CreatePushButton( sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2 ) );
        }

        /// <summary>
        /// Three-item form of the stacked layout above, with the same limits.
        /// </summary>
        void CreateButtons( RibbonPanel panel,
            string sInternalName1, string sLabel1, string sCommand1, string sTooltip1, string sHelpUrl1,
            string sInternalName2, string sLabel2, string sCommand2, string sTooltip2, string sHelpUrl2,
            string sInternalName3, string sLabel3, string sCommand3, string sTooltip3, string sHelpUrl3 )
        {
            panel.AddStackedItems(
                CreatePushButton( sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1 ),
                CreatePushButton( sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2 ),
                CreatePushButton( sInternalName3, sLabel3, sCommand3, sTooltip3, sHelpUrl3 ) );
        }

        /// <summary>
        /// Stacks two push buttons above an empty pulldown and returns that pulldown so the caller
        /// can fill it. Unlike the other helpers, it takes an availability flag for each push
        /// button.
        /// </summary>
        PulldownButton CreateButtonsAndPulldown( RibbonPanel panel,
            string sInternalName1, string sLabel1, string sCommand1, string sTooltip1, string sHelpUrl1, bool bAvailable1,
            string sInternalName2, string sLabel2, string sCommand2, string sTooltip2, string sHelpUrl2, bool bAvailable2,
            string sInternalNamePulldown, string sLabelPulldown, string sTooltipPulldown, string sHelpUrlPulldown )
        {
            var data = new PulldownButtonData(sInternalNamePulldown, sLabelPulldown);
            data.ToolTip = sTooltipPulldown;
            data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, sHelpUrlPulldown));
            IList<RibbonItem> ribbonItemGroup = panel.AddStackedItems(
                CreatePushButton(sInternalName1, sLabel1, sCommand1, sTooltip1, sHelpUrl1, bAvailable1),
                CreatePushButton( sInternalName2, sLabel2, sCommand2, sTooltip2, sHelpUrl2, bAvailable2),
                data );
            // AddStackedItems returns the items in the order they were passed, so index 2 is the
            // pulldown built from data.
            return ribbonItemGroup[2] as PulldownButton;
        }

        /// <summary>
        /// Creates an empty large pulldown with its icons; commands are added to it later with
        /// AddPushButton or AddPulldownButton.
        /// </summary>
        PulldownButton CreatePulldown( RibbonPanel panel,
            string sInternalNamePulldown, string sLabelPulldown, string sTooltipPulldown, string sHelpUrlPulldown,
            string sLargeImage, string sSmallImage )
        {
            var data = new PulldownButtonData(sInternalNamePulldown, sLabelPulldown);
            data.ToolTip = sTooltipPulldown;
            data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, sHelpUrlPulldown));
            // The pulldown is added to the panel before images are set, because AddImages works on
            // the created ribbon item, not on the data.
            PulldownButton pulldown = panel.AddItem(data) as PulldownButton;
            AddImages(ref pulldown, sLargeImage, sSmallImage);
            return pulldown;
        }

        /// <summary>
        /// Adds a command to an existing pulldown and, optionally, to a second pulldown. No images
        /// are set on either copy.
        /// </summary>
        void AddPulldownButton( PulldownButton ribbonPulldown, PulldownButton pulldown,
             string sRibbonName, string sPulldownName, string sCommand, string sTooltip, string sHelpUrl)
        {
            ribbonPulldown.AddPushButton(CreatePushButton( sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl ));
            if (pulldown != null)
            {
                PushButton pbPulldown = pulldown.AddPushButton(CreatePushButton( sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl ));
            }
        }

        /// <summary>
        /// Creates an empty split button that AddSplitButton then fills one command at a time.
        /// </summary>
        SplitButton CreateSplitButton( RibbonPanel panel,
            string sInternalNameSplit, string sLabelSplit, string sTooltipSplit, string sHelpUrlSplit)
        {
            var split = new SplitButtonData(sInternalNameSplit, sLabelSplit);
            split.ToolTip = sTooltipSplit;
            split.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, sHelpUrlSplit));
            // The split button takes the tooltip and help URL, while each command added to it
            // carries its own.
            SplitButton splitBtn = panel.AddItem(split) as SplitButton;
            return splitBtn;
        }

        /// <summary>
        /// Adds a command with icons to the split button and, when a pulldown is given, the same
        /// command with icons to that pulldown. pbRibbon is reused for the pulldown copy.
        /// </summary>
        void AddSplitButton( SplitButton split, PulldownButton pulldown,
             string sRibbonName, string sPulldownName, string sCommand, string sTooltip, string sHelpUrl,
             string sLargeImage, string sSmallImage)
        {
            PushButton pbRibbon = split.AddPushButton(CreatePushButton(sRibbonName, sRibbonName, sCommand, sTooltip, sHelpUrl));
            AddImages(ref pbRibbon, sLargeImage, sSmallImage);
            if (pulldown != null)
            {
                pbRibbon = pulldown.AddPushButton(CreatePushButton(sPulldownName, sPulldownName, sCommand, sTooltip, sHelpUrl));
                AddImages(ref pbRibbon, sLargeImage, sSmallImage);
            }
        }

        /// <summary>
        /// Builds both tabs. Panel names on one tab must differ, so each panel is created twice,
        /// with "-light" or "-dark" appended to its name, and its Title is then set to the bare
        /// name. UpdateRibbonVisibility later decides which set is shown.
        /// </summary>
        void CreateRibbon( UIControlledApplication application )
        {
            // ==============================
            // CREATE TABS
            // ==============================

            DMRibbon.CreateTab( application, "FireBIM Design" );
            // The tabs are created once, outside the theme loop; only the panels and their
            // contents are duplicated per theme.
            DMRibbon.CreateTab( application, "FireBIM Riser" );

            // ==============================
            // CREATE PANELS
            // ==============================
            List<bool> rgbo = new List<bool>() { false, true };
            // The loop runs twice: false builds the light set and true builds the dark set.
            foreach (bool toggle in rgbo)
            {
                string sSuffix = "-light";
                if (toggle) sSuffix = "-dark";
                // The suffix makes each panel name unique per theme, for example "Project-light"
                // and "Project-dark".
                RibbonPanel ribbPanDesign1Pulldown = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Pulldown" + sSuffix);
                RibbonPanel ribbPanDesign2Project = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Project" + sSuffix);
                RibbonPanel ribbPanDesign3Calc = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Calculations" + sSuffix);
                RibbonPanel ribbPanDesign4Family = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Family" + sSuffix);
                RibbonPanel ribbPanDesign8AI = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "AI" + sSuffix);
                RibbonPanel ribbPanDesign6Custom = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Customization" + sSuffix);
                RibbonPanel ribbPanDesign7Help = DMRibbon.CreatePanel(application
                    , "FireBIM Design", "Help" + sSuffix);
                ribbPanDesign1Pulldown.Title = "Pulldown"; // Placeholder for a title that will not be shown
                ribbPanDesign2Project.Title = "Project"; // Placeholder for a title that will not be shown
                ribbPanDesign3Calc.Title = "Calculations"; // Placeholder for a title that will not be shown
                ribbPanDesign4Family.Title = "Family"; // Placeholder for a title that will not be shown
                ribbPanDesign8AI.Title = "AI"; // Placeholder for a title that will not be shown
                ribbPanDesign6Custom.Title = "Customization"; // Placeholder for a title that will not be shown
                ribbPanDesign7Help.Title = "Help"; // Placeholder for a title that will not be shown

                // The riser tab gets its own panels and uses the same per-theme naming as the
                // design tab.
                RibbonPanel ribbPanRiser1Pulldown = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Pulldown" + sSuffix);
                RibbonPanel ribbPanRiser2Project = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Project" + sSuffix);
                RibbonPanel ribbPanRiser3Panels = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Panels" + sSuffix);
                RibbonPanel ribbPanRiser4Circuits = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Circuits" + sSuffix);
                RibbonPanel ribbPanRiser5Wires = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Wires" + sSuffix);
                RibbonPanel ribbPanRiser7Utility = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Utility" + sSuffix);
                RibbonPanel ribbPanRiser8Custom = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Customization" + sSuffix);
                RibbonPanel ribbPanRiser6Family = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Family" + sSuffix);
                RibbonPanel ribbPanRiser9Help = DMRibbon.CreatePanel(application
                    , "FireBIM Riser", "Help" + sSuffix);
                ribbPanRiser1Pulldown.Title = "Pulldown"; // Placeholder for a title that will not be shown
                ribbPanRiser2Project.Title = "Project"; // Placeholder for a title that will not be shown
                ribbPanRiser3Panels.Title = "Panels"; // Placeholder for a title that will not be shown
                ribbPanRiser4Circuits.Title = "Circuits"; // Placeholder for a title that will not be shown
                ribbPanRiser5Wires.Title = "Wires"; // Placeholder for a title that will not be shown
                ribbPanRiser7Utility.Title = "Utility"; // Placeholder for a title that will not be shown
                ribbPanRiser8Custom.Title = "Customization"; // Placeholder for a title that will not be shown
                ribbPanRiser6Family.Title = "Family"; // Placeholder for a title that will not be shown
                ribbPanRiser9Help.Title = "Help"; // Placeholder for a title that will not be shown

                // From here on, sSuffix only names image files. Light icons use the bare file name
                // and dark icons add "-dark", as in "dmert-red-f-32.png" versus
                // "dmert-red-f-32-dark.png". The panel names above were already built with
                // "-light".
                if (sSuffix == "-light") sSuffix = "";
                // This pulldown gathers most design-tab commands in one menu; the AddSplitButton
                // and CreateButtons calls below pass it as their pulldown.
                PulldownButton design_1_Pulldown = CreatePulldown(ribbPanDesign1Pulldown
                    , "FireBIM\nDesign", "FireBIM\nDesign"
                    , "Provides many of the commands on the FireBIM Design tab in a single menu.\n\nIntended for use on the Quick Access Toolbar."
                    , sUrlBase + "design/design-pulldown"
                    , @"dmert-red-f-32" + sSuffix + ".png", @"dmert-red-f-16" + sSuffix + ".png");
                // Update is a split button with two entries, whole project and part of the
                // project, and each entry is also added to the design pulldown.
                SplitButton design_1_Project = CreateSplitButton( ribbPanDesign2Project
                    , "Update", "Update", "Calculates FireBIM values and updates shared parameters and riser diagram graphics.", sUrlBase + "design/project/update" );
                AddSplitButton(design_1_Project, design_1_Pulldown
                    , cmd_Design_1_1_UpdateWholeProj.name, cmd_Design_1_1_UpdateWholeProj.name, "cmd_Design_1_1_UpdateWholeProj"
                    , "Recalculates and updates all of the FireBIM values, shared parameters, and riser diagram graphics in the entire project."
                    , sUrlBase + "design/project/update"
                    , @"dmert-calculate-32" + sSuffix + ".png", @"dmert-calculate-16" + sSuffix + ".png");
                AddSplitButton(design_1_Project, design_1_Pulldown
                    , cmd_Design_1_2_UpdatePartOfProj.name, cmd_Design_1_2_UpdatePartOfProj.name, "cmd_Design_1_2_UpdatePartOfProj"
                    , "Recalculates and updates FireBIM values, shared parameters, and riser diagram graphics for the specified panel and everything circuited downstream of it."
                    , sUrlBase + "design/project/update-part"
                    , @"dmert-calculate-part-32" + sSuffix + ".png", @"dmert-calculate-part-16" + sSuffix + ".png");
                // Separators only group entries inside the pulldown; the panel buttons are not
                // affected.
                design_1_Pulldown.AddSeparator();
                CreateButtons( ribbPanDesign2Project, design_1_Pulldown
                    , cmd_Design_1_3_PanelEdit.name, cmd_Design_1_3_PanelEdit.name, "cmd_Design_1_3_PanelEdit"
                    , "Edits the settings on panels."
                    , sUrlBase + "design/project/panel-edit"
                    , @"dmert-red-p-32" + sSuffix + ".png", @"dmert-red-p-16" + sSuffix + ".png" );
                CreateButtons( ribbPanDesign2Project, design_1_Pulldown
                    , cmd_Design_1_4_CircuitEdit.name, cmd_Design_1_4_CircuitEdit.name, "cmd_Design_1_4_CircuitEdit"
                    , "Edits the settings on circuits."
                    , sUrlBase + "design/project/circuit-edit"
                    , @"dmert-red-c-32" + sSuffix + ".png", @"dmert-red-c-16" + sSuffix + ".png" );
                CreateButtons( ribbPanDesign2Project, design_1_Pulldown
                    , cmd_Design_1_5_DeviceEdit.name, cmd_Design_1_5_DeviceEdit.name, "cmd_Design_1_5_DeviceEdit"
                    , "Edits the settings on devices."
                    , sUrlBase + "design/project/device-edit"
                    , @"dmert-red-d-32" + sSuffix + ".png", @"dmert-red-d-16" + sSuffix + ".png" );
                // The pulldown copy uses the command name with its line breaks removed, while the
                // panel button keeps the name unchanged.
                CreateButtons( ribbPanDesign2Project, design_1_Pulldown
                    , cmd_Design_1_6_FamilyEdit.name, DMUtil.RemoveLinebreaks(cmd_Design_1_6_FamilyEdit.name), "cmd_Design_1_6_FamilyEdit"
                    , "Edits the settings on the family of a selected instance, without opening the family."
                    , sUrlBase + "design/project/family-edit-in-project"
                    , @"dmert-red-f-32" + sSuffix + ".png", @"dmert-red-f-16" + sSuffix + ".png" );
                design_1_Pulldown.AddSeparator();
                // Passing null keeps this family-editor command out of the design pulldown; the
                // created button is passed to DMRibbon.MarkFamily.
                PushButton design_4_Family = DMRibbon.MarkFamily(CreateButtons( ribbPanDesign4Family, null
                    , cmd_Family_1_1_FamilyEdit.name, cmd_Family_1_1_FamilyEdit.name, "cmd_Family_1_1_FamilyEdit"
                    , "Edits the settings on the family."
                    , sUrlBase + "design/family/family-edit"
                    , @"dmert-red-f-32" + sSuffix + ".png", @"dmert-red-f-16" + sSuffix + ".png"));
                // The calculation and schedule commands go to their own panel but share the design
                // pulldown.
                CreateButtons( ribbPanDesign3Calc, design_1_Pulldown
                    , cmd_Design_2_1_VoltageDropInsert.name, cmd_Design_2_1_VoltageDropInsert.name, "cmd_Design_2_1_VoltageDropInsert"
                    , "Creates and inserts a voltage drop schedule on a drafting view."
                    , sUrlBase + "design/calculations/voltage-drop-schedule"
                    , @"dmert-blue-v-32" + sSuffix + ".png", @"dmert-blue-v-16" + sSuffix + ".png" );
                CreateButtons( ribbPanDesign3Calc, design_1_Pulldown
                    , cmd_Design_2_2_BatteryInsert.name, cmd_Design_2_2_BatteryInsert.name, "cmd_Design_2_2_BatteryInsert"
                    , "Creates and inserts a battery calculation schedule on a drafting view."
                    , sUrlBase + "design/calculations/battery-schedule"
                    , @"dmert-blue-b-32" + sSuffix + ".png", @"dmert-blue-b-16" + sSuffix + ".png" );
                CreateButtons( ribbPanDesign3Calc, design_1_Pulldown
                    , cmd_Design_2_3_ScheduleEdit.name, cmd_Design_2_3_ScheduleEdit.name, "cmd_Design_2_3_ScheduleEdit"
                    , "Edits an existing voltage drop or battery calculation schedule."
                    , sUrlBase + "design/calculations/schedule-edit"
                    , @"dmert-blue-e-32" + sSuffix + ".png", @"dmert-blue-e-16" + sSuffix + ".png" );
                CreateButtons( ribbPanDesign3Calc, design_1_Pulldown
                    , cmd_Design_2_4_ScheduleUpdate.name, cmd_Design_2_4_ScheduleUpdate.name, "cmd_Design_2_4_ScheduleUpdate"
                    , "Updates an existing voltage drop or battery calculation schedule to show the latest values."
                    , sUrlBase + "design/calculations/schedule-update"
                    , @"dmert-blue-u-32" + sSuffix + ".png", @"dmert-blue-u-16" + sSuffix + ".png" );
                // The AI, customization and help pulldowns receive the image suffix, not the panel
                // suffix.
                CreateAIPulldown( ribbPanDesign8AI, sSuffix );
                CreateCustomizationPulldown( ribbPanDesign6Custom, sSuffix );
                CreateHelpPulldown( ribbPanDesign7Help, sSuffix );

                // The riser tab has two quick-access pulldowns on one panel: this one for project,
                // panel and utility commands, and circuitsPulldown for the Circuits and Wires
                // panels.
                PulldownButton riser_1_Pulldown = CreatePulldown(ribbPanRiser1Pulldown
                    
                    , "FireBIM\nRiser", "FireBIM\nRiser"
                    , "Provides many of the commands on the FireBIM Riser tab in a single pulldown.\n\nIntended for use on the Quick Access Toolbar."
                    , sUrlBase + "riser/riser-pulldown"
                    , @"dmert-red-r-32" + sSuffix + ".png", @"dmert-red-r-16" + sSuffix + ".png");
                PulldownButton circuitsPulldown = CreatePulldown(ribbPanRiser1Pulldown
                    
                    , "FireBIM\nCircuits", "FireBIM\nCircuits"
                    , "Provides commands on the Circuits and Wires panels of the FireBIM Riser tab in a single pulldown.\n\nIntended for use on the Quick Access Toolbar."
                    , sUrlBase + "riser/circuits-pulldown"
                    , @"dmert-red-c-32" + sSuffix + ".png", @"dmert-red-c-16" + sSuffix + ".png");
                // The riser tab repeats the two update commands, with the same command classes and
                // help pages as the design tab's split button.
                SplitButton riser_2_Project = CreateSplitButton( ribbPanRiser2Project
                    , "Update", "Update", "Calculates FireBIM values and updates shared parameters and riser diagram graphics.", sUrlBase + "design/project/update" );
                AddSplitButton(riser_2_Project, riser_1_Pulldown
                    , cmd_Design_1_1_UpdateWholeProj.name, cmd_Design_1_1_UpdateWholeProj.name, "cmd_Design_1_1_UpdateWholeProj"
                    , "Recalculates and updates all of the FireBIM values, shared parameters, and riser diagram graphics in the entire project."
                    , sUrlBase + "design/project/update"
                    , @"dmert-calculate-32" + sSuffix + ".png", @"dmert-calculate-16" + sSuffix + ".png");
                AddSplitButton(riser_2_Project, riser_1_Pulldown
                    , cmd_Design_1_2_UpdatePartOfProj.name, cmd_Design_1_2_UpdatePartOfProj.name, "cmd_Design_1_2_UpdatePartOfProj"
                    , "Recalculates and updates FireBIM values, shared parameters, and riser diagram graphics for the specified panel and everything circuited downstream of it."
                    , sUrlBase + "design/project/update-part"
                    , @"dmert-calculate-part-32" + sSuffix + ".png", @"dmert-calculate-part-16" + sSuffix + ".png");
                CreateButtons( ribbPanRiser2Project, riser_1_Pulldown
                    , cmd_Riser_1_1_Edit.name, cmd_Riser_1_1_Edit.name, "cmd_Riser_1_1_Edit"
                    , "Edits the settings of one or more items on the riser diagram."
                    , sUrlBase + "riser/project/edit"
                    , @"dmert-red-e-32" + sSuffix + ".png", @"dmert-red-e-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser3Panels, riser_1_Pulldown
                    , cmd_Riser_2_1_PanelInsert.name, cmd_Riser_2_1_PanelInsert.name, "cmd_Riser_2_1_PanelInsert"
                    , "Inserts a panel on the riser diagram linked to an existing panel in the model."
                    , sUrlBase + "riser/panels/panel-insert"
                    , @"dmert-red-i-32" + sSuffix + ".png", @"dmert-red-i-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser3Panels, riser_1_Pulldown
                    , cmd_Riser_2_2_PanelMove.name, cmd_Riser_2_2_PanelMove.name, "cmd_Riser_2_2_PanelMove"
                    , "Moves a panel on the riser diagram and redraws connected wires to the new location."
                    , sUrlBase + "riser/panels/panel-move"
                    , @"dmert-red-m-32" + sSuffix + ".png", @"dmert-red-m-16" + sSuffix + ".png" );
                CreateButtons(ribbPanRiser3Panels, riser_1_Pulldown
                    , cmd_Riser_5_5_Power.name, cmd_Riser_5_5_Power.name, "cmd_Riser_5_5_Power"
                    , "Creates a fire alarm circuit between two panels on the riser diagram and in the model."
                    , sUrlBase + "riser/panels/panel-connect"
                    , @"dmert-red-p-32" + sSuffix + ".png", @"dmert-red-p-16" + sSuffix + ".png");
                // This separator closes the panel commands in the riser pulldown; the circuit and
                // wire commands that follow go to circuitsPulldown instead.
                riser_1_Pulldown.AddSeparator();
                CreateButtons(ribbPanRiser4Circuits, circuitsPulldown
                    , cmd_Riser_3_1_CircuitInsert.name, cmd_Riser_3_1_CircuitInsert.name, "cmd_Riser_3_1_CircuitInsert"
                    , "Generates a circuit and the devices on that circuit on the riser diagram."
                    , sUrlBase + "riser/circuits/circuit-insert"
                    , @"dmert-orange-i-32" + sSuffix + ".png", @"dmert-orange-i-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser4Circuits, circuitsPulldown
                    , cmd_Riser_3_2_CircuitModify.name, cmd_Riser_3_2_CircuitModify.name, "cmd_Riser_3_2_CircuitModify"
                    , "Modifies a circuit on the riser diagram."
                    , sUrlBase + "riser/circuits/circuit-modify"
                    , @"dmert-orange-m-32" + sSuffix + ".png", @"dmert-orange-m-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser4Circuits, circuitsPulldown
                    , cmd_Riser_3_3_CircuitUpdate.name, cmd_Riser_3_3_CircuitUpdate.name, "cmd_Riser_3_3_CircuitUpdate"
                    , "Updates one or more circuits on the riser diagram to reflect any changes in the model or customization."
                    , sUrlBase + "riser/circuits/circuit-update"
                    , @"dmert-orange-u-32" + sSuffix + ".png", @"dmert-orange-u-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser4Circuits, circuitsPulldown
                    , cmd_Riser_3_4_CircuitRemove.name, cmd_Riser_3_4_CircuitRemove.name, "cmd_Riser_3_4_CircuitRemove"
                    , "Removes one or more circuits on the riser diagram without affecting the circuits in the model."
                    , sUrlBase + "riser/circuits/circuit-remove"
                    , @"dmert-orange-r-32" + sSuffix + ".png", @"dmert-orange-r-16" + sSuffix + ".png" );
                // Every wire command below is mirrored into circuitsPulldown, not into the riser
                // pulldown.
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_01_PathAutoDraw.name, cmd_Riser_4_01_PathAutoDraw.name, "cmd_Riser_4_01_PathAutoDraw"
                    , "Automatically redraws an existing circuit with its default path."
                    , sUrlBase + "riser/wires/path-auto-draw"
                    , @"dmert-blue-a-32" + sSuffix + ".png", @"dmert-blue-a-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_02_PathManualDraw.name, cmd_Riser_4_02_PathManualDraw.name, "cmd_Riser_4_02_PathManualDraw"
                    , "Redraws an existing circuit on a manually specified path."
                    , sUrlBase + "riser/wires/path-manual-draw"
                    , @"dmert-blue-m-32" + sSuffix + ".png", @"dmert-blue-m-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_03_PathSwap.name, cmd_Riser_4_03_PathSwap.name, "cmd_Riser_4_03_PathSwap"
                    , "Transposes two parallel circuit segments. Connected segments may be moved to maintain the circuits."
                    , sUrlBase + "riser/wires/path-swap"
                    , @"dmert-blue-s-32" + sSuffix + ".png", @"dmert-blue-s-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_04_SegmentMove.name, cmd_Riser_4_04_SegmentMove.name, "cmd_Riser_4_04_SegmentMove"
                    , "Moves a circuit segment and redraws connected segments to the new location."
                    , sUrlBase + "riser/wires/segment-move"
                    , @"dmert-light-blue-m-32" + sSuffix + ".png", @"dmert-light-blue-m-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_05_SegmentInsert.name, cmd_Riser_4_05_SegmentInsert.name, "cmd_Riser_4_05_SegmentInsert"
                    , "Adds segments to an existing circuit."
                    , sUrlBase + "riser/wires/segment-insert"
                    , @"dmert-light-blue-i-32" + sSuffix + ".png", @"dmert-light-blue-i-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_06_SegmentBreak.name, cmd_Riser_4_06_SegmentBreak.name, "cmd_Riser_4_06_SegmentBreak"
                    , "Adds a break to a circuit segment. Can be used to add bends to a circuit path."
                    , sUrlBase + "riser/wires/segment-break"
                    , @"dmert-light-blue-b-32" + sSuffix + ".png", @"dmert-light-blue-b-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_07_SegmentOffset.name, cmd_Riser_4_07_SegmentOffset.name, "cmd_Riser_4_07_SegmentOffset"
                    , "Sets the offset distance between and ordering of two or more parallel circuit segments."
                    , sUrlBase + "riser/wires/segment-offset"
                    , @"dmert-light-blue-o-32" + sSuffix + ".png", @"dmert-light-blue-o-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_08_SegmentAlign.name, cmd_Riser_4_08_SegmentAlign.name, "cmd_Riser_4_08_SegmentAlign"
                    , "Aligns two or more parallel circuit segments."
                    , sUrlBase + "riser/wires/segment-align"
                    , @"dmert-light-blue-a-32" + sSuffix + ".png", @"dmert-light-blue-a-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_09_SegmentTrimExtend.name, cmd_Riser_4_09_SegmentTrimExtend.name, "cmd_Riser_4_09_SegmentTrimExtend"
                    , "Trims or extends two existing circuit segments to form a corner."
                    , sUrlBase + "riser/wires/segment-trim-extend"
                    , @"dmert-light-blue-t-32" + sSuffix + ".png", @"dmert-light-blue-t-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser5Wires, circuitsPulldown
                    , cmd_Riser_4_10_SegmentDelete.name, cmd_Riser_4_10_SegmentDelete.name, "cmd_Riser_4_10_SegmentDelete"
                    , "Removes a circuit segment and, when possible, joins the remaining segments."
                    , sUrlBase + "riser/wires/segment-delete"
                    , @"dmert-light-blue-d-32" + sSuffix + ".png", @"dmert-light-blue-d-16" + sSuffix + ".png" );
                // The utility commands go back into the riser pulldown.
                CreateButtons( ribbPanRiser7Utility, riser_1_Pulldown
                    , cmd_Riser_5_1_AddModifyGraphic.name, cmd_Riser_5_1_AddModifyGraphic.name, "cmd_Riser_5_1_AddModifyGraphic"
                    , "Changes the family and/or type of an existing device graphic."
                    , sUrlBase + "riser/utility/modify-graphic"
                    , @"dmert-purple-g-32" + sSuffix + ".png", @"dmert-purple-g-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser7Utility, riser_1_Pulldown
                    , cmd_Riser_5_2_MatchLabels.name, cmd_Riser_5_2_MatchLabels.name, "cmd_Riser_5_2_MatchLabels"
                    , "Copies the label format of an existing device graphic or circuit graphic, then pastes that label format to one or more other graphics."
                    , sUrlBase + "riser/utility/match-labels"
                    , @"dmert-purple-m-32" + sSuffix + ".png", @"dmert-purple-m-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser7Utility, riser_1_Pulldown
                    , cmd_Riser_4_11_ChangeLink.name, cmd_Riser_4_11_ChangeLink.name, "cmd_Riser_4_11_ChangeLink"
                    , "Changes the link between an existing device on the riser diagram and a device in the model."
                    , sUrlBase + "riser/utility/change-link"
                    , @"dmert-purple-l-32" + sSuffix + ".png", @"dmert-purple-l-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser7Utility, riser_1_Pulldown
                    , cmd_Riser_5_3_DeleteFromModel.name, cmd_Riser_5_3_DeleteFromModel.name, "cmd_Riser_5_3_DeleteFromModel"
                    , "Deletes a panel or device from the riser diagram and the model."
                    , sUrlBase + "riser/utility/delete-from-model"
                    , @"dmert-purple-d-32" + sSuffix + ".png", @"dmert-purple-d-16" + sSuffix + ".png" );
                CreateButtons( ribbPanRiser7Utility, riser_1_Pulldown
                    , cmd_Riser_5_4_HighlightDevice.name, cmd_Riser_5_4_HighlightDevice.name, "cmd_Riser_5_4_HighlightDevice"
                    , "Highlights a device on the riser diagram or in the model."
                    , sUrlBase + "riser/utility/highlight-device"
                    , @"dmert-purple-h-32" + sSuffix + ".png", @"dmert-purple-h-16" + sSuffix + ".png" );
                // Family-editor command on the riser tab, kept out of both riser pulldowns and
                // passed to DMRibbon.MarkFamily.
                PushButton riser_6_Family = DMRibbon.MarkFamily(CreateButtons( ribbPanRiser6Family, null
                    , cmd_Family_1_2_InsertConPt.name, cmd_Family_1_2_InsertConPt.name, "cmd_Family_1_2_InsertConPt"
                    , "Inserts a point on the riser diagram graphic family to which circuits will connect."
                    , sUrlBase + "riser/family/insert-connection-point"
                    , @"dmert-red-i-32" + sSuffix + ".png", @"dmert-red-i-16" + sSuffix + ".png"));
                // This panel starts hidden, and nothing in this method shows it again.
                ribbPanRiser6Family.Visible = false;
                CreateCustomizationPulldown( ribbPanRiser8Custom, sSuffix );
                CreateHelpPulldown( ribbPanRiser9Help, sSuffix );
            }
        }

        /// <summary>
        /// Builds a pulldown that holds a single command.
        /// </summary>
        private void CreateAIPulldown( RibbonPanel panelAI, string suffix )
        {
            PulldownButton aiPulldown = CreatePulldown( panelAI
                , "AI", "AI"
                , "AI-powered tools for working with your fire alarm design."
                , sUrlBase + "design/ai"
                , @"dmert-purple-ai-32" + suffix + ".png", @"dmert-purple-ai-16" + suffix + ".png" );
            // Passes true, which sets the DMLoader.AlwaysAvailable availability class on this
            // button.
            aiPulldown.AddPushButton(CreatePushButton( cmd_AI_ConfigureAgent.name, cmd_AI_ConfigureAgent.name, "cmd_AI_ConfigureAgent"
                , "Sets up Claude Desktop, Claude Code, or Codex to work with FireBIM."
                , sUrlBase + "design/ai/configure-ai", true));
        }

        /// <summary>
        /// Builds the customization pulldown. It is called for both tabs inside the theme loop, so
        /// four copies exist, each on its own panel.
        /// </summary>
        private void CreateCustomizationPulldown( RibbonPanel panelCustomization, string suffix )
        {
            PulldownButton customPulldown = CreatePulldown( panelCustomization
                , "Customization", "Customization"
                , "Commands for customizing the settings used by FireBIM."
                , sUrlBase + "design/customization/"
                , @"dmert-grey-c-32" + suffix + ".png", @"dmert-grey-c-16" + suffix + ".png" );
            // None of the customization buttons pass an availability flag, so they keep Revit's
            // default availability.
            customPulldown.AddPushButton(CreatePushButton(cmd_X_01_Custom_UserOptions.name, cmd_X_01_Custom_UserOptions.name, "cmd_X_01_Custom_UserOptions"
                , "Sets user-specific options such as the customization path."
                , sUrlBase + "design/customization/user-options"));
            customPulldown.AddSeparator();
            customPulldown.AddPushButton( CreatePushButton(cmd_X_02_Custom_ProjectOptions.name, cmd_X_02_Custom_ProjectOptions.name, "cmd_X_02_Custom_ProjectOptions"
                , "Sets options for the current project."
                , sUrlBase + "design/customization/options"));
            customPulldown.AddSeparator();
            customPulldown.AddPushButton( CreatePushButton(cmd_X_03_Custom_CableTypes.name, cmd_X_03_Custom_CableTypes.name, "cmd_X_03_Custom_CableTypes"
                , "Defines cable types and properties."
                , sUrlBase + "design/customization/cable-types") );
            customPulldown.AddPushButton( CreatePushButton(cmd_X_04_Custom_CircuitTypes.name, cmd_X_04_Custom_CircuitTypes.name, "cmd_X_04_Custom_CircuitTypes"
                , "Defines line styles and other information for circuit types."
                , sUrlBase + "design/customization/circuit-types"));
            customPulldown.AddSeparator();
            customPulldown.AddPushButton( CreatePushButton(cmd_X_05_Custom_DeviceGraphics.name, cmd_X_05_Custom_DeviceGraphics.name, "cmd_X_05_Custom_DeviceGraphics"
                , "Defines riser diagram graphics for devices."
                , sUrlBase + "design/customization/riser-device-graphics"));
            customPulldown.AddPushButton( CreatePushButton(cmd_X_06_Custom_WireGraphics.name, cmd_X_06_Custom_WireGraphics.name, "cmd_X_06_Custom_WireGraphics"
                , "Defines riser diagram graphics for wires."
                , sUrlBase + "design/customization/riser-wire-graphics"));
            customPulldown.AddSeparator();
            customPulldown.AddPushButton( CreatePushButton(cmd_X_07_Custom_Export.name, cmd_X_07_Custom_Export.name, "cmd_X_07_Custom_Export"
                , "Saves customization settings for the project as a FBIMC file."
                , sUrlBase + "design/customization/export-customization"));
            customPulldown.AddPushButton( CreatePushButton(cmd_X_08_Custom_Import.name, cmd_X_08_Custom_Import.name, "cmd_X_08_Custom_Import"
                , "Loads customization settings from a FBIMC file created with the Export command."
                , sUrlBase + "design/customization/import-customization" ));
        }

        /// <summary>
        /// Builds the help pulldown, which is also created once per theme on each tab. The pulldown
        /// is passed to DMRibbon.MarkHelp before any button is added.
        /// </summary>
        private void CreateHelpPulldown( RibbonPanel panelHelp, string suffix )
        {
            PulldownButton customPulldown = DMRibbon.MarkHelp( CreatePulldown( panelHelp
                , "Help", "Help"
                , "Commands for obtaining help and managing your FireBIM installation."
                , sUrlBase + "design/help-ribbon/"
                , @"dmert-grey-h-32" + suffix + ".png", @"dmert-grey-h-16" + suffix + ".png" ) );
            // Each help entry except parameter removal passes true, which sets the
            // always-available class.
            PushButton pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help"
                , "Opens the FireBIM command reference in a web browser."
                , sUrlBase + "design/help-ribbon/help", true));
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_02_Help_RemoteSupport.name, cmd_Z_02_Help_RemoteSupport.name, "cmd_Z_02_Help_RemoteSupport"
                , "Opens a TeamViewer instance that allows DorleRa support to remotely access your machine."
                , sUrlBase + "design/help-ribbon/remote-support", true));
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_03_Help_EmailSupport.name, cmd_Z_03_Help_EmailSupport.name, "cmd_Z_03_Help_EmailSupport"
                , "Drafts an email addressed to support@dorlera.biz."
                , sUrlBase + "design/help-ribbon/send-email-to-support", true));
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_04_Help_SendProject.name, cmd_Z_04_Help_SendProject.name, "cmd_Z_04_Help_SendProject"
                , "Opens a webpage you can use to send project files to DorleRa support."
                , sUrlBase + "design/help-ribbon/send-project", true));
            customPulldown.AddSeparator();
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_05_Help_UL.name, cmd_Z_05_Help_UL.name, "cmd_Z_05_Help_UL"
                , "Activates or updates your FireBIM license."
                , sUrlBase + "design/help-ribbon/update-license", true));
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_06_Help_CheckInLicense.name, cmd_Z_06_Help_CheckInLicense.name, "cmd_Z_06_Help_CheckInLicense"
                , "Checks in your floating license immediately so another user can check it out."
                , sUrlBase + "design/help-ribbon/check-in-floating-license", true));
            customPulldown.AddSeparator();
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_07_Help_CheckForUpdates.name, cmd_Z_07_Help_CheckForUpdates.name, "cmd_Z_07_Help_CheckForUpdates"
                , "Checks for a newer version of FireBIM."
                , sUrlBase + "design/help-ribbon/check-for-updates", true));
            customPulldown.AddSeparator();
            // Parameter removal is the only help entry without the availability flag.
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_08_Help_RemoveParameters.name, cmd_Z_08_Help_RemoveParameters.name, "cmd_Z_08_Help_RemoveParameters"
                , "Removes all FireBIM shared parameters from the project."
                , sUrlBase + "design/help-ribbon/remove-parameters"));
            customPulldown.AddSeparator();
            pushButton = customPulldown.AddPushButton( CreatePushButton(cmd_Z_09_Help_About.name, cmd_Z_09_Help_About.name, "cmd_Z_09_Help_About"
                , "Displays version and license information for FireBIM."
                , sUrlBase + "design/help-ribbon/about", true));
        }

        /// <summary>
        ///     OnShutdown() - required method goes here
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public WinUI.Result OnShutdown( WinUI.UIControlledApplication application )
        {
            // Errors from stopping the MCP server are swallowed, so analytics is still flushed and
            // shutdown always reports Succeeded.
            try { MCP.McpServerHost.Stop(); } catch { }
            DMAnalytics.Flush();
            return WinUI.Result.Succeeded;
        }

        // Set a flag for the procedure we need to take for document opened
        public void DocumentCreating(object sender, DocumentCreatingEventArgs args)
        {
            // Only records the type here; the setup that depends on it runs in DocumentCreated
            // once the document exists.
            dtBeingCreated = args.DocumentType;
        }

        public void DocumentCreated(object sender, DocumentCreatedEventArgs args)
        {
            // Documents with an empty path or title are left alone. This return happens before the
            // flag is raised and before dtBeingCreated is reset.
            if (args.Document.PathName == "" || args.Document.Title == "") return;
            // Raised for the whole setup so that configuration edits do not reach DocumentChanged.
            bDisabledDocumentChanged = true;
            try
            {
                // Projects and templates go through document setup and families through family
                // setup; any other type is left unchanged.
                if (dtBeingCreated == DocumentType.Project || dtBeingCreated == DocumentType.Template)
                {
                    ConfigureDocumentDuringCreation(args.Document);
                }
                else if (dtBeingCreated == DocumentType.Family)
                {
                    ConfigureFamilyDuringCreation(args.Document);
                }
            }
            catch (Exception ex) { DMCommand.HandleException("Document Created", args.Document.Application, ex); }
            // Reset after either branch, including after a caught exception, so a later event does
            // not see this document's type.
            dtBeingCreated = DocumentType.Other;
            bDisabledDocumentChanged = false;
        }

        public void DocumentOpening(object sender, DocumentOpeningEventArgs args)
        {
            // Plays the same role as DocumentCreating, for documents opened from disk.
            dtBeingCreated = args.DocumentType;
        }

        public void DocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            bDisabledDocumentChanged = true;
            try
            {
                // On a failed or cancelled open nothing is configured, but the flag and
                // dtBeingCreated are still reset below.
                if (args.Status == RevitAPIEventStatus.Succeeded)
                {
                    // Opened projects and templates are not configured here; only families are.
                    if (dtBeingCreated == DocumentType.Project || dtBeingCreated == DocumentType.Template)
                    {
                    }
                    else if (dtBeingCreated == DocumentType.Family)
                    {
                        ConfigureFamilyDuringCreation(args.Document);
                    }
                }
            }
            catch (Exception ex) { DMCommand.HandleException("Document Opened", args.Document.Application, ex); }
            bDisabledDocumentChanged = false;
            dtBeingCreated = DocumentType.Other;
        }

        public void DocumentSavingAs(object sender, DocumentSavingAsEventArgs args)
        {
            bDisabledDocumentChanged = true;
            try
            {
                // Family types are brought up to date before the family is written under a new
                // name, with DocumentChanged muted during the update.
                if (args.Document.IsFamilyDocument) EditFamilyShared.UpdateFamilyTypes(args.Document);
            }
            catch (Exception ex) { DMCommand.HandleException("Document Saving As", args.Document.Application, ex); }
            bDisabledDocumentChanged = false;
        }

        public void DocumentSaving(object sender, DocumentSavingEventArgs args)
        {
            bDisabledDocumentChanged = true;
            try
            {
                // Same update as in DocumentSavingAs, for a plain save.
                if (args.Document.IsFamilyDocument) EditFamilyShared.UpdateFamilyTypes(args.Document);
            }
            catch (Exception ex) { DMCommand.HandleException("Document Saving", args.Document.Application, ex); }
            bDisabledDocumentChanged = false;
        }

        public void DocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            bDisabledDocumentChanged = true;
            try
            {
                // Drops the closing document from the per-document data, license and
                // schema-checked caches, so none of them keeps an entry for it.
                PerDocumentData.RemoveDocument(args.Document);
                DMLicense.RemoveDocument(args.Document);
                ElectricalSchemas.hashSchemasChecked.Remove(args.Document);
            }
            catch (Exception ex) { DMCommand.HandleException("Document Closing", args.Document.Application, ex); }
            bDisabledDocumentChanged = false;
        }

        /// <summary>
        /// Subscribed but empty; cleanup is done in DocumentClosing, while the Document object is
        /// still usable.
        /// </summary>
        public void DocumentClosed(object sender, DocumentClosedEventArgs args)
        {
        }

        /// <summary>
        /// Runs on every idle tick, so it exits early unless the active document is a family with a
        /// pending change flag. Each flag is cleared only after its update returns. If an update
        /// throws, the flag stays set and SaveData is skipped, so the work is tried again on a
        /// later tick.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            UIApplication app = sender as UIApplication;
            Document doc = app?.ActiveUIDocument?.Document;

            if (doc == null || !doc.IsFamilyDocument) return;

            // bConnectorsChanged is set by DocumentChanged in this class; both flags are read from
            // the per-document data.
            PerDocumentData data = PerDocumentData.GetData(doc);
            if (!data.bFamilyTypesChanged && !data.bConnectorsChanged) return; // nothing to do

            // The previous value is restored in finally instead of being set to false, so a caller
            // that had already muted DocumentChanged stays muted.
            bool bOldDisabled = bDisabledDocumentChanged;
            bDisabledDocumentChanged = true;

            try
            {
                // Family types are updated before connectors, and UpdateConnectors reads the same
                // family info afterwards.
                if (data.bFamilyTypesChanged)
                {
                    EditFamilyShared.UpdateFamilyTypes(doc);
                    data.bFamilyTypesChanged = false;
                }

                if (data.bConnectorsChanged)
                {
                    UpdateConnectors(doc);
                    data.bConnectorsChanged = false;
                }

                // Persists the cleared flags only after both steps have succeeded.
                data.SaveData();
            }
            catch (Exception ex)
            {
                // The exception is reported and swallowed so the idle loop keeps running.
                DMCommand.HandleException("Idling Family Type Update", doc.Application, ex);
            }
            finally
            {
                bDisabledDocumentChanged = bOldDisabled;
            }
        }

        /// <summary>
        /// Keeps stored connector data in step when one connector is renamed in the family editor.
        /// It compares the descriptions stored under "FamilyConnector:" keys with the descriptions
        /// on the family's ConnectorElements. Example: stored {Supply, Return} against model
        /// {Supply, Feed} gives one missing and one new name, so Return's stored index moves to
        /// Feed. Stored {A, B} against model {C, D} gives two of each, and nothing changes.
        /// </summary>
        private static void UpdateConnectors(Document doc)
        {
            // Only a family document with a valid owner family is handled.
            if (doc.OwnerFamily == null || !doc.OwnerFamily.IsValidObject)
                return;

            DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            // A family whose types were never configured has no connector map to update.
            if (!info.GetBool("bFamilyTypesConfigured"))
                return;

            // 1) Build a map of SYVAREN connector descriptions -> index from stored info
            HashSet<string> storedDescriptions = new HashSet<string>();

            // Mirror ElementInfo.GetConnectorDictionary(), but only names
            foreach (var pair in info.GetStringDictionary("FamilyConnector:"))
            {
                // Empty stored values are ignored. Because the set folds duplicates, two indexes
                // that share one name count once.
                if (!String.IsNullOrEmpty(pair.Value))
                {
                    storedDescriptions.Add(pair.Value);
                }
            }

            // 2) Gather current model connector descriptions
            HashSet<string> modelDescriptions = new HashSet<string>();

            // Connectors without a readable description are skipped; GetConnectorDescription
            // returns null or an empty string for them.
            foreach (ConnectorElement conn in new FilteredElementCollector(doc)
                             .OfClass(typeof(ConnectorElement)))
            {
                string sDesc = GetConnectorDescription(conn);
                if (!String.IsNullOrEmpty(sDesc))
                {
                    modelDescriptions.Add(sDesc);
                }
            }

            // 3) Find stored descriptions that no longer exist (still missing)
            List<string> missingStored = new List<string>();
            foreach (string sStored in storedDescriptions)
            {
                if (!modelDescriptions.Contains(sStored))
                    missingStored.Add(sStored);
            }

            // 4) Find model descriptions that don’t exist in the stored set
            List<string> newModel = new List<string>();
            foreach (string sModel in modelDescriptions)
            {
                if (!storedDescriptions.Contains(sModel))
                    newModel.Add(sModel);
            }

            // 5) Only treat it as a rename if it’s exactly “old name missing” + “new name present”
            if (missingStored.Count != 1 || newModel.Count != 1)
                return; // break/other changes / no change

            string sOldName = missingStored[0];
            string sNewName = newModel[0];

            // existing index for the old name
            int iSyvarenIndex = info.GetInt(ElementInfo.DMFamily.ConnectorName(sOldName), -1);
            if (iSyvarenIndex == -1)
                return;

            // Update the stored connector info
            info.RemoveInt(ElementInfo.DMFamily.ConnectorName(sOldName));
            info.SetInt(ElementInfo.DMFamily.ConnectorName(sNewName), iSyvarenIndex);
            info.SetString("FamilyConnector:" + iSyvarenIndex.ToString(), sNewName);

            // Saved once, after all three writes.
            info.Save("Saved connector rename for FireBIM");
        }

        // Uggh, this seems to be easiest way to get the connector description parameter
        private static string GetConnectorDescription(ConnectorElement connector)
        {
            // Reads the parameter through a BuiltInParameter value cast from an integer; a null
            // connector gives a null parameter through the null-conditional call.
            Autodesk.Revit.DB.Parameter param = connector?.get_Parameter(
                (BuiltInParameter)(-1140000));

            // Returns null when the parameter is missing or does not store a string, and an empty
            // string when the stored string is null; callers treat both as no description.
            if (param == null || param.StorageType != StorageType.String) return null;
            string sRet = param.AsString();
            return sRet ?? "";
        }


        /// <summary>
        /// Watches only configured family documents and never edits the document here. Modified
        /// families are passed to EditFamilyShared.FamilyChanged, and modified connectors only set
        /// a flag that OnIdling acts on. The whole method is skipped while bDisabledDocumentChanged
        /// is set.
        /// </summary>
        public void DocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            if (bDisabledDocumentChanged) return;
            Document doc = args.GetDocument();
            if (doc.IsFamilyDocument && DMLicense.IsDocConfigured(doc))
            {
                // Detect changes to families
                ElementClassFilter filter = new ElementClassFilter(typeof(Family));
                // GetModifiedElementIds returns only modified elements, not added or deleted ones;
                // the as-cast guards against an id whose element is not a Family.
                foreach (ElementId eId in args.GetModifiedElementIds(filter))
                {
                    Element elem = doc.GetElement(eId);
                    Family family = elem as Family;
                    if (family != null) EditFamilyShared.FamilyChanged(family);
                }

                // Detect changes to connectors, because changed or added connectors are not detected through Idling
                ElementClassFilter connectorFilter = new ElementClassFilter(typeof(ConnectorElement));
                // Any count above zero sets the flag once, however many connectors changed, and
                // SaveData stores it with the document's data.
                if (args.GetModifiedElementIds(connectorFilter).Count > 0)
                {
                    PerDocumentData data = PerDocumentData.GetData(doc);
                    data.bConnectorsChanged = true;
                    data.SaveData();
                }
            }
        }

        /// <summary>
        /// Called from DocumentCreated. It relies on dtBeingCreated still holding the creating
        /// type, so it returns at once when called outside that event. Read-only and already
        /// configured documents are skipped. It calls ConfigureDocument without a UI document,
        /// which means no prompt, no schema check and no MarkDocConfigured.
        /// </summary>
        public static void ConfigureDocumentDuringCreation(Document doc)
        {
            if ( doc == null || !doc.IsValidObject
                || (dtBeingCreated != DocumentType.Project && dtBeingCreated != DocumentType.Template)
                || doc.IsReadOnly) //we don't support detach from central any more
                return;
            if (DMLicense.IsDocConfigured(doc)) return;
            ConfigureDocument(doc);
        }
        public static bool ConfigureDocumentDuringCommand(UIDocument uidoc)
        {
            // Defaults to allowing a prompt.
            return ConfigureDocumentDuringCommand(uidoc, true);
        }
        /// <summary>
        /// Sets up a project when a command needs it. Returns false for a missing, invalid,
        /// read-only or family document, and true at once if the document is already configured.
        /// Otherwise ProjectDataStorage.Resolve may prompt (when bAllowPrompt is true) and can stop
        /// the setup; then this plugin's storage is cleared and full configuration runs with the UI
        /// document. uidoc itself must not be null.
        /// </summary>
        public static bool ConfigureDocumentDuringCommand( UIDocument uidoc, bool bAllowPrompt )
        {
            Document doc = uidoc.Document;
            if (!(doc != null && doc.IsValidObject && !doc.IsReadOnly)
                || doc.IsFamilyDocument)
                return false;

            //didn't configure before, or the plugin was updated since then
            if (DMLicense.IsDocConfigured(doc))
                return true;
            // Multiple plugins now share this storage key; if sibling project
            // data for ours was created by an older version, migrate it before
            // overwriting schemas and shared parameters.
            if (!ProjectDataStorage.Resolve(doc, bAllowPrompt))
                return false;
            // The clear runs only after Resolve succeeds, so a declined or failed resolution
            // leaves the stored data unchanged.
            ElementInfo.ClearDocumentDataStorage(doc);
            return ConfigureDocument(uidoc, doc);
        }

        public static bool ConfigureDocument( Document doc )
        {
            // Runs setup without a UI document; see the two-argument overload for what that skips.
            return ConfigureDocument(null, doc);
        }

        /// <summary>
        /// Automatically configure the document for this application after it has been created, so there is no need for user interaction.
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <returns>true on success. false on failure.</returns>
        public static bool ConfigureDocument( UIDocument uidoc, Document doc )
        {
            // With a UI document Resolve may prompt, and without one it may not. A false result
            // stops the setup before any transaction starts.
            if (!ProjectDataStorage.Resolve(doc, uidoc != null))
                return false;
            // The caches object spans the whole transaction group and is disposed when setup ends,
            // including on early returns.
            using (DMUtil.WorkeshareCaches cache = new DMUtil.WorkeshareCaches())
            {
                // Groups every transaction below. RollbackIfStarted undoes all of them on failure,
                // and Assimilate merges them into one undo entry on success. If an exception
                // escapes after the try block, disposing the unfinished group rolls it back.
                using (TransactionGroup group = new TransactionGroup(doc, "Initializing " + _fireBimName))
                {
                    group.Start();
                    try
                    {
                        // Marking the superseded data is committed first, in its own transaction,
                        // before the project flag is set.
                        using (Transaction t = new Transaction(
                            doc, "Resolved duplicate " + _fireBimName
                                + " project data"))
                        {
                            t.Start();
                            ProjectDataStorage.MarkSuperseded(doc);
                            t.Commit();
                        }

                        // A false result means the project flag was not set, and the whole group
                        // is rolled back.
                        bool bSet = ElectricalSchemas.SetIsFireBIMProject(doc, true);
                        if (bSet)
                        {
                            // An empty string means success; any other text is an error that is
                            // shown to the user before the rollback.
                            string err = DMParameters.AddProjectSharedParameters(doc);
                            if (err != "")
                            {
                                DMUtil.MessageBox(err);
                                group.RollbackIfStarted();
                                return false; // cancel all because error
                            }
                            // The schema check runs only when a UI document is given, which is the
                            // command path rather than document creation.
                            if (uidoc != null)
                            {
                                if (!ElectricalSchemas.CheckDocumentSchemas(uidoc))
                                {
                                    group.RollbackIfStarted(); // cancel all because error
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            group.RollbackIfStarted(); // cancel all because error
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        DMCommand.HandleException("Configure Document", doc.Application, ex);
                        group.RollbackIfStarted(); // cancel all because error
                        return false;
                    }

                    // Only the command path marks the document configured; the creation path,
                    // which has no UI document, skips this.
                    if (uidoc != null)
                    {
                        if (!DMLicense.IsDocConfigured(doc))
                            DMLicense.MarkDocConfigured(doc);
                    }
                    // No need to put values for existing families

                    // put whatever we need for this plugin
                    using (Transaction t = new Transaction(doc))
                    {
                        // A separate transaction inside the group, so GetDocumentInfo runs with
                        // the document open for changes.
                        t.Start("trans");
                        ElementInfo.GetDocumentInfo(doc);
                        t.Commit();
                    }
                    // Reached only if every step passed; the group becomes a single undo entry
                    // named "Initializing " plus _fireBimName.
                    group.Assimilate();
                }
            }
            return true;
        }

        /// <summary>
        /// Family setup for DocumentCreated and DocumentOpened. It requires dtBeingCreated to be
        /// Family, an editable document, no earlier configuration, and a family that
        /// ElectricalSchemas recognizes.
        /// </summary>
        public static void ConfigureFamilyDuringCreation(Document doc)
        {
            if (doc == null || !doc.IsValidObject || dtBeingCreated != DocumentType.Family || doc.IsReadOnly) return;
            if (DMLicense.IsDocConfigured(doc)) return;
            if (!ElectricalSchemas.CheckIfIsFireBIMFamily(doc)) return;
            ConfigureFamily(doc);
        }

        /// <summary>
        /// Family setup when a command needs it. Unlike the creation path, it does not call
        /// CheckIfIsFireBIMFamily, so any editable family can be configured. It returns true at
        /// once if the family is already configured; otherwise it clears this plugin's storage and
        /// then configures.
        /// </summary>
        public static bool ConfigureFamilyDuringCommand(Document doc)
        {
            if (doc == null || !doc.IsValidObject || doc.IsReadOnly || !doc.IsFamilyDocument) return false;

            //didn't configure before, or the plugin was updated since then
            if (DMLicense.IsDocConfigured(doc)) return true;
            // Multiple plugins share this storage key; clear the current plugin's
            // data if legacy store-all data made it unusable for FireBIM.
            ElementInfo.ClearDocumentDataStorage(doc);
            return ConfigureFamily(doc);
        }

        /// <summary>
        /// Runs the family steps in order inside one transaction group: set the family flag, check
        /// schemas, initialize family types, then initialize connectors. Each step returns an empty
        /// string on success; the first non-empty result is shown and rolls back every step,
        /// including the flag. On success the document is marked configured and the group becomes
        /// one undo entry.
        /// </summary>
        public static bool ConfigureFamily(Document doc)
        {
            using (TransactionGroup group = new TransactionGroup(doc, "Initializing " + _fireBimName))
            {
                group.Start();
                try
                {
                    // The flag is set before the schema check; a later failure undoes it together
                    // with the rest of the group.
                    ElectricalSchemas.SetIsFireBIMFamily(doc, true);

                    // Make sure document has what we need
                    string err = ElectricalSchemas.CheckFamilySchemas(doc);
                    if (err != "")
                    {
                        DMUtil.MessageBox(err);
                        group.RollbackIfStarted(); // cancel all because error
                        return false;
                    }

                    err = EditFamilyShared.InitFamilyTypes(doc);
                    if (err != "")
                    {
                        DMUtil.MessageBox(err);
                        group.RollbackIfStarted(); // cancel all because error
                        return false;
                    }
                    // Connectors are initialized after family types, and only if the type step
                    // succeeded.
                    err = EditFamilyShared.InitFamilyConnectors(doc);
                    if (err != "")
                    {
                        DMUtil.MessageBox(err);
                        group.RollbackIfStarted(); // cancel all because error
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are reported and treated like an error string: the group is
                    // rolled back and false is returned.
                    DMCommand.HandleException("Configure Family", doc.Application, ex);
                    group.RollbackIfStarted(); // cancel all because error
                    return false;
                }

                // Unlike ConfigureDocument, family setup marks the document configured on every
                // successful path, whether or not a UI document exists.
                if (!DMLicense.IsDocConfigured(doc))
                {
                    DMLicense.MarkDocConfigured(doc);
                }
                group.Assimilate();
            }
            return true;
        }

    }
}
