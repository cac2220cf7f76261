/*
 * Holds the picked panel for the single-panel picker. ActivePanel converts between the int that
 * the tree-list binds and the ElementId kept in Model.ID, and OK_Click runs CloseAction to close
 * the window.
 */
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using System;
using System.Windows.Input;
namespace ZallaNix.UIForm
{
    /// <summary>
    /// The panel picked in SelectDistributionEquipmentView.
    /// </summary>
    public class SelectDistributionEquipmentModel
    {
        public ElementId ID { get; set; }
    }

    /// <summary>
    /// Single-select twin of SelectMultiDistributionEquipmentViewModel; the picked panel goes to
    /// Model.ID through ActivePanel.
    /// </summary>
    public class SelectDistributionEquipmentViewModel : PanelTreeListViewModelBase
    {
        public SelectDistributionEquipmentModel Model;
        public string DialogTitle { get; set; } = "Select Panel";

        /// <summary>
        /// Passing true to the base adds the feeder circuit numbers to the tree labels.
        /// </summary>
        public SelectDistributionEquipmentViewModel(SelectDistributionEquipmentModel _m, Document _doc) : base(_doc, true)
        {
            Model = _m;
            m_okCommand = new RelayCommand(Okay);
        }

        public int ActivePanel
        {
            get
            {
                // -1 means no panel chosen.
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
                    // Every value is stored, so setting -1 stores an ElementId of -1 instead of
                    // clearing ID; with a null Model the value is dropped.
                    Model.ID = new ElementId(value);
                }
            }
        }

        public Action CloseAction { get; set; }

        private RelayCommand m_okCommand;
        public ICommand OK_Click
        {
            get { return m_okCommand; }
        }

        public void Okay(object ojb)
        {
            // CloseAction must be set before OK runs; the view's constructor sets it when the
            // caller has not.
            CloseAction();
        }
    }
}
