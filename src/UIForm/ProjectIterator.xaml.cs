/*
 * Hosts the project-iterator window over its view model and makes Revit the window's owner; its
 * position is restored before it shows and saved when it closes.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for ProjectIterator.xaml.
    /// </summary>
    public partial class ProjectIteratorView : Window
    {
        public ProjectIteratorView(ProjectIteratorViewModel vm)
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
            // Focus starts on cbJob.
            cbJob.Focus();
        }
    }
}
