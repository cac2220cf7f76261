/*
 * The window for the voltage drop schedule view model. It fills in the model's close, cancel, hide
 * and show actions with its own operations when the caller has not set them, so the view model can
 * hide the dialog and show it again modally. It also persists its placement, focuses the title on
 * open and selects all text when the text box gets focus.
 */
using System;
using System.ComponentModel;
using System.Windows;
namespace ZallaNix.UIForm
{
    /// <summary>
    /// Voltage Drop Form for calculating sizing recommendations of wire and conduit for Panel to Panel and Panel to Equipment passed voltage drop thresholds.
    /// </summary>

    public partial class VoltageDropFireView : Window
    {
        public VoltageDropFireView(VoltageDropFireViewModel vm)
        {
            InitializeComponent();
            // If spell check cannot be enabled, the failure is logged and the dialog still opens.
            try
            {
                tb.SpellCheck.IsEnabled = true;
            }
            catch (Exception e)
            {
                DMCommand.LogHandledException("Spell check not enabled", e);
            }

            DataContext = vm;
            if (vm.CloseAction is null) { vm.CloseAction = () => OnOkay(); }
            if (vm.CancelAction is null) { vm.CancelAction = () => OnCancel(); }
            if (vm.HideAction is null) { vm.HideAction = () => Hide(); }
            // Showing again goes through ShowDialog, so the call blocks until the window closes
            // once more.
            if (vm.ShowAction is null) { vm.ShowAction = () => ShowDialog(); }
            WPFUtil.SetRevitAsOwner(this);

        }

        private void OnOkay()
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel()
        {
            // Cancel sets DialogResult to false explicitly before closing.
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            title.Focus();
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting everything on focus makes typing replace the old text.
            tb.SelectAll();
        }
    }
}
