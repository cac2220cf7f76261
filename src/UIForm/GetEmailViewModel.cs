/*
 * View model for the email prompt that validates Email on every set against the same pattern the
 * view uses, recording or clearing an error for the Email field through the base class. The OK
 * command is enabled only for a non-empty address with no recorded errors, and running it sets
 * DialogResult to true.
 */
using System.Windows.Input;
using System.Text.RegularExpressions;
using ZallaNix.UIForm.Custom;

namespace ZallaNix.UIForm;
public class GetEmailViewModel : NotifyDataErrorInfoBase  
{
    private string _email;
    private const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

    public GetEmailViewModel() 
    {
    }

    private bool? _dialogResult = null;
    public bool? DialogResult
    {
        get { return _dialogResult; }
        set { _dialogResult = value; RaisePropertyChanged("DialogResult"); }
    }

    public string Email
    {
        get
        {
            return _email;
        }
        set
        {
            _email = value;
            RaisePropertyChanged("Email");
            ValidateEmail();
        }
    }
    
    private void ValidateEmail() 
    {
        // Both branches sit inside this check, so clearing the text leaves any earlier error in
        // place; CanOkClick rejects empty input on its own.
        if (!string.IsNullOrEmpty(_email))
        {
            if (!Regex.IsMatch(_email, EmailRegex))
            {
                AddError("Email", "Invalid email address");
            }
            else
            {
                ClearErrors("Email");
            }
        }
    }

    private ICommand _cmdOK;
    public ICommand CmdOK
    {
        get
        {
            if (_cmdOK == null)
            {
                _cmdOK = new RelayCommand(p => OkClick(), f => CanOkClick());
            }
            return _cmdOK;
        }
    }
    private void OkClick()
    {
        DialogResult = true;
    }

    private bool CanOkClick() 
    {
        return !string.IsNullOrEmpty(_email) && !HasErrors;
    }
}
