// Stand-in for the Revit API (not Autodesk's code): the ribbon an external application builds at startup (tabs, panels, buttons).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(UIApplication uiApplication)
        {
            this.uiApplication = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
        }
        private readonly UIApplication uiApplication;

        public ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.TryGetValue(tabName, out var panels)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            if (panels.Any(p => p.Name == panelName)) throw new Exceptions.ArgumentException("The tab already has a panel named " + panelName + ".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        // The UI events come from the session's UIApplication, which is their sender.
        public event System.EventHandler<Events.IdlingEventArgs> Idling { add => uiApplication.Idling += value; remove => uiApplication.Idling -= value; }
        public event System.EventHandler<Events.ViewActivatedEventArgs> ViewActivated { add => uiApplication.ViewActivated += value; remove => uiApplication.ViewActivated -= value; }
        public event System.EventHandler<Events.ThemeChangedEventArgs> ThemeChanged { add => uiApplication.ThemeChanged += value; remove => uiApplication.ThemeChanged -= value; }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;

        /// <summary>
        /// No check is made for an item name already used in the panel, so a duplicate is simply
        /// added; Revit throws an ArgumentException when the name is already in use.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = NewItem(itemData);
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => items.ToList();

        /// <summary>
        /// Only the name, text and tooltip are copied onto the new item, and the assembly, class,
        /// availability class and contextual help in the data are dropped, unlike Revit, whose
        /// PushButton keeps its AssemblyName, ClassName and AvailabilityClassName.
        /// </summary>
        internal static RibbonItem NewItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is SplitButtonData ? new SplitButton()
                : itemData is PulldownButtonData ? new PulldownButton() : new PushButton();
            item.Name = itemData.Name;
            item.ItemText = itemData.Text;
            item.ToolTip = itemData.ToolTip;
            return item;
        }

        /// <summary>Stacks two or three items one above the other in the panel; returns them in order.</summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => AddStacked(item1, item2);
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => AddStacked(item1, item2, item3);

        private IList<RibbonItem> AddStacked(params RibbonItemData[] data)
        {
            List<RibbonItem> stacked = data.Select(NewItem).ToList();
            items.AddRange(stacked);
            return stacked;
        }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        /// <summary>the class that decides when the button is enabled; unset, only with a suitable active document</summary>
        public string AvailabilityClassName { get; set; }
    }

    public partial class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public partial class PushButton : RibbonItem { }

    public partial class PulldownButton : RibbonItem
    {
        private readonly List<RibbonItem> buttons = new List<RibbonItem>();

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = (PushButton)RibbonPanel.NewItem(buttonData);
            buttons.Add(button);
            return button;
        }

        /// <summary>Adds a line between the buttons above and below (stand-in: kept as a null item).</summary>
        public void AddSeparator() => buttons.Add(null);
    }
}
