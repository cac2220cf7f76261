#region Namespaces
using System.Windows;
using Autodesk.Revit.UI;
using System;
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FireProjectOptions.xaml
    /// </summary>
    public partial class FireProjectOptionsView : Window
    {
        /// <summary>
        /// Lets Window_Closing tell a Cancel click apart from other ways of closing.
        /// </summary>
        bool _cancelPressed = false;

        /// <summary>
        /// 基本構造
        /// </summary>
        /// <param name="uidoc"></param>
        public FireProjectOptionsView(UIDocument uidoc)
        {
            InitializeComponent();

            FireProjectOptionsViewModel vm
              = new FireProjectOptionsViewModel(uidoc.Document);

            this.DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }


        /// <summary>
        /// Opens the options dialog of the given type.
        /// </summary>
        /// <param name="uidoc"></param>
        /// <param name="dialogType"></param>
        public FireProjectOptionsView(
            UIDocument uidoc,
            FireProjectOptionsViewModel.DialogType dialogType
              = FireProjectOptionsViewModel.DialogType.General)
        {
            InitializeComponent();

            FireProjectOptionsViewModel vm = new FireProjectOptionsViewModel(uidoc.Document,
                dialogType);

            this.DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }




        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Determine if the user clicked cancel or closed the window.
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The discard prompt appears only when the window is closed some other way than OK or
            // Cancel; both of those skip the check.
            if (!DialogResult.GetValueOrDefault() && !_cancelPressed)
            {
                FireProjectOptionsViewModel vm = this.DataContext as
                  FireProjectOptionsViewModel;

                if (vm != null
                  && vm.HasChanges
                  && !WPFUtil.ConfirmDiscardChanges("Project Options"))
                {
                    // Cancelling the close keeps the edits open, and the return stops the
                    // placement from being saved.
                    e.Cancel = true;
                    return;
                }
            }

            // Save the window location and position
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Restore the window location and position
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Handle dialogs which are simulated views.
            object dataContext = this.DataContext;
            var vm = dataContext as FireProjectOptionsViewModel;

            if (vm != null)
            {
                // Close is called during Loaded, but the code below still runs on the closing
                // window.
                if (vm.ShouldClose)
                {
                    DialogResult = false;
                    Close();
                }

                // Scroll to the specific row if requested
                if (vm.SelectedOptionRow != null)
                {
                    ScrollToRow(vm.SelectedOptionRow);
                }

                // Layout is ready. Load the graphic after layout has been processed
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    vm.CheckIfRiserGraphicExists();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            // Allow Settings UserControls that focus on one of their children to steal selection.
            // Without this, the selection will focus to the parent ListBoxItem, which allows for double-click editing.
            OptionsListControl.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnRowChildGotFocus), true);
        }

        private void ScrollToRow(OptionsRowModel row)
        {
            if (row == null || OptionsListControl == null)
                return;

            // Wait until the list has been laid out, then bring the row near the middle of the view
            OptionsListControl.Dispatcher.InvokeAsync(() =>
            {
                // With virtualization the row's container exists only once it has been scrolled
                // into view and laid out, so layout is forced before and after ScrollIntoView.
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(row);
                OptionsListControl.UpdateLayout();

                var container = OptionsListControl.ItemContainerGenerator.ContainerFromItem(row)
                    as FrameworkElement;
                if (container == null)
                    return;

                double rowHeight = container.ActualHeight;
                // A zero height would make the division below meaningless, so the row is only
                // brought into view.
                if (rowHeight <= 0)
                {
                    container.BringIntoView();
                    return;
                }

                int rowsInView = (int)(OptionsListControl.ActualHeight / rowHeight);
                int rowIndex = OptionsListControl.Items.IndexOf(row);
                int lastIndex = OptionsListControl.Items.Count - 1;
                // Aiming half a page past the row puts it near the middle of the view, clamped to
                // the last item. Example: list 400 high, rows 20 high, rowsInView 10, row 30 gives
                // scrollIndex 35.
                int scrollIndex = Math.Min(rowIndex + rowsInView / 2, lastIndex);

                // Jumping to the first row before the target forces ScrollIntoView to scroll
                // downward, so the target lands at the bottom edge instead of staying wherever it
                // was already visible.
                OptionsListControl.ScrollIntoView(OptionsListControl.Items[0]);
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(OptionsListControl.Items[scrollIndex]);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Hooked to OptionsListControl in XAML to allow child controls to receive focus while still letting the 
        /// ListBox receive selection
        /// Ex: You can still click on TextBox to receive text focus vs. receiving selection on the ListBoxItem parent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRowChildGotFocus(object sender, RoutedEventArgs e)
        {
            // ContainerFromElement finds the row that holds the focused child, so the ListBox
            // selection (bound to SelectedOptionRow) follows the field being edited.
            if (OptionsListControl.ContainerFromElement(e.OriginalSource as DependencyObject) is System.Windows.Controls.ListBoxItem item)
            {
                if (!item.IsSelected)
                {
                    item.IsSelected = true;
                }
            }
        }

        private void TextBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = (System.Windows.Controls.TextBox)sender;
            // Focus and select all only when the field turns enabled, so the user can type over
            // the value right away.
            if ((bool)e.NewValue)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }
    }
}
