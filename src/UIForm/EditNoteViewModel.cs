/*
 * View model for the note editor. Note reads and writes straight through to the EditNoteModel, so
 * every edit the binding pushes lands in the model at once. The OK and Cancel commands only set
 * DialogResult to true or false and raise a change notice; nothing in this class closes a window.
 */
using System.Windows;
using System.Windows.Input;
#region Namespaces
#endregion

namespace ZallaNix.UIForm
{
    public class EditNoteViewModel : ViewModelBase
    {
        private EditNoteModel m_model;
        private bool?
            _dialogResult;

        #region Editable Fields
        public string Note
        {
            // m_model is used without a null check, so the constructor must be given a model.
            get { return m_model.Note; }
            set
            {
                m_model.Note = value;
            }
        }
        private bool textBoxEnabled { get; set; }

        /// <summary>
        /// Backed by textBoxEnabled and set true by the constructor. Every set raises a change
        /// notice, even when the value is unchanged.
        /// </summary>
        public bool TextBoxFocused
        {
            get { return textBoxEnabled; }

            set
            {
                textBoxEnabled = value;
                RaisePropertyChanged("TextBoxFocused");
            }
        }
        #endregion

        #region Constructor
        public EditNoteViewModel(
            EditNoteModel _model
            )
        {
            m_model = _model;
            TextBoxFocused = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Stays null until OK or Cancel runs.
        /// </summary>
        public bool?
            DialogResult
        {
            get { return _dialogResult; }
            set
            {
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
                // The command is created on first access and the same instance is returned
                // afterwards.
                if (_cmdOK == null)
                {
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
