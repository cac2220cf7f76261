/*
 * A WPF dialog owned by the Revit window collects options for a partial calculation: update
 * schedules, update the one-line, and sync and relinquish. The window builds the model and then
 * the view model, and binds the view model as its DataContext. Calculate, or a double-click in the
 * tree or the grid, writes the options through DMUtil.RegPut and closes with
 * viewModel.DialogResult set to true. Cancel closes with it set to false. The constructor reads
 * the stored options back the next time the dialog opens.
 */
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;



namespace ZallaNix
{
    /// <summary>
    /// Interaction logic for CalculatePart.xaml
    /// </summary>
    public partial class CalculatePart : Window
    {
        public CalculatePart(Document doc)
        {
            CalculatePartModel model = new CalculatePartModel(doc);
            viewModel = new CalculatePartViewModel(model);
            InitializeComponent();
            DataContext = viewModel;

            // Makes the Revit main window the owner of this dialog.
            UIForm.WPFUtil.SetRevitAsOwner(this);
        }

        public CalculatePartViewModel viewModel { get; private set; }

        public void Tree_Changed()
        {
            viewModel.TreeList_Changed();
        }

        public void List_Changed()
        {
            viewModel.ListBoxList_Changed();
        }

        /// <summary>
        /// A double-click acts exactly like Calculate: it stores the options and closes with a true
        /// result.
        /// </summary>
        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Btn_Calculate_Click(sender, e);
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Btn_Calculate_Click(sender, e);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Placement is saved under an empty key, which is the same key the load call below
            // uses.
            UIForm.WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            UIForm.WPFUtil.LoadPlacement(this, "", true);
        }
		private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The result goes on the view model, not on Window.DialogResult, so callers read
            // viewModel.DialogResult after the window closes.
            viewModel.DialogResult = false;
            Close();
        }

        private void Btn_Calculate_Click(object sender, RoutedEventArgs e)
        {
            // Options are stored before closing, so the next constructor can restore them through
            // RegGetBool.
            DMUtil.RegPut(Calculate.CanUpdateSchedules, viewModel.UpdateSchedules);
            DMUtil.RegPut(Calculate.CanUpdateOneLine, viewModel.UpdatedateOneLine);
            // The sync option is stored only for workshared documents, matching the constructor,
            // which reads it only in that case.
            if (viewModel.model.doc.IsWorkshared)
            {
                DMUtil.RegPut(Calculate.CanSyncAndRelinquish, viewModel.SyncAndRelinquish);
            }

            viewModel.DialogResult = true;
            Close();
        }
    }

    public class CalculatePartViewModel : PanelTreeListMultiViewModelBase
    {
        private bool? _dialogResult = null;
        public CalculatePartViewModel(CalculatePartModel model)
            : base(model.doc, null)
        {
            this.model = model;
            // Preselects the first panel in the list; when the list is empty, model.panel stays
            // null.
            if (ListBoxPanelList.Count > 0)
            {
                model.panel = ListBoxPanelList[0].fi;
            }

            // With no stored value, both update options default to true, and sync defaults to
            // false below.
            updatedateOneLine = DMUtil.RegGetBool(Calculate.CanUpdateOneLine, true);
            updateSchedules = DMUtil.RegGetBool(Calculate.CanUpdateSchedules, true);
            if (doc.IsWorkshared)
            {
                syncAndRelinquish = DMUtil.RegGetBool(Calculate.CanSyncAndRelinquish, false);
            }
            else
            {
                // For a document that is not workshared, the sync option is disabled and its value
                // stays false.
                syncAndRelinquishIsEnabled = false;
            }
        }

        public CalculatePartModel model { get; private set; }

        private bool updateSchedules = false;
        /// <summary>
        /// These option properties raise no change notification; only DialogResult does.
        /// </summary>
        public bool UpdateSchedules
        {
            get =>  updateSchedules;
            set => updateSchedules = value;
        }


        private bool updatedateOneLine = false;
        public bool UpdatedateOneLine
        {
            get =>  updatedateOneLine;
            set => updatedateOneLine = value;
        }

        private bool syncAndRelinquishIsEnabled = true;
        public bool SyncAndRelinquishIsEnabled
        {
            get => syncAndRelinquishIsEnabled;
        }

        private bool syncAndRelinquish = false;
        public bool SyncAndRelinquish
        {
            get =>  syncAndRelinquish;
            set => syncAndRelinquish = value;
        }

        public bool? DialogResult
        {
            get
            {
                return this._dialogResult;
            }
            set
            {
                this._dialogResult = value;
                this.RaisePropertyChanged("DialogResult");
            }
        }
    }

    public class CalculatePartModel
    {
        public CalculatePartModel(Document _doc)
        {
            doc = _doc;
        }
        public Document doc { get; private set; }

        public FamilyInstance panel = null;
    }
}
