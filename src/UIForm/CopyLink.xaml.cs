/*
 * Dialog for picking a panel, bound to a CopyLinkViewModel. Each accepting path sets DialogResult
 * to true and closes. The SelectFromModel and RemoveLink flags tell the caller which button led
 * there, while Cancel closes without setting DialogResult. The window's placement and the tree's
 * placement are restored when the window opens and saved when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
#region Namespaces
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for CopyLink.xaml
    /// </summary>
    public partial class CopyLink : Window
    {
        // Use this method to determine if a panel should be selected from the
        // List or TreeList. Set true to select from the model.
        public bool SelectFromModel { get; set; }
        /// <summary>
        /// Both flags are set false in the constructor, and only their own button sets each to
        /// true. The caller reads them after ShowDialog returns true.
        /// </summary>
        public bool RemoveLink { get; set; }
        public CopyLink(CopyLinkViewModel vm)
        {
            InitializeComponent();

            SelectFromModel = false;
            RemoveLink = false;

            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // take action
            DoOK();
        }

        private void Button_RemoveLink(object sender, RoutedEventArgs e)
        {
            RemoveLink = true;
            DoOK();
        }
        private void Button_SelectFromModel(object sender, RoutedEventArgs e)
        {
            SelectFromModel = true;
            DoOK();
        }
        private void DoOK()
        {
            // Setting DialogResult to true is what makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false and both flags stay false.
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            treePanelList.SavePlacement();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            treePanelList.LoadPlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // The window's placement is restored in SourceInitialized, before the window is first
            // shown. The tree's own placement waits for Loaded.
            WPFUtil.LoadPlacement(this);
            treePanelList.Focus();
        }

        /// <summary>
        /// A double-click in the tree accepts just like OK, with both flags left false.
        /// </summary>
        private void TreeList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoOK();
        }
    }
}
