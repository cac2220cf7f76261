/*
 * A dialog that offers one pick from a list. The pick is bound through the view model it is given.
 * OK or a double-click on the list closes it with DialogResult true. Cancel or the close box
 * leaves DialogResult unset, so ShowDialog returns false. Its position is read under the registry
 * name once the window handle exists, and written back when it closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Picks one item of a list; SelectFromListWithFilter is the same dialog with a filter box.
    /// The pick is in the model's Item.
    /// </summary>
    public partial class SelectFromList : Window
    {
        private string RegistryName { get; set; }

        public SelectFromList(string WindowLabel, string ListLabel, string _registryName, SelectFromListViewModel vm)
        {
            InitializeComponent();
            Title = WindowLabel;
            lbList.Label = ListLabel;
            DataContext = vm;
            // This must be set in the constructor, because SourceInitialized reads it when the
            // window is first shown.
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
            // Focus moves to the list after placement, so the arrow keys and Enter act on it at
            // once.
            lbList.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void lbList_MouseDoubleClickList(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
