/*
 * License activation window that creates its own view model for the given document and turns the
 * view model's focus and close requests into actions on its text boxes and on itself, so the view
 * model never touches controls directly.
 */
using ZallaNix.Utilities.ProjectIterator;
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm;

public partial class LicenseActivateView : Window
{
    public LicenseActivateView(Autodesk.Revit.DB.Document doc)
    {
        InitializeComponent();

        // 1. Create the ViewModel
        LicenseActivateViewModel vm = new(doc);

        // 2. Bind MVVM commands to the UI actions, using focus events
        vm.FocusLicenseCodeRequested += (s, e) => FocusAndSelect(textLicenseCode);
        vm.FocusPasswordRequested += (s, e) => FocusAndSelect(textPassword);

        vm.CloseRequested += (s, e) => this.Close();

        // 3. Set DataContext
        DataContext = vm;
        
        WPFUtil.SetRevitAsOwner(this);
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        textEmail.Focus();
    }

    /// <summary>
    /// Selecting all after focusing lets typing replace the existing text.
    /// </summary>
    private static void FocusAndSelect(System.Windows.Controls.TextBox box)
    {
        box.Focus();
        box.SelectAll();
    }
}
