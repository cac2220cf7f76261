/*
 * Hosts a rename dialog whose title, initial text, duplicate list, warning, pattern and reserved
 * name all go to a RenameViewModel that holds the name and its validation. The window itself only
 * handles owner, placement and initial focus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class RenameView : Window
    {
        public RenameView(
            string title = "Rename",
            string initialText = "",
            IList<string> duplicates = null,
            string warning = "",
            string regex = "",
            string reservedName = null,
            string reservedMessage = null)
        {
            InitializeComponent();

            DataContext = new RenameViewModel(
                title,
                initialText,
                duplicates,
                warning,
                regex,
                reservedName,
                reservedMessage);

            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DescriptionBox.Focus();
            // Selecting all the text lets the first keystroke replace the initial name.
            DescriptionBox.SelectAll();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
    }
}
