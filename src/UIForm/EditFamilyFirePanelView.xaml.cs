/*
 * Code-behind for the fire panel edit window. It creates the view model from the Revit document,
 * sets it as DataContext, and saves and restores the window and grid placement. Start-up is
 * staged: the first selection is built at Loaded, and the first SelectionChanged, the column
 * headers and the riser graphic check run only once the dispatcher is idle. Committed grid rows
 * are passed to the view model, and a newly added row is put into edit mode after it appears.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFirePanelView : Window
    {
        public EditFamilyFirePanelView(Document doc)
        {
            InitializeComponent();
            _viewmodel = new EditFamilyFirePanelViewModel(doc);
            this.DataContext = _viewmodel;
            WPFUtil.SetRevitAsOwner(this);
            Loaded += Window_Loaded;

        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(mainGrid, "");
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(this.mainGrid, "");
            _viewmodel.SetSelectedFamilyType();

            // Unhooked so the staged setup runs only once, even if Loaded fires again.
            Loaded -= Window_Loaded;

            // Beginninvoke allows views to initialize before selectionchanged ends up getting called
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _viewmodel.isWPFLoaded = true;
                _viewmodel.SelectionChanged();
                this.PanelStandbyLoadColumn.Header = _viewmodel.StandbyLoadLabel;
                this.PanelAlarmLoadColumn.Header = _viewmodel.AlarmLoadLabel;
                _viewmodel.CheckIfRiserGraphicExists();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
        private void selectedDevice_Changed(object sender, SelectionChangedEventArgs e)
        {
            _viewmodel.SelectionChanged();
        }

        private EditFamilyFirePanelViewModel _viewmodel { get; set; }

        private void loadGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Only committed edits are saved. A cancelled row edit is ignored, as is a row whose
            // item is not a LoadModel.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is LoadModel load)
                {
                    _viewmodel?.SaveLoadRow(load);
                }
            }
        }
    
        private void NewLoad_Click(object sender, RoutedEventArgs e)
        {
            _viewmodel?.GridNewLoad();

            // delayed so that the row is actually in the viewmodel and usrable.  
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Input priority after GridNewLoad returns. If nothing is selected by
                // then, no cell is opened for editing.
                if (loadGrid.SelectedItem != null)
                {
                    loadGrid.ScrollIntoView(loadGrid.SelectedItem);
                    // Makes the first column current so BeginEdit opens that cell of the selected
                    // row.
                    loadGrid.CurrentCell = new DataGridCellInfo(loadGrid.SelectedItem, loadGrid.Columns[0]);
                    loadGrid.BeginEdit();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
