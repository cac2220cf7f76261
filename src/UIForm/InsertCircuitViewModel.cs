/*
 * Backs the insert-circuit dialog: the view model reads the panel held in InsertCircuitModel,
 * builds an ordered, cached list of its circuits as CircuitRecord rows, and writes the user's
 * picks back into that same model. Init must run first, because it supplies the model and
 * document, clears the circuit cache and sets the model's wrap flag from the value stored under
 * the current user's registry key. Changing the wrap choice in the combo saves it to that registry
 * value and updates the model's bUp flag, so the next dialog opens with the same choice. The OK
 * command sets DialogResult only once at least one circuit is listed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class InsertCircuitViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared with the caller: the Circuits and ActiveCircuit getters read it, while the
        /// ActiveCircuit setter, the wrap combo and Init write into it.
        /// </summary>
        public InsertCircuitModel Model;
        /// <summary>
        /// Set by Init and passed to the circuit numbering and document info calls when the circuit
        /// list is built.
        /// </summary>
        Document doc;


        public InsertCircuitViewModel()
        {
        }

        /// <summary>
        /// Read-only label text, empty when no model or no panel is set.
        /// </summary>
        public string PanelName
        {
            get
            {
                if (Model != null && Model.Panel != null)
                {
                    return Model.Panel.Name;
                }
                return "";
            }
        }


       
        bool? _dialogResult;
        /// <summary>
        /// Raises a change notification on each set, so a bound view can react when the OK command
        /// sets it to true.
        /// </summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public string HelperInfo
        {
            get
            {
                var helper = "Select one or more circuits, then follow the prompts to specify an insertion and wrap point. They will be inserted in the order they are listed.\r\n" +
                    "\nIf circuits have already been inserted for this panel, additional circuits inserted on the same side will automatically align vertically.\r\n" +
                    "\nWhen inserting additional circuits, you can press ESC to auto-insert them based upon the positions of existing circuits, favoring down and to the right.\r\n";
                return helper;
            }
        }

        /// <summary>
        /// Panel that the cached circuit list was built for; Circuits rebuilds the list only when
        /// Model.Panel is a different object.
        /// </summary>
        FamilyInstance cachedPanel = null;
        ObservableCollection<CircuitRecord> cachedCircuits;
        ICommand? _okCommand;
        public ICommand OkCommand
        {
            get
            {
                // Created on first use; the can-execute check reads Circuits, so OK stays disabled
                // until the panel has circuits.
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(a => DoOkCommand(), a => CanOkCommand());
                }
                return _okCommand;
            }
        }
        void DoOkCommand()
        {
            DialogResult = true;
        }
        bool CanOkCommand()
        {
            return Circuits != null && Circuits.Count > 0;
        }
        /// <summary>
        /// Builds the panel's circuit rows once per panel and returns the same collection on later
        /// reads; a panel without assigned circuits yields null and clears the cache.
        /// </summary>
        public ObservableCollection<CircuitRecord> Circuits
        {
            get
            {
                if (Model == null)
                {
                    return null;
                }
                // Also true when both are null, and in that case the cached list is null too,
                // because every path that clears cachedPanel also clears cachedCircuits.
                if (cachedPanel == Model.Panel)
                {
                    return cachedCircuits;
                }
                if (Model.Panel != null && Model.Panel.MEPModel != null
                    && Model.Panel.MEPModel.GetAssignedElectricalSystems().Count > 0)
                {
                    List<ElectricalSystem> circuits = new List<ElectricalSystem>();
                    foreach (ElectricalSystem c in Model.Panel.MEPModel.GetAssignedElectricalSystems())
                    {
                        circuits.Add(c);
                    }
                    // First ordering uses the switchboard comparison; the OrderBy/ThenBy below are
                    // stable, so circuits with equal group and sort index keep this order.
                    circuits.Sort((ElectricalSystem a, ElectricalSystem b) => Circuit.CompareSwitchboard(a, b));

                    ObservableCollection<CircuitRecord> newCircuits = new ObservableCollection<CircuitRecord>();

                    var volts = DistributionEquipment.GetVoltageLineToNeutral(Model.Panel);
                    var lineToLine = DistributionEquipment.GetVoltageLineToLine(Model.Panel);
                    var info = ElementInfo.GetDocumentInfo(doc);

                    // revised circuit ordering to check for multiple panel descriptions
                    // 1. Compute circuit numbers using the new logic
                    var numberMap = Circuit.CircuitTypeServices.ComputeCircuitNumbers(circuits, Model.Panel, doc);

                    // 2. Re-sort circuits by the computed number
                    circuits = circuits
                        .Where(es => numberMap.ContainsKey(es.Id))
                        .OrderBy(es => numberMap[es.Id].Item1, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(es => numberMap[es.Id].Item3)
                        .ToList();

                    // 3. Build CircuitRecords using the ComputedNumber
                    foreach (var es in circuits)
                    {
                        // Circuits reaching this loop are those found in numberMap, ordered by its
                        // group text ignoring case (Item1) and then by its sort index (Item3).
                        var cr = new CircuitRecord();
                        cr.es = es;

                        if (numberMap.ContainsKey(es.Id))
                        {
                            var (circuitGroup, circuitNumber, sortIndex, isPrimaryInSet) = numberMap[es.Id];
                            // The row number joins group and number with a space, so a map entry
                            // with group "A" and number "3" shows as "A 3".
                            cr.Number = $"{circuitGroup} {circuitNumber}";
                        }
                        else
                        {
                            cr.Number = es.CircuitNumber;
                        }

                        // determine circuit description
                        if (Circuit.IsPower(es))
                        {
                            if (Circuit.IsFeeder(es, out var pe))
                            {
                                cr.Description = es.LoadName;
                            }
                            else
                            {
                                cr.Description = es.LoadName;
                            }
                        }
                        else
                        {
                            cr.Description = es.LoadName;
                        }
                        newCircuits.Add(cr);
                    }

                    // Caches the rows against this panel, so later reads, including ActiveCircuit,
                    // reuse the same objects.
                    cachedCircuits = newCircuits;
                    cachedPanel = Model.Panel;

                    // Building the list also selects its first circuit in the model, which raises
                    // the model's Circuit change.
                    if (newCircuits.Count > 0)
                    {
                        Model.Circuit = newCircuits[0].es;
                    }

                    return newCircuits;
                }
                else
                {
                    cachedCircuits = null;
                    cachedPanel = null;
                    return null;
                }
            }
        }

        public CircuitRecord ActiveCircuit
        {
            get
            {
                if (Model == null)
                {
                    return null;
                }
                // Looks up the row whose circuit is the model's current circuit; when none is
                // found it returns the first cached row, and null when no rows are cached.
                if (Model.Circuit != null && cachedCircuits != null)
                {
                    foreach (CircuitRecord cr in cachedCircuits)
                    {
                        if (cr.es == Model.Circuit)
                        {
                            return cr;
                        }
                    }
                }
                if (cachedCircuits != null && cachedCircuits.Count > 0)
                {
                    return cachedCircuits[0];
                }
                return null;
            }
            set
            {
                RaisePropertyChanged("ActiveCircuit");
                // A null row clears the model's circuit; Model must already be set, since both
                // branches dereference it.
                if (value != null)
                {
                    Model.Circuit = value.es;
                }
                else
                {
                    Model.Circuit = null;
                }
            }
        }

        public void Init(InsertCircuitModel m, Document _doc)
        {
            Model = m;
            doc = _doc;
            // Clearing both cache fields forces the next Circuits read to rebuild from the new
            // model's panel.
            cachedPanel = null;
            cachedCircuits = null;

            // lookup the registry value
            string wrapDirectionRegistryValue = GetRegistryValue();

            // Default the WrapDirection correctly based on UserSelection
            if (wrapDirectionRegistryValue == wrapDirection_Up)
            {
                // Any stored value other than "Up", including "Down", makes the wrap go down; a
                // missing value reads as "Up".
                Model.bUp = true;
            }
            else
            {
                Model.bUp = false;
            }
        }


        #region Wrap Direction
        string wrapDirection_Up = "Up";
        string wrapDirection_Down= "Down";

        /// <summary>
        /// Built on the first read of WrapDirectionItemSource; building it also loads the stored
        /// choice into the selected item.
        /// </summary>
        List<string> wrapDirectionItemSource = null;
        public List<string> WrapDirectionItemSource
        {
            get
            {
                if (wrapDirectionItemSource == null)
                {
                    wrapDirectionItemSource = GetWrapDirectionItemSource();
                }
                return wrapDirectionItemSource;
            }
        }
        List<string> GetWrapDirectionItemSource()
        {
            List<string> directionItems = new List<string>
            {
                wrapDirection_Up,
                wrapDirection_Down,
            };

            // Seeds the combo's selection from the registry without going through the setter, so
            // nothing is written back and bUp is left to Init.
            wrapDirectionSelectedItem = GetRegistryValue();
            RaisePropertyChanged("WrapDirectionSelectedItem");
            return directionItems;
        }

        string wrapDirectionSelectedItem;
        public string WrapDirectionSelectedItem
        {
            get => wrapDirectionSelectedItem;
            set => SetWrapDirectionSelectedItem(value);
        }
        private void SetWrapDirectionSelectedItem(string value)
        {
            // Only a real change is saved and applied, and setting the same value again does
            // nothing; Model must already be set by Init.
            if (wrapDirectionSelectedItem != value)
            {
                wrapDirectionSelectedItem = value;
                RaisePropertyChanged("WrapDirectionSelectedItem");

                SaveRegistryValue(value);
                if(value == wrapDirection_Up)
                {
                    Model.bUp = true;
                }
                else
                {
                    Model.bUp = false;
                }
            }
        }

        /// <summary>
        /// Writes the choice under a fixed key in the current user's hive and creates the key when
        /// it is absent. Returns true when no exception occurs, and false after the error has been
        /// reported through HandleExceptionMessage.
        /// </summary>
        private bool SaveRegistryValue(string _regval)
        {
            try
            {
                // Opens or creates the folder
                RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\DorleRa Software\Forms\InsertCircuit");

                // Stores the Registry Value in the folder
                if (key != null)
                {
                    key.SetValue(OneLineDiagram.InsertCircuit_WrapDirection_RegName, _regval);
                }

                return true;
            }
            catch (Exception ex)
            {
                ZallaNix.DMCommand.HandleExceptionMessage("Error saving registry value.", nameof(SaveRegistryValue), nameof(SaveRegistryValue), ex);
            }
            return false;
        }

        /// <summary>
        /// Falls back to "Up" when the value is absent or reading fails, so the combo and Init
        /// still get a choice.
        /// </summary>
        private string GetRegistryValue()
        {
            try
            {
                // Open or Creates the Folder to Store the Configuration Key in
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DorleRa Software\Forms\InsertCircuit");

                if (key != null)
                {
                    // Retrieves the value that was saved to the Folder
                    var getValue = key.GetValue(OneLineDiagram.InsertCircuit_WrapDirection_RegName);

                    if (getValue != null)
                    {
                        return getValue.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ZallaNix.DMCommand.HandleExceptionMessage("Error retrieving registry value.", nameof(GetRegistryValue), nameof(GetRegistryValue), ex);
            }
            return wrapDirection_Up;
        }
        #endregion

    }
    /// <summary>
    /// One row in the circuit list, pairing display text with its ElectricalSystem.
    /// </summary>
    public class CircuitRecord
    {
        public string Number { get; set; }
        public string Description { get; set; }
        public ElectricalSystem es { get; set; }
        /// <summary>
        /// Null when no circuit is attached.
        /// </summary>
        public ElementId esId
        {
            get
            {
                if (es == null)
                {
                    return null;
                }
                return es.Id;
            }
        }

        /// <summary>
        /// Lets a list without an item template show the description.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
    }


    /// <summary>
    /// Holds the panel, the current circuit, the selected circuits and the wrap flag that pass
    /// between the dialog and its caller.
    /// </summary>
    public class InsertCircuitModel: INotifyPropertyChanged
    {
        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion PropertyChanged

        /// <summary>
        /// True wraps upward; unlike the properties below, it raises no change notification.
        /// </summary>
        public bool bUp { get; set; }

        FamilyInstance _panel = null;
        public FamilyInstance Panel
        {
            get { return _panel; }
            set
            {
                _panel = value;
                RaisePropertyChanged("Panel");
            }
        }
        ElectricalSystem _circuit = null;

        public ElectricalSystem Circuit
        {
            get { return _circuit; }
            set
            {
                _circuit = value;
                RaisePropertyChanged("Circuit");
            }
        }

        List<ElectricalSystem> _selectedCircuits = new List<ElectricalSystem>();
        public List<ElectricalSystem> SelectedCircuits
        {
            get { return _selectedCircuits; }
            set
            {
                _selectedCircuits = value;
                RaisePropertyChanged("SelectedCircuits");
            }
        }

        /// <summary>
        /// Sets the backing fields directly, so no change events fire during construction; the wrap
        /// flag starts true until Init reads the stored choice.
        /// </summary>
        public InsertCircuitModel(FamilyInstance p)
        {
            _panel = p;
            _circuit = null;
            bUp = true;
        }
    }
}
