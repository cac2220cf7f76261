/*
 * Keeps the full list and the filter text, and computes FilteredList on each read. An item matches
 * when its ToString contains the filter, ignoring case; for example, "pan" matches "Panel A". The
 * selected item lives in the model's Item, not in this class. The first list assigned seeds that
 * selection with its first element.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class SelectFromListWithFilterViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;
        private string _filterText = "";

        public SelectFromListWithFilterViewModel(SelectFromListModel m)
        {
            // Null means no list has been assigned yet, and the TheList setter relies on that.
            _theList = null;
            _model = m;
        }

        public string FilterText
        {
            get
            {
                // Reads as an empty string after null is assigned, so the filter test never sees
                // null.
                return _filterText ?? "";
            }

            set
            {
                _filterText = value;
                RaisePropertyChanged("FilterText");
                // FilteredList has no backing field, so raising its name makes the bound list
                // query it again.
                RaisePropertyChanged("FilteredList");
            }
        }

        public List<object> TheList
        {
            get
            {
                return _theList;
            }

            set
            {
                RaisePropertyChanged("TheList");
                // Only the first assignment seeds the selection. For example, setting [X, Y] first
                // sets Item to X, while later lists leave Item as it was.
                bool IsFirstTime = (_theList is null);
                _theList = value;
                if (IsFirstTime)
                {
                    if (_theList.Count > 0)
                    {
                        _model.Item = _theList[0];
                    }
                }
                RaisePropertyChanged("FilteredList");

            }
        }

        public List<object> FilteredList
        {
            get
            {
                if (_theList is null) return null;
                // With no filter text, the original list instance is returned as is. Otherwise a
                // new filtered list is built, comparing both sides in upper invariant case.
                if (string.IsNullOrEmpty(FilterText)) return _theList;

                else return _theList.Where(x => x.ToString().ToUpperInvariant().Contains(FilterText.ToUpperInvariant())).ToList();
            }

        }

        public object ActiveItem
        {
            get
            {
                // Reads straight from the model, so the selection survives changes to the filter.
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
