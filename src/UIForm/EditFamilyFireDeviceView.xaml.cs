/*
 * Shows a Revit-owned WPF window bound to a view model built from the active document. The
 * window's size and position, and the main grid's layout, are restored when the window opens and
 * saved on closing. The view model's selection handling is held back until the UI is idle.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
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
        /// <summary>
        /// Saves both the window and the grid. They are restored at different points: the window in
        /// SourceInitialized and the grid in Loaded.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(this.mainGrid);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(this.mainGrid);
            // Unsubscribes so these startup steps run only once, even if Loaded fires again.
            Loaded -= Window_Loaded;
            _viewmodel.SetSelectedFamilyType();
            _viewmodel.UpdateCopySettingsEnabled();

            // ApplicationIdle queues this until pending layout and rendering finish. The flag is
            // set before SelectionChanged, so that call sees the window as loaded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewmodel.isWPFLoaded = true;
                _viewmodel.SelectionChanged();
                _viewmodel.CheckIfRiserGraphicExists();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void selectedDevice_Changed(object sender, SelectionChangedEventArgs e)
        {
            _viewmodel.SelectionChanged();
        }


    }
}
