// Stand-in for the Revit API (not Autodesk's code): the UI session, the active document and the command entry points.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }

        // Stand-in: Revit's thread, which runs raised external events with this UIApplication.
        private System.Collections.Concurrent.BlockingCollection<System.Action> revitQueue;
        private System.Threading.Thread revitThread;
        internal static UIApplication RevitThreadApplication { get; private set; }

        /// <summary>Stand-in: starts Revit's thread for this session (the host does this once).</summary>
        public void StartRevitThread()
        {
            revitQueue = new System.Collections.Concurrent.BlockingCollection<System.Action>();
            var queue = revitQueue;
            revitThread = new System.Threading.Thread(() =>
            {
                onRevitThread = this;
                // Revit reports a handler's exception and keeps its thread running. With no work
                // waiting, it raises Idling.
                while (!queue.IsCompleted)
                {
                    if (queue.TryTake(out var work, 100))
                        try { work(); } catch (System.Exception) { }
                    else if (!queue.IsCompleted)
                        try { Idling?.Invoke(this, new Events.IdlingEventArgs()); } catch (System.Exception) { }
                }
            }) { IsBackground = true, Name = "Revit" };
            revitThread.Start();
            RevitThreadApplication = this;
        }

        /// <summary>Stand-in: stops Revit's thread once the events already raised have run.</summary>
        public void StopRevitThread()
        {
            if (RevitThreadApplication == this) RevitThreadApplication = null;
            revitQueue?.CompleteAdding();
            revitThread?.Join();
            revitQueue = null;
            revitThread = null;
        }

        internal void PostToRevitThread(System.Action work) => revitQueue.Add(work);

        public event System.EventHandler<Events.DialogBoxShowingEventArgs> DialogBoxShowing;

        // Stand-in: the session whose Revit thread this is; a dialog shown on that thread raises its DialogBoxShowing.
        [System.ThreadStatic] private static UIApplication onRevitThread;

        /// <summary>Raises DialogBoxShowing for a dialog shown on Revit's thread; the answer a handler gave, or null.</summary>
        internal static int? OnDialogBoxShowing(Events.DialogBoxShowingEventArgs args)
        {
            onRevitThread?.DialogBoxShowing?.Invoke(onRevitThread, args);
            return args.Override;
        }

        /// <summary>the handle of Revit's main window (stand-in: no window, so zero unless set)</summary>
        public System.IntPtr MainWindowHandle { get; set; } = System.IntPtr.Zero;

        public event System.EventHandler<Events.IdlingEventArgs> Idling;
        public event System.EventHandler<Events.ViewActivatedEventArgs> ViewActivated;

        internal void OnViewActivated(Document doc, View previous, View current) =>
            ViewActivated?.Invoke(this, new Events.ViewActivatedEventArgs(doc, previous, current, DB.Events.RevitAPIEventStatus.Succeeded));

        private System.EventHandler<Events.ThemeChangedEventArgs> themeChanged;
        public event System.EventHandler<Events.ThemeChangedEventArgs> ThemeChanged
        {
            add
            {
                if (themeChanged == null) UIThemeManager.Changed += RaiseThemeChanged;
                themeChanged += value;
            }
            remove
            {
                themeChanged -= value;
                if (themeChanged == null) UIThemeManager.Changed -= RaiseThemeChanged;
            }
        }
        private void RaiseThemeChanged() => themeChanged?.Invoke(this, new Events.ThemeChangedEventArgs());
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                View previous = Document.ActiveView;
                Document.ActiveView = value;
                if (previous != value) Application?.OnViewActivated(Document, previous, value);
            }
        }
        public UIApplication Application { get; set; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>Places instances of the type at the points queued in Selection.Picks, each in its own transaction, until
        /// no point is queued; then ends as Revit does when the user presses Esc.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            while (Selection.Picks.Count > 0 && Selection.Picks.Peek() is XYZ p)
            {
                Selection.Picks.Dequeue();
                using var t = new Transaction(Document, "Place " + familySymbol.Name);
                t.Start();
                var view = Document.ActiveView;
                Document.AddElement(new FamilyInstance(familySymbol)
                {
                    Location = new LocationPoint(p),
                    OwnerViewId = view != null && view.ViewType == ViewType.DraftingView ? view.Id : ElementId.InvalidElementId,
                });
                t.Commit();
            }
            throw new Exceptions.OperationCanceledException("The user aborted the placement.");
        }
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}
