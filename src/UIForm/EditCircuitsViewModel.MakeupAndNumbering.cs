/*
 * Provides the combo-box and text bindings that a multi-circuit editor uses to show and change
 * several per-circuit settings: circuit makeup (default or a custom length), makeup per device,
 * panel name in address, circuit class, numbering method and custom number, circuit type, and the
 * visibility of the feeder segment controls. Most settings follow the same cycle. A lazily cached
 * ItemSource getter builds the option list, works out the selection shared by SelectedCircuits
 * (collapsing to EditMultiUtil.Varies when they disagree), and sets the backing fields directly.
 * The public setter runs inside WithUpdates and hands a per-circuit Save callback to SaveField. An
 * InitValue method registers each circuit's starting value through InitCircuitState_Add. Each Save
 * method turns the display string into the stored integer or string, writes it through
 * GetCircuitInfo and SaveDuringTransaction, then calls RemoveCircuitInfo for that item.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ZallaNix.UIForm
{
    public partial class EditCircuitsViewModel : PanelTreeListMultiViewModelBase
    {
        #region CircuitMakeup
        /// <summary>
        /// Builds the label for the first makeup option from the panels feeding the selected
        /// circuits, skipping spares. A panel whose iCircuitMakeup is -1 yields the project-options
        /// label; any other value yields the upstream label. Two circuits on panels coded -1 and 30
        /// give "Default (" + Varies marker + ")". With no non-spare circuits the label is "Default
        /// ()".
        /// </summary>
        string GetCircuitMakeupDefault()
        {
            string makeup = "";
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli)) continue;
                var panelIn = GetPanelInfo(pli.es.BaseEquipment);
                if (panelIn.GetInt(PanelFields.iCircuitMakeup) == -1)
                {
                    // The first non-spare circuit fixes the label. A later disagreement switches
                    // it to the Varies marker, which then stays, because Varies differs from both
                    // labels.
                    if (makeup == "") makeup = sUseProjectOptions;
                    else if (makeup != sUseProjectOptions) makeup = EditMultiUtil.Varies;
                } else
                {
                    if (makeup == "") makeup = sUseUpstreamDE;
                    else if (makeup != sUseUpstreamDE) makeup = EditMultiUtil.Varies;
                }
            }
            return "Default (" + makeup + ")";
        }

        /// <summary>
        /// Built on the first read and reused while the cached field is non-null. Building it also
        /// sets the makeup selection and text, and raises their change notifications.
        /// </summary>
        public List<string> CircuitMakeupItemSource
        {
            get
            {
                if (circuitMakeupItemSource == null)
                {
                    circuitMakeupItemSource = GetCircuitMakeupItemSource();
                }
                return circuitMakeupItemSource;
            }
        }
        List<string> GetCircuitMakeupItemSource()
        {
            // An empty selection returns null, so the field stays null and the next read tries to
            // build the list again.
            if (SelectedCircuits.Count == 0) return null;
            // The handle from SuspendFieldSave is disposed when the block ends, so it covers
            // exactly the list and selection computation below.
            using (var uHandler = SuspendFieldSave())
            {
                string sDefault = GetCircuitMakeupDefault();
                List<string> items = new List<string>() { sDefault, sCircuitNumberCustom };

                string selectedItem;
                string text;
                // The first circuit's makeup and text become the reference. The loop compares
                // every circuit, including the first, and any mismatch turns that value into the
                // Varies marker for good.
                selectedItem = GetCircuitMakeup(FirstSelectedPanelListItem, out text);
                foreach (PanelListItem pli in SelectedCircuits)
                {
                    string t;
                    if (GetCircuitMakeup(pli, out t) != selectedItem)
                    {
                        selectedItem = EditMultiUtil.Varies;
                    }
                    if (text != t)
                    {
                        text = EditMultiUtil.Varies;
                    }
                }
                // The Varies entry is added at the front only when the circuits disagree, so the
                // combo has a matching item to display.
                if (selectedItem == EditMultiUtil.Varies) { items.Insert(0, EditMultiUtil.Varies); }
                // Any per-circuit value containing "Default" is replaced by the full label built
                // above, so it matches the first list entry exactly.
                if (selectedItem.Contains("Default")) { selectedItem = sDefault; }
                // The backing fields are assigned directly rather than through the public setters,
                // so building the list does not go through WithUpdates or SaveField.
                circuitMakeupSelectedItem = selectedItem;

                circuitMakeupText = text;

                RaisePropertyChanged("CircuitMakeupSelectedItem");
                RaisePropertyChanged("CircuitMakeupText");

                // The custom text box is enabled only when every circuit shares the custom choice.
                // A default or Varies selection keeps it disabled.
                CircuitMakeupTextIsEnabled = false;

                if (selectedItem == sCircuitNumberCustom)
                {
                    CircuitMakeupTextIsEnabled = true;
                }

                return items;
            }
        }

        private string circuitMakeupText { get; set; }

        public string CircuitMakeupText
        {
            get { return circuitMakeupText; }
            set
            {
                // The value goes through DMUtil.StripNegativeSign before it reaches both the
                // backing field and SaveField, so the displayed text and the saved text are the
                // same string.
                WithUpdates(true, true, true, false, () =>
                {
                    value = DMUtil.StripNegativeSign(value);
                    circuitMakeupText = value;
                    RaisePropertyChanged("CircuitMakeupText");
                    SaveField(CircuitMakeupTextSave, value);
                });
            }
        }

        public string CircuitMakeupSelectedItem
        {
            get { return circuitMakeupSelectedItem; }
            set { SetCircuitMakeupSelectedItem(value); }
        }

        /// <summary>
        /// Choosing the custom entry enables the text box and gives it focus. Any other choice
        /// disables it. Both properties are raised at the end so the bound controls refresh after
        /// the save.
        /// </summary>
        void SetCircuitMakeupSelectedItem(string value)
        {
            WithUpdates(true, true, true, false, () =>
            {
                circuitMakeupSelectedItem = value;
                SaveField(CircuitMakeupSave, value);
                if (value == sCircuitNumberCustom)
                {
                    CircuitMakeupTextIsEnabled = true;
                    CircuitMakeupTextIsFocused = true;
                } else
                {
                    CircuitMakeupTextIsEnabled = false;
                }
                RaisePropertyChanged("CircuitMakeupText");
                RaisePropertyChanged("CircuitMakeupSelectedItem");
            });
        }

        /// <summary>
        /// Registers the circuit's current makeup choice as its initial state, paired with the save
        /// callback. The text from the out parameter is not used here; CircuitMakeupTextInitValue
        /// registers it.
        /// </summary>
        void CircuitMakeupInitValue(PanelListItem pli)
        {
            string makeup = GetCircuitMakeup(pli, out var text);
            InitCircuitState_Add(pli.es, CircuitMakeupSave, makeup);
        }

        void CircuitMakeupSave(PanelListItem pli, string value)
        {
            // Any string containing "Default", such as "Default (Varies)", is stored as -1. Every
            // other string, including the custom label, is stored as 30.
            int iCircuitMakeup = 30;
            if (value.Contains("Default")) { iCircuitMakeup = -1; }
            var devIn = GetCircuitInfo(pli);
            devIn.SetInt(CircuitFields.iCircuitMakeup, iCircuitMakeup);
            devIn.SaveDuringTransaction();
            // Every Save method in this class writes its fields, calls SaveDuringTransaction, then
            // calls RemoveCircuitInfo for the same item, always in that order.
            RemoveCircuitInfo(pli);
        }
        void CircuitMakeupTextInitValue(PanelListItem pli)
        {
            GetCircuitMakeup(pli, out var text);
            InitCircuitState_Add(pli.es, CircuitMakeupTextSave, text);
        }
        void CircuitMakeupTextSave(PanelListItem pli, string value)
        {
            // The text is parsed first as a length in the document's units. If that fails,
            // DMUtil.atof reads it as a plain number. Math.Abs then makes it non-negative, so an
            // input of -10 is stored as 10 in dCircuitMakeup.
            if (!ZallaNix.Utilities.Shared.StringConversions.TryParseLength(doc, value, out double newlength))
            {
                newlength = DMUtil.atof(value);
            }
            newlength = Math.Abs(newlength);
            var devIn = GetCircuitInfo(pli);
            devIn.SetDouble(CircuitFields.dCircuitMakeup, newlength);
            devIn.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion

        #region CircuitMakeupEachDevice
        /// <summary>
        /// Hidden whenever any selected circuit is a space. The other IsVisible properties in this
        /// class use the same rule.
        /// </summary>
        public bool CircuitMakeupEachDeviceIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Maps the stored code to its display string. Spares and any code outside -1, 0 and 1 both
        /// read as "Default".
        /// </summary>
        string GetCircuitMakeupEachDevice(PanelListItem pli)
        {
            if (IsSpare(pli)) return "Default";
            // CircuitMakeupEachDevice
            // -1	         "Default"
            //  0	        "Yes"
            //  1	         "No"
            int iMakeup = GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitMakeupEachDevice);
            switch (iMakeup)
            {
                case -1: return "Default";
                case 0: return "Yes";
                case 1: return "No";
                default: return "Default";
            }
        }


        /// <summary>
        /// Same labelling as GetCircuitMakeupDefault, but reads each panel's
        /// iCircuitMakeupEachDevice instead of iCircuitMakeup.
        /// </summary>
        string GetCircuitMakeupEachDeviceFromPanel()
        {
            string makeup = "";
            foreach (PanelListItem pli in SelectedCircuits)
            {
                if (IsSpare(pli)) continue;
                var panelIn = GetPanelInfo(pli.es.BaseEquipment);
                if (panelIn.GetInt(PanelFields.iCircuitMakeupEachDevice) == -1)
                {
                    if (makeup == "") makeup = sUseProjectOptions;
                    else if (makeup != sUseProjectOptions) makeup = EditMultiUtil.Varies;
                }
                else
                {
                    if (makeup == "") makeup = sUseUpstreamDE;
                    else if (makeup != sUseUpstreamDE) makeup = EditMultiUtil.Varies;
                }
            }
            return "Default (" + makeup + ")";
        }


        public List<string> CircuitMakeupEachDeviceItemSource
        {
            get
            {
                if (circuitMakeupEachDeviceItemSource == null)
                {
                    circuitMakeupEachDeviceItemSource = GetCircuitMakeupEachDeviceItemSource();
                }
                return circuitMakeupEachDeviceItemSource;
            }
        }
        List<string> GetCircuitMakeupEachDeviceItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;
            using (var uHandler = SuspendFieldSave())
            {
                string sDefaultUseProj = GetCircuitMakeupEachDeviceFromPanel();
                List<string> items = new List<string>() { sDefaultUseProj, "Yes", "No" };

                string selectedItem;
                selectedItem = GetCircuitMakeupEachDevice(FirstSelectedPanelListItem);
                // All also re-checks the first circuit. A single differing circuit makes the
                // selection the Varies marker and adds it at the front of the list.
                if (!SelectedCircuits.All(x => GetCircuitMakeupEachDevice(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                // A shared "Default" is swapped for the panel-derived label so it matches the
                // first list entry.
                if (selectedItem.Contains("Default")) { selectedItem = sDefaultUseProj; }
                circuitMakeupEachDeviceSelectedItem = selectedItem;
                RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
                return items;
            }
        }

        public string CircuitMakeupEachDeviceSelectedItem
        {
            get { return circuitMakeupEachDeviceSelectedItem; }
            set { SetCircuitMakeupEachDeviceSelectedItem(value); }
        }

        void SetCircuitMakeupEachDeviceSelectedItem(string value)
        {
            WithUpdates(true, true, true, false, () =>
            {
                circuitMakeupEachDeviceSelectedItem = value;
                SaveField(CircuitMakeupEachDeviceSave, value);
                RaisePropertyChanged("CircuitMakeupEachDeviceSelectedItem");
            });
        }

        void CircuitMakeupEachDeviceInitValue(PanelListItem pli)
        {
            string text = GetCircuitMakeupEachDevice(pli);
            InitCircuitState_Add(pli.es, CircuitMakeupEachDeviceSave, text);
        }

        /// <summary>
        /// "Yes" is stored as 0 and "No" as 1. Any other string, such as the default label, is
        /// stored as -1.
        /// </summary>
        void CircuitMakeupEachDeviceSave(PanelListItem pli, string value)
        {
            int iCircuitMakeupEachDevice = -1;
            if (value == "Yes") { iCircuitMakeupEachDevice = 0; }
            else if (value == "No") { iCircuitMakeupEachDevice = 1; }
            var devIn = GetCircuitInfo(pli);
            devIn.SetInt(CircuitFields.iCircuitMakeupEachDevice, iCircuitMakeupEachDevice);
            devIn.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion

        #region Include Panel Name In Address
        public bool IncludePanelNameInAddressIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Same mapping as makeup-per-device. This read passes -1 as the second argument to GetInt.
        /// </summary>
        string GetIncludePanelNameInAddress(PanelListItem pli)
        {
            if (IsSpare(pli)) return "Default";
            // IncludePanelNameInAddress
            // -1	         "Default"
            //  0	        "Yes"
            //  1	         "No"
            int iMakeup = GetCircuitInfo(pli).GetInt(CircuitFields.iIncludePanelNameInAddress, -1);
            switch (iMakeup)
            {
                case -1: return "Default";
                case 0: return "Yes";
                case 1: return "No";
                default: return "Default";
            }
        }

        /// <summary>
        /// Unlike the makeup defaults, this label always names the upstream source and does not
        /// look at the panels.
        /// </summary>
        string GetIncludePanelNameInAddressDefault()
        {
            return "Default" + " (" + sUseUpstreamDE + ")";
        }

        public List<string> IncludePanelNameInAddressItemSource
        {
            get
            {
                if (includePanelNameInAddressItemSource == null)
                {
                    includePanelNameInAddressItemSource = GetIncludePanelNameInAddressItemSource();
                }
                return includePanelNameInAddressItemSource;
            }
        }
        List<string> GetIncludePanelNameInAddressItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;
            using (var uHandler = SuspendFieldSave())
            {
                string sDefault = GetIncludePanelNameInAddressDefault();
                List<string> items = new List<string>() { sDefault, "Yes", "No" };

                string selectedItem;
                selectedItem = GetIncludePanelNameInAddress(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetIncludePanelNameInAddress(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                if (selectedItem.Contains("Default")) { selectedItem = sDefault; }
                includePanelNameInAddressSelectedItem = selectedItem;
                RaisePropertyChanged("IncludePanelNameInAddressSelectedItem");

                return items;
            }
        }

        public string IncludePanelNameInAddressSelectedItem
        {
            get { return includePanelNameInAddressSelectedItem; }
            set { SetIncludePanelNameInAddressSelectedItem(value); }
        }

        /// <summary>
        /// After the per-circuit save, the addresses of the selected circuits are recalculated so
        /// they reflect the new setting.
        /// </summary>
        void SetIncludePanelNameInAddressSelectedItem(string value)
        {
            WithUpdates(true, true, true, false, () =>
            {
                includePanelNameInAddressSelectedItem = value;
                SaveField(IncludePanelNameInAddressSave, value);
                RecalculateSelectedCircuitAddresses();
                RaisePropertyChanged("IncludePanelNameInAddressSelectedItem");
            });
        }

        /// <summary>
        /// Does nothing while IgnoreSave_UpdatingField is set or when there is no selection. Rows
        /// whose extra data is a spare CircuitRow are skipped; a row with no CircuitRow counts as
        /// not spare. The lifted null check also skips circuits whose es is null, because a null
        /// IsEditable result becomes true, and skips circuits that are not editable.
        /// </summary>
        void RecalculateSelectedCircuitAddresses()
        {
            if (IgnoreSave_UpdatingField) return;
            if (SelectedCircuits == null) return;
            foreach (PanelListItem pli in SelectedCircuits)
            {
                var ro = pli.ExtraDataObject as CircuitRow;
                if (ro?.IsSpare ?? false) continue;
                if (!pli.es?.IsEditable() ?? true) continue;
                Circuit.CircuitAddress.CalculateCircuitAddress(pli.es);
            }
        }

        void IncludePanelNameInAddressInitValue(PanelListItem pli)
        {
            string text = GetIncludePanelNameInAddress(pli);
            InitCircuitState_Add(pli.es, IncludePanelNameInAddressSave, text);
        }

        /// <summary>
        /// Same code mapping as CircuitMakeupEachDeviceSave: "Yes" is 0, "No" is 1, and anything
        /// else is -1.
        /// </summary>
        void IncludePanelNameInAddressSave(PanelListItem pli, string value)
        {
            int iIncludePanelNameInAddress = -1;
            if (value == "Yes") { iIncludePanelNameInAddress = 0; }
            else if (value == "No") { iIncludePanelNameInAddress = 1; }
            var devIn = GetCircuitInfo(pli);
            devIn.SetInt(CircuitFields.iIncludePanelNameInAddress, iIncludePanelNameInAddress);
            devIn.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion

        #region CircuitClass

        public bool CircuitClassIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Code 30 reads as "A" and 31 as "B". The code -1, any other code, and spares all read as
        /// "Default".
        /// </summary>
        string GetCircuitClassFromInfo(PanelListItem pli)
        {
            if (IsSpare(pli)) return "Default";
            int iClass = GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitClass);

            switch (iClass)
            {
                case -1: return "Default";
                case 30:
                    return "A";
                case 31:
                    return "B";
                default: return "Default";
            }
        }

        /// <summary>
        /// Returns the same upstream label whichever circuit is passed.
        /// </summary>
        string GetDefaultCircuitClass(PanelListItem pli)
        {
            return "Default" + " (" + sUseUpstreamDE + ")";
        }


        public List<string> CircuitClassItemSource
        {
            get
            {
                if (circuitClassItemSource == null)
                {
                    circuitClassItemSource = GetCircuitClassItemSource();
                }
                return circuitClassItemSource;
            }
        }
        List<string> GetCircuitClassItemSource()
        {
            if (SelectedCircuits.Count == 0) return null;
            using (var uHandler = SuspendFieldSave())
            {
                string defaultClass = GetDefaultCircuitClass(FirstSelectedPanelListItem);
                // If the per-circuit default labels differ, the default entry becomes "Default ("
                // + Varies marker + ")".
                if (!SelectedCircuits.All(x => GetDefaultCircuitClass(x) == defaultClass))
                {
                    defaultClass = "Default (" + EditMultiUtil.Varies + ")";
                }
                List<string> items = new List<string>() { defaultClass, "A", "B" };

                string selectedItem;
                selectedItem = GetCircuitClassFromInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitClassFromInfo(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, selectedItem);
                }
                if (selectedItem.Contains("Default")) { selectedItem = defaultClass; }
                circuitClassSelectedItem = selectedItem;
                RaisePropertyChanged("CircuitClassSelectedItem");
                // Class changes also notify EolDeviceLabelTextIsVisible and
                // ResistorGraphicsButtonIsVisible, so bindings re-query those flags both here and
                // in the setter.
                RaisePropertyChanged("EolDeviceLabelTextIsVisible");
                RaisePropertyChanged("ResistorGraphicsButtonIsVisible");
                return items;
            }
        }

        public string CircuitClassSelectedItem
        {
            get { return circuitClassSelectedItem; }
            set { SetCircuitClassSelectedItem(value); }
        }

        void SetCircuitClassSelectedItem(string value)
        {
            WithUpdates(true, true, true, true, () =>
            {
                circuitClassSelectedItem = value;
                SaveField(CircuitClassSave, value);
                RaisePropertyChanged("CircuitClassSelectedItem");
                RaisePropertyChanged("EolDeviceLabelTextIsVisible");
                RaisePropertyChanged("ResistorGraphicsButtonIsVisible");
            });
        }

        void CircuitClassInitValue(PanelListItem pli)
        {
            string text = GetCircuitClassFromInfo(pli);
            InitCircuitState_Add(pli.es, CircuitClassSave, text);
        }

        /// <summary>
        /// "A" is stored as 30 and "B" as 31. Any other string, including the default label, is
        /// stored as -1.
        /// </summary>
        void CircuitClassSave(PanelListItem pli, string value)
        {
            int iCircuitClass = -1;
            if (value == "A") iCircuitClass = 30;
            if (value == "B") iCircuitClass = 31;

            var devIn = GetCircuitInfo(pli);
            devIn.SetInt(CircuitFields.iCircuitClass, iCircuitClass);
            devIn.SaveDuringTransaction();
            RemoveCircuitInfo(pli);
        }
        #endregion CircuitClass

        #region CircuitNumbering

        public bool CircuitNumberMethodIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Shown only when there are no spaces and every selected circuit has numbering method 2. A
        /// single automatic circuit hides it.
        /// </summary>
        public bool CircuitNumberTextIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                if (!SelectedCircuits.All(x => GetCircuitInfo(x).GetInt(CircuitFields.iCircuitNumberingMethod) == 2)) return false;
                return true;
            }
        }

        /// <summary>
        /// Only code 2 reads as custom. Every other code, and every spare, reads as automatic.
        /// </summary>
        string GetCircuitNumberMethodFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return sCircuitNumberAutomatic;
            DMElementInfo circIn = GetCircuitInfo(pli);
            int iCircuitNumbering = circIn.GetInt(CircuitFields.iCircuitNumberingMethod);
            if (iCircuitNumbering == 2)
            {
                return sCircuitNumberCustom;
            }
            return sCircuitNumberAutomatic;
        }

        /// <summary>
        /// Spares report an empty number. Other circuits return the stored sCircuitNumber string.
        /// </summary>
        string GetCircuitNumberTextFromCircuit(PanelListItem pli)
        {
            if (IsSpare(pli)) return "";
            DMElementInfo circIn = GetCircuitInfo(pli);
            return circIn.GetString(CircuitFields.sCircuitNumber);
        }

        public List<string> CircuitNumberMethodItemSource
        {
            get
            {
                if (circuitNumberMethodItemSource == null)
                {
                    circuitNumberMethodItemSource = GetCircuitNumberMethodItemSource();
                }
                return circuitNumberMethodItemSource;
            }
        }

        /// <summary>
        /// The text collapses to the Varies marker if the stored numbers differ or if the methods
        /// differ. Two custom circuits numbered "1A" and "1B" give Varies text. Changing the text
        /// also notifies CircuitNumberTextIsVisible.
        /// </summary>
        List<string> GetCircuitNumberMethodItemSource()
        {
            {
                List<string> items = new List<string>() { sCircuitNumberAutomatic,
                                                          sCircuitNumberCustom };

                string selectedItem;
                selectedItem = GetCircuitNumberMethodFromCircuit(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitNumberMethodFromCircuit(x) == selectedItem))
                {
                    selectedItem = EditMultiUtil.Varies;
                    items.Insert(0, EditMultiUtil.Varies);
                }

                string text;
                text = GetCircuitNumberTextFromCircuit(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitNumberTextFromCircuit(x) == text)
                    || (selectedItem == EditMultiUtil.Varies))
                {
                    text = EditMultiUtil.Varies;
                }
                circuitNumberText = text;
                RaisePropertyChanged("CircuitNumberText");
                RaisePropertyChanged("CircuitNumberTextIsVisible");

                circuitNumberMethodSelectedItem = selectedItem;
                RaisePropertyChanged("CircuitNumberMethodSelectedItem");
                return items;
            }
        }

        public string CircuitNumberMethodSelectedItem
        {
            get { return circuitNumberMethodSelectedItem; }
            set { SetCircuitNumberMethodSelectedItem(value); }
        }

        /// <summary>
        /// After saving, AssignCircuitTypeLabelNumbers runs and CircuitsItemsSource is raised, so
        /// the circuit list redraws with the new numbering.
        /// </summary>
        void SetCircuitNumberMethodSelectedItem(string value)
        {
            WithUpdates(false, false, false, false, () =>
            {
                circuitNumberMethodSelectedItem = value;
                SaveField(CircuitNumberMethodSave, value);
                RaisePropertyChanged("CircuitNumberMethodSelectedItem");
                RaisePropertyChanged("CircuitNumberTextIsVisible");
                AssignCircuitTypeLabelNumbers();
                RaisePropertyChanged("CircuitsItemsSource");
            });
        }

        void CircuitNumberMethodInitValue(PanelListItem pli)
        {
            string text = GetCircuitNumberMethodFromCircuit(pli);
            InitCircuitState_Add(pli.es, CircuitNumberMethodSave, text);
        }

        /// <summary>
        /// The custom label is stored as 2 and anything else as -1. The row's IsCustomCircuitNumber
        /// is kept in step, and a row switched to automatic has its CustomCircuitNumber cleared to
        /// null.
        /// </summary>
        void CircuitNumberMethodSave(PanelListItem pli, string value)
        {
            int iCircuitNumbering = -1;
            if (value == sCircuitNumberCustom)
            {
                iCircuitNumbering = 2;
            }
            var devIn = GetCircuitInfo(pli);
            devIn.SetInt(CircuitFields.iCircuitNumberingMethod, iCircuitNumbering);
            devIn.SaveDuringTransaction();

            if (pli.ExtraDataObject is CircuitRow cr)
            {
                cr.IsCustomCircuitNumber = iCircuitNumbering == 2;
                if (!cr.IsCustomCircuitNumber) cr.CustomCircuitNumber = null;
            }

            RemoveCircuitInfo(pli);
        }

        public string CircuitNumberText
        {
            get { return circuitNumberText; }
            set { SetCircuitNumberText(value); }
        }

        /// <summary>
        /// The number is saved for every selected circuit, then labels are reassigned and the
        /// circuit list is refreshed, as the method setter does.
        /// </summary>
        void SetCircuitNumberText(string value)
        {
            WithUpdates(false, false, false, false, () =>
            {
                circuitNumberText = value;
                RaisePropertyChanged("CircuitNumberText");
                SaveField(CircuitNumberTextSave, value);
                AssignCircuitTypeLabelNumbers();
                RaisePropertyChanged("CircuitsItemsSource");
            });
        }

        void CircuitNumberTextInitValue(PanelListItem pli)
        {
            string text = GetCircuitNumberTextFromCircuit(pli);
            InitCircuitState_Add(pli.es, CircuitNumberTextSave, text);
        }

        /// <summary>
        /// The string is stored exactly as entered, with no parsing, and is copied to the row's
        /// CustomCircuitNumber.
        /// </summary>
        void CircuitNumberTextSave(PanelListItem pli, string value)
        {
            var devIn = GetCircuitInfo(pli);
            devIn.SetString(CircuitFields.sCircuitNumber, value);
            devIn.SaveDuringTransaction();

            if (pli.ExtraDataObject is CircuitRow cr)
            {
                cr.CustomCircuitNumber = value;
            }

            RemoveCircuitInfo(pli);
        }
        #endregion CircuitNumbering

        #region CircuitType
        public bool CircuitTypeIsVisible
        {
            get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Code -1 gives the upstream default label. Any other code returns the stored type name
        /// only if it is in CircuitTypeServices.list_of_names; otherwise it also falls back to the
        /// default label.
        /// </summary>
        string GetCircuitTypeFromCircuitInfo(PanelListItem pli)
        {
            DMElementInfo circIn = GetCircuitInfo(pli);
            int iCircuitType = circIn.GetInt(CircuitFields.iCircuitType);
            if (iCircuitType == -1)
            {
                return "Default" + " (" + sUseUpstreamDE + ")";
            }
            else
            {
                string sCircuitType = circIn.GetString(CircuitFields.sCircuitType);
                if (Circuit.CircuitTypeServices.list_of_names.Contains(sCircuitType))
                {
                    return sCircuitType;
                }
                else return "Default (" + sUseUpstreamDE + ")";
            }
        }

        public List<string> CircuitTypeItemSource
        {
            get
            {
                if (circuitTypeItemSource == null)
                {
                    circuitTypeItemSource = GetCircuitTypeItemSource();
                }
                return circuitTypeItemSource;
            }
        }

        /// <summary>
        /// Guards on FirstSelectedPanelListItem rather than on the selection count. The list is the
        /// default label followed by every known type name, with Varies put first when circuits
        /// disagree. No "Default" remapping is needed because GetCircuitTypeFromCircuitInfo already
        /// returns the full label.
        /// </summary>
        List<string> GetCircuitTypeItemSource()
        {
            if (FirstSelectedPanelListItem == null) return null;
            using (var uHandler = SuspendFieldSave())
            {
                string dfltText = "Default" + " (" + sUseUpstreamDE + ")";
                var arCircuitChoice = Circuit.CircuitTypeServices.list_of_names;
                var listCircuitChoice = new System.Collections.Generic.List<string>();
                listCircuitChoice.AddRange(arCircuitChoice);
                listCircuitChoice.Insert(0, dfltText);

                string sCircuitType;
                sCircuitType = GetCircuitTypeFromCircuitInfo(FirstSelectedPanelListItem);
                if (!SelectedCircuits.All(x => GetCircuitTypeFromCircuitInfo(x) == sCircuitType))
                {
                    listCircuitChoice.Insert(0, EditMultiUtil.Varies);
                    sCircuitType = EditMultiUtil.Varies;
                }
                circuitTypeSelectedItem = sCircuitType;
                RaisePropertyChanged("CircuitTypeSelectedItem");

                return listCircuitChoice;
            }
        }


        public string CircuitTypeSelectedItem
        {
            get { return circuitTypeSelectedItem; }
            set { SetCircuitTypeSelectedItem(value); }
        }

        /// <summary>
        /// The order matters: the save runs first, then address recalculation, label renumbering,
        /// the circuit list refresh, and finally renaming of feeder panels in the tree.
        /// </summary>
        void SetCircuitTypeSelectedItem(string value)
        {
            WithUpdates(false, true, true, true, () =>
            {
                circuitTypeSelectedItem = value;
                SaveField(CircuitTypeSave, value);
                RecalculateSelectedCircuitAddresses();
                RaisePropertyChanged("CircuitTypeSelectedItem");
                AssignCircuitTypeLabelNumbers();
                RaisePropertyChanged("CircuitsItemsSource");
                UpdateTreeNamesForFeeders();
            });
        }

        /// <summary>
        /// For each selected circuit that Circuit.IsFeeder reports as feeding a non-null panel,
        /// finds that panel's tree entry by PanelId and renames it with PanelNameForTree. The call
        /// receives the panel's feeders and the circuit's base equipment. The search stops at the
        /// first matching entry.
        /// </summary>
        void UpdateTreeNamesForFeeders()
        {
            if (SelectedCircuits == null) return;
            foreach (PanelListItem item in SelectedCircuits)
            {
                if (item.es == null) continue;
                FamilyInstance feeder;
                if (!Circuit.IsFeeder(item.es, out feeder)) continue;
                if (feeder == null) continue;
                foreach (PanelListItem panitem in TreePanelList)
                {
                    if (panitem.PanelId == feeder.Id)
                    {
                        List<ElectricalSystem> subfdrs = DistributionEquipment.FindFeeders(feeder);
                        FamilyInstance eqbase = item.es.BaseEquipment;
                        panitem.Name = DistributionEquipment.PanelNameForTree(feeder, eqbase, ref subfdrs, true);
                        break;
                    }
                }
            }
        }

        void CircuitTypeInitValue(PanelListItem pli)
        {
            string text = GetCircuitTypeFromCircuitInfo(pli);
            // A stored code of -1 is registered with the full default label, the same string the
            // item source uses.
            if (GetCircuitInfo(pli).GetInt(CircuitFields.iCircuitType) == -1)
            {
                text = "Default" + " (" + sUseUpstreamDE + ")";
            }
            InitCircuitState_Add(pli.es, CircuitTypeSave, text);
        }

        /// <summary>
        /// Nothing is saved when the item or its circuit is null. A name found in list_of_names is
        /// stored as code 2 with that name. Anything else, such as the default label, is stored as
        /// -1 with an empty name.
        /// </summary>
        void CircuitTypeSave(PanelListItem pli, string value)
        {
            if (pli == null || pli.es == null) return;
            var devIn = GetCircuitInfo(pli);
            int iCircuitType = -1;
            string sCircuitType = "";
            if (Circuit.CircuitTypeServices.list_of_names.Contains(value))
            {
                iCircuitType = 2;
                sCircuitType = value;
            }
            devIn.SetInt(CircuitFields.iCircuitType, iCircuitType);
            devIn.SetString(CircuitFields.sCircuitType, sCircuitType);
            devIn.SaveDuringTransaction();

            string label = "";
            // With no explicit type, the label comes from _panelCircuitTypeCache entry for the
            // base equipment's Id. A missing key or a null entry gives an empty label. An explicit
            // type gets its label from GetLabelFromTypeName.
            if (string.IsNullOrEmpty(sCircuitType))
            {
                if (_panelCircuitTypeCache.ContainsKey(pli.es.BaseEquipment.Id))
                {
                    var cache = _panelCircuitTypeCache[pli.es.BaseEquipment.Id];
                    label = cache?.Label ?? "";
                }
            }
            else
            {
                label = Circuit.CircuitTypeServices.GetLabelFromTypeName(sCircuitType);
            }


            if (pli.ExtraDataObject is CircuitRow cr)
            {
                // Spaces and spares show an empty label in their row, even when a label was found.
                bool hideLabel = pli.es.CircuitType == CircuitType.Space || pli.es.CircuitType == CircuitType.Spare;
                cr.CircuitTypeLabel = hideLabel ? "" : label;
            }

            // The parameter is written only for a non-empty label. A circuit reset to default
            // whose panel has no cached label keeps its current parameter value.
            if (!string.IsNullOrEmpty(label))
            {
                DMUtil.SetParam(pli.es, DMP.SYVAREN_Type, label, true);
            }

            RemoveCircuitInfo(pli);
        }
        #endregion

        #region FeederSegments
        /// <summary>
        /// The three feeder segment visibility flags all follow the same rule: hidden whenever any
        /// selected circuit is a space.
        /// </summary>
        public bool FeederSegmentGroupIsVisible { get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }
        public bool FeederSegmentGraphicIsVisible { get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }
        public bool FeederSegmentTypeIsVisible { get
            {
                if (AnySelectedCircuitsAreSpaces) return false;
                return true;
            }
        }

        /// <summary>
        /// Cached lazily like the other item sources, and built by GetFeederSegmentGroupItemSource
        /// on the first read.
        /// </summary>
        public List<string> FeederSegmentGroupItemSource
        {
            get
            {
                if (feederSegmentGroupItemSource == null)
                {
                    feederSegmentGroupItemSource = GetFeederSegmentGroupItemSource();
                }
                return feederSegmentGroupItemSource;
            }
        }
        #endregion
    }
}
