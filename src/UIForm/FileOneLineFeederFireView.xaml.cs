/*
 * Runs a Revit-owned WPF window whose view model is built from the active document and can ask the
 * window to focus either grid through two events; these are subscribed here and unsubscribed when
 * the close goes ahead. Closing may be vetoed over unsaved changes, and window and grid placement
 * is loaded at SourceInitialized and saved on close. A committed "File Name" edit queues a
 * family-existence check, and cell clicks in the TYPE column select the row first and edit on the
 * next click.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public partial class FileOneLineFeederFireView : Window
    {
        /// <summary>
        /// Set by the Cancel button handler; when true, Window_Closing skips the discard-changes
        /// prompt.
        /// </summary>
        private bool _cancelPressed;

        /// <summary>
        /// Values match column display indexes, so TYPE (1) is the second visible column, which the
        /// mouse handler treats as the drop-down column.
        /// </summary>
        private enum GroupGridColumns
        {
            NAME,
            TYPE
        }
        public FileOneLineFeederFireView(UIDocument uidoc)
        {
            InitializeComponent();
            var vm = new FileOneLineFeederFireViewModel(uidoc.Document);
            if (vm != null)
            {
                vm.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                vm.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
            }
            this.DataContext = vm;

            FocusOnGroupGrid();

            WPFUtil.SetRevitAsOwner(this);
        }

        private void FocusOnGroupGrid() =>
            groupGrid.Focus();

        private void FocusOnGraphicGrid() =>
            graphicsGrid.Focus();

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt runs only when the dialog was not accepted, cancel was not pressed and
            // the view model reports changes; if ConfirmDiscardChanges then returns false, the
            // close is cancelled.
            bool cancel = !(DialogResult ?? false) && !_cancelPressed &&
                          DataContext is FileOneLineFeederFireViewModel vMdl &&
                          vMdl.HasChanges &&
                          !WPFUtil.ConfirmDiscardChanges("Riser Diagram Wire Graphics");
            if (cancel)
            {
                e.Cancel = true;
            }
            else
            {
                // Placement is saved only when the window really closes, matching the loads in
                // Window_SourceInitialized.
                WPFUtil.SavePlacement(this);
                WPFUtil.SavePlacement(MainGrid);
                if (DataContext is FileOneLineFeederFireViewModel vm)
                {
                    vm.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                    vm.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
                }
            }
        }


        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            WPFUtil.LoadPlacement(MainGrid);
            groupGrid.Focus();
        }

        /// <summary>
        /// Each combo box opens its drop-down as soon as it loads, so an editing cell shows its
        /// choices without a further click.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox box)
            {
                box.Focus();
                box.IsDropDownOpen = true;
            }
        }

        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored, so only committed text reaches the check.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // 確認使用者是否編輯「檔案名稱」欄位
            if (e.Column.Header is string header &&
                header == "File Name" &&
                e.EditingElement is TextBox textBox)
            {
                // Null or whitespace-only text becomes empty here and triggers no check.
                string newFileName = textBox.Text?.Trim();
                if (string.IsNullOrEmpty(newFileName))
                    return;

                if (DataContext is FileOneLineFeederFireViewModel vm && vm.Doc != null)
                {
                    // Queued at ApplicationIdle so the check runs after the cell edit has finished
                    // being processed, not inside this event.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(
                            vm.Doc,
                            newFileName,
                            OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION
                        );
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
        }


        //This mean it will show the combobox once left-click on it.
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing)
            {
                //  Find the row that holds this cell so we can select it if it's not already
                DataGridRow row = FindVisualParent<DataGridRow>(cell);
                if (row != null)
                {
                    int displayIndex = cell.Column.DisplayIndex;
                    // For this column, a click on an unselected row only selects it; a click on an
                    // already selected row begins editing.
                    if (displayIndex == (int)GroupGridColumns.TYPE)
                    {
                        if (!row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            groupGrid.BeginEdit(e);
                            // With the drop-down already open, the click is left unhandled and
                            // unfocused so the combo box receives it.
                            if (cell.Content is ComboBox cb && cb.IsDropDownOpen)
                            {
                                return;
                            }
                        }
                        // Handling the event stops the grid's default click processing for this
                        // column.
                        e.Handled = true;
                    }
                }
                cell.Focus();
            }
        }

        /// <summary>
        /// Walks up from element itself and returns the first match, or null at the root; a parent
        /// that is not a UIElement also ends the walk, because the cast yields null.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                if (parent is T correctlyTyped)
                {
                    return correctlyTyped;
                }

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }
    }
}
