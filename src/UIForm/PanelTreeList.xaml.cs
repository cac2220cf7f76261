using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Panel picker for one panel: the panels as a feeder tree beside the same panels as a list.
    /// Picking in either sets the view model's ActivePanel (through the list's SelectedValue).
    /// </summary>
    public partial class PanelTreeList : UserControl
    {
        public PanelTreeList()
        {
            InitializeComponent();
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            list.SelectedValue = tree.SelectedValue;
        }

        /// <summary>
        /// The split between tree and list is kept per window.
        /// </summary>
        public void SavePlacement()
        {
            panelTreeListGrid.SavePlacement();
        }

        public void LoadPlacement()
        {
            panelTreeListGrid.LoadPlacement();
        }

        public new bool Focus()
        {
            return list.Focus();
        }
    }
}
