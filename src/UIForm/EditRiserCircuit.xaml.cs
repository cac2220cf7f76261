/*
 * Dialog and static entry point for editing a branch circuit drawn on a one-line view.
 * EditCircuitFromCommand takes the circuit from the one-line, builds generation input from the
 * active view, and shows this dialog over an EditRiserCircuitViewModel. On OK it regenerates the
 * circuit's wires inside a transaction group, first erasing the old segments in that view if the
 * up flag or the wrap width changed. The two pick buttons hide the dialog so the user can click in
 * the drawing, then write the picked value into the model's input.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
#endregion

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditRiserCircuitDevice.xaml
    /// </summary>
    public partial class EditRiserCircuit : Window
    {
        /// <summary>
        /// Kept alongside DataContext so the pick handlers can reach the model's UI document and
        /// input.
        /// </summary>
        EditRiserCircuitViewModel vm = null;
        public EditRiserCircuit(EditRiserCircuitViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void SetInsertionPoint_Click(object sender, RoutedEventArgs e)
        {
            Hide(); // user needs to see the drawing
            // PickPoint needs the drawing visible, so the dialog is hidden first. Pressing Esc
            // throws OperationCanceledException, which is caught so the insertion point keeps its
            // old value.
            try
            {
                var pt = vm.model.uidoc.Selection.PickPoint("Specify insertion point:");
                vm.model.input.pInsertion = pt;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            ShowDialog(); // bring back here to continue        
        }

        private void SetWidth_Click(object sender, RoutedEventArgs e)
        {
            Hide(); // user needs to see the drawing

            try
            {
                var pt = vm.model.uidoc.Selection.PickPoint("Specify wrap point:");
                // The width is the absolute horizontal distance from the insertion point, so
                // picking to the left or right gives the same value. For example, insertion X 10
                // and picked X 4 give 6.
                vm.model.input.dMaxWidth = System.Math.Abs(pt.X - vm.model.input.pInsertion.X);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            ShowDialog(); // bring back here to continue        
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Static functionality

        // Returns true/false if a modification was made
        public static bool EditCircuitFromCommand(
            Autodesk.Revit.UI.UIDocument uidoc
        )
        {
            // Get the circuit we are intereted in
            ElectricalSystem es = null;
            // Returns false with nothing changed when no circuit can be taken from the one-line.
            if (!OneLineDiagram.GetCircuitFromOneLine(uidoc, out es))
                return false;

            // Type services
            Circuit.CircuitTypeServices.Load(uidoc.Document);

            // Get input - this is used for edit or reset
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;
            // A null input means the circuit feeds a panel rather than devices, which this command
            // turns away.
            GenerateBranchCircuit.Input input = GenerateBranchCircuit.CreateInput(viewOneLine, es);
            if (input == null)
            {
                DMUtil.MessageBox(
                    "Circuit is connected to a panel and not to devices.\n\n" + 
                    "It cannot be modified with this command.");
                return false;
            }

            // setup the input
            bool bOriginalUp = input.bUp;
            // The up flag and width are captured before the dialog runs, so changes made in the
            // dialog can be detected afterwards.
            double originalWidth = input.dMaxWidth;
            EditRiserCircuitModel model = new EditRiserCircuitModel(input, es, uidoc);
            EditRiserCircuitViewModel vm = new EditRiserCircuitViewModel(model);
            EditRiserCircuit riser = new EditRiserCircuit(vm);
            // Cancel, or closing without OK, returns false before any transaction is opened.
            if (!riser.ShowDialog().GetValueOrDefault())
                return false;

            // update the segments in a transaction
            using (TransactionGroup tg = new TransactionGroup(doc, "A"))
            {
                using (Transaction t2 = new Transaction(doc, "B"))
                {
                    tg.Start();

                    // update real wire segments, if needed
                    bool bNoRedifine = true;
                    bool bChangeUp = (model.input.bUp != bOriginalUp);
                    // The width counts as changed only if it moved by more than 1e-6, so
                    // floating-point noise is ignored. For example, 2.0 to 2.0000001 counts as
                    // unchanged.
                    bool bChangedWidth = (Math.Abs(model.input.dMaxWidth - originalWidth) > 1.0e-06);
                    if (bChangeUp || bChangedWidth)
                    {
                        // Old segments are erased only when direction or width changed; otherwise
                        // they are left in place for DoGenerate.
                        EraseBranchCircuitSegments(model.es, viewOneLine);
                    }

                    // Generate the wires (this relates the equipment and the device)
                    GenerateBranchCircuit.DoGenerate(viewOneLine, model.es, model.input, ref bNoRedifine);

                    // Assimilate merges the group's transactions into a single undo step.
                    tg.Assimilate();
                }

            }

            return true;
        }

        private static void EraseBranchCircuitSegments(ElectricalSystem es, View viewOneLine)
        {
            // Look for existing wire segments to erase
            Document doc = es.Document;
            DMElementInfo infoCircuit = es.GetCircuitInfo();
            List<ElementId> idsToDelete = new List<ElementId>();
            // Only ids stored under "OL_BranchCircuit" in the circuit's info are candidates. Ids
            // whose element no longer exists are skipped, and so are segments owned by other
            // views.
            foreach (ElementId id in infoCircuit.GetIdList("OL_BranchCircuit"))
            {
                Element wireOL = doc.GetElement(id);
                if (wireOL == null)
                    continue;

                // Must be for this view
                if (wireOL.OwnerViewId != viewOneLine.Id)
                    continue;

                // Ok to delete
                idsToDelete.Add(id);
            }
            // Returning early avoids opening a transaction when there is nothing to delete.
            if (idsToDelete.Count == 0)
                return;

            // Delete in a transaction (don't want errors cancelling all these updates)
            using (Transaction tx = new Transaction(doc, "trans"))
            {
                // The commit is tied to bStart, so it depends on whether this method actually
                // started the transaction.
                bool bStart = tx.StartIfModifiable(doc);
                doc.Delete(idsToDelete);
                tx.CommitIfStarted(doc, bStart);
            }
        }
        #endregion
    }
}
