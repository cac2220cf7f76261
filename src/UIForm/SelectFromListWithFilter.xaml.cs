/*
 * A window that shows a filterable list bound to a SelectFromListWithFilterViewModel and stores
 * its placement under the given registry name. OK and a double-click on the list set DialogResult
 * to true before closing. Cancel closes without setting it, so ShowDialog returns false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{   
    public partial class SelectFromListWithFilter : Window
    {        
        private string RegistryName { get; set; }

        public SelectFromListWithFilter(string WindowLabel, string ListLabel, string _registryName, SelectFromListWithFilterViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            Title = WindowLabel;
            lbList.Label = ListLabel;
            DataContext = vm;
            // Must be set before SourceInitialized fires when the window is shown, because
            // LoadPlacement reads it then.
            RegistryName = _registryName;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, RegistryName);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, RegistryName);
            // Puts keyboard focus in the list as soon as the window opens.
            lbList.Focus();               
        }     

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult stays unset, which ShowDialog reports as false.
            Close();
        }

        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
