/*
 * Drives the battery schedule dialog over a BatteryCalculationModel. Title, Subtitle, Note and
 * PanelList read and write straight through to the model, so edits land in the model object the
 * caller passed in. Button commands are bound to methods that reorder, remove or add panels, open
 * the note editor or the options dialog, or end the dialog through CloseAction and CancelAction.
 * The view must assign those actions before the commands run. The commands raise PropertyChanged
 * themselves, because the pass-through setters raise nothing.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;

namespace ZallaNix.UIForm
{
    public class BatteryCalculationViewModel : ViewModelBase
    {
        public BatteryCalculationViewModel(UIDocument _uidoc, BatteryCalculationModel _model)
        {
            Model = _model;
            Uidoc = _uidoc;
            Doc = _uidoc.Document;
            // GraphNum starts at 0 here whatever the model holds; it is a separate property from
            // Model.GraphNum.
            GraphNum = 0;

            EditNote_Click = new RelayCommand(EditNote);
            MoveUp_Click = new RelayCommand(MoveUp);
            MoveDown_Click = new RelayCommand(MoveDown);
            RemovePanel_Click = new RelayCommand(RemovePanel);
            AddPanel_Click = new RelayCommand(AddPanel);
            Okay_Click = new RelayCommand(Okay);
            Cancel_Click = new RelayCommand(Cancel);
            Options_Click = new RelayCommand(Options);            

            DialogTitle = "Battery Calculation Schedule";

        }

        /// <summary>
        /// The owning view assigns these. Okay and Cancel invoke them directly, so they must be set
        /// before the buttons are used.
        /// </summary>
        public Action CloseAction { get; set; }
        public Action CancelAction { get; set; }
        public Action ShowAction { get; set; }
        public Action HideAction { get; set; }
        BatteryCalculationModel model;
        public BatteryCalculationModel Model
        {
            get { return model; }
            set { model = value; }
        }
        public Document Doc { get; set; }
        public UIDocument Uidoc { get; set; }
        public string DialogTitle { get; set; }
        public string Title
        {
            get { return Model.Title; }
            set { Model.Title = value; }
        }

        public string Subtitle
        {
            get { return Model.Subtitle; }
            set { Model.Subtitle = value; }
        }

        /// <summary>
        /// Backing field for the list selection; the move, remove and add commands read or set it.
        /// </summary>
        private PanelItem _selectedPanel;
        public PanelItem SelectedPanel
        {
            get { return _selectedPanel; }
            set
            {
                _selectedPanel = value;
                RaisePropertyChanged("SelectedPanel");
            }
        }

        public string Note
        {
            get { return Model.Note; }
            set { Model.Note = value; }
        }

        #region list of panel items
        public ObservableCollection<PanelItem> PanelList
        {
            get { return Model.PanelList; }
            set { Model.PanelList = value; }
        }        
        #endregion
        public int GraphNum { get; set; }
        public XYZ InsertionPoint { get; set; }

        #region OK, CANCEL buttons
        public ICommand Okay_Click { get; set; }
        public void Okay(object obj)
        {
            CloseAction.Invoke();
        }

        public ICommand Cancel_Click { get; set; }
        public void Cancel(object ojb)
        {
            CancelAction.Invoke();
        }
        #endregion
        #region EditNote_Click
        public ICommand EditNote_Click { get; set; }
        public void EditNote(object obj)
        {
            EditNoteModel m = new EditNoteModel();      // create edit note model
            m.Note = Model.Note;                        // current note from this model
            EditNoteViewModel vm = new EditNoteViewModel(m);
            EditNoteView view = new EditNoteView(vm);
            // The note is edited on a separate EditNoteModel, so cancelling leaves Model.Note
            // untouched.
            view.ShowDialog();

            // if users selects okay
            if (view.DialogResult == true)
            {
                Model.Note = m.Note;    // update notes from edit note back to main model
                // The Note setter raises no change event, so this call refreshes the binding.
                RaisePropertyChanged("Note");
            }
        }
        #endregion
        #region MoveUp_Click
        public ICommand MoveUp_Click { get; set; }
        public void MoveUp(object obj)
        {
            if (SelectedPanel != null)
            {
                // IndexOf gives 0 for the first item and -1 for an item not in the list, so
                // neither of those moves. Example: with three panels and the third selected, the
                // panel at index 2 moves to index 1.
                if (PanelList.IndexOf(SelectedPanel) > 0)
                {
                    int i = PanelList.IndexOf(SelectedPanel);
                    PanelList.Move(i, i - 1);
                    // Move on the ObservableCollection already notifies bound lists; this call
                    // also signals the PanelList property itself.
                    RaisePropertyChanged("PanelList");
                }
            }
        }
        #endregion
        #region Move down button
        public ICommand MoveDown_Click { get; set; }
        public void MoveDown(object obj)
        {
            if (SelectedPanel != null)
            {
                // The last item, at index Count - 1, cannot move down. Example: with three panels,
                // index 0 moves to 1 and index 2 stays where it is.
                if (PanelList.IndexOf(SelectedPanel) < PanelList.Count - 1)
                {
                    int i = PanelList.IndexOf(SelectedPanel);
                    PanelList.Move(i, i + 1);
                    RaisePropertyChanged("PanelList");
                }
            }
        }
        #endregion
        #region RemovePanel_Click
        public ICommand RemovePanel_Click { get; set; }
        public void RemovePanel(object obj)
        {
            if (SelectedPanel != null)
            {
                PanelList.Remove(SelectedPanel);
                RaisePropertyChanged("PanelList");
                // After a removal the first remaining panel becomes selected. When the list is
                // left empty, SelectedPanel keeps its previous value.
                if (PanelList.Count > 0)
                    SelectedPanel = PanelList[0];
            }
        }
        #endregion
        #region AddPanel_Click
        public ICommand AddPanel_Click { get; set; }
        public void AddPanel(object obj)
        {
            SelectMultiDistributionEquipmentModel m = null;
            SelectMultiDistributionEquipmentViewModel vm = null;
            SelectMultiDistributionEquipmentView view = null;            
            // The equipment caches and the family info cache live only while the selection model,
            // view model and view are built. They are disposed before the dialog is shown.
            using (DistributionEquipment.Caches c = new DistributionEquipment.Caches(true))
            {
                using (ElementInfo.FamilyInfoCache f = new ElementInfo.FamilyInfoCache())
                {
                    m = new SelectMultiDistributionEquipmentModel();
                    vm = new SelectMultiDistributionEquipmentViewModel(m, Doc);
                    view = new SelectMultiDistributionEquipmentView(vm);
                }
            }

            if (view == null) return;

            // ShowDialog blocks until the selection window closes, and panels are added only when
            // DialogResult is true.
            view.ShowDialog();
            if (view.DialogResult.HasValue && view.DialogResult.Value)
            {
                // feed panelItem;
                List<FamilyInstance> fiList = vm.SelectedPanels.Select(x => x.fi).ToList();
                PanelItem firstPanel = null;
                foreach (FamilyInstance fi in fiList)
                {
                    // Null entries are skipped, and each panel that is not a duplicate is appended
                    // in selection order. Example: choosing A and B when A is already listed
                    // appends only B, and B becomes the selection.
                    if (fi == null) continue;

                    PanelItem selectedPanel = new PanelItem(fi);
                    if (!DuplicatePanel(selectedPanel))
                    {
                        PanelList.Add(selectedPanel);
                        if (firstPanel == null)
                        {
                            firstPanel = selectedPanel;
                        }
                    }

                }
                // The selection stays as it was when nothing new was added.
                if (firstPanel != null)
                {
                    SelectedPanel = firstPanel;
                }

                RaisePropertyChanged("PanelList");
            }
        }
        // compare panel item with list of existing panels
        // if panel item already exists, return true
        // if not found return false
        private bool DuplicatePanel(PanelItem _currentPanel)
        {
            foreach (PanelItem _panel in PanelList)
            {
                // Uses PanelItem's == operator, so what counts as a duplicate depends on how
                // PanelItem defines it.
                if (_currentPanel == _panel)
                    return true;
            }
            return false;
        }
        #endregion
        #region SwitchboardOptions_Click
        public ICommand Options_Click { get; set; }
        public void Options(object obj)
        {
            // Opens the shared fire project options dialog in its battery mode; its result is not
            // read here.
            FireProjectOptionsView f = new FireProjectOptionsView(Uidoc, FireProjectOptionsViewModel.DialogType.Battery);
            f.ShowDialog();
        }
        #endregion
        // newBreaker = current panel item that you are editing
        // oldBreaker = panel item to be replaced
        private void UpdateBreakerList(PanelItem newBreaker, PanelItem oldBreaker)
        {
            // oldBreaker must be in PanelList, because IndexOf returns -1 otherwise and RemoveAt
            // then throws ArgumentOutOfRangeException. The new item is inserted at the same index,
            // so the list order is kept.
            int i = PanelList.IndexOf(oldBreaker);
            PanelList.RemoveAt(i);
            PanelList.Insert(i, newBreaker);
            RaisePropertyChanged("PanelList");
        }
    }
}
