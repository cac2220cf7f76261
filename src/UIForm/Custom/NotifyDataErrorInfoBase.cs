using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>
    /// ViewModelBase with per-property validation errors (INotifyDataErrorInfo), so bound controls
    /// show the errors that the view model records with AddError and removes with ClearErrors.
    /// </summary>
    public abstract class NotifyDataErrorInfoBase : ViewModelBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> _errorsByPropertyName = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Without an argument the calling property's name is raised; returns the name raised.
        /// </summary>
        public new string RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.RaisePropertyChanged(propertyName);
            return propertyName;
        }

        public bool HasErrors => _errorsByPropertyName.Any();

        /// <summary>
        /// A null or empty name returns the errors of every property.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return _errorsByPropertyName.Values.SelectMany(x => x).ToList();
            return _errorsByPropertyName.TryGetValue(propertyName, out var errors) ? errors : null;
        }

        /// <summary>
        /// The same message is recorded once per property.
        /// </summary>
        protected void AddError(string propertyName, string error)
        {
            if (!_errorsByPropertyName.TryGetValue(propertyName, out var errors))
            {
                errors = new List<string>();
                _errorsByPropertyName[propertyName] = errors;
            }
            if (!errors.Contains(error))
            {
                errors.Add(error);
                OnErrorsChanged(propertyName);
            }
        }

        protected void ClearErrors(string propertyName)
        {
            if (_errorsByPropertyName.Remove(propertyName))
            {
                OnErrorsChanged(propertyName);
            }
        }

        /// <summary>
        /// HasErrors is raised too, so commands and bindings that read it follow the change.
        /// </summary>
        protected void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            base.RaisePropertyChanged(nameof(HasErrors));
        }
    }
}
