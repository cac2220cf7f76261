/*
 * Lets the user pick one of the view model's parameter names. The OK button and a double-click on
 * the list both go through OnOk, which closes the dialog with a true result only when the model
 * accepts the pick. The window's placement is loaded once its handle exists and saved when it
 * closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Picks the parameter a field reads its value from. OK with nothing picked keeps the dialog
    /// open.
    /// </summary>
    public partial class SelectSharedParamView : Window
    {
        private readonly SelectSharedParamViewModel _vm;

        public SelectSharedParamView(SelectSharedParamViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            tbFilter.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void lbList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            if (!_vm.Model.Accept()) return;
            // A true DialogResult makes ShowDialog return true; WPF allows setting it only on a
            // window shown with ShowDialog.
            DialogResult = true;
            Close();
        }
    }
}
