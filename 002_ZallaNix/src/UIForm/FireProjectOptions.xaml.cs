/*
 * Shows a Revit-owned WPF dialog for project options, with a FireProjectOptionsViewModel built
 * from the active document as its data context. On load the dialog may close itself at the view
 * model's request, scrolls a preselected row toward the middle of the list, and defers a riser
 * graphic check until the application is idle. Closing without a true DialogResult or a cancel
 * press asks before discarding changes the view model reports. Window placement is restored when
 * the window source is initialized and saved when a close goes ahead. Focus inside a row selects
 * that row.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public partial class FireProjectOptionsView : Window
    {
        /// <summary>
        /// Set from the cancel button so that Window_Closing skips the discard prompt.
        /// </summary>
        private bool _cancelPressed;

        /// <summary>
        /// A call that passes only uidoc binds here rather than to the overload below, because C#
        /// prefers a candidate that needs no default argument.
        /// </summary>
        public FireProjectOptionsView(UIDocument uidoc)
        {
            this.InitializeComponent();
            this.DataContext = new FireProjectOptionsViewModel(uidoc.Document);
            WPFUtil.SetRevitAsOwner(this);
        }
        public FireProjectOptionsView(UIDocument uidoc, FireProjectOptionsViewModel.DialogType dialogType = FireProjectOptionsViewModel.DialogType.General)
        {
            this.InitializeComponent();
            this.DataContext = new FireProjectOptionsViewModel(uidoc.Document, dialogType);
            WPFUtil.SetRevitAsOwner(this);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Stores whatever WPFUtil reports rather than assuming the press counts as a cancel.
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        // Misc event handlers

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt is shown only when the dialog was neither accepted nor cancelled through
            // the button, and only if the view model has unsaved changes.
            if (this.DialogResult != true && !_cancelPressed)
            {
                if (DataContext is FireProjectOptionsViewModel model && model.HasChanges)
                {
                    if (!WPFUtil.ConfirmDiscardChanges("Project Options"))
                        e.Cancel = true;
                }
            }

            // Placement is saved only when the close is not vetoed, so a declined discard leaves
            // it untouched.
            if (!e.Cancel)
                WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is FireProjectOptionsViewModel vm)
            {
                // Execution continues after Close, so the scroll and the idle-time check below are
                // still reached.
                if (vm.ShouldClose)
                {
                    this.DialogResult = false;
                    this.Close();
                }

                if (vm.SelectedOptionRow != null)
                {
                    ScrollToRow(vm.SelectedOptionRow);
                }

                // Defer check to after the window is fully loaded
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    vm.CheckIfRiserGraphicExists();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            // Passing true for handledEventsToo lets focus events that child controls such as
            // TextBox already handled still select their row.
            OptionsListControl.AddHandler(GotFocusEvent, new RoutedEventHandler(OnRowChildGotFocus), true);
        }

        private void ScrollToRow(OptionsRowModel row)
        {
            if (row == null || OptionsListControl == null) return;

            // Dispatch to ensure UI is fully rendered
            OptionsListControl.Dispatcher.InvokeAsync(() =>
            {
                OptionsListControl.UpdateLayout();
                OptionsListControl.ScrollIntoView(row);
                // The layout passes make the list generate the row's container after scrolling, so
                // ContainerFromItem below can find it.
                OptionsListControl.UpdateLayout();

                // Get the ListBoxItem container
                if (OptionsListControl.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement container)
                {
                    double rowHeight = container.ActualHeight;
                    // An unmeasured container reports zero height, so the code falls back to a
                    // plain BringIntoView and skips the centering math.
                    if (rowHeight <= 0)
                    {
                        container.BringIntoView();
                        return;
                    }

                    // How many rows fit in the viewport
                    int rowsInView = (int)(OptionsListControl.ActualHeight / rowHeight);

                    // Center the row
                    int rowIndex = OptionsListControl.Items.IndexOf(row);
                    // Example: a 300-pixel list with 30-pixel rows fits 10 rows, so row 20 targets
                    // index 25, clamped to the last item.
                    int centeredIndex = Math.Min(rowIndex + rowsInView / 2, OptionsListControl.Items.Count - 1);

                    // Scroll to the top first
                    OptionsListControl.ScrollIntoView(OptionsListControl.Items[0]);
                    // Starting from the top makes the next ScrollIntoView scroll downward, which
                    // leaves index 25 at the bottom edge and row 20 near the middle.
                    OptionsListControl.UpdateLayout();

                    // Then jump to the centered index
                    OptionsListControl.ScrollIntoView(OptionsListControl.Items[centeredIndex]);
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Handles focus on any descendant of the list, including focus events already marked as
        /// handled.
        /// </summary>
        private void OnRowChildGotFocus(object sender, RoutedEventArgs e)
        {
            // Find the ListBoxItem ancestor of the focused element
            if (OptionsListControl.ContainerFromElement((DependencyObject)e.OriginalSource) is ListBoxItem item)
            {
                if (!item.IsSelected)
                {
                    item.IsSelected = true;
                }
            }
        }

        private void TextBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;

            // When a TextBox becomes enabled it takes focus and selects all of its text, so typing
            // replaces the old value.
            if ((bool)e.NewValue)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }
    }
}
