/*
 * Edit window bound to a supplied view model and owned by Revit; its placement is restored when
 * the window source initializes and saved on closing, and the view model's riser graphic check
 * runs once, after the first load.
 */
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditPanelFire_OneLine.xaml
    /// </summary>
    public partial class EditPanelDevice_OneLine : Window
    {
        EditPanelDeviceViewModel ViewModel = null;

        public EditPanelDevice_OneLine(EditPanelDeviceViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);

            Loaded += Window_Loaded;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first keeps the check to a single run even if Loaded fires again;
            // ApplicationIdle defers it until the dispatcher has finished higher-priority work
            // such as layout and rendering.
            this.Loaded -= Window_Loaded;
            this.Dispatcher.BeginInvoke(
                new System.Action(() => { ViewModel.CheckIfRiserGraphicExists(); }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }
}
