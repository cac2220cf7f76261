/*
 * Exposes an EditRiserCircuitModel to the riser circuit dialog through read-only panel and circuit
 * labels, an Up/Down wrap direction choice, and OK and Cancel commands. The wrap direction list is
 * built on first read, and building it also sets the starting selection from model.input.bUp.
 * Choosing a direction writes bUp into model.input at once, so the caller reads its settings from
 * the shared model after the dialog closes.
 */
#region Namespaces
using System.Collections.Generic;
using System.Windows.Input;
#endregion

namespace ZallaNix.UIForm
{
    public class EditRiserCircuitViewModel : ViewModelBase
    {
        public EditRiserCircuitViewModel(EditRiserCircuitModel _model)
        {
            model = _model;
        }
        #region Properties
        /// <summary>
        /// The private setter means the model is set only by the constructor. The window's
        /// point-pick handlers reach uidoc and input through this property.
        /// </summary>
        public EditRiserCircuitModel model { get; private set; }

        public string PanelName
        {
            // Shows a placeholder when no circuit is set; this assumes BaseEquipment is not null
            // when a circuit is present.
            get { return model.es != null ? model.es.BaseEquipment.Name : "<Not Assigned>"; }
        }

        public string CircuitNumber
        {
            get
            {
                if (model.es == null)
                    return "<Not Assigned>";

                // Without a UIDocument it falls back to the raw Revit circuit number.
                if (model.uidoc != null)
                {
                    // The command that opens this dialog loads CircuitTypeServices for the
                    // document before the dialog is created.
                    return Circuit.CircuitTypeServices.GetCircuitNumberDisplay(model.es,
            model.uidoc.Document);
                }
                else
                    return model.es.CircuitNumber;
            }
        }

        private List<string> wrapDirectionItemSource = null;
        public List<string> WrapDirectionItemSource
        {
            get
            {
                if (wrapDirectionItemSource == null)
                {
                    // The first read, normally from the ComboBox binding, builds the list. Later
                    // reads return the same instance.
                    wrapDirectionItemSource = GetWrapDirectionItemSource();

                }
                return wrapDirectionItemSource;

            }
        }

        /// <summary>
        /// The list is built once, and the selection is set from bUp as it is built. The
        /// notification tells the ComboBox, which read SelectedItem before this list existed.
        /// </summary>
        private List<string> GetWrapDirectionItemSource()
        {
            List<string> items = new List<string>
            {
                "Up",
                "Down"
            };
            // Assigned here as well as by the caller; both hold the same list.
            wrapDirectionItemSource = items;
            if (model.input.bUp)
            {
                wrapDirectionSelectedItem = "Up";
            }
            else
            {
                wrapDirectionSelectedItem = "Down";
            }

            RaisePropertyChanged("WrapDirectionSelectedItem");

            return items;
        }

        /// <summary>
        /// Stays null until the list is built or the binding sets a value.
        /// </summary>
        private string wrapDirectionSelectedItem;
        public string WrapDirectionSelectedItem
        {
            get
            {
                return wrapDirectionSelectedItem;
            }
            set
            {
                SetWrapDirectionSelectedItem(value);
            }
        }

        private void SetWrapDirectionSelectedItem(string value)
        {
            // The field is stored first, so the getter returns the new text even when model.input
            // is null and bUp is left as it was.
            wrapDirectionSelectedItem = value;
            // Any value other than "Up" counts as down.
            if (model.input != null)
            {
                if (value == "Up")
                {
                    model.input.bUp = true;
                }
                else
                {
                    model.input.bUp = false;
                }
            }
            // Raised on every set, even when the value has not changed.
            RaisePropertyChanged("WrapDirectionSelectedItem");
        }

        private bool?
            _dialogResult;
        public bool?
            DialogResult
        {
            get { return _dialogResult; }
            set
            {
                // Null means neither OK nor Cancel has run yet.
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }
        #endregion

        #region Button Commands

        #region BtnOk
        private ICommand _cmdOK;
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    // Created on first read and cached, so every binding gets the same command.
                    _cmdOK = new RelayCommand(p => this.BtnOK());
                }
                return _cmdOK;
            }
        }
        private void BtnOK()
        {
            DialogResult = true;
        }

        #endregion // BtnOk

        #region BtnCancel
        private ICommand _cmdCancel;
        public ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    // Built on first read and cached, just as CmdOK is.
                    _cmdCancel = new RelayCommand(p => this.BtnCancel());
                }
                return _cmdCancel;
            }
        }
        private void BtnCancel()
        {
            DialogResult = false;
        }

        #endregion // BtnCancel

        #endregion // Button Commands
    }
}
