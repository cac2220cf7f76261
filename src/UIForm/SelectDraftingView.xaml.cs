/*
 * Window for picking a drafting view. OK and a double-click on lbList both go through OnOk, which
 * has the view model record the pick with Accept and then closes with DialogResult set to true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Picks the drafting view to insert into; the pick is in the model's Item.
    /// </summary>
    public partial class SelectDraftingView : Window
    {
        /// <summary>
        /// Kept so that OnOk can reach Accept without casting DataContext.
        /// </summary>
        private readonly SelectDraftingViewViewModel _vm;

        public SelectDraftingView(SelectDraftingViewViewModel vm, Document doc)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
            // Focus starts in lbList.
            lbList.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            OnOk();
        }

        private void lbList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OnOk();
        }

        private void OnOk()
        {
            // Accept runs first, so the model already holds the pick when the caller sees
            // DialogResult true.
            _vm.Accept();
            DialogResult = true;
            Close();
        }
    }
}
