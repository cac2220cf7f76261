using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// The add-in's ribbon: its tabs and panels, each panel built once per theme (its name ends in
    /// "-light" or "-dark"). ApplyVisibility shows the panels of the current theme that fit the active
    /// document: panels holding a button marked as a family command only in family documents, the
    /// panel holding the Help pulldown always, and every other panel only in projects.
    /// </summary>
    public static class DMRibbon
    {
        private static readonly Dictionary<string, List<RibbonPanel>> panelsByTab = new Dictionary<string, List<RibbonPanel>>();
        private static readonly List<RibbonItem> familyItems = new List<RibbonItem>();
        private static readonly List<RibbonItem> helpItems = new List<RibbonItem>();

        /// <summary>Creates the tab; a tab that another add-in of the same maker already made is used as it is.</summary>
        public static void CreateTab(UIControlledApplication application, string tabName)
        {
            try { application.CreateRibbonTab(tabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            if (!panelsByTab.ContainsKey(tabName)) panelsByTab[tabName] = new List<RibbonPanel>();
        }

        public static RibbonPanel CreatePanel(UIControlledApplication application, string tabName, string panelName)
        {
            RibbonPanel panel = application.CreateRibbonPanel(tabName, panelName);
            if (!panelsByTab.TryGetValue(tabName, out List<RibbonPanel> panels)) panelsByTab[tabName] = panels = new List<RibbonPanel>();
            panels.Add(panel);
            return panel;
        }

        /// <summary>Marks a button as a family-document command: its panel shows only in family documents.</summary>
        public static PushButton MarkFamily(PushButton button)
        {
            if (button != null) familyItems.Add(button);
            return button;
        }

        /// <summary>Marks the Help pulldown: its panel shows in every document.</summary>
        public static PulldownButton MarkHelp(PulldownButton pulldown)
        {
            if (pulldown != null) helpItems.Add(pulldown);
            return pulldown;
        }

        public static void ApplyVisibility(string tabName, string sSuffix, bool isFamilyDoc)
        {
            if (!panelsByTab.TryGetValue(tabName, out List<RibbonPanel> panels)) return;
            foreach (RibbonPanel panel in panels)
            {
                bool bTheme = panel.Name.EndsWith(sSuffix);
                IList<RibbonItem> items = panel.GetItems();
                bool bFits;
                if (items.Any(helpItems.Contains)) bFits = true;
                else if (items.Any(familyItems.Contains)) bFits = isFamilyDoc;
                else bFits = !isFamilyDoc;
                panel.Visible = bTheme && bFits;
            }
        }
    }
}
