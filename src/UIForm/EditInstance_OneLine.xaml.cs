/*
 * Code-behind for the one-line window bound to an EditInstanceViewModel. It restores its placement
 * when the source is initialized and saves it on closing. Once, after loading, it asks the view
 * model at idle priority to check whether a riser graphic exists.
 */
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditInstanceFire_OneLine.xaml
    /// </summary>
    public partial class EditInstance_OneLine : Window
    {
        private EditInstanceViewModel ViewModel = null;

        public EditInstance_OneLine(EditInstanceViewModel vm)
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
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Window_Loaded;
            // Deferring to ApplicationIdle lets the window finish rendering before the view model
            // runs its check.
            Dispatcher.BeginInvoke(() =>
            {
                ViewModel.CheckIfRiserGraphicExists();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }
}
