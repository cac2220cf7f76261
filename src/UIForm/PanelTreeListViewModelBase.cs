using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// One panel in PanelTreeList: its tree or list label, whether it is on the one-line diagram,
    /// and whether the window shows it highlighted.
    /// </summary>
    public class PanelTreeItem : ViewModelBase
    {
        private bool _isHighlighted;

        public PanelTreeItem(FamilyInstance panel, string name)
        {
            fi = panel;
            Name = name;
            IsOnOneLine = OneLineDiagram.IsDeviceOnOneLine(panel);
        }

        public FamilyInstance fi { get; }
        public int Id => fi.Id.GetIntValue();
        public string Name { get; }
        public bool IsOnOneLine { get; }
        public ObservableCollection<PanelTreeItem> Children { get; } = new ObservableCollection<PanelTreeItem>();

        public bool IsHighlighted
        {
            get => _isHighlighted;
            set => SetProperty(ref _isHighlighted, value);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Base of the view models whose window picks one panel with PanelTreeList. PanelTree holds
    /// every node of the feeder tree (a panel fed twice is there twice), PanelTreeRoots the top of
    /// it for the tree view, PanelList each panel once, sorted for display. The derived class
    /// keeps the picked panel in ActivePanel.
    /// </summary>
    public abstract class PanelTreeListViewModelBase : ViewModelBase
    {
        /// <summary>
        /// bDisplayCircuitNumber adds the feeder circuit numbers to the tree labels.
        /// </summary>
        protected PanelTreeListViewModelBase(Document _doc, bool bDisplayCircuitNumber)
        {
            doc = _doc;
            foreach (FamilyInstance root in DistributionEquipment.FindRootPanels(doc, true, true))
            {
                PanelTreeItem item = new PanelTreeItem(root, root.Name);
                PanelTree.Add(item);
                PanelTreeRoots.Add(item);
                AddDownstream(item, new List<int> { item.Id }, bDisplayCircuitNumber);
            }
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, true, true))
            {
                PanelList.Add(new PanelTreeItem(panel, panel.Name));
            }
        }

        /// <summary>
        /// path holds the panels above this one, so a circuit loop ends the branch.
        /// </summary>
        private void AddDownstream(PanelTreeItem parent, List<int> path, bool bDisplayCircuitNumber)
        {
            foreach (FamilyInstance panel in DistributionEquipment.FindDownstreamPanels(parent.fi, true))
            {
                if (path.Contains(panel.Id.GetIntValue())) continue;
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                PanelTreeItem item = new PanelTreeItem(panel,
                    DistributionEquipment.PanelNameForTree(panel, parent.fi, ref feeders, bDisplayCircuitNumber));
                PanelTree.Add(item);
                parent.Children.Add(item);
                AddDownstream(item, path.Append(item.Id).ToList(), bDisplayCircuitNumber);
            }
        }

        public Document doc { get; private set; }
        public ObservableCollection<PanelTreeItem> PanelTree { get; } = new ObservableCollection<PanelTreeItem>();
        public ObservableCollection<PanelTreeItem> PanelTreeRoots { get; } = new ObservableCollection<PanelTreeItem>();
        public ObservableCollection<PanelTreeItem> PanelList { get; } = new ObservableCollection<PanelTreeItem>();
    }
}
