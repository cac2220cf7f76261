/*
 * View model for the license activation dialog. It pre-fills the email from a value read through
 * DMUtil.RegGetStr and exposes the email, license code and password for binding. It raises events
 * that the window maps to focus and close actions. The activate command first checks the email
 * text against a few developer commands that close the dialog and run a tool instead. Otherwise it
 * passes itself, as the dialog interface, to DMLicense.btnActivate_Click.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZallaNix.Utilities.ProjectIterator;

namespace ZallaNix.UIForm;
public class LicenseActivateViewModel : ViewModelBase, ILicenseActivateDialog
{
    private readonly Autodesk.Revit.DB.Document doc;
    private ICommand _activateCommand;

    public event EventHandler FocusLicenseCodeRequested;
    public event EventHandler FocusPasswordRequested;
    public event EventHandler CloseRequested;

    public LicenseActivateViewModel(Autodesk.Revit.DB.Document _doc)
    {
        doc = _doc;


        _title = "Update FireBIM License";
        _expirationText = DMLicense.GetExpirationText();

        string email = DMUtil.RegGetStr("email");
        // An empty stored value leaves the field at its initial value.
        if (email != "")
        {
            _email = email;
        }
    }

    private string _title;
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private string _expirationText;
    public string ExpirationText
    {
        get => _expirationText;
        set => SetProperty(ref _expirationText, value);
    }

    private string _email = "";
    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }
    private string _licenseCode = "";
    public string LicenseCode
    {
        get => _licenseCode;
        set => SetProperty(ref _licenseCode, value);
    }
    private string _password = "";
    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    // These properties return the actual text even if the fields are hidden
    public string EmailText
    {
        get => _email ?? "";
    }
    public string LicenseCodeText
    {
        get => _licenseCode ?? "";
    }
    public string PasswordText
    {
        get => _password ?? "";
    }

    public void FocusAndSelectLicenseCode()
    {
        FocusLicenseCodeRequested?.Invoke(this, EventArgs.Empty);
    }

    public void FocusAndSelectPassword()
    {
        FocusPasswordRequested?.Invoke(this, EventArgs.Empty);
    }

    public void CloseDialog()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public ICommand ActivateCommand
    {
        get
        {
            if (_activateCommand == null)
                _activateCommand = new RelayCommand(p => ActivateClick());

            return _activateCommand;
        }
    }

    private void ActivateClick()
    {
        // A matched developer command replaces activation entirely for that click.
        if (HandleDeveloperCommand()) 
            return;

        DMLicense.btnActivate_Click(this); //This is the master FireBim license activation
    }

    /// <summary>
    /// Handles special developer commands. Returns true if handled.
    /// </summary>
    private bool HandleDeveloperCommand()
    {
        // Without a document none of the commands can run, so every entry falls through to normal
        // activation.
        if (doc is null)
            return false;

        // Matching is an exact, case-sensitive comparison of the whole email text, and each
        // command closes the dialog before doing its work.
        if (EmailText == "iterator")
        {
            CloseDialog();
            ProjectIteratorViewModel vm = new ProjectIteratorViewModel(doc);
            ProjectIteratorView view = new ProjectIteratorView(vm);
            view.ShowDialog();
            return true;
        }

        // Document data storage is cleared first and then deleted.
        if (EmailText == "cleardds")
        {
            CloseDialog();
            ElementInfo.ClearDocumentDataStorage(doc);
            ElementInfo.DeleteDocumentDataStorage(doc);
            return true;
        }

        if (EmailText == "riser layout")
        {
            CloseDialog();
            Autodesk.Revit.UI.UIDocument uiDoc = new(doc);
            DesktopLog.LogSelectedLayoutStructured(uiDoc);
            return true;
        }
        // This command runs the same layout logging as "riser layout".
        if (EmailText == "clurb")
        {
            CloseDialog();
            Autodesk.Revit.UI.UIDocument uiDoc = new(doc);
            DesktopLog.LogSelectedLayoutStructured(uiDoc);
            return true;
        }



        return false;
    }

}
