/*
 * Code-behind for a window that edits one-line settings through an EditInstanceViewModel bound as
 * its DataContext. The window is owned by Revit, and its placement is restored and saved under an
 * empty key. After it first loads, it asks the view model to check for a riser graphic.
 */
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditInstanceFire_OneLine.xaml
    /// </summary>
    public partial class EditInstance_OneLine : Window
    {
        EditInstanceViewModel ViewModel = null;

        public EditInstance_OneLine(EditInstanceViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;
            this.DataContext = vm;

            // Revit is set as the owner so the window stays with the host application.
            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }

        #region WPF_Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler unsubscribes itself, so the riser check runs only on the first Loaded
            // event.
            Loaded -= Window_Loaded;
            // The check is queued at ApplicationIdle so that it runs after the window has finished
            // layout and rendering.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ViewModel.CheckIfRiserGraphicExists();
            }), DispatcherPriority.ApplicationIdle);
        }

        #endregion
    }
}
