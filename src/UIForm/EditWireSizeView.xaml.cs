using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The Cable Types dialog. Edits are written as they are made; Exit runs the view model's exit
    /// command, whose DialogResult closes the window.
    /// </summary>
    public partial class EditWireSizeView : Window
    {
        public EditWireSizeView(EditWireSizeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // A column is not in the visual tree, so its header is set here, not bound.
            resistanceColumn.Header = vm.ResistanceHeader;
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(EditWireSizeViewModel.DialogResult) && vm.DialogResult.HasValue)
                {
                    DialogResult = vm.DialogResult;
                }
            };
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            wireSizeGrid.Focus();
        }
    }
}
