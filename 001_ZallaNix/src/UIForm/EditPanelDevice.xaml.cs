/*
 * Code-behind for the panel device window. It forwards UI events to the EditPanelDeviceViewModel
 * that is also its DataContext. Placement of the window, main grid and panel list is restored at
 * startup and saved on closing. Closing also applies one-line updates when the view model reports
 * changes. Committed rows in the panel and family load grids are saved one row at a time. Losing
 * focus commits any open panel grid edit and saves dirty loads. The circuit and highlight actions
 * close the window before they run on the selected panels.
 */
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditPanelFire.xaml
    /// </summary>
    public partial class EditPanelDevice : Window
    {
        private EditPanelDeviceViewModel _vm;
        public EditPanelDevice(EditPanelDeviceViewModel vm)
        {
            InitializeComponent();
            _vm = vm;

            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);


            Loaded += Window_Loaded;
        }

        public void Tree_Changed()
        {
            _vm.TreeList_Changed();
        }

        public void List_Changed()
        {
            _vm.ListBoxList_Changed();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // One-line updates are pushed only when the view model has recorded a change.
            if (_vm.WasUpdated)
            {
                _vm.UpdateOneLine();
            }

            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(mainGrid);

            // The panel list keeps its own placement, saved together with the window and grid.
            panelList.SavePlacement();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            WPFUtil.LoadPlacement(mainGrid);

            panelList.LoadPlacement();

            // Unsubscribing means the deferred setup below runs once, even if Loaded fires again.
            Loaded -= Window_Loaded;
            // ApplicationIdle runs after the pending layout and render work, so the view model is
            // marked loaded and refreshed only once the controls exist.
            Dispatcher.BeginInvoke(() =>
            {
                _vm.IsWPFLoaded = true;
                _vm.RaisePropertyChanged_all();

                // Column headers are not bindings, so they are set here from the view model's
                // labels. Each label is shared by the panel and family grids.
                PanelStandbyLoadColumn.Header = _vm.StandbyLoadLabel;
                FamilyStandbyLoadColumn.Header = _vm.StandbyLoadLabel;


                PanelAlarmLoadColumn.Header = _vm.AlarmLoadLabel;
                FamilyAlarmLoadColumn.Header = _vm.AlarmLoadLabel;
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);

            panelList.Focus();
        }

        private void CircuitEdit_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, the window stays open and nothing runs.
            if (_vm.SelectedPanels.Count < 1) return;
            Close();

            // Panel element ids are turned into ints for the circuit editing command.
            var panelIds = _vm.SelectedPanels.Select(x => x.fi.Id.GetIntValue()).ToList();
            EditCircuits.EditCircuitCommandWithPanelList(_vm.UIDocument, panelIds);
        }

        private void HighlightPanel_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1) return;
            Close();
            // Uses only the first selected panel.
            var highlightClass = new HighlightClass(_vm.SelectedPanels.First().fi);
            highlightClass.Highlight();
        }

        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on content that is disabled by the workshare state show a warning instead.
            if (!_vm.AllFieldsIsEnabled)
            {
                _vm.ShowWorkshareWarning();
            }
        }

        private void FamilyGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Cancelled edits are ignored, and only rows bound to a LoadModel are saved.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is ZallaNix.Utilities.Shared.LoadModel loadModel)
                {
                    _vm?.SaveFamilyLoadRow(loadModel);
                }
            }
        }

        private void PanelGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is ZallaNix.Utilities.Shared.LoadModel loadModel)
                {
                    _vm?.SavePanelLoadRow(loadModel);
                }
            }
        }

        private void Grid_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus that moves between cells of the same grid does not trigger a commit.
            if (panelGrid.IsKeyboardFocusWithin) return;

            // The cell is committed first so its value reaches the item, then the row commit
            // raises RowEditEnding, which saves the row.
            panelGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            panelGrid.CommitEdit(DataGridEditingUnit.Row, true);

            (DataContext as EditPanelDeviceViewModel)?.SaveDirtyLoads();
        }

        private void NewPanelLoad_Click(object sender, RoutedEventArgs e)
        {
            _vm?.GridNewPanelLoad();

            // Input priority lets the grid pick up the newly added, selected row before it scrolls
            // to it and starts editing in its first column.
            Dispatcher.BeginInvoke(() =>
            {
                if (panelGrid.SelectedItem != null)
                {
                    panelGrid.ScrollIntoView(panelGrid.SelectedItem);
                    panelGrid.CurrentCell = new DataGridCellInfo(panelGrid.SelectedItem, panelGrid.Columns[0]);
                    panelGrid.BeginEdit();
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
