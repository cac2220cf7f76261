/*
 * Code-behind for the circuit types dialog. It creates a CircuitTypesViewModel for the document
 * and handles the view model's focus requests. After loading, it asks the view model to check for
 * an existing graphic. On closing, it asks before discarding unsaved changes unless OK or Cancel
 * closed the window, and it saves and restores the window placement. Pressing Enter in a text
 * field commits its binding and moves focus to the OK button.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for CircuitTypesView.xaml
    /// </summary>
    public partial class CircuitTypesView : Window
    {
        private bool _cancelPressed = false;

        public CircuitTypesView(UIDocument uidoc)
        {
            InitializeComponent();
            CircuitTypesViewModel CircuitTypesVM = new CircuitTypesViewModel(uidoc.Document);

            if (CircuitTypesVM != null)
            {
                // The view model raises these events to ask for a focus change. The window owns
                // the controls, so it moves the focus.
                CircuitTypesVM.RequestFocusOnCircuitTypes += FocusOnCircuitTypes;
                CircuitTypesVM.RequestFocusOnCircuitName += FocusOnCircuitName;
            }

            DataContext = CircuitTypesVM;
            FocusOnCircuitTypes();
            WPFUtil.SetRevitAsOwner(this);

            Loaded += Window_Loaded;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the graphic check run only on the first Loaded event.
            Loaded -= Window_Loaded;

            if (DataContext is CircuitTypesViewModel vm)
            {
                // Queued at ApplicationIdle, so the check runs once the dispatcher has no
                // higher-priority work left after loading.
                Dispatcher.BeginInvoke(new Action(() => { vm.CheckIfGraphicExists(); }),System.Windows.Threading.DispatcherPriority.ApplicationIdle,System.Array.Empty<object>());
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Records whether the close came from a real cancel press, which skips the discard
            // prompt in Window_Closing.
            _cancelPressed = WPFUtil.IsCancelButtonPress();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt appears only when the dialog was not accepted, Cancel was not pressed and
            // the view model reports changes. If the user declines to discard, the window stays
            // open. The placement is saved only when the window actually closes.
            if (DialogResult != true && !_cancelPressed && DataContext is CircuitTypesViewModel vm && vm.HasChanges && !WPFUtil.ConfirmDiscardChanges("Circuit Types"))
                e.Cancel = true;
            else
                WPFUtil.SavePlacement(this, "");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this, "", true);
        }
        private void FocusOnCircuitTypes()
        {
            lbCircuitTypes.Focus();
        }
        private void FocusOnCircuitName()
        {
            // Deferred at Input priority, so focus and selection are applied after the current
            // event has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbName.Focus();
                Keyboard.Focus(tbName);
                tbName.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox textBox)
                {
                    var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                    // Pushes the typed text to the view model now rather than waiting for the
                    // binding's normal update. Setting Handled stops further processing of the
                    // Enter key.
                    binding?.UpdateSource();
                    SetFocusOKButton();
                    e.Handled = true;
                }
            }
        }
        private void SetFocusOKButton()
        {
            btnOK.Focus();
        }
        private void EditBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is PopupListWithText popupListWithText)
                {
                    // Both control types are read through EditBox.TextProperty.
                    var binding = BindingOperations.GetBindingExpression(popupListWithText, EditBox.TextProperty);
                    binding?.UpdateSource();
                    SetFocusOKButton();
                    e.Handled = true;
                }
                if (sender is EditBox editBox)
                {
                    var binding = BindingOperations.GetBindingExpression(editBox, EditBox.TextProperty);
                    binding?.UpdateSource();
                    SetFocusOKButton();
                    e.Handled = true;
                }
            }
        }
    }
}
