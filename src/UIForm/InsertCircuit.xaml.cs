/*
 * Shows a dialog in which the user picks circuits from a grid whose rows are bound through an
 * InsertCircuitViewModel. The window restores its saved placement when its handle is created,
 * saves it on closing, and then moves keyboard focus to the first cell of the selected row. Every
 * selection change copies the selected circuits into vm.Model in grid order. OK or a double-click
 * closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZallaNix.UIForm;

namespace ZallaNix.UIForm
{
    public partial class InsertCircuit : Window
    {
        public InsertCircuit(InsertCircuitViewModel vm)
        {
            InitializeComponent();
            WPFUtil.SetRevitAsOwner(this);
            //puts the dataContext to the ViewModel everythign in this controls window
            DataContext = vm;

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
            // Focusing is deferred to Loaded priority because rows and cells are not generated yet
            // when the source is initialized.
            Dispatcher.BeginInvoke(new Action(FocusCircuitGrid), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void FocusCircuitGrid()
        {
            // With no rows or no columns there is no cell to target, so only the grid itself takes
            // focus.
            if (circuitGrid.Items.Count == 0 || circuitGrid.Columns.Count == 0)
            {
                circuitGrid.Focus();
                return;
            }

            if (circuitGrid.SelectedIndex < 0)
            {
                // Without a selection, the first row is selected so keyboard input starts there.
                circuitGrid.SelectedIndex = 0;
            }

            object rowItem = circuitGrid.Items[circuitGrid.SelectedIndex];
            var cellInfo = new DataGridCellInfo(rowItem, circuitGrid.Columns[0]);

            circuitGrid.CurrentCell = cellInfo;
            circuitGrid.ScrollIntoView(rowItem);
            // Setting the anchor to the same cell makes a following Shift+arrow selection extend
            // from this cell rather than from an older one.
            SetSelectionAnchor(circuitGrid, cellInfo);

            // ContainerFromIndex returns null when the row has no generated container, and focus
            // then falls back to the grid.
            var row = circuitGrid.ItemContainerGenerator.ContainerFromIndex(circuitGrid.SelectedIndex) as DataGridRow;
            if (row != null)
            {
                var cell = GetFirstCell(row);
                if (cell != null)
                {
                    cell.Focus();
                    return;
                }
                row.Focus();
                return;
            }

            circuitGrid.Focus();
        }

        private static void SetSelectionAnchor(DataGrid grid, DataGridCellInfo cellInfo)
        {
            // The anchor is non-public, so reflection tries a property first and then a field. Any
            // exception is swallowed, leaving the anchor unchanged while focusing continues.
            try
            {
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

                var anchorProperty = typeof(DataGrid).GetProperty("SelectionAnchor", flags);
                if (anchorProperty != null && anchorProperty.CanWrite)
                {
                    anchorProperty.SetValue(grid, cellInfo, null);
                    return;
                }

                var anchorField = typeof(DataGrid).GetField("_selectionAnchor", flags);
                if (anchorField != null)
                {
                    anchorField.SetValue(grid, cellInfo);
                }
            }
            catch
            {
            }
        }

        private static DataGridCell GetFirstCell(DataGridRow row)
        {
            var presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter == null)
            {
                return null;
            }
            return presenter.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell;
        }

        /// <summary>
        /// Depth-first search in child order; returns the first descendant of type T, or null when
        /// none exists.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                var typedChild = child as T;
                if (typedChild != null)
                {
                    return typedChild;
                }

                var nested = FindVisualChild<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return default(T);
        }
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false.
            Close();
        }

        /// <summary>
        /// MouseDoubleClick fires for a double-click anywhere on the grid.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click confirms the selection
            DialogResult = true;
            Close();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Bind the clicked rows into the view model
            if ((DataContext is InsertCircuitViewModel vm)
                && vm.Model != null)
            {
                //Collect all the selected circuits into the List
                List<Autodesk.Revit.DB.Electrical.ElectricalSystem> listCircuits = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();
                // Walking Items rather than SelectedItems keeps the list in grid order, not in the
                // order the rows were clicked.
                foreach (var obj in circuitGrid.Items)
                {
                    if (circuitGrid.SelectedItems.Contains(obj))
                    {
                        // Rows that are not CircuitRecord, or whose es is null, are left out.
                        if (obj is CircuitRecord cr
                            && cr.es != null)
                        {
                            listCircuits.Add(cr.es);
                        }
                    }
                }

                vm.Model.SelectedCircuits = listCircuits;
                // An empty selection leaves the previous Circuit in place even though
                // SelectedCircuits becomes empty.
                if (listCircuits.Count > 0)
                {
                    vm.Model.Circuit = listCircuits[0];
                }
            }
        }
    }
}
