using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Panel picker for several panels: a feeder tree (one panel at a time) beside a list (several
    /// with Ctrl/Shift). The items' IsSelected binds both ways; a change is handed to the window's
    /// Tree_Changed or List_Changed, which hand it to the view model.
    /// </summary>
    public partial class PanelTreeListMulti : UserControl
    {
        public PanelTreeListMulti()
        {
            InitializeComponent();
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            CallWindow("Tree_Changed");
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CallWindow("List_Changed");
        }

        /// <summary>
        /// Every window that holds this control has a public parameterless method of that name.
        /// </summary>
        private void CallWindow(string method)
        {
            Window window = Window.GetWindow(this);
            window?.GetType().GetMethod(method, System.Type.EmptyTypes)?.Invoke(window, null);
        }

        /// <summary>
        /// The split between tree and list is kept per window.
        /// </summary>
        public void SavePlacement()
        {
            panelTreeListGrid.SavePlacement();
        }

        public void LoadPlacement()
        {
            panelTreeListGrid.LoadPlacement();
        }

        public new bool Focus()
        {
            return list.Focus();
        }
    }
}
