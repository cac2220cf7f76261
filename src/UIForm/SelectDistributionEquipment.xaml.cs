/*
 * Shows the single-panel picker. The view model's OK command and a double-click both end in
 * OnOkay, which sets DialogResult to true and closes the window, and the caller then reads the
 * pick from the view model's model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectDistributionEquipment.xaml: picks one panel, the single-select
    /// twin of SelectMultiDistributionEquipmentView.
    /// </summary>
    public partial class SelectDistributionEquipmentView : Window
    {
        public SelectDistributionEquipmentView(SelectDistributionEquipmentViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // A CloseAction already set by the caller is kept; otherwise the view model's Okay
            // calls OnOkay.
            if (vm.CloseAction is null)
            {
                vm.CloseAction = () => OnOkay();
            }
            WPFUtil.SetRevitAsOwner(this);
        }

        private void OnOkay()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            // The split between tree and list is saved along with the window placement and is
            // loaded the same way when the window opens.
            treePanelList.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            treePanelList.LoadPlacement();
            treePanelList.Focus();
        }

        /// <summary>
        /// Double-clicking a panel accepts it as if OK were pressed.
        /// </summary>
        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOkay();
        }
    }
}
