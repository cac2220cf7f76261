/*
 * Narrows the model's parameter names by the filter text and writes the picked item straight into
 * the model. FilteredList is computed on every read, so setting FilterText also raises a change
 * for FilteredList.
 */
using System.Collections.Generic;
using System.Linq;
using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// The parameter list of SelectSharedParamView, narrowed by the filter text.
    /// </summary>
    public class SelectSharedParamViewModel : ViewModelBase
    {
        private string _filterText = "";

        public SelectSharedParamViewModel(SelectSharedParamModel model)
        {
            Model = model;
        }

        public SelectSharedParamModel Model { get; }

        public string FilterText
        {
            // A null filter reads back as empty, so FilteredList never compares against null.
            get => _filterText ?? "";
            set
            {
                _filterText = value;
                RaisePropertyChanged(nameof(FilterText));
                RaisePropertyChanged(nameof(FilteredList));
            }
        }

        /// <summary>
        /// Case-insensitive substring match, as in SelectFromListWithFilter.
        /// </summary>
        public List<string> FilteredList
        {
            get
            {
                // With no filter, the model's own list is returned, not a copy. Otherwise a new
                // list is built: "vol" keeps "Voltage" and "VOLUME".
                if (string.IsNullOrEmpty(FilterText)) return Model.ParameterNames;
                return Model.ParameterNames.Where(x => x.ToUpperInvariant().Contains(FilterText.ToUpperInvariant())).ToList();
            }
        }

        public string ActiveItem
        {
            get => Model.SelectedName;
            set
            {
                // Only the name is stored here; Accept later turns it into a parameter.
                Model.SelectedName = value;
                RaisePropertyChanged(nameof(ActiveItem));
            }
        }
    }
}
