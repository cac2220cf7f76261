using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// A node of the feeder tree in PanelTreeListMulti; Item is the row (its Name is the tree
    /// label, its IsSelected follows the tree's selection).
    /// </summary>
    public class PanelTreeNode
    {
        public PanelTreeNode(PanelListItem item)
        {
            Item = item;
        }

        public PanelListItem Item { get; }
        public ObservableCollection<PanelTreeNode> Children { get; } = new ObservableCollection<PanelTreeNode>();
    }

    /// <summary>
    /// The list side of PanelTreeListMulti: each panel once, sorted for display.
    /// </summary>
    public class PanelListBoxCollection : ObservableCollection<PanelListItem>
    {
        public void ClearSelected()
        {
            foreach (PanelListItem item in this)
            {
                item.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Base of the view models whose window picks one or more panels with PanelTreeListMulti.
    /// TreePanelList holds every node of the feeder tree (a panel fed twice is there twice),
    /// TreePanelRoots the top of it for the tree view, ListBoxPanelList each panel once.
    /// SelectedPanels are rows of ListBoxPanelList, kept in step with their IsSelected; a change of
    /// selection in either side is mirrored in the other and ends in RaisePropertyChanged_all.
    /// </summary>
    public abstract class PanelTreeListMultiViewModelBase : ViewModelBase
    {
        private bool _changingSelection;

        /// <summary>
        /// panelsToSelect is a List&lt;int&gt; of panel ids, one panel's ElementId, or null. With
        /// panels given, only those are loaded (LoadPanels loads all later) and they are selected;
        /// with null or an empty list every panel is loaded and none is selected.
        /// </summary>
        protected PanelTreeListMultiViewModelBase(Document _doc, object panelsToSelect)
        {
            doc = _doc;
            ListBoxPanelList.CollectionChanged += ListBoxPanelList_CollectionChanged;
            List<ElementId> ids = new List<ElementId>();
            if (panelsToSelect is List<int> idList)
            {
                ids.AddRange(idList.Select(x => new ElementId(x)));
            }
            else if (panelsToSelect is ElementId id)
            {
                ids.Add(id);
            }

            List<FamilyInstance> panels = ids.Select(x => doc.GetElement(x) as FamilyInstance).Where(x => x != null).ToList();
            if (panels.Count == 0)
            {
                LoadPanels();
            }
            else
            {
                foreach (FamilyInstance panel in panels)
                {
                    PanelListItem treeItem = new PanelListItem(panel, 0);
                    TreePanelList.Add(treeItem);
                    TreePanelRoots.Add(new PanelTreeNode(treeItem));
                    ListBoxPanelList.Add(new PanelListItem(panel, 0));
                }
                SelectPanels(ids);
            }
        }

        public Document doc { get; private set; }
        public List<PanelListItem> SelectedPanels { get; private set; } = new List<PanelListItem>();
        public ObservableCollection<PanelListItem> TreePanelList { get; } = new ObservableCollection<PanelListItem>();
        public ObservableCollection<PanelTreeNode> TreePanelRoots { get; } = new ObservableCollection<PanelTreeNode>();
        public PanelListBoxCollection ListBoxPanelList { get; } = new PanelListBoxCollection();

        /// <summary>
        /// Rebuilds the tree and the list from every panel in the document. The rows are new, so the
        /// selection is empty afterwards (SelectPanels restores it by id); the rebuild itself raises
        /// no selection change.
        /// </summary>
        public void LoadPanels()
        {
            _changingSelection = true;
            TreePanelList.Clear();
            TreePanelRoots.Clear();
            ListBoxPanelList.Clear();
            SelectedPanels = new List<PanelListItem>();

            foreach (FamilyInstance root in DistributionEquipment.FindRootPanels(doc, true, true))
            {
                PanelTreeNode node = new PanelTreeNode(new PanelListItem(root, 0));
                TreePanelList.Add(node.Item);
                TreePanelRoots.Add(node);
                AddDownstream(node, new List<ElementId> { root.Id });
            }
            foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, true, true))
            {
                ListBoxPanelList.Add(new PanelListItem(panel, 0));
            }
            _changingSelection = false;
        }

        private void ListBoxPanelList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (PanelListItem item in e.NewItems ?? new List<PanelListItem>())
            {
                item.PropertyChanged += ListBoxItem_PropertyChanged;
            }
        }

        /// <summary>
        /// A list row selected or cleared by code (as the window's list would report it) is in
        /// SelectedPanels at once.
        /// </summary>
        private void ListBoxItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_changingSelection || e.PropertyName != nameof(PanelListItem.IsSelected)) return;
            SelectedPanels = ListBoxPanelList.Where(x => x.IsSelected).ToList();
        }

        /// <summary>
        /// path holds the panels above this one, so a circuit loop ends the branch.
        /// </summary>
        private void AddDownstream(PanelTreeNode parent, List<ElementId> path)
        {
            foreach (FamilyInstance panel in DistributionEquipment.FindDownstreamPanels(parent.Item.fi, true))
            {
                if (path.Contains(panel.Id)) continue;
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
                PanelListItem item = new PanelListItem(panel, 0);
                item.Name = DistributionEquipment.PanelNameForTree(panel, parent.Item.fi, ref feeders, true);
                PanelTreeNode node = new PanelTreeNode(item);
                TreePanelList.Add(item);
                parent.Children.Add(node);
                AddDownstream(node, path.Append(panel.Id).ToList());
            }
        }

        /// <summary>
        /// Selects in the list exactly the panels with these ids.
        /// </summary>
        public void SelectPanels(List<ElementId> ids)
        {
            _changingSelection = true;
            foreach (PanelListItem item in ListBoxPanelList)
            {
                item.IsSelected = ids.Contains(item.PanelId);
            }
            _changingSelection = false;
            ListBoxList_Changed();
        }

        /// <summary>
        /// The panel picked in the tree becomes the list's selection.
        /// </summary>
        public void TreeList_Changed()
        {
            if (_changingSelection) return;
            List<ElementId> ids = TreePanelList.Where(x => x.IsSelected).Select(x => x.PanelId).ToList();
            SelectPanels(ids);
        }

        public void ListBoxList_Changed()
        {
            if (_changingSelection) return;
            SelectedPanels = ListBoxPanelList.Where(x => x.IsSelected).ToList();
            RaisePropertyChanged(nameof(SelectedPanels));
            RaisePropertyChanged_all();
        }

        /// <summary>
        /// Called after every change of selection; the derived view model refreshes what depends
        /// on the selected panels.
        /// </summary>
        public virtual void RaisePropertyChanged_all()
        {
            RaisePropertyChanged(string.Empty);
        }
    }
}
