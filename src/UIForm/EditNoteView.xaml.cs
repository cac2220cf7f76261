/*
 * Window for editing a note, bound to an EditNoteViewModel. Its placement is restored when the
 * window source is initialized and saved when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
#region Namespaces
#endregion
namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditNote.xaml
    /// </summary>
    public partial class EditNoteView : Window
    {
        public EditNoteView(EditNoteViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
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
    }
}
