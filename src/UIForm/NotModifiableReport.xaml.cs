/*
 * Shows a NotModifiableReportViewModel's list of elements held by other users in a window owned by
 * Revit; the window restores its saved placement when it opens and saves it when it closes.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for NotModifiableReport.xaml; OK or Esc closes it.
    /// </summary>
    public partial class NotModifiableReportView : Window
    {
        public NotModifiableReportView(NotModifiableReportViewModel vm)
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
            // Keyboard focus starts in the report grid.
            reportGrid.Focus();
        }
    }
}
