using System;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Asks for a group name. OK closes only when the caller's check accepts the name (the check
    /// tells the user why not); the accepted name is in GroupName.
    /// </summary>
    public partial class NewGroup : Window
    {
        private readonly Func<string, bool> _nameCheck;

        public NewGroup(string title, Func<string, bool> nameCheck, string groupName, string prompt)
        {
            InitializeComponent();
            Title = title;
            _nameCheck = nameCheck;
            GroupNameBox.Text = groupName;
            PromptText.Text = prompt;
            PromptText.Visibility = string.IsNullOrEmpty(prompt) ? Visibility.Collapsed : Visibility.Visible;
            WPFUtil.SetRevitAsOwner(this);
        }

        public string GroupName => GroupNameBox.Text ?? "";

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_nameCheck != null && !_nameCheck(GroupName)) return;
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            GroupNameBox.Focus();
            GroupNameBox.SelectAll();
        }
    }
}
