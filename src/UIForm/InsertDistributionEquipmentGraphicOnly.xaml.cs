using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Picks the one-line graphic and type for equipment already chosen; the caller reads the
    /// choice from the model after a true result.
    /// </summary>
    public partial class InsertDistributionEquipmentGraphicOnly : Window
    {
        private readonly InsertDistributionEquipmentGraphicOnlyViewModel _vm;

        public InsertDistributionEquipmentGraphicOnly(InsertDistributionEquipmentGraphicOnlyViewModel vm)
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
            lbGraphics.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Checked when the dispatcher is idle so any family prompt opens after the dialog is
            // on screen.
            Dispatcher.BeginInvoke(new Action(() => _vm.CheckIfGraphicExists()),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            DialogResult = true;
            Close();
        }
    }
}
