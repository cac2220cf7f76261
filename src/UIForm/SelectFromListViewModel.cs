/*
 * The dialog's list is held here, and each selection is written straight into the caller's model.
 * The caller reads the pick from the model after the dialog closes.
 */
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The item picked in SelectFromList or SelectFromListWithFilter.
    /// </summary>
    public class SelectFromListModel
    {
        public object Item { get; set; }
    }

    public class SelectFromListViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;

        public SelectFromListViewModel(SelectFromListModel m)
        {
            _theList = null;
            _model = m;
        }

        public List<object> TheList
        {
            get
            {
                return _theList;
            }

            set
            {
                // Only the first list assigned preselects its first item. A later list keeps the
                // current pick even if that pick is not in it. An empty first list selects
                // nothing, and no later list preselects either.
                bool IsFirstTime = (_theList is null);
                _theList = value;
                if (IsFirstTime && _theList.Count > 0)
                {
                    _model.Item = _theList[0];
                }
                RaisePropertyChanged("TheList");
            }
        }

        public object ActiveItem
        {
            get
            {
                return _model.Item;
            }

            set
            {
                _model.Item = value;
                RaisePropertyChanged("ActiveItem");
            }
        }
    }
}
