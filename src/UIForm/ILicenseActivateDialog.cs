namespace ZallaNix.UIForm;

/// <summary>What DMLicense reads from and does to the licence activation dialog.</summary>
public interface ILicenseActivateDialog
{
    string EmailText { get; }
    string LicenseCodeText { get; }
    string PasswordText { get; }
    void FocusAndSelectLicenseCode();
    void FocusAndSelectPassword();
    void CloseDialog();
}
