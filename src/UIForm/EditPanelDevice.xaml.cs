/*
 * Code-behind for the panel and device load editor window, which sends its work to an
 * EditPanelDeviceViewModel. On load it restores the grid and list layout. Once the window is idle
 * it marks the view model as loaded, refreshes every binding and copies the load labels into the
 * column headers. Load grid rows are saved when an edit commits or when focus leaves the panel
 * grid. On closing it updates the one-line if the view model reports changes, then saves the
 * layouts. The circuit-edit and highlight buttons close the window first and then act on the
 * selected panels.
 */
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditPanelFire.xaml
    /// </summary>
    public partial class EditPanelDevice : Window
    {
        EditPanelDeviceViewModel _vm;

        public EditPanelDevice(EditPanelDeviceViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            this.DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);

            Loaded += Window_Loaded;
        }

        /// <summary>
        /// These public hooks let outside code pass tree and list changes on to the view model.
        /// </summary>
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

        #region WPF_Events

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The one-line is rebuilt only when the view model has recorded a change.
            if (_vm.WasUpdated)
            {
                _vm.UpdateOneLine();
            }
            WPFUtil.SavePlacement(this, "");

            // The grid and panel list layouts are saved here and restored in Window_Loaded.
            WPFUtil.SavePlacement(mainGrid, "");
            panelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(mainGrid, "");
            panelList.LoadPlacement();

            Loaded -= Window_Loaded;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _vm.IsWPFLoaded = true;

                // IsWPFLoaded is set before every property is raised, so the refreshed bindings
                // see that the window has loaded.
                _vm.RaisePropertyChanged_all();

                // Both the panel grid and the family grid get the same standby and alarm headers
                // from the view model.
                PanelStandbyLoadColumn.Header = _vm.StandbyLoadLabel;
                FamilyStandbyLoadColumn.Header = _vm.StandbyLoadLabel;

                PanelAlarmLoadColumn.Header = _vm.AlarmLoadLabel;
                FamilyAlarmLoadColumn.Header = _vm.AlarmLoadLabel;
            }), DispatcherPriority.ApplicationIdle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);

            panelList.Focus();
        }


        private void CircuitEdit_Click(object sender, RoutedEventArgs e)
        {
            // With no panel selected, nothing happens and the window stays open.
            if(_vm.SelectedPanels.Count < 1) return;
            this.Close();
            // The panel ids are read from the view model, which still holds the selection after
            // the window closes.
            List<int> ids = _vm.SelectedPanels.Select(x => x.fi.Id.GetIntValue()).ToList();
            EditCircuits.EditCircuitCommandWithPanelList(_vm.UIDocument, ids);
        }


        private void HighlightPanel_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPanels.Count < 1) return;
            this.Close();
            // Only the first selected panel is highlighted.
            HighlightClass highlighter = new HighlightClass(_vm.SelectedPanels.First().fi);
            highlighter.Highlight();
        }

        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the fields while they are disabled shows the worksharing warning instead
            // of doing nothing.
            if (!_vm.AllFieldsIsEnabled)
            {
                _vm.ShowWorkshareWarning();
            }
        }

        #endregion

        #region Family/Panel Grid
        private void FamilyGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Only committed row edits are saved; cancelled edits are dropped.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if(e.Row.Item is LoadModel row)
                {
                    _vm?.SaveFamilyLoadRow(row);
                }
            }
        }
        private void PanelGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is LoadModel row)
                {
                    _vm?.SavePanelLoadRow(row);
                }
            }
        }



        // When losing focus, commit the panelGrid row edit
        private void Grid_LostFocus(object sender, RoutedEventArgs e)
        {
            // LostFocus bubbles up from the cells, so a move between cells inside the grid is
            // ignored.
            if (panelGrid.IsKeyboardFocusWithin) return;

            // The cell is committed first and then the row, so the pending row edit finishes
            // before any dirty loads are saved.
            panelGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            panelGrid.CommitEdit(DataGridEditingUnit.Row, true);
            (DataContext as EditPanelDeviceViewModel)?.SaveDirtyLoads();
        }

        private void NewPanelLoad_Click(object sender, RoutedEventArgs e)
        {
            // The view model adds the row. Scrolling and editing are queued at Input priority so
            // the grid has its container before they run.
            _vm?.GridNewPanelLoad();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (panelGrid.SelectedItem != null)
                {
                    panelGrid.ScrollIntoView(panelGrid.SelectedItem);
                    // Editing starts in the first column of the selected row.
                    panelGrid.CurrentCell = new DataGridCellInfo(panelGrid.SelectedItem, panelGrid.Columns[0]);
                    panelGrid.BeginEdit();
                }
            }), DispatcherPriority.Input);
        }
        #endregion
    }
}
