/*
 * Code-behind for the battery schedule dialog. It binds the window to the view model and supplies
 * the close, cancel, hide and show actions that the view model's commands call. It also restores
 * the window placement when the window opens and saves it when the window closes.
 */
using ZallaNix;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for BatteryCalculationView.xaml
    /// </summary>
    public partial class BatteryCalculationView : Window
    {
        public BatteryCalculationView(BatteryCalculationViewModel vm)
        {
            InitializeComponent();

            // If spell check cannot be enabled, the failure is logged and ignored so the window
            // still opens.
            try
            {
                tb.SpellCheck.IsEnabled = true;
            }
            catch (Exception ex)
            {
                DMCommand.LogHandledException("Spell check not enabled", ex);
            }

            this.DataContext = vm;

            // Actions the caller has already set are kept; only the missing ones fall back to this
            // window's methods.
            if (vm.CloseAction == null)
                vm.CloseAction = new Action(() => this.OnOkay());
            if (vm.CancelAction == null)
                vm.CancelAction = new Action(() => this.OnCancel());
            if (vm.HideAction == null)
                vm.HideAction = new Action(() => this.Hide());
            if (vm.ShowAction == null)
                vm.ShowAction = new Action(() => this.ShowDialog());

            WPFUtil.SetRevitAsOwner(this);
        }

        private void OnOkay()
        {
            // DialogResult tells the code that called ShowDialog whether the user confirmed.
            this.DialogResult = true;
            this.Close();
        }

        private void OnCancel()
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            // The placement is restored first, and then the title box takes keyboard focus.
            title.Focus();
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }
    }
}
