using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The drafting view picked in SelectDraftingView (a ViewWrapper).
    /// </summary>
    public class SelectDraftingViewModel
    {
        public object Item { get; set; }
    }

    /// <summary>
    /// Lists the drafting views; with SetAsDefault ticked the pick is stored as the document's
    /// default drafting view, the one the Link commands go to without asking.
    /// </summary>
    public class SelectDraftingViewViewModel : ViewModelBase
    {
        private readonly Document _doc;

        public SelectDraftingViewViewModel(SelectDraftingViewModel model, List<object> theList, Document doc, string setAsDefaultLabel)
        {
            Model = model;
            TheList = theList;
            _doc = doc;
            SetAsDefaultLabel = setAsDefaultLabel;
            if (Model.Item == null && TheList.Count > 0)
            {
                Model.Item = TheList[0];
            }
        }

        public SelectDraftingViewModel Model { get; }
        public List<object> TheList { get; }
        public string SetAsDefaultLabel { get; }
        public bool SetAsDefault { get; set; }

        public object ActiveItem
        {
            get => Model.Item;
            set
            {
                Model.Item = value;
                RaisePropertyChanged(nameof(ActiveItem));
            }
        }

        /// <summary>
        /// Called when the dialog is accepted. The default is kept under the name that the Link
        /// commands and Project Options read.
        /// </summary>
        public void Accept()
        {
            if (!SetAsDefault || !(Model.Item is ViewWrapper view)) return;
            using (Transaction t = new Transaction(_doc, "Set Default Drafting View"))
            {
                t.Start();
                DMElementInfo eiDoc = ElementInfo.GetDocumentInfo(_doc);
                eiDoc.SetString("OLD_drafting_view_Fire", view.ToString());
                eiDoc.SetBool("OLD_ask_user_to_store_default_view_Fire", false);
                eiDoc.SaveDuringTransaction();
                t.Commit();
            }
        }
    }
}
