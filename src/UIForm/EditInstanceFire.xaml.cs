/*
 * Code-behind for a WPF dialog that edits fire alarm device instances in a Revit document,
 * together with the static command logic that opens it. PickObject turns the current selection, or
 * a single click in the view, into a list of fire alarm device ids. On the way, selections made
 * only of panels are sent to the panel editor instead. InstanceEditCommand opens a
 * TransactionGroup, shows the dialog modally and assimilates the group once the dialog closes. The
 * dashboard entry point skips both picking and grouping. The window restores its placement as it
 * initializes, marks the view model as loaded once the dispatcher is idle, and saves placement
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Exceptions = Autodesk.Revit.Exceptions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditInstance.xaml
    /// </summary>
    public partial class EditInstance : Window
    {
        /// <summary>
        /// The same view model instance is kept as ViewModel for the event handlers and set as
        /// DataContext for the XAML bindings, so both act on one state.
        /// </summary>
        public EditInstance(EditInstanceViewModel vm)
        {
            this.InitializeComponent();
            this.ViewModel = vm;
            this.DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
            this.Loaded += this.Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid placement is restored here, while the window placement is restored earlier
            // in Window_SourceInitialized.
            WPFUtil.LoadPlacement(this.mainGrid, "");
            // We only need to wire this up once, but it's way too late to do this in the ctor
            this.Loaded -= this.Window_Loaded;
            // We need to do this to force the EditInstanceView to refresh
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at ApplicationIdle, so it runs only after the loaded window has finished
                // its pending dispatcher work; SelectionChanged is then called again so the view
                // model recomputes with isWPFLoaded already true.
                this.ViewModel.isWPFLoaded = true;
                this.ViewModel.SelectionChanged();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Closing runs before ShowDialog returns, so any model updates made here still fall inside
        /// InstanceEditCommand's open TransactionGroup and are assimilated with the rest.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(this.mainGrid, "");
            this.ViewModel.UpdateOneLineCircuitsAndDevices();
        }

        private EditInstanceViewModel ViewModel { get; set; }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Restoring the window placement in SourceInitialized happens before the window is
            // shown; focus then goes to the device list.
            WPFUtil.LoadPlacement(this, "", true);
            this.deviceList.Focus();
        }

        /// <summary>
        /// Every change of the selected device in the list re-runs the view model's selection
        /// logic.
        /// </summary>
        private void selectedDevice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.ViewModel.SelectionChanged();
        }

        private void ContentControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // When the fields are enabled a click does nothing here; when they are disabled, the
            // click shows the workshare warning instead.
            if (!this.ViewModel.AllFieldsIsEnabled)
            {
                this.ViewModel.ShowWorkshareWarning();
            }
        }

        #region Static Methods (Command Logic)
        /// <summary>
        /// Uses the pre-selected items, or allows you to pick a single
        /// object by clicking in the view when nothing is selected.
        /// </summary>
        /// <returns>True when at least one device was found.</returns>
        public static bool PickObject(UIDocument uidoc, out List<ElementId> returnList)
        {
            // Returns true with a non-empty, duplicate-free id list, or false with returnList set
            // to null; in the false cases a message or the panel editor has already been shown, or
            // the user cancelled.
            Autodesk.Revit.UI.Selection.Selection sel = uidoc.Selection;
            // Captured items in loop:
            List<FamilyInstance> elems = new List<FamilyInstance>();
            List<FamilyInstance> panels = new List<FamilyInstance>();

            // Have to FIRST process pre-selected items since the Selection.PickObject method will (also) throw an InvalidOperationException when nothing is selected.
            if (sel.GetElementIds().Count > 0) // pre-selected items from UI, lets do 'em
            {
                foreach (var id in sel.GetElementIds())
                {
                    Element e = uidoc.Document.GetElement(id);
                    var fi = e.GetFamilyInstanceFromElement();
                    // Pre-selected elements that do not resolve to a family instance are skipped
                    // without a message.
                    if (fi == null) continue;
                    // Fire panels are split out, but they only matter when no other family
                    // instance was pre-selected; in a mix of panels and devices the panels are
                    // dropped.
                    if (DistributionEquipment.IsFirePanel(fi)) panels.Add(fi);
                    else elems.Add(fi);
                }
            }

            // If the user selected panels, don't show the warning. Open the panel editor.
            if (elems.Count == 0 && panels.Count > 0)
            {
                // Example: two fire panels and nothing else pre-selected opens the panel editor
                // with both ids, and the instance editor is not shown.
                EditPanelDeviceViewModel.EditPanelCommandFromOther(uidoc, panels.Select(x => x.Id.GetIntValue()).ToList());
                returnList = null;
                return false;
            }

            // Nothing was pre-selected so attempt to get a selection now:
            if (elems.Count == 0) 
            {
                ElementId id;
                try
                {
                    // Only reached when the pre-selection yielded no non-panel family instance;
                    // the user picks exactly one element.
                    Reference selectedRef = sel.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                        "Select family instance to edit:");
                    id = selectedRef.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    returnList = null;
                    return false;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    returnList = null;
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return false;
                }

                Element elem = uidoc.Document.GetElement(id);
                var fi = elem.GetFamilyInstanceFromElement();

                if (fi == null)
                {
                    DMUtil.MessageBox("Selected item is not a family instance.");
                    returnList = null;
                    return false;
                }
                else if (DistributionEquipment.IsPanel(fi))
                {
                    EditPanelDeviceViewModel.EditPanelCommandFromOther(uidoc, fi.Id.GetIntValue());
                    returnList = null;
                    return false;
                }
                    
                elems.Add(fi);
            }

            if (elems.Count == 0)
            {
                DMUtil.MessageBox("No family instances were selected.");
                returnList = null;
                return false;
            }

            // These flags only choose the message shown when no fire alarm device was found; the
            // first branch that matches wins.
            bool notFireAlarmDevice = false;
            bool notMEPCategory = false;
            bool linkedFiles = false;

            var list = new List<ElementId>();

            foreach (FamilyInstance selectedFi in elems)
            {
                if (selectedFi == null) continue;

                FamilyInstance pickedFi = selectedFi;

                // Handle if user selects a device instance inside the one-line diagram
                if (pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents).Id)
                {
                    linkedFiles = true;
                    pickedFi = OneLineDiagram.DeviceModelFromOneLine(pickedFi);
                }

                // If any one detail component cannot be mapped back, the whole selection is
                // abandoned with no message, even if other items were valid.
                if (pickedFi == null || pickedFi.Category == null)
                {
                    returnList = null;
                    return false;
                }

                // If the selected element is a device, add it to the list
                if (pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_FireAlarmDevices).Id)
                {
                    // Duplicates are dropped, so selecting a device and its one-line detail
                    // component yields a single id.
                    if (!list.Contains(pickedFi.Id)) list.Add(pickedFi.Id);
                }
                // Check if the selected element is any other MEP category and display the proper error message
                else if (pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_MechanicalEquipment).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalEquipment).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalFixtures).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingFixtures).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_SpecialityEquipment).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_NurseCallDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_SecurityDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_DataDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_LightingDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_CommunicationDevices).Id ||
                    pickedFi.Category.Id == uidoc.Document.Settings.Categories.get_Item(BuiltInCategory.OST_TelephoneDevices).Id )
                {
                    // Items in these MEP categories are dropped from the result and only affect
                    // the message.
                    notFireAlarmDevice = true;
                }
                else
                {
                    // Any other category is likewise dropped and only affects the message.
                    notMEPCategory = true;
                }
            }

            if (list.Count == 0)
            {
                // Messages appear only when nothing valid was found; example: one lighting fixture
                // plus one generic model instance sets both flags and shows "not a fire alarm
                // device".
                if (notFireAlarmDevice)
                {
                    DMUtil.MessageBox("Selected item is not a fire alarm device.");
                }
                else if (notMEPCategory)
                {
                    DMUtil.MessageBox("Selected family category is not supported.");
                }
                else if (linkedFiles)
                {
                    DMUtil.MessageBox("Selected instances are not linked to the model.");
                }
                else
                {
                    DMUtil.MessageBox("No valid instances selected.");
                }

                returnList = null;
                return false;
            }

            returnList = list;
            return true;
        }

        public static void InstanceEditCommand(ExternalCommandData commandData, string commandName)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            List<ElementId> returnList;

            // Nothing valid to edit means no TransactionGroup is created.
            if (!PickObject(uidoc, out returnList)) return;

            // allow groups only on instance selection
            using (TransactionGroup transG = new TransactionGroup(doc, commandName.RemoveLinebreaks()))
            {
                // The group must really be in the Started state before the dialog opens; otherwise
                // the using block disposes it without any change to the model.
                if (!transG.StartIfModifiable(doc) || transG.GetStatus() != TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }

                try
                {                
                    EditInstanceModel deviceInstanceParams = new EditInstanceModel(doc);
                    EditInstanceViewModel vm = new EditInstanceViewModel(returnList, deviceInstanceParams);
                    EditInstance editInstanceView = new EditInstance(vm);
                    // ShowDialog blocks until the window closes, so every transaction the dialog
                    // commits lands inside this group.
                    editInstanceView.ShowDialog();
                }
                finally
                {
                    // Runs even if building or showing the dialog throws, so the group is always
                    // either assimilated or reported.
                    EndInstanceEditGroup(transG);
                }
            }
        }

        private static void EndInstanceEditGroup(TransactionGroup transG)
        {
            // Assimilate merges the group's committed transactions into one undo entry named after
            // the command, with line breaks removed.
            if (transG.GetStatus() == TransactionStatus.Started)
            {
                transG.Assimilate();
            }
            else DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + transG.GetStatus().ToString());
        }

        /// <summary>
        /// Allows the Dashboard to call the InstanceEdit command.
        /// This is a work-around that allows the Dashboard to be an IExternalApplication
        /// instead of an IExternalCommand.
        /// </summary>
        /// <param name="idList">The list of Autodesk.Revit.DB.ElementId objects selected in the dashboard.</param>
        public static void InstanceEditCommandWithDeviceIdList(Document doc, List<ElementId> idList)
        {
            // Dashboard path: the ids are taken as given without PickObject's checks, and no
            // TransactionGroup is opened, so the dialog's edits are not merged into one undo entry
            // the way InstanceEditCommand merges them.
            EditInstanceModel deviceInstanceParams = new EditInstanceModel(doc);
            EditInstanceViewModel vm = new EditInstanceViewModel(idList, deviceInstanceParams);
            EditInstance editInstanceView = new EditInstance(vm);
            editInstanceView.ShowDialog();
        }

        #endregion
    }
}
