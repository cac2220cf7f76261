/*
 * A WPF window, owned by Revit, edits device graphics through a view model built from the active
 * document's Document. The constructor wires the view model's focus requests to the group and
 * graphics grids. Window_Closing saves the window and MainGrid placement and then removes those
 * handlers. Closing any way other than a true DialogResult or the cancel button can prompt to
 * discard changes and stop the close. A committed "File Name" edit runs a family existence check
 * once the dispatcher is idle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for FileOneLineGraphicsFire.xaml
    /// </summary>
    public partial class FileOneLineGraphicsFireView : Window
    {
        /// <summary>
        /// Holds the result of WPFUtil.IsCancelButtonPress; when true, Window_Closing skips the
        /// discard prompt.
        /// </summary>
        private bool _cancelPressed = false;
        /// <summary>
        /// Values are compared with a cell's DisplayIndex, so TYPE (1) means the second displayed
        /// column of the group grid.
        /// </summary>
        private enum GroupGridColumns
        {
            NAME,
            TYPE
        }
        public FileOneLineGraphicsFireView(UIDocument uidoc)
        {
            InitializeComponent();

            FileOneLineGraphicsFireViewModel viewModel = new FileOneLineGraphicsFireViewModel(uidoc.Document);
            if (viewModel != null)
            {
                viewModel.RequestFocusOnGroupGrid += FocusOnGroupGrid;
                viewModel.RequestFocusOnGraphicGrid += FocusOnGraphicGrid;
                Loaded += Window_Loaded;
            }
            DataContext = viewModel;
            FocusOnGroupGrid();
            WPFUtil.SetRevitAsOwner(this);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt only appears for closes such as the title bar button; if the user keeps
            // the changes, the method returns early, so placement is not saved and the handlers
            // stay attached.
            if ((this.DialogResult != true && !_cancelPressed) && DataContext is FileOneLineGraphicsFireViewModel vm)
            {
                if (vm.HasChanges && !WPFUtil.ConfirmDiscardChanges("Riser Diagram Device Graphics"))
                {
                    e.Cancel = true;    // cancel closing
                    return;
                }
            }
            // These saves pair with the LoadPlacement calls in Window_SourceInitialized, for both
            // the window and MainGrid.
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(MainGrid, "");

            // Unsubscribe from events
            if (DataContext is FileOneLineGraphicsFireViewModel viewModel)
            {
                viewModel.RequestFocusOnGroupGrid -= FocusOnGroupGrid;
                viewModel.RequestFocusOnGraphicGrid -= FocusOnGraphicGrid;
            }
        }

        private void FocusOnGroupGrid()
        {
            this.groupGrid.Focus();
        }

        private void FocusOnGraphicGrid()
        {
            this.graphicsGrid.Focus();

        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized runs before the window is first shown, so the restored placement
            // applies before it renders.
            WPFUtil.LoadPlacement(this, "", true);
            WPFUtil.LoadPlacement(MainGrid, "");
            FocusOnGroupGrid();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so its body runs at most once.
            Loaded -= Window_Loaded;
            if (DataContext is FileOneLineGraphicsFireViewModel vm)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Opening the drop-down as soon as the ComboBox loads shows the choices without a
            // second click.
            var combo = sender as ComboBox;
            if (combo != null)
            {
                combo.Focus();
                combo.IsDropDownOpen = true;
            }
        }

        private void graphicsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only process when editing ends with commit action
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // The column is matched by its header text, so renaming the header disables the family
            // check.
            var column = e.Column;
            var headerText = column.Header as string;

            // Check if this is the "File Name" column
            if (headerText == "File Name")
            {
                // Get the TextBox that was edited
                if (e.EditingElement is not TextBox editTextBox) return;
                // Get the new value (trimmed)
                var newFileName = editTextBox.Text?.Trim();

                // If the text is Empty, exit the function
                if (string.IsNullOrEmpty(newFileName)) return;

                // Get the ViewModel which contains the document
                if (DataContext is not FileOneLineGraphicsFireViewModel vm || vm.Doc == null) return;

                // The check is queued at ApplicationIdle so it runs after the commit finishes; a
                // typed " Pump " arrives here as "Pump".
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Call the family check method with the new value
                    OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(vm.Doc, newFileName, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.TEXT_CUSTOMIZATION);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing)
            {
                var row = FindVisualParent<DataGridRow>(cell);
                if (row != null)
                {
                    // DisplayIndex follows the on-screen order, so moving a column changes which
                    // one counts as TYPE.
                    int columnIndex = cell.Column.DisplayIndex;

                    if (columnIndex == (int)GroupGridColumns.TYPE) // "Column"
                    {
                        // The first click on the TYPE cell only selects the row; a click on an
                        // already selected row starts editing.
                        if (!row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                        else
                        {
                            // If already selected, open full edit
                            groupGrid.BeginEdit(e);
                            var combo = cell.Content as ComboBox;
                            if (combo != null)
                            {
                                // If the drop-down is already open, the method returns without
                                // setting Handled, so the click reaches the ComboBox.
                                if (combo.IsDropDownOpen)
                                    return;
                            }
                        }

                        // Marking the click handled stops the DataGrid from running its own
                        // selection and edit logic for that click.
                        e.Handled = true; // Prevent other row/cell behaviors
                    }
                }
                cell.Focus();
            }
        }

        /// <summary>
        /// Starts at element itself, so a T passed in is returned unchanged; the walk ends with
        /// null at the root or at any parent that is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            while (element != null)
            {
                if (element is T parent)
                    return parent;
                element = VisualTreeHelper.GetParent(element) as UIElement;
            }
            return null;
        }
    }
}
