/*
 * Window for editing circuits on a one-line view, bound to an EditCircuitsViewModel. Its placement
 * is restored on open and saved on close. Once the window is loaded, it asks the view model to
 * check for a single-line graphic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditCircuitsFire_OneLine.xaml
    /// </summary>
    public partial class EditCircuits_OneLine : Window
    {
        public EditCircuits_OneLine(EditCircuitsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            Loaded += Window_Loaded;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove handler to prevent repeated firing
            Loaded -= Window_Loaded;

            if (DataContext is EditCircuitsViewModel vm)
            {
                // The check is queued at ApplicationIdle priority, so it runs after the window
                // finishes loading and rendering rather than inside the Loaded handler itself.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    vm.CheckIfSingleLineGraphicExists();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
