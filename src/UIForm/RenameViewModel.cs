/*
 * Provides the name, warning and validation state behind the rename dialog. Every assignment to
 * TextName first keeps only the part that matches the optional regex, then validates the result.
 * Validation rejects blank names, names already in the duplicate list and the reserved name, and
 * reports the error both through NotifyDataErrorInfoBase and through ErrorText. OkCommand can run
 * only while HasErrors is false, and running it sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm
{
    public class RenameViewModel : NotifyDataErrorInfoBase
    {
        private string _windowTitle;
        private bool _showWarning;
        private string _warningText;
        private string _errorText;
        private string _textName;

        private bool? _dialogResult;
        private ICommand _okCommand;

        private bool _nameFocus = true;

        public RenameViewModel(
            string windowTitle,
            string textValue,
            IList<string> duplicates = null,
            string warning = "",
            string regex = "",
            string reservedName = null,
            string reservedMessage = null)
        {
            // Pattern, duplicates and reserved name are set before TextName because the TextName
            // setter filters and validates with them.
            WindowTitle = string.IsNullOrEmpty(windowTitle) ? "Rename" : windowTitle;
            DuplicateList = duplicates ?? new List<string>();
            RegExPattern = regex;
            ReservedName = reservedName;
            ReservedMessage = string.IsNullOrEmpty(reservedMessage) ? "That name is not allowed." : reservedMessage;

            // Assigning here validates the initial text at once, so an empty starting name shows
            // the blank error and disables OK.
            TextName = textValue;
            WarningText = warning;
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                _windowTitle = value;
                RaisePropertyChanged();
            }
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set
            {
                _showWarning = value;
                RaisePropertyChanged();
            }
        }

        public string WarningText
        {
            get => _warningText;
            set
            {
                _warningText = value;
                // ShowWarning follows the text: any non-empty warning shows it.
                ShowWarning = !string.IsNullOrEmpty(_warningText);
                RaisePropertyChanged();
            }
        }

        public string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                RaisePropertyChanged();
                // ShowError is computed, so its change is raised by hand whenever ErrorText
                // changes.
                RaisePropertyChanged(nameof(ShowError));
            }
        }

        public bool ShowError => !string.IsNullOrEmpty(_errorText);

        public string TextName
        {
            get => _textName;
            set
            {
                if (!string.IsNullOrEmpty(value)
                    && !string.IsNullOrEmpty(RegExPattern))
                {
                    // Regex.Match keeps only the first match; for example, with pattern [A-Za-z0-9
                    // ]+ the input Level 1* becomes Level 1. Input with no match is kept whole,
                    // and an invalid pattern makes Regex.Match throw.
                    var match = Regex.Match(value, RegExPattern);
                    _textName = match.Success ? match.Value : value;
                }
                else
                {
                    _textName = value;
                }

                ValidateTextName();
                RaisePropertyChanged();
            }
        }

        private string RegExPattern { get; }

        private IList<string> DuplicateList { get; }

        private string ReservedName { get; }

        private string ReservedMessage { get; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged();
            }
        }

        public bool NameFocus
        {
            get => _nameFocus;
            set
            {
                _nameFocus = value;
                RaisePropertyChanged();
            }
        }

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(
                        _ => Confirm(),
                        _ => CanConfirm());
                }
                return _okCommand;
            }
        }

        private void Confirm() => DialogResult = true;

        /// <summary>
        /// HasErrors comes from the base class and reflects the errors that ValidateTextName adds
        /// for TextName.
        /// </summary>
        private bool CanConfirm() => !HasErrors;

        private void ValidateTextName()
        {
            // Clearing first leaves at most one error for TextName, the one found by this run.
            ClearErrors(nameof(TextName));
            string error = null;

            // A name made only of whitespace also counts as blank.
            if (string.IsNullOrWhiteSpace(TextName))
            {
                error = "Field cannot be blank.";
            }
            else if (DuplicateListContains(TextName))
            {
                // The duplicate check ignores case but not surrounding spaces, so " A" does not
                // match "A", whereas the reserved-name check below trims first.
                error = "That name already exists.";
            }
            else if (!string.IsNullOrEmpty(ReservedName)
                     && string.Equals(ReservedName, TextName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = ReservedMessage;
            }

            if (error != null)
            {
                AddError(nameof(TextName), error);
            }

            // ErrorText becomes null for a valid name, which hides the error.
            ErrorText = error;
        }

        private bool DuplicateListContains(string name)
        {
            // The constructor never leaves DuplicateList null, so this check only guards the
            // method when used on its own.
            if (DuplicateList == null) return false;

            foreach (var item in DuplicateList)
            {
                if (string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
