/*
 * Dialog for choosing distribution equipment and its one-line graphic, bound to a supplied view
 * model and owned by Revit. The window placement is restored at source initialization, the main
 * grid, tree list and graphic grid layouts are restored on load, and all four are saved on
 * closing. OK, a double-click on the list or the tree, and select-from-model all close with
 * DialogResult true. Select-from-model also sets SelectFromModel so the caller can tell the two
 * outcomes apart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public partial class InsertDistributionEquipment : Window
    {
        public InsertDistributionEquipment(InsertDistributionEquipmentViewModel vm)
        {
            InitializeComponent();
            SelectFromModel = false;
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(mainGrid);
            treePanelList.SavePlacement();
            WPFUtil.SavePlacement(GraphicGrid);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(mainGrid);
            treePanelList.LoadPlacement();
            WPFUtil.LoadPlacement(GraphicGrid);

            // The graphic check is queued at ApplicationIdle so it runs after loading has
            // finished; the type test skips it if the DataContext is not this view model type.
            if (DataContext is InsertDistributionEquipmentViewModel vm)
            {
                this.Dispatcher.BeginInvoke(
                    new System.Action(() => { vm.CheckIfGraphicExists(); }),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            treePanelList.Focus();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void Button_SelectFromModel(object sender, RoutedEventArgs e)
        {
            SelectFromModel = true;
            OnOk();
        }

        public bool SelectFromModel { get; set; }

        private void OnOk()
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only closes, so DialogResult is never set and ShowDialog reports false.
            Close();
        }

        private void ListBoxDM_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }
        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }
        private void treePanelList_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
