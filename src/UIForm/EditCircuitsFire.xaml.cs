/*
 * Code-behind for a Revit circuit-editing dialog, plus static entry points that open it. Each
 * entry point builds an EditCircuitsModel and an EditCircuitsViewModel from a list of panel ids,
 * and sometimes from circuits to preselect. It then shows the window modally inside a
 * TransactionGroup and assimilates the group after the dialog returns, so edits made while it was
 * open become one undo step. The window forwards most events to the view model. The buttons that
 * hand off to other tools close the dialog first. The nested builder class turns the current Revit
 * selection, including one-line diagram detail items, into panel ids and circuits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Extensions;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditCircuitsFire.xaml
    /// </summary>
    public partial class EditCircuits : Window
    {
        UIDocument uiDoc { get; set; }
        EditCircuitsViewModel viewModel { get; set; }

        /// <summary>
        /// Setting DataContext before anything else lets the XAML bindings resolve against the view
        /// model. The load column header follows the document's voltage drop unit setting: it reads
        /// "Alarm Load (mA)" when that setting equals Options.iUnit_milliA, and "Alarm Load (A)"
        /// otherwise.
        /// </summary>
        public EditCircuits(EditCircuitsViewModel vm, UIDocument uidoc)
        {
            InitializeComponent();
            viewModel = vm;
            uiDoc = uidoc;
            this.DataContext = viewModel;
            WPFUtil.SetRevitAsOwner(this);

            var headerText = "A";
            if (vm.model.infoDoc.GetInt("iVoltageDropUnit") == Options.iUnit_milliA)
            {
                headerText = "mA";
            }
            load.Header = "Alarm Load (" + headerText + ")";
        }

        /// <summary>
        /// Saves the layout of the window, its grids and the panel list. Window_SourceInitialized
        /// and Window_Loaded restore the same layout on the next open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WPFUtil.SavePlacement(this);
            WPFUtil.SavePlacement(MainGrid);
            WPFUtil.SavePlacement(Circuits);
            WPFUtil.SavePlacement(Circuits_and_Info);
            panelList.SavePlacement();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WPFUtil.LoadPlacement(MainGrid);
            panelList.LoadPlacement();
            WPFUtil.LoadPlacement(Circuits);
            WPFUtil.LoadPlacement(Circuits_and_Info);
            // Unsubscribing makes the layout restore and the deferred refresh run only once, even
            // if Loaded is raised again.
            Loaded -= Window_Loaded;

            // Posting at ApplicationIdle defers this work until layout and rendering have
            // finished. isAfterDeferred is set before every property is re-raised, so the view
            // model can tell this full refresh apart from the earlier ones. Any internal circuit
            // error is shown only once the window is visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                viewModel.isAfterDeferred = true;
                viewModel.RaisePropertyChanged_all();

                if (viewModel.ShowInternalException)
                {
                    viewModel.CanShowError = true;
                    viewModel.InternalCircuitErrorMessage();
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        protected override void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
        }

        /// <summary>
        /// The window's own placement is restored here, before it is first shown, so it opens at
        /// the saved position. The inner grids are restored later, in Window_Loaded.
        /// </summary>
        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            {
                WPFUtil.LoadPlacement(this);
                panelList.Focus();
            }
        }

        /// <summary>
        /// A click on content that the view model has disabled explains why through the workshare
        /// warning, instead of being silently ignored.
        /// </summary>
        private void ContentControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!viewModel.AllFieldsIsEnabled)
            {
                viewModel.ShowWorkshareWarning();
            }
        }

        public void Tree_Changed()
        {
            viewModel.TreeList_Changed();
        }
        public void List_Changed()
        {
            viewModel.ListBoxList_Changed();
        }

        bool IgnoreSelectionChange { get; set; }
        /// <summary>
        /// Selection changes are ignored while pauseCheck's time is not up, or while
        /// IgnoreSelectionChange is set. Otherwise the circuit details are refreshed, and the
        /// description box's read-only state is synced with the newly selected circuit.
        /// </summary>
        private void Circuits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel.pauseCheck != null && !viewModel.pauseCheck.IsTimeUp()) return;
            if (IgnoreSelectionChange) return;

            viewModel.UpdateCircuitInformation();

            OddCircuitDescription.IsReadOnly = viewModel.IsSelectedCircuitDescriptionReadOnly;
        }

        private void ExitButton(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes this dialog, then opens the panel editor for the integer ids of the selected
        /// panels.
        /// </summary>
        private void EditPanelButton(object sender, RoutedEventArgs e)
        {
            Close();
            EditPanelDeviceViewModel.EditPanelCommandFromOther(uiDoc, viewModel.SelectedPanels.Select(x => x.fi.Id.GetIntValue()).ToList());
        }

        private void HighlightPanelButton(object sender, RoutedEventArgs e)
        {
            Close();
            var highlightClass = new HighlightClass(viewModel.SelectedPanels.Select(x => x.fi).ToList());
            highlightClass.Highlight();
        }

        private void HighlightCircuitButton(object sender, RoutedEventArgs e)
        {
            Close();
            var highlightClass = new HighlightClass(viewModel.SelectedElectricalSystems);
            highlightClass.Highlight();
        }

        /// <summary>
        /// When AllFeeders is set, each selected feeder circuit contributes the panel it feeds, and
        /// the panel editor opens with those ids. Otherwise the distinct non-panel family instances
        /// on the selected circuits go to the instance editor.
        /// </summary>
        private void InstanceEditButton(object sender, RoutedEventArgs e)
        {
            Close();

            if (viewModel.AllFeeders)
            {
                var panelIdList = new List<int>();
                foreach (var panel in viewModel.SelectedCircuits)
                {
                    if (panel.es != null)
                    {
                        if (Circuit.IsFeeder(panel.es, out var fi0))
                        {
                            if (fi0 != null)
                            {
                                panelIdList.Add(fi0.Id.GetIntValue());
                            }
                        }
                    }
                }
                EditPanelDeviceViewModel.EditPanelCommandFromOther(uiDoc, panelIdList);
            }
            else
            {
                var deviceList = new List<ElementId>();
                foreach (var panel in viewModel.SelectedCircuits)
                {
                    if (panel.es != null)
                    {
                        foreach (var element in Circuit.ElectricalSystem_Elements(panel.es))
                        {
                            if (element == null) continue;

                            var fi = element.GetFamilyInstanceFromElement();
                            if (fi == null) continue;
                            // A device shared by two selected circuits is added only once. For
                            // example, circuits A and B that both include device 12 yield a single
                            // entry for 12.
                            if (deviceList.Contains(fi.Id))
                                continue;

                            // Panels on a circuit are skipped, so the instance editor receives
                            // only devices.
                            if (DistributionEquipment.IsPanel(fi))
                                continue;

                            deviceList.Add(fi.Id);
                        }
                    }
                }
                EditInstance.InstanceEditCommandWithDeviceIdList(uiDoc.Document, deviceList);
            }
        }

        /// <summary>
        /// The using declarations keep the workshare and one-line caches alive until this method
        /// returns, which covers the whole modal dialog. When the selection produced circuits,
        /// those circuits are loaded on open and the default first-circuit selection is turned off.
        /// </summary>
        public static void EditCircuitCommand(UIDocument uiDoc, string name)
        {
            using var workesharCaches = new DMUtil.WorkeshareCaches();
            using var OneLineDiagram = new OneLineDiagram.Caches();


            var uidocGetPanelAndCircuitList = new EditCircuitCommand_BuildListClass(uiDoc);

            var model = new EditCircuitsModel (uiDoc.Document);
            var vm = new EditCircuitsViewModel(model, uidocGetPanelAndCircuitList.panelIdList);
            var window = new EditCircuits (vm, uiDoc);

            if (uidocGetPanelAndCircuitList.HasInitCircuits)
            {
                vm.circuitsToLoadOnInit = uidocGetPanelAndCircuitList.circuitList;
                vm.SelectDefaultFirstCircuit = false;
            }

            // Line breaks are removed from the group name. Assimilate merges every transaction
            // committed during ShowDialog into a single undo entry that carries this name.
            using var tx = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks(name));
            tx.Start();

            window.ShowDialog();

            tx.Assimilate();
        }
        /// <summary>
        /// Panel ids are derived only for a non-empty circuit list. An empty list gives an empty
        /// panel list and keeps the default first-circuit selection.
        /// </summary>
        public static void EditCircuitCommandWithCircuitList(UIDocument uiDoc, string name, List<ElectricalSystem> circuitList)
        {
            using var OneLineDiagram = new OneLineDiagram.Caches();

            var panelList = new List<int>();
            if (circuitList.Count > 0)
            {
                GetPanelList(circuitList, uiDoc.Document, out panelList);
            }

            var model = new EditCircuitsModel(uiDoc.Document);
            var vm = new EditCircuitsViewModel(model, panelList);
            var window = new EditCircuits(vm, uiDoc);

            if (circuitList.Count > 0)
            {
                vm.circuitsToLoadOnInit = circuitList;
                vm.SelectDefaultFirstCircuit = false;
            }

            using var tx = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks(name));
            tx.Start();

            window.ShowDialog();

            tx.Assimilate();
        }

        /// <summary>
        /// Opens the dialog on the given panels with no circuits preselected, under the fixed group
        /// name "Edit Circuits".
        /// </summary>
        public static void EditCircuitCommandWithPanelList(UIDocument uiDoc, List<int> panelIdList)
        {
            using var OneLineDiagram = new OneLineDiagram.Caches();

            var deviceList = new List<ElementId>();
            var circuitList = new List<ElectricalSystem>();
            var model = new EditCircuitsModel(uiDoc.Document);
            var vm = new EditCircuitsViewModel(model, panelIdList);
            var window = new EditCircuits(vm, uiDoc);

            using var tx = new TransactionGroup(uiDoc.Document, DMUtil.RemoveLinebreaks("Edit Circuits"));
            tx.Start();

            window.ShowDialog();

            tx.Assimilate();
        }

        /// <summary>
        /// Building starts in the constructor, so panelIdList and circuitList are already filled
        /// once the object exists.
        /// </summary>
        class EditCircuitCommand_BuildListClass
        {
            UIDocument uidoc { get; set; }
            public List<int> panelIdList { get; private set; } = new();
            public List<ElectricalSystem> circuitList { get; private set; } = new();
            List<ElementId> modelDeviceList { get; set; } = new();
            public EditCircuitCommand_BuildListClass(UIDocument uidoc)
            {
                this.uidoc = uidoc;
                BuildList();
            }

            /// <summary>
            /// The selected panels are read before PickObject runs. They are used only when
            /// PickObject returns false and the first id is positive. Otherwise the panels come
            /// from the selected devices and circuits. If neither source applies, both lists stay
            /// empty.
            /// </summary>
            void BuildList()
            {
                var selectedPanelList = DistributionEquipment.GetSelectedPanel(uidoc, out List<int> _);

                if (PickObject())
                {
                    GetPanelAndCircuitList();
                }
                else if (selectedPanelList.FirstOrDefault() > 0)
                {
                    panelIdList = new(selectedPanelList);
                    return;
                }
            }

            /// <summary>
            /// Each device's electrical systems of type Circuit that have base equipment add their
            /// panel id and the circuit, without duplicates. The second loop also adds panels for
            /// circuits that PickObject took directly from one-line items. For example, a device on
            /// a circuit of panel 101 plus a one-line feeder based on panel 205 gives [101, 205].
            /// </summary>
            void GetPanelAndCircuitList()
            {
                panelIdList = new();

                foreach (var id in modelDeviceList)
                {
                    var el = uidoc.Document.GetElement(id);
                    var fi = el.GetFamilyInstanceFromElement();

                    var mepModel = fi.MEPModel;
                    if (mepModel != null)
                    {
                        foreach (var es in mepModel.GetElectricalSystems())
                        {
                            if (es.CircuitType == CircuitType.Circuit && es.BaseEquipment != null)
                            {
                                if (!panelIdList.Contains(es.BaseEquipment.Id.GetIntValue()))
                                {
                                    panelIdList.Add(es.BaseEquipment.Id.GetIntValue());
                                }
                                if (!circuitList.Contains(es))
                                {
                                    circuitList.Add(es);
                                }
                            }
                        }
                    }
                }

                foreach (var es in circuitList)
                {
                    if (es.BaseEquipment != null)
                    {
                        if (!panelIdList.Contains(es.BaseEquipment.Id.GetIntValue()))
                        {
                            panelIdList.Add(es.BaseEquipment.Id.GetIntValue());
                        }
                    }
                }
            }

            /// <summary>
            /// Sorts the selection into panels, model devices and circuits. It returns false only
            /// when panels are the only usable result. An empty selection returns true, which
            /// leaves both lists empty.
            /// </summary>
            bool PickObject()
            {
                var sel = uidoc.Selection;

                var modelDeviceElement = new List<FamilyInstance>();

                var panelInstances = new List<FamilyInstance>();

                if (sel.GetElementIds().Count > 0)
                {
                    foreach (var id in sel.GetElementIds())
                    {
                        var el = uidoc.Document.GetElement(id);
                        var fi = el.GetFamilyInstanceFromElement();
                        if (fi == null)
                            continue;

                        if (DistributionEquipment.IsPanel(fi))
                        {
                            panelInstances.Add(fi);
                            continue;
                        }

                        // A one-line device item is replaced by its model device. When that model
                        // is a panel, the detail item itself is recorded as a panel.
                        var dmElementInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                        if (dmElementInfo.GetBool("bOneLineDevice"))
                        {
                            var model = OneLineDiagram.DeviceModelFromOneLine(fi);
                            if (model == null || !model.IsValidObject) continue;

                            if (DistributionEquipment.IsPanel(model))
                            {
                                panelInstances.Add(fi);
                                continue;
                            }

                            modelDeviceElement.Add(model);
                            continue;
                        }

                        // A one-line feeder or branch-circuit item adds its model circuit. The
                        // item then also falls through to the device list below, where the second
                        // loop resolves it again and drops it unless a valid device comes back.
                        if (dmElementInfo.GetBool("bOneLineFeeder") || dmElementInfo.GetBool("bOneLineBranchCircuit"))
                        {
                            var model = OneLineDiagram.CircuitModelFromOneLine(fi);
                            if (model == null || !model.IsValidObject) continue;

                            circuitList.Add(model);
                        }

                        modelDeviceElement.Add(fi);
                    }
                }

                // A selection made only of panels returns false early, so BuildList uses the
                // selected panels instead.
                if (modelDeviceElement.Count == 0 && circuitList.Count == 0 && panelInstances.Count > 0)
                {
                    return false;
                }

                modelDeviceList = new();

                foreach (var modelElement in modelDeviceElement)
                {
                    if (modelElement == null)
                        continue;

                    FamilyInstance modelInstance;
                    // Detail components (one-line items) are resolved to their model device, while
                    // model elements are kept as they are. Only devices that IsAppropriateDevice
                    // accepts are kept, once each by id.
                    if (modelElement.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_DetailComponents].Id)
                    {
                        modelInstance = OneLineDiagram.DeviceModelFromOneLine(modelElement);
                    }
                    else
                    {
                        modelInstance = modelElement;
                    }

                    if (modelInstance != null && DistributionEquipment.IsAppropriateDevice(modelInstance))
                    {
                        if (!modelDeviceList.Contains(modelInstance.Id))
                        {
                            modelDeviceList.Add(modelInstance.Id);
                        }
                    }
                }

                // This repeats the panel-only check after filtering. It covers panels selected
                // together with devices that were all rejected above.
                if (modelDeviceList.Count == 0 && circuitList.Count == 0 && panelInstances.Count > 0)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// True when the selection produced at least one circuit, either from devices or from
            /// one-line circuit items.
            /// </summary>
            public bool HasInitCircuits
            {
                get
                {
                    return circuitList.Count > 0;
                }
            }
        }

        /// <summary>
        /// Collects distinct base-equipment ids of systems of type Circuit, in the order they are
        /// first seen. Other systems, and systems without base equipment, add nothing. For example,
        /// circuits on panels 7, 7 and 9 give [7, 9].
        /// </summary>
        static void GetPanelList(List<ElectricalSystem> circuitList, Document doc, out List<int> panelIdList)
        {
            panelIdList = new List<int>();

            foreach (var es in circuitList)
            {
                if (es.CircuitType == CircuitType.Circuit && es.BaseEquipment != null)
                {
                    if (!panelIdList.Contains(es.BaseEquipment.Id.GetIntValue()))
                    {
                        panelIdList.Add(es.BaseEquipment.Id.GetIntValue());
                    }
                }

            }
        }

        private void panelList_GotFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
