using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
namespace ZallaNix.UIForm
{
    /// <summary>
    /// Panel picker used to link panels. It shows circuits, and panels already on the one-line are
    /// highlighted.
    /// </summary>
    public class CopyLinkViewModel : PanelTreeListViewModelBase
    {
        // Model - The Revit Document and Element Id's are in the model
        public CopyLinkModel Model;
       
        public CopyLinkViewModel(
            CopyLinkModel m,
            Document _doc
            ) : base(_doc, true)   // true shows circuits
        {
            Model = m;
            IsRemoveLinkVisible = false;
            // Highlighting runs in the constructor, so PanelTree and PanelList must already be
            // filled by the base constructor.
            HighlightPanelsOnOneline(true);
        }

        public bool IsRemoveLinkVisible
        {
            get; set;
        }

        #region Properties for Binding activePanel
        // These are bound from the xaml panel list and the activePanel property
        // to the Model.ID, which is just an ElementID in the model.
        public int ActivePanel
        {
            // -1 stands for no selection, either when there is no model or when Model.ID is null.
            get
            {
                if (Model != null && Model.ID != (ElementId)
                null)
                {
                    return Model.ID.GetIntValue();
                }
                else
                    return -1;
            }
            set
            {
                if (Model != null)
                {
                    // Every value, including -1, is wrapped into a new ElementId; the setter never
                    // stores null.
                    Model.ID = new ElementId(value);
                }
            }
        }

        public string sTitle => "Select Panel to Link";

        //set those panelist as highlighted which is on lineone
        private void HighlightPanelsOnOneline(bool isHighlighted)
        {
            foreach (var panel in PanelTree)
            {
                panel.IsHighlighted = (isHighlighted && panel.IsOnOneLine);
            }
            foreach (var panel in PanelList)
            {
                panel.IsHighlighted = (isHighlighted && panel.IsOnOneLine);
            }
        }
        #endregion
    }
}
