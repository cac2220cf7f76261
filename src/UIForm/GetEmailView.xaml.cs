/*
 * Modal dialog that asks for an email address and closes with DialogResult true only when the text
 * matches a simple pattern. Enter in the text box and the OK button share one validation path, and
 * Cancel closes with false. It creates its own view model and restores its placement before
 * focusing the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for GetEmailDialog.xaml
    /// </summary>

    public partial class GetEmailView : Window
    {
        private const string EmailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        public GetEmailView()
        {
            InitializeComponent();
            GetEmailViewModel vm = new GetEmailViewModel();
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            Email.Focus();
        }

        private void Email_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OnOk();
            }
        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            if(!string.IsNullOrEmpty(Email.Text) && Regex.IsMatch(Email.Text, EmailRegex))
            {
                DialogResult = true;
                this.Close();
            }
            else
            {
                // On failure the dialog stays open and focus returns to the box so the entry can
                // be corrected.
                DMUtil.MessageBox("Enter a valid email address.");                
                Email.Focus();
            }
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
