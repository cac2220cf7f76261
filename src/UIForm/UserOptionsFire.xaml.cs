/*
 * Shows the User Options dialog with the view model as its binding source. Closing by any route
 * other than OK leaves DialogResult unset, so ShowDialog returns false. WPFUtil saves and restores
 * the window's position without a registry name.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for UserOptionsFire.xaml. OK closes with true; the caller then saves the
    /// model.
    /// </summary>
    public partial class UserOptionsFireView : Window
    {
        public UserOptionsFireView(UserOptionsFireViewModel vm)
        {
            InitializeComponent();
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
            // Focus goes to the first option after placement, so the keyboard works on it at once.
            chk_IgnoreScale.Focus();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
