/*
 * Builds a Revit-owned WPF window bound to a view model created from the given document, and
 * restores its window and grid placement when it opens and saves them when it closes. After
 * loading, the view model is initialised once, then refreshed again after the dispatcher goes
 * idle.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.ComponentModel;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// EditFamilyFireDevice.xaml 的互動邏輯
    /// </summary>
    public partial class EditFamilyFireDeviceView : Window
    {
        private EditFamilyFireDeviceViewModel _viewmodel { get; set; }
        public EditFamilyFireDeviceView(Document doc)
        {
            InitializeComponent();
            _viewmodel = new EditFamilyFireDeviceViewModel(doc);
            DataContext = _viewmodel;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;


        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(mainGrid, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(mainGrid, "");
            // Unsubscribing makes this setup run only once, even if Loaded is raised again.
            Loaded -= Window_Loaded;
            _viewmodel.SetSelectedFamilyType();
            _viewmodel.UpdateCopySettingsEnabled();
            // Running at ApplicationIdle lets bindings and layout finish before isWPFLoaded is set
            // and the selection refresh runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewmodel.isWPFLoaded = true;
                _viewmodel.SelectionChanged();
                _viewmodel.CheckIfRiserGraphicExists();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Window placement is restored at SourceInitialized, before the window is shown, while
            // the grid waits for Loaded.
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void selectedDevice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _viewmodel.SelectionChanged();
        }
    }
}
