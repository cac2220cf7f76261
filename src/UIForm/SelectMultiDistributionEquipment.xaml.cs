/*
 * A window for the multi-panel tree view model. It supplies the model's CloseAction so the OK
 * command closes it with DialogResult true, and forwards tree and list change notifications to the
 * view model. It saves and restores both the window placement and the tree panel's placement. A
 * double-click in the tree acts like OK.
 */
using ZallaNix.Utilities.Extensions;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for SelectMultiDistributionEquipment.xaml
    /// </summary>
    public partial class SelectMultiDistributionEquipmentView : Window
    {
        private SelectMultiDistributionEquipmentViewModel vm = null;
        public SelectMultiDistributionEquipmentView(SelectMultiDistributionEquipmentViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            this.vm = vm;
            // An action the caller has already set is kept; the window's own close is used only
            // when there is none.
            if (vm.CloseAction is null)
            {
                vm.CloseAction = () => OnOkay();  //Action from another Model imnot runnting in revit context.  I need this window to close after the transaction.
            }
            WPFUtil.SetRevitAsOwner(this);
        }

        public void Tree_Changed()
        {
            vm.TreeList_Changed();
        }
        public void List_Changed()
        {
            vm.ListBoxList_Changed();
        }

        private void OnOkay()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            // The tree panel's layout is saved together with the window placement and loaded again
            // on SourceInitialized.
            treePanelList.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            treePanelList.LoadPlacement();
        }

        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click confirms the current tree selection exactly as OK does.
            OnOkay();
        }
    }
}
