using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using System;
using System.ComponentModel;
using System.Windows.Input;
namespace ZallaNix.UIForm
{
    /// <summary>
    /// Provides public data for the user to select a Panel ElementId.
    /// </summary>
    public class SelectMultiDistributionEquipmentModel : INotifyPropertyChanged
    {
        public SelectMultiDistributionEquipmentModel()
        { }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        public ElementId ID { get; set; }

    }

    /// <summary>
    /// Allows a model to access this viewModel class
    /// </summary>
    public class SelectMultiDistributionEquipmentViewModel : PanelTreeListMultiViewModelBase
    {
        /// <summary>
        /// Replaced by the constructor's argument; this instance is used only until then.
        /// </summary>
        public SelectMultiDistributionEquipmentModel Model = new SelectMultiDistributionEquipmentModel();
        public string DialogTitle { get; set; } = "Select Panel";
        /// <summary>
        /// The base is given a null second argument.
        /// </summary>
        public SelectMultiDistributionEquipmentViewModel(SelectMultiDistributionEquipmentModel _m, Document _doc) : base(_doc, null)
        {
            Model = _m;
            m_okCommand = new RelayCommand(Okay);
        }

        public int ActivePanel
        {
            get
            {
                // -1 means no panel chosen, e.g. when the model or its ID is null.
                if (Model is object && Model.ID != null)
                {
                    return Model.ID.GetIntValue();
                }
                else
                    return -1;
            }
            set
            {
                if (Model is object)
                {
                    // Any int, including -1, becomes a new ElementId; the setter does not reject
                    // it.
                    Model.ID = new ElementId(value);
                }
            }
        }

        public Action CloseAction { get; set; }     //This is so the model can close the Window After Transaction is ended and it is on the WPF.

        private RelayCommand m_okCommand;
        public ICommand OK_Click
        {
            get { return m_okCommand; }
        }

        public void Okay(object ojb)
        {
            // Throws if no close action was assigned; the view always assigns one when none is
            // given.
            CloseAction();
        }
    }
}
