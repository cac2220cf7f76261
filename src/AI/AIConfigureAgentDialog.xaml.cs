using System;
using System.ComponentModel;
using System.Windows;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
    /// <summary>
    /// The Configure AI Agent command's dialog: shows, for the chosen agent, the setup that points
    /// it at the MCP server, and copies it to the clipboard.
    /// </summary>
    public partial class AIConfigureAgentDialog : Window
    {
        private readonly AIConfigureAgentViewModel _vm = new AIConfigureAgentViewModel();

        public AIConfigureAgentDialog()
        {
            InitializeComponent();
            DataContext = _vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_vm.SetupText);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            cbAgent.Focus();
        }
    }
}
