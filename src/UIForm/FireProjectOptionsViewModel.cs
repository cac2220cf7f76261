/*
 * Builds and saves the fire alarm project options for a Revit document. One of three loaders fills
 * an observable list of option rows from the document's stored settings, and OkClick writes each
 * editable row back through InfoDoc, then saves once. A row's Key is also its storage key, and
 * FindOptionRow looks rows up by that key so change handlers can rebuild the rows that depend on
 * them. The riser diagram rows come in cascades of group, graphic and type: a group change refills
 * the graphic list, and a graphic change refills the type list and calls CheckFamilyExists on the
 * chosen file. Each loader needs the feeder and equipment graphics catalogs to load; if either
 * fails it shows a message and leaves the list empty, which ShouldClose reports. A snapshot taken
 * right after loading lets HasChanges detect edits.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static ZallaNix.Circuit;
using static ZallaNix.OneLineDiagram;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm {
    /// <summary>
    /// View model behind the options dialog: it owns the rows, the OK command and the dialog
    /// result, and reads and writes every value through InfoDoc.
    /// </summary>
    public class FireProjectOptionsViewModel : ViewModelBase {
        /// <summary>
        /// Snapshot of each editable row's value as text, taken once loading is finished and keyed
        /// by the row object itself. HasChanges compares current values against it. Header and
        /// subheader rows are left out because they carry no value.
        /// </summary>
        private Dictionary<OptionsRowModel, string> _loadedValues;
        private Document _doc;
        /// <summary>
        /// Cached document info returned by the InfoDoc getter. Every option read in the Create
        /// helpers and every write in the Save helpers goes through this one object, so all rows
        /// share the same store.
        /// </summary>
        private DMElementInfo _infoDoc;
        private ObservableCollection<OptionsRowModel> _optionRows;
        private OptionsRowModel _selectedOptionRow;
        /// <summary>
        /// Backing field for CmdOK, filled on first access.
        /// </summary>
        private ICommand _cmdOK;
        /// <summary>
        /// Backing field for DialogResult. Within this class only OkClick sets it, to true, after a
        /// successful save; until then it is null.
        /// </summary>
        private bool? _dialogResult;
        /// <summary>
        /// Chooses which loader the two-argument constructor runs. General builds the full list,
        /// which already contains the battery and voltage drop sections alongside the general,
        /// riser and circuit rows.
        /// </summary>
        public enum DialogType {
            General,
            Battery,
            VoltageDrop
        }

        /// <summary>
        /// Builds the full list. RememberLoadedValues must run after loading: the riser loaders
        /// assign row values and may trigger change handlers that refill other rows, and taking the
        /// snapshot afterwards makes that settled state the baseline rather than an edit.
        /// </summary>
        public FireProjectOptionsViewModel(Document doc) {
            _doc = doc;
            LoadOptions();
            RememberLoadedValues();
        }

        /// <summary>
        /// Any dialog type other than Battery or VoltageDrop falls through to the full list. The
        /// snapshot is taken in every case, so HasChanges works the same for all three dialogs.
        /// </summary>
        public FireProjectOptionsViewModel(Document doc, DialogType dialogType) {
            _doc = doc;
            if(dialogType == DialogType.Battery) {
                LoadBatteryOptions();
            }
            else if(dialogType == DialogType.VoltageDrop) {
                LoadVoltageDropOptions();
            }
            else {
                LoadOptions();
            }

            RememberLoadedValues();
        }

        /// <summary>
        /// A null OptionRows gives an empty snapshot, so HasChanges then reports false. Values are
        /// stored as text, with a null value recorded as an empty string, so null and empty count
        /// as equal when compared later.
        /// </summary>
        private void RememberLoadedValues() {
            _loadedValues = OptionRows?
                .Where(r => r.RowType != OptionsRowType.Header
                         && r.RowType != OptionsRowType.SubHeader)
                .ToDictionary(r => r, r => r.Value?.ToString() ?? "")
                ?? new Dictionary<OptionsRowModel, string>();
        }

        /// <summary>
        /// Example: a double row loaded with 24 is snapshotted as "24"; if its Value later reads as
        /// "24.5" the texts differ and this is true. Setting it back to something whose text is
        /// "24" makes it false again, because only current text is compared with the snapshot and
        /// not the edit history.
        /// </summary>
        public bool HasChanges =>
            _loadedValues != null
            && _loadedValues.Any(kv =>
                   (kv.Key.Value?.ToString() ?? "") != kv.Value);

        /// <summary>
        /// True when loading produced no rows. That happens when feeder or equipment graphics fail
        /// to load, because each loader creates the empty collection before checking them and adds
        /// nothing afterwards.
        /// </summary>
        public bool ShouldClose =>
            OptionRows == null || OptionRows.Count == 0;

        /// <summary>
        /// Created on first access and then cached. It stays null while _doc is null, and in that
        /// case OkClick returns before writing anything. The Create helpers use it without a null
        /// check, so building rows assumes a document was given.
        /// </summary>
        public DMElementInfo InfoDoc {
            get {
                if(_infoDoc == null && _doc != null) {
                    _infoDoc = ElementInfo.GetDocumentInfo(_doc);
                }
                return _infoDoc;
            }
        }

        /// <summary>
        /// Every set raises a change notification for DialogResult, even when the value is
        /// unchanged, so a bound view sees each assignment.
        /// </summary>
        public bool? DialogResult {
            get { return _dialogResult; }
            set {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }
        /// <summary>
        /// Replaced wholesale by each loader through SetProperty, which notifies the view of the
        /// new collection; rows are then appended one by one.
        /// </summary>
        public ObservableCollection<OptionsRowModel> OptionRows {
            get => _optionRows;
            set => SetProperty(ref _optionRows, value);
        }
        /// <summary>
        /// The row highlighted in the list. A loader may preset it from the registry, and OkClick
        /// reads its key to remember it for the next opening.
        /// </summary>
        public OptionsRowModel SelectedOptionRow {
            get => _selectedOptionRow;
            set => SetProperty(ref _selectedOptionRow, value);
        }

        /// <summary>
        /// The command is built once and reused on later reads. Its parameter is ignored, and
        /// OkClick does all the work.
        /// </summary>
        public ICommand CmdOK {
            get {
                if (_cmdOK == null)
                    _cmdOK = new RelayCommand((object p) => OkClick());
                return _cmdOK;
            }
        }

        /// <summary>
        /// Writes every editable row to InfoDoc in list order, saves InfoDoc once, stores the
        /// selected row's key in the registry for the next opening, and finally sets DialogResult
        /// to true.
        /// </summary>
        private void OkClick() {

            // With no document info or no rows, nothing is written, nothing is saved and
            // DialogResult is left unset.
            if (InfoDoc == null || OptionRows == null || OptionRows.Count == 0) return;

            foreach (OptionsRowModel option in OptionRows) {
                // The row type alone decides how the value is converted and written. Header and
                // SubHeader rows match no case and are skipped.
                switch (option.RowType) {
                    // Plain text, text type and line style rows all store their value as a string
                    // under their key.
                    case OptionsRowType.String:
                    case OptionsRowType.TextType:
                    case OptionsRowType.LineStyle:
                        SaveStringValue(option);
                        break;
                    // Double rows are stored as absolute values, except the building angle, which
                    // keeps its sign. For example, an entry parsed as -15 is stored as 15 for a
                    // column width but as -15 for dBuildingAngle.
                    case OptionsRowType.Double:
                        SaveDoubleValue(option, option.Key != "dBuildingAngle");
                        break;
                    case OptionsRowType.Int:
                        SaveIntValue(option);
                        break;
                    // Both combo kinds store the key that belongs to the displayed choice, not the
                    // displayed text itself.
                    case OptionsRowType.ComboFixed:
                    case OptionsRowType.ComboDynamic:
                        SaveComboBoxValue(option);
                        break;
                    // Yes/No rows are turned into a stored boolean.
                    case OptionsRowType.Bool:
                        SaveBooleanValue(option);
                        break;
                }
            }

            // Called once, after every row has been set on InfoDoc.
            InfoDoc.Save("Project Options");
            // Header rows have no key, so when one is selected the remembered key from an earlier
            // session stays as it was.
            if (SelectedOptionRow != null && !string.IsNullOrEmpty(SelectedOptionRow.Key)) {
                DMUtil.RegPut("lastSelectedOption_Fire", SelectedOptionRow.Key);
            }
            DialogResult = true;
        }

        /// <summary>
        /// A null Value leaves the stored string untouched rather than clearing it. An empty string
        /// is still written.
        /// </summary>
        private void SaveStringValue(OptionsRowModel option) {
            if (option.Value == null) {
                return;
            }
            InfoDoc.SetString(option.Key, option.Value.ToString());
        }

        /// <summary>
        /// bMakeAbs defaults to true, so a caller must pass false to keep a negative sign. The
        /// value is parsed by DMUtil.atof whether or not the sign is dropped.
        /// </summary>
        private void SaveDoubleValue(OptionsRowModel option, bool bMakeAbs = true) {
            if (option.Value == null)
                return;
            InfoDoc.SetDouble(option.Key, bMakeAbs ? Math.Abs(DMUtil.atof(option.Value)) : DMUtil.atof(option.Value));
        }

        /// <summary>
        /// Ints are always stored as absolute values, so an entry parsed as -3 is stored as 3.
        /// </summary>
        private void SaveIntValue(OptionsRowModel option) {
            if (option.Value == null)
                return;
            InfoDoc.SetInt(option.Key, Math.Abs(DMUtil.atoi(option.Value)));
        }

        /// <summary>
        /// Saves the selected value from a ComboBox option based on the type of its key.
        /// </summary>
        /// <param name="option">the selected option object.</param>
        private void SaveComboBoxValue(OptionsRowModel option) {
            if (option == null || option.Value == null) return;

            // Retrieve the key associated with the selected value
            object selectedKey = option.GetSelectedKey();

            // GetSelectedKey maps the displayed Value back to its key. For int-keyed rows the key
            // object is unboxed, so it must hold an int. For example, choosing "Revit calculated
            // length" stores -3 under iCircuitDistanceMethod. A null key, or a key type other than
            // int or string, writes nothing.
            if (selectedKey != null) {
                if (option.ComboKeyType == typeof(int)) {
                    InfoDoc.SetInt(option.Key, (int)selectedKey);
                } else if (option.ComboKeyType == typeof(string)) {
                    InfoDoc.SetString(option.Key, selectedKey.ToString());
                }
            }
        }

        private void SaveComboBoxStringValue(OptionsRowModel option) {
            if (option.Value == null) return;

            if (option.KeyValuePairs != null && option.KeyValuePairs.ContainsValue((string)option.Value)) {
                // Find the key corresponding to the selected value
                string selectedValue = option.Value.ToString();
                string key = (string)option.KeyValuePairs
                    .FirstOrDefault(kvp => kvp.Value == selectedValue).Key;
                InfoDoc.SetString(option.Key, key);
            } else {
                // Fallback: Save the value as-is if no mapping is found
                InfoDoc.SetString(option.Key, option.Value.ToString());
            }
        }

        private void SaveComboBoxIntValue(OptionsRowModel option) {
            if (option.Value == null) return;

            if (option.KeyValuePairs != null && option.KeyValuePairs.ContainsValue((string)option.Value)) {
                // Find the key corresponding to the selected value
                string selectedValue = option.Value.ToString();
                int key = (int)option.KeyValuePairs
                    .FirstOrDefault(kvp => kvp.Value == selectedValue).Key;
                InfoDoc.SetInt(option.Key, key);
            } else {
                // Fallback: Save the value as-is if no mapping is found
                InfoDoc.SetInt(option.Key, Convert.ToInt32(option.Value));
            }
        }

        /// <summary>
        /// Bool rows hold display text, not a bool.
        /// </summary>
        private void SaveBooleanValue(OptionsRowModel option) {
            if (option.Value == null) return;

            string selectedValue = option.Value.ToString();
            // Only the exact texts "Yes" and "No" are written. Any other text, such as "Varies"
            // from BoolOptions, leaves the stored flag as it was.
            if (selectedValue == "Yes") {
                InfoDoc.SetBool(option.Key, true);
            } else if (selectedValue == "No") {
                InfoDoc.SetBool(option.Key, false);
            }
        }
        /// <summary>
        /// Header and subheader rows carry only a label, with no key or value. Saving, the change
        /// snapshot and key lookups all pass over them.
        /// </summary>
        private OptionsRowModel CreateHeader(string label) {
            return new OptionsRowModel { Label = label, RowType = OptionsRowType.Header };
        }

        private static OptionsRowModel CreateSubHeader(string label) {
            return new OptionsRowModel { Label = label, RowType = OptionsRowType.SubHeader };
        }

        /// <summary>
        /// Overload whose fallback is false when nothing is stored under the key.
        /// </summary>
        private OptionsRowModel CreateBoolOption(string key, string label) {
            return CreateBoolOption(key, label, false);
        }

        /// <summary>
        /// Default boolean input row for yes/no options.
        /// </summary>
        private OptionsRowModel CreateBoolOption(string key, string label, bool defaultValue) {
            // Reads the stored flag, or defaultValue when nothing is stored, and presents it as a
            // two-item combo. Its keys and display texts are both "Yes" and "No", so the selection
            // reads the same whether taken as key or as text, which SaveBooleanValue relies on.
            bool boolValue = InfoDoc.GetBool(key, defaultValue);
            var boolMap = new Dictionary<string, string> {
                { "Yes", "Yes" },
                { "No",  "No" }
            };

            return OptionsRowModel.Create(
                key,
                label,
                OptionsRowType.Bool,
                boolMap.Keys.ToList(),
                boolMap.Values.ToList(),
                boolValue ? "Yes" : "No",
                true
            );
        }

        /// <summary>
        /// Default text input row.
        /// </summary>
        private OptionsRowModel CreateTextOption(string key, string label, string defaultValue) {
            // An empty stored string counts as unset and is replaced by the default. A value saved
            // as empty text therefore shows the default again on the next load.
            string value = InfoDoc.GetString(key);
            if (value == "") {
                value = defaultValue;
            }

            return new OptionsRowModel {
                Key = key,
                Label = label,
                RowType = OptionsRowType.String,
                Value = value        // string
            };
        }

        /// <summary>
        /// Returns the names of all text note types in the document, sorted by name. Text type rows
        /// show this as their browse list.
        /// </summary>
        private List<string> GetTextNoteTypeNames() {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .Select(t => t.Name)
                .OrderBy(n => n)
                .ToList();
        }

        /// <summary>
        /// Keeps only graphics styles whose category's parent is the built-in Lines category and
        /// whose style type is Projection, sorted by name. Styles with no category are dropped
        /// before the parent is checked, and a category with no parent fails the comparison.
        /// </summary>
        private List<string> GetLineStyleNames() {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(s => s.GraphicsStyleCategory != null
                         && s.GraphicsStyleCategory.Parent?.Id.GetIntValue() == (int)BuiltInCategory.OST_Lines
                         && s.GraphicsStyleType == GraphicsStyleType.Projection)
                .Select(s => s.Name)
                .OrderBy(n => n)
                .ToList();
        }

        /// <summary>
        /// Shows a modal list picker with a filter over items and returns the chosen item's text,
        /// or null when the dialog does not return true or nothing was chosen. The model is passed
        /// into the view model and read back after the dialog closes; that is how the choice comes
        /// out.
        /// </summary>
        private string ShowBrowseDialog(string windowTitle, string listLabel, List<string> items) {
            SelectFromListModel mod = new SelectFromListModel();
            SelectFromListWithFilterViewModel vm = new SelectFromListWithFilterViewModel(mod);
            vm.TheList = items.Cast<object>().ToList();
            SelectFromListWithFilter win = new SelectFromListWithFilter(windowTitle, listLabel, "FireProjectOptions_Browse", vm);
            bool? dlgResult = win.ShowDialog();
            if (dlgResult == true && mod.Item != null) {
                return mod.Item.ToString();
            }
            return null;
        }

        /// <summary>
        /// Text type rows store the type name as a string, with the same empty-means-default rule
        /// as text rows, and also get a browse command.
        /// </summary>
        private OptionsRowModel CreateTextTypeOption(string key, string label, string defaultValue) {
            string value = InfoDoc.GetString(key);
            if (value == "") value = defaultValue;

            var row = new OptionsRowModel {
                Key = key,
                Label = label,
                RowType = OptionsRowType.TextType,
                Value = value
            };
            // The type list is gathered each time the button runs, so it includes types added to
            // the document after the dialog opened.
            row.BrowseCommand = new RelayCommand(_ => {
                var items = GetTextNoteTypeNames();
                // With no text types in the document a message is shown instead of an empty
                // picker, and the row is left unchanged.
                if (items.Count == 0) {
                    DMUtil.MessageBox("No text types found in the current project.");
                    return;
                }
                string picked = ShowBrowseDialog("Select Text Type", "Text Types", items);
                // A cancelled pick leaves the row's current value in place.
                if (picked != null) row.Value = picked;
            });
            return row;
        }

        /// <summary>
        /// Same pattern as text type rows but listing line styles; OkClick saves it as a string.
        /// </summary>
        private OptionsRowModel CreateLineStyleOption(string key, string label, string defaultValue) {
            string value = InfoDoc.GetString(key);
            if (value == "") value = defaultValue;

            var row = new OptionsRowModel {
                Key = key,
                Label = label,
                RowType = OptionsRowType.LineStyle,
                Value = value
            };
            // As with text types, line styles are collected on each click.
            row.BrowseCommand = new RelayCommand(_ => {
                var items = GetLineStyleNames();
                if (items.Count == 0) {
                    DMUtil.MessageBox("No line styles found in the current project.");
                    return;
                }
                string picked = ShowBrowseDialog("Select Line Style", "Line Styles", items);
                if (picked != null) row.Value = picked;
            });
            return row;
        }

        /// <summary>
        /// Default double input row for values with no list
        /// </summary>
        private OptionsRowModel CreateDoubleOption(string key, string label, double defaultValue = 0) {
            // As with text rows, a stored 0 counts as unset when a nonzero default is given, so
            // dSystemVoltage stored as 0 reloads as 24. With the default of 0, the stored value is
            // shown as read, including 0.
            double value = InfoDoc.GetDouble(key);
            if (defaultValue != 0 && value == 0) {
                value = defaultValue;
            }

            return new OptionsRowModel {
                Key = key,
                Label = label,
                RowType = OptionsRowType.Double,
                Value = value           // double
            };
        }

        private OptionsRowModel CreateIntOption(string key, string label, int defaultValue = 0) {
            int value = InfoDoc.GetInt(key);
            if (defaultValue != 0 && value == 0) {
                value = defaultValue;
            }

            return new OptionsRowModel {
                Key = key,
                Label = label,
                RowType = OptionsRowType.Int,
                Value = value           // int
            };
        }

        /// <summary>
        /// Default combobox.
        /// </summary>
        private OptionsRowModel CreatePulldownOption(string key, string label, List<string> values, object overrideValue = null) {
            // Keys and display texts are the same list, so the stored string is exactly the text
            // shown.
            return CreatePulldownOption<string>(key, label, values, values, overrideValue);
        }

        private OptionsRowModel CreatePulldownOption<T>(string key, string label, List<string> values,
                                                        List<T> keys, object storedKeyOverride = null) {
            // Picks the initial stored key. storedKeyOverride wins when given; otherwise int-keyed
            // lists read the key with GetInt and every other key type reads it with GetString.
            object storedValue;
            if (storedKeyOverride != null) storedValue = storedKeyOverride;
            else if (typeof(T) == typeof(int)) storedValue = InfoDoc.GetInt(key);
            else storedValue = InfoDoc.GetString(key);

            // The row is always of type ComboFixed, so OkClick saves it through SaveComboBoxValue
            // using the key type given here.
            return OptionsRowModel.Create(key, label, OptionsRowType.ComboFixed, keys, values, storedValue, true);
        }

        /// <summary>
        /// Returns ["Yes", "No"], or ["Varies", "Yes", "No"] when varies is true, with "Varies"
        /// first.
        /// </summary>
        public static List<string> BoolOptions(bool varies) {
            List<string> res = new List<string> { "Yes", "No" };
            if(varies) res.Insert(0, "Varies");
            return res;
        }

        // ------------------------------------
        // OPTIONS
        // ------------------------------------

        private void LoadVoltageDropOptions() {
            // Starts from an empty collection so that a failed graphics load still leaves a
            // non-null, empty list for ShouldClose.
            OptionRows = new ObservableCollection<OptionsRowModel>();

            // Feeder graphics load first and equipment graphics second; the rows are built only
            // when both succeed, and each failure shows its own message.
            if(!FeederGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load circuit graphics. Please check your installation."); }
            else if(!EquipmentGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load device graphics. Please check your installation."); }
            else {
                // CircuitTypeServices is loaded here as in the other loaders, before any rows are
                // built.
                CircuitTypeServices.Load(_doc);

                OptionRows.Add(CreateHeader("Voltage Drop Calculations"));

                OptionRows.Add(CreateSubHeader("Calculation Values"));
                // A stored 0 is replaced by 20.4 when shown, under the rule in CreateDoubleOption.
                OptionRows.Add(CreateDoubleOption("dCircuitStartingVoltage", "Starting circuit voltage:", 20.4)); // by default, use 20.4 starting for 24v operating
                OptionRows.Add(CreateDoubleOption("dCircuitMinVoltage", "Minimum circuit voltage:", 16));
                // The stored value is the key, not the list position: Point-to-point stores 0 and
                // End-of-line stores 1.
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropCalculationMethod", "Calculation method:",
 
                    values: new List<string> {
                        "Point-to-point", 
                        "End-of-line"
                    },
                                                      keys: new List<int> {
                        0, 1
                    }));
                // Stores 0 for Voltage, 1 for Percentage and 2 for both.
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropOutput", "Voltage drop output:", values: new List<string> {
                        "Voltage", 
                        "Percentage", 
                        "Voltage / Percentage"
                    }, 
                                                      keys: new List<int> {
                        0, 1, 2
                    }));
                
                OptionRows.Add(CreateSubHeader("Schedule Settings"));
                // Stores 0 for Amp and 1 for Milliamp.
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropUnit", "Load unit:", values: new List<string> {
                        "Amp", 
                        "Milliamp",
                    }, 
                                                      keys: new List<int> {
                        0, 1,
                    }));
                // The title and subtitle defaults apply only while the stored text is empty.
                OptionRows.Add(CreateTextOption("sVoltageDropTitle", "Default title:", "Fire Alarm Voltage Drop Calculation"));
                OptionRows.Add(CreateTextOption("sVoltageDropSubtitle", "Default subtitle:", "Panel {PANEL}"));
                // Text type defaults are names looked up as stored strings; the browse button can
                // replace them with any text type found in the document.
                OptionRows.Add(CreateTextTypeOption("sVoltageDropTitleTextType", "Title text type:", "SYVAREN 3/16\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropSubtitleTextType", "Subtitle text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropColumnHeaderTextType", "Column header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropSectionHeaderTextType", "Section header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropDataTextType", "Data text type:", "SYVAREN 3/32\""));
                // Line style rows store the chosen style name; the defaults are used while nothing
                // is stored.
                OptionRows.Add(CreateLineStyleOption("sVoltageDropBorderLineStyle", "Border line style:", "SYVAREN Schedule Border"));
                OptionRows.Add(CreateLineStyleOption("sVoltageDropCellLineStyle", "Cell line style:", "SYVAREN Schedule Cell"));
                // Column widths are doubles saved as absolute values, with a stored 0 replaced by
                // the default shown.
                OptionRows.Add(CreateDoubleOption("dVoltageDropCircuitColumnWidth", "Circuit column width:", 4));
                OptionRows.Add(CreateDoubleOption("dVoltageDropLengthColumnWidth", "Length column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropLoadColumnWidth", "Load column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropWireSizeColumnWidth", "Wire size column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropResistanceColumnWidth", "Resistance column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropVoltageDropColumnWidth", "Voltage drop column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropVoltageColumnWidth", "Voltage column width:", 1.5));

                // Restores the row that was selected the last time OK was pressed. The registry
                // key is shared by all three dialog types, so a key chosen in one dialog is
                // restored in another only when that list has a row with the same key; otherwise
                // nothing is selected.
                string lastSelectedKey = DMUtil.RegGetStr("lastSelectedOption_Fire");
                if (!string.IsNullOrEmpty(lastSelectedKey)) {
                    var selectedOption = OptionRows.FirstOrDefault(x => x.Key == lastSelectedKey);
                    if (selectedOption != null && !string.IsNullOrEmpty(selectedOption.Key)) {
                        SelectedOptionRow = selectedOption;
                    }
                }
            }
        }

        /// <summary>
        /// Battery-only list. It has the same structure and keys as the battery section of
        /// LoadOptions, so values set here and in the full dialog are the same stored settings.
        /// </summary>
        private void LoadBatteryOptions() {
            OptionRows = new ObservableCollection<OptionsRowModel>();

            if(!FeederGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load circuit graphics. Please check your installation."); }
            else if(!EquipmentGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load device graphics. Please check your installation."); }
            else {
                CircuitTypeServices.Load(_doc);

                OptionRows.Add(CreateHeader("Battery Calculations"));

                OptionRows.Add(CreateSubHeader("Calculation Values"));
                // A default of 0 means no substitution, so whatever is stored, including 0, is
                // shown. The same holds for the alarm time below.
                OptionRows.Add(CreateDoubleOption("dStandbyTime", "Standby time (h):", 0));
                OptionRows.Add(CreateDoubleOption("dAlarmTime", "Alarm time (m):", 0));
                // A stored 0 is shown as 1.25.
                OptionRows.Add(CreateDoubleOption("dBatterySafetyFactor", "Safety factor multiplier:", 1.25));

                OptionRows.Add(CreateSubHeader("Schedule Settings"));
                // Stores 0 for Amp and 1 for Milliamp, as the voltage drop load unit does.
                OptionRows.Add(CreatePulldownOption<int>("iBatteryUnit", "Load unit:", values: new List<string> {
                        "Amp", 
                        "Milliamp",
                    }, 
                                                          keys: new List<int> {
                        0, 1,
                    }));
                OptionRows.Add(CreateTextOption("sBatteryTitle", "Default title:", "Fire Alarm Battery Calculation"));
                OptionRows.Add(CreateTextOption("sBatterySubtitle", "Default subtitle:", "Panel {PANEL}"));
                OptionRows.Add(CreateTextTypeOption("sBatteryTitleTextType", "Title text type:", "SYVAREN 3/16\""));
                OptionRows.Add(CreateTextTypeOption("sBatterySubtitleTextType", "Subtitle text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatteryColumnHeaderTextType", "Column header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatterySectionHeaderTextType", "Section header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatteryDataTextType", "Data text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateLineStyleOption("sBatteryBorderLineStyle", "Border line style:", "SYVAREN Schedule Border"));
                OptionRows.Add(CreateLineStyleOption("sBatteryCellLineStyle", "Cell line style:", "SYVAREN Schedule Cell"));
                OptionRows.Add(CreateDoubleOption("dBatteryDescriptionColumnWidth", "Description column width:", 4));
                OptionRows.Add(CreateDoubleOption("dBatteryQuantityColumnWidth", "Quantity column width:", 1));
                OptionRows.Add(CreateDoubleOption("dBatteryLoadColumnWidth", "Load column width:", 2));

                // Same selection restore as in the other loaders, using the shared registry key.
                string lastSelectedKey = DMUtil.RegGetStr("lastSelectedOption_Fire");
                if (!string.IsNullOrEmpty(lastSelectedKey)) {
                    var selectedOption = OptionRows.FirstOrDefault(x => x.Key == lastSelectedKey);
                    if (selectedOption != null && !string.IsNullOrEmpty(selectedOption.Key)) {
                        SelectedOptionRow = selectedOption;
                    }
                }
            }
        }

        /// <summary>
        /// Ensure the families are in the current document because they contain data
        /// NEED to do this here because the panel options are in a global document
        /// </summary>
        public void CheckIfRiserGraphicExists() {
            // The stored values under these five keys are the family names for the circuit
            // segment, panel, device and both end-of-line graphics.
            List<string> keys = new List<string> {
                "OLD_feeder_default_Fire",
                "Generate_Riser_defaultPanel0Graphic_Fire",
                "Generate_Riser_defaultBranchCircuitGraphic_Fire",
                "Generate_Riser_defaultEndOfLineGraphicClassA",
                "Generate_Riser_defaultEndOfLineGraphicClassB"
            };

            List<string> families = new List<string>();
            // Each key's stored string is added as read, without filtering, so all five are passed
            // on together.
            foreach(string key in keys) {
                families.Add(InfoDoc.GetString(key));
            }

            // One CheckFamilyExists call covers all the names collected above.
            CheckFamilyExistsClass.CheckFamilyExists(_doc, families, CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        /// <summary>
        /// Builds the full list: general, riser diagram, circuits, battery and voltage drop
        /// sections, in that order. The battery and voltage drop rows use the same keys and
        /// defaults as the two dedicated loaders.
        /// </summary>
        private void LoadOptions() {
            OptionRows = new ObservableCollection<OptionsRowModel>();

            if(!FeederGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load circuit graphics. Please check your installation."); }
            else if(!EquipmentGraphics.Load(_doc)) { DMUtil.MessageBox("Failed to load device graphics. Please check your installation."); }
            else {
                // Loaded before the rows because the default circuit type row lists
                // CircuitTypeServices.list_of_names.
                CircuitTypeServices.Load(_doc);

                OptionRows.Add(CreateHeader("General"));
                // Shown as 24 while the stored value is 0.
                OptionRows.Add(CreateDoubleOption("dSystemVoltage", "System voltage:", 24));
                OptionRows.Add(CreateBoolOption("bUppercaseParameter_Fire", "Output shared parameter values as uppercase:")); // style param value output
                // The separator defaults come from Options using the same document info, so an
                // empty stored separator shows whatever Options reports.
                OptionRows.Add(CreateTextOption("Panel_Circuit_Separator", "Panel-circuit address separator:", Options.GetPanelCircuitSeparator(InfoDoc)));
                OptionRows.Add(CreateTextOption("Circuit_Device_Separator", "Circuit-device address separator:", Options.GetCircuitDeviceSeparator(InfoDoc)));
                OptionRows.Add(CreateBoolOption("bIncludePanelNameInAddress", "Include panel name in device address:", true));

                OptionRows.Add(CreateHeader("Riser Diagram"));
                OptionRows.Add(CreateSubHeader("General"));
                // These three doubles have no default, so the stored value is shown as read,
                // including 0.
                OptionRows.Add(CreateDoubleOption("OLD_feeder_offset_Fire", "Wire offset multiplier:"));
                OptionRows.Add(CreateDoubleOption("OLD_device_spacing_Fire", "Horizontal device spacing:"));
                OptionRows.Add(CreateDoubleOption("OLD_circuit_vertical_spacing_Fire", "Vertical circuit spacing:"));
                // Keys equal the listed drafting view names, so the stored value is the view name
                // shown.
                OptionRows.Add(CreatePulldownOption("OLD_drafting_view_Fire", "Default drafting view:", OneLineDiagram.DraftingViewsWithPrompt(_doc)));

                OptionRows.Add(CreateSubHeader("Panels"));
                // Each riser helper appends a group row, a graphic row and a type row in that
                // order. The change handlers find these rows by key, so the keys must match
                // between loaders and handlers.
                LoadRiserDiagram_Panel();

                OptionRows.Add(CreateSubHeader("Circuits"));
                LoadRiserDiagram_Circuits();

                OptionRows.Add(CreateSubHeader("Devices"));
                LoadRiserDiagram_Devices();

                OptionRows.Add(CreateSubHeader("End of Line"));
                // Class A rows come before class B under the same subheader; each pair keeps its
                // own keys and handlers.
                LoadRiserDiagram_EOLClassA();
                LoadRiserDiagram_EOLClassB();


                OptionRows.Add(CreateHeader("Circuits"));
                OptionRows.Add(CreateSubHeader("General"));
                // The stored string is the circuit type name itself, because keys equal values
                // here.
                OptionRows.Add(CreatePulldownOption("sCircuitType", "Default circuit type:", CircuitTypeServices.list_of_names));
                OptionRows.Add(CreatePulldownOption<int>("iCircuitClass", "Default circuit class:",
                    values: new List<string> {
                        "A", "B"
                    },
                                                      keys: new List<int> {
                        0, 1
                    }));

                OptionRows.Add(CreateSubHeader("Lengths"));
                // The keys are not consecutive: Straight line stores 0, Right angles stores 1 and
                // Revit calculated length stores -3.
                OptionRows.Add(CreatePulldownOption<int>("iCircuitDistanceMethod", "Circuit length calculation method:",
                                                      values: new List<string> {
                                                          "Straight line", 
                                                          "Right angles",
                                                          "Revit calculated length"
                                                      },
                                                      keys: new List<int> { 
                                                        0, 
                                                        1, 
                                                        -3 
                                                      }
                                                      ));
                // The building angle is the one double whose sign OkClick keeps.
                OptionRows.Add(CreateDoubleOption("dBuildingAngle", "Building angle:", 0));

                // The label of the make-up length row shows the abbreviation of the document's
                // current length display unit, taken from its length format options.
                Autodesk.Revit.DB.FormatOptions lengthFormatOptions = _doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
                ZallaNix.Utilities.Units.DMUnitType dmUnitType = ZallaNix.Utilities.Units.DmUnitUtils.ForgeTypeIdToDmUnitType(lengthFormatOptions.GetUnitTypeId());
                OptionRows.Add(CreateDoubleOption("dCircuitMakeupLength", $"Circuit make-up length ({ZallaNix.Utilities.Units.DmUnitUtils.GetAbbreviation(dmUnitType)}):", 0));
                // Defaults to "No" when nothing is stored.
                OptionRows.Add(CreateBoolOption("bCircuitMakeupEachDevice", "Add circuit make-up length for each device:"));

                OptionRows.Add(CreateHeader("Battery Calculations"));

                OptionRows.Add(CreateSubHeader("Calculation Values"));
                OptionRows.Add(CreateDoubleOption("dStandbyTime", "Standby time (h):", 0));
                OptionRows.Add(CreateDoubleOption("dAlarmTime", "Alarm time (m):", 0));
                OptionRows.Add(CreateDoubleOption("dBatterySafetyFactor", "Safety factor multiplier:", 1.25));

                OptionRows.Add(CreateSubHeader("Schedule Settings"));
                OptionRows.Add(CreatePulldownOption<int>("iBatteryUnit", "Load unit:", values: new List<string> {
                        "Amp", 
                        "Milliamp",
                    }, 
                                                          keys: new List<int> {
                        0, 1,
                    }));
                OptionRows.Add(CreateTextOption("sBatteryTitle", "Default title:", "Fire Alarm Battery Calculation"));
                OptionRows.Add(CreateTextOption("sBatterySubtitle", "Default subtitle:", "Panel {PANEL}"));
                OptionRows.Add(CreateTextTypeOption("sBatteryTitleTextType", "Title text type:", "SYVAREN 3/16\""));
                OptionRows.Add(CreateTextTypeOption("sBatterySubtitleTextType", "Subtitle text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatteryColumnHeaderTextType", "Column header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatterySectionHeaderTextType", "Section header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sBatteryDataTextType", "Data text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateLineStyleOption("sBatteryBorderLineStyle", "Border line style:", "SYVAREN Schedule Border"));
                OptionRows.Add(CreateLineStyleOption("sBatteryCellLineStyle", "Cell line style:", "SYVAREN Schedule Cell"));
                OptionRows.Add(CreateDoubleOption("dBatteryDescriptionColumnWidth", "Description column width:", 4));
                OptionRows.Add(CreateDoubleOption("dBatteryQuantityColumnWidth", "Quantity column width:", 1));
                OptionRows.Add(CreateDoubleOption("dBatteryLoadColumnWidth", "Load column width:", 2));

                OptionRows.Add(CreateHeader("Voltage Drop Calculations"));

                OptionRows.Add(CreateSubHeader("Calculation Values"));
                OptionRows.Add(CreateDoubleOption("dCircuitStartingVoltage", "Starting circuit voltage:", 20.4)); // by default, use 20.4 starting for 24v operating
                OptionRows.Add(CreateDoubleOption("dCircuitMinVoltage", "Minimum circuit voltage:", 16));
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropCalculationMethod", "Calculation method:",
 
                    values: new List<string> {
                        "Point-to-point", 
                        "End-of-line"
                    },
                                                      keys: new List<int> {
                        0, 1
                    }));
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropOutput", "Voltage drop output:", values: new List<string> {
                        "Voltage", 
                        "Percentage", 
                        "Voltage / Percentage"
                    }, 
                                                      keys: new List<int> {
                        0, 1, 2
                    }));
                
                OptionRows.Add(CreateSubHeader("Schedule Settings"));
                OptionRows.Add(CreatePulldownOption<int>("iVoltageDropUnit", "Load unit:", values: new List<string> {
                        "Amp", 
                        "Milliamp",
                    }, 
                                                      keys: new List<int> {
                        0, 1,
                    }));
                OptionRows.Add(CreateTextOption("sVoltageDropTitle", "Default title:", "Fire Alarm Voltage Drop Calculation"));
                OptionRows.Add(CreateTextOption("sVoltageDropSubtitle", "Default subtitle:", "Panel {PANEL}"));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropTitleTextType", "Title text type:", "SYVAREN 3/16\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropSubtitleTextType", "Subtitle text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropColumnHeaderTextType", "Column header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropSectionHeaderTextType", "Section header text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateTextTypeOption("sVoltageDropDataTextType", "Data text type:", "SYVAREN 3/32\""));
                OptionRows.Add(CreateLineStyleOption("sVoltageDropBorderLineStyle", "Border line style:", "SYVAREN Schedule Border"));
                OptionRows.Add(CreateLineStyleOption("sVoltageDropCellLineStyle", "Cell line style:", "SYVAREN Schedule Cell"));
                OptionRows.Add(CreateDoubleOption("dVoltageDropCircuitColumnWidth", "Circuit column width:", 4));
                OptionRows.Add(CreateDoubleOption("dVoltageDropLengthColumnWidth", "Length column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropLoadColumnWidth", "Load column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropWireSizeColumnWidth", "Wire size column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropResistanceColumnWidth", "Resistance column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropVoltageDropColumnWidth", "Voltage drop column width:", 1.5));
                OptionRows.Add(CreateDoubleOption("dVoltageDropVoltageColumnWidth", "Voltage column width:", 1.5));

                // Same registry-based selection restore as in the dedicated loaders.
                string lastSelectedKey = DMUtil.RegGetStr("lastSelectedOption_Fire");
                if (!string.IsNullOrEmpty(lastSelectedKey)) {
                    var selectedOption = OptionRows.FirstOrDefault(x => x.Key == lastSelectedKey);
                    if (selectedOption != null && !string.IsNullOrEmpty(selectedOption.Key)) {
                        SelectedOptionRow = selectedOption;
                    }
                }
            }
        }

        /// <summary>
        /// Class B end-of-line cascade. A stored graphic that belongs to no end-of-line group goes
        /// to the unknown block; an empty stored graphic gives disabled "None" rows; otherwise the
        /// rows list the stored graphic's group.
        /// </summary>
        private void LoadRiserDiagram_EOLClassB() {
            string key = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassB");
            EquipmentGraphics.Group group = EquipmentGraphics.GetGroupFromGraphic(EquipmentGraphics.Group.GroupType.ENDOFLINE, key);
            if(group == null && !string.IsNullOrEmpty(key)) {
                LoadRiserDiagram_EOLClassB_UnknownBlock();
                return;
            }

            // Add group WPF picker
            List<string> groups = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.ENDOFLINE);
            // "None" is put first so that an empty stored graphic can be shown and chosen.
            groups.Insert(0, "None");
            var row = CreatePulldownOption("Riser_EndOfLineClassB_Group_Row", "Default class B end of line graphic group:", groups);
            // Choosing a group refills the graphic and type rows through
            // OnClassBEOLGroupGraphicChanged.
            row.OnValueChanged = changedRow => {
                OnClassBEOLGroupGraphicChanged(changedRow);
            };

            OptionRows.Add(row);

            // Add graphic and type
            List<string> values = null;
            List<string> keys = null;
            // isNone is true when no graphic is stored. The graphic row then offers one item,
            // shown as "None" with an empty key, so saving writes an empty string. Both the
            // graphic and type rows are disabled.
            bool isNone = (string.IsNullOrEmpty(key) && groups[0] == "None");
            if(isNone) {
                values = new List<string> {
                    "None"
                };
                keys = new List<string> {
                    ""
                };
                // The graphic row does not exist yet at this point, so FindOptionRow cannot reach
                // it while the group row's value is set.
                row.Value = "None";
            }
            else {
                // Labels are shown and family names are the keys, both taken from the stored
                // graphic's group.
                values = EquipmentGraphics.OneLineList_fromGroup_label(group);
                keys = EquipmentGraphics.OneLineList_fromGroup_family(group);
                row.Value = group.Name;
            }

            var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultEndOfLineGraphicClassB", "Default class B end of line graphic name:", values: values,
                                                          keys: keys);
            rowGraphic.IsEnabled = !isNone;
            rowGraphic.OnValueChanged = (changedRow) => {
                OnClassBEOLGraphicChanged(changedRow);
            };
            OptionRows.Add(rowGraphic);

            // The type list comes from the stored graphic family, not from the graphic row's
            // current selection.
            string family = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassB");
            var types = EquipmentGraphics.TypeList(family, _doc);
            if(isNone) types = new List<string> {
                    "None"
                };
            // Keys equal the type names, so the stored type is the name shown.
            var rowType = CreatePulldownOption("Generate_Riser_defaultEndOfLineTypeClassB", "Default class B end of line graphic type:", types);
            rowType.IsEnabled = !isNone;
            OptionRows.Add(rowType);
        }

        /// <summary>
        /// Used when a class B graphic is stored but belongs to no known end-of-line group.
        /// "Custom" is appended to the group list and selected, and the graphic and type rows each
        /// offer only the stored name, so that name stays visible until the user picks a known
        /// group.
        /// </summary>
        private void LoadRiserDiagram_EOLClassB_UnknownBlock() {
            string key = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassB");
            List<string> unknown = new List<string> { key };

            // GROUP
            List<string> groups = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.ENDOFLINE);
            groups.Insert(0, "None");
            groups.Add("Custom");
            var row = CreatePulldownOption("Riser_EndOfLineClassB_Group_Row", "Default class B end of line graphic group:", groups);
            row.OnValueChanged = changedRow => {
                OnClassBEOLGroupGraphicChanged(changedRow);
            };
            // "Custom" is set as the group row's value after the list is built, because the stored
            // group key may not be that text.
            row.Value = "Custom";
            OptionRows.Add(row);

            // GRAPHIC 
            var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultEndOfLineGraphicClassB", "Default class B end of line graphic name:", keys: unknown, values: unknown);
            OptionRows.Add(rowGraphic);
            rowGraphic.Value = key;

            // TYPE
            var rowType = CreatePulldownOption("Generate_Riser_defaultEndOfLineTypeClassB", "Default class B end of line graphic type:", unknown);
            rowType.Value = key;
            OptionRows.Add(rowType);
        }

        /// <summary>
        /// Class A counterpart of the class B loader, with the same None, known-group and unknown
        /// paths but class A keys and handlers.
        /// </summary>
        private void LoadRiserDiagram_EOLClassA() {
            string key = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassA");
            EquipmentGraphics.Group group = EquipmentGraphics.GetGroupFromGraphic(EquipmentGraphics.Group.GroupType.ENDOFLINE, key);
            if(group == null && !string.IsNullOrEmpty(key)) {
                LoadRiserDiagram_EOLClassA_UnknownBlock();
                return;
            }

            // Add group WPF picker
            List<string> groups = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.ENDOFLINE);
            groups.Insert(0, "None");
            var row = CreatePulldownOption("Riser_EndOfLineClassA_Group_Row", "Default class A end of line graphic group:", groups);
            row.OnValueChanged = changedRow => {
                OnClassAEOLGroupGraphicChanged(changedRow);
            };
            OptionRows.Add(row);

            // Add graphic and type
            List<string> values = null;
            List<string> keys = null;
            // When no class A graphic is stored, the graphic and type rows are built disabled with
            // a single "None" entry.
            bool isNone = (string.IsNullOrEmpty(key) && groups[0] == "None");
            if(isNone) {
                values = new List<string> {
                    "None"
                };
                keys = new List<string> {
                    ""
                };
                row.Value = "None";
            }
            else {
                values = EquipmentGraphics.OneLineList_fromGroup_label(group);
                keys = EquipmentGraphics.OneLineList_fromGroup_family(group);
                row.Value = group.Name;
            }

            var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultEndOfLineGraphicClassA", "Default class A end of line graphic name:", values: values,
                                                          keys: keys);
            rowGraphic.IsEnabled = !isNone;
            rowGraphic.OnValueChanged = (changedRow) => {
                OnClassAEOLGraphicChanged(changedRow);
            };
            OptionRows.Add(rowGraphic);

            // As for class B, types are listed from the stored family.
            string family = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassA");
            var types = EquipmentGraphics.TypeList(family, _doc);
            if(isNone) types = new List<string> {
                    "None"
                };
            var rowType = CreatePulldownOption("Generate_Riser_defaultEndOfLineTypeClassA", "Default class A end of line graphic type:", types);
            rowType.IsEnabled = !isNone;
            OptionRows.Add(rowType);
        }

        /// <summary>
        /// Class A version of the unknown block: "Custom" is selected and only the stored graphic
        /// name is offered for graphic and type.
        /// </summary>
        private void LoadRiserDiagram_EOLClassA_UnknownBlock() {
            string key = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassA");
            List<string> unknown = new List<string> { key };

            // GROUP
            List<string> groups = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.ENDOFLINE);
            groups.Insert(0, "None");
            groups.Add("Custom");
            var row = CreatePulldownOption("Riser_EndOfLineClassA_Group_Row", "Default class A end of line graphic group:", groups);
            row.OnValueChanged = changedRow => {
                OnClassAEOLGroupGraphicChanged(changedRow);
            };
            row.Value = "Custom";
            OptionRows.Add(row);

            // GRAPHIC 
            var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultEndOfLineGraphicClassA", "Default class A end of line graphic name:", keys: unknown, values: unknown);
            OptionRows.Add(rowGraphic);
            rowGraphic.Value = key;

            // TYPE
            var rowType = CreatePulldownOption("Generate_Riser_defaultEndOfLineTypeClassA", "Default class A end of line graphic type:", unknown);
            rowType.Value = key;
            OptionRows.Add(rowType);
        }

        /// <summary>
        /// Device cascade. Unlike the end-of-line loaders, a graphic found in no group, including
        /// an empty one, goes to the unknown block, and the group list has no "None" entry.
        /// </summary>
        private void LoadRiserDiagram_Devices() {
            string key = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");
            EquipmentGraphics.Group group = EquipmentGraphics.GetGroupFromGraphic(key);
            if(group == null) {
                LoadRiserDiagram_Devices_UnknownBlock();
                return;
            }

            // Files from group list
            var row = CreatePulldownOption("Riser_Device_Group_Row", "Default device graphic group:", EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.DEVICE));
            row.OnValueChanged = changedRow => {
                OnDeviceGroupGraphicChanged(changedRow);
            };
            OptionRows.Add(row);
            // The graphic row has not been added yet when the group is selected here, so
            // FindOptionRow cannot reach it at this point.
            row.Value = group.Name;

            List<string> groupList = EquipmentGraphics.OneLineList_fromGroup_label(group);
            List<string> groupListKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);

            // Graphic from group list
            var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultBranchCircuitGraphic_Fire", "Default device graphic name:", keys: groupListKeys, values: groupList);
            rowGraphic.OnValueChanged = (changedRow) => {
                OnDeviceGraphicChanged(changedRow);
            };
            OptionRows.Add(rowGraphic);

            // Types come from the stored device family, not from the row's current selection.
            string family = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");
            var types = EquipmentGraphics.TypeList(family, _doc);
            OptionRows.Add(CreatePulldownOption("Generate_Riser_defaultBranchCircuitType_Fire", "Default device graphic type:", types));
        }

     /// <summary>
     /// Runs when the device group changes. An empty choice does nothing. "Custom", or a name
     /// matching no group, restores the stored graphic. A known group refills the graphic row with
     /// that group's labels and families, selects the first label, and then refreshes the type row.
     /// </summary>
     public void OnDeviceGroupGraphicChanged(OptionsRowModel changedRow) {
    string selectedGroup = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedGroup)) return;

    if (selectedGroup == "Custom") {
        OnDeviceGroupGraphicChanged_Custom();
        return;
    }

    // A name absent from EquipmentGraphics.GroupList takes the same path as "Custom".
    var group = EquipmentGraphics.GroupList.FirstOrDefault(x => x.Name == selectedGroup);
    if (group == null) {
        OnDeviceGroupGraphicChanged_Custom();
        return;
    }

    var groupGraphicList = FindOptionRow("Generate_Riser_defaultBranchCircuitGraphic_Fire");
    if (groupGraphicList == null) return;

    var lookingAtDisplayNames = EquipmentGraphics.OneLineList_fromGroup_label(group);
    var lookingAtKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);

    // SetKeyValuePairs takes keys first and display texts second. Value is set to a display text,
    // which SaveComboBoxValue turns back into its key when saving.
    groupGraphicList.SetKeyValuePairs(lookingAtKeys, lookingAtDisplayNames);
    groupGraphicList.Value = lookingAtDisplayNames.FirstOrDefault();
    // Raising ValuesList and then Value makes a bound combo refresh its items before its
    // selection.
    groupGraphicList.RaisePropertyChanged("ValuesList");
    groupGraphicList.RaisePropertyChanged("Value");

    // Called directly rather than waiting on the row's own handler, so the type row follows the
    // new graphic right away.
    OnDeviceGraphicChanged(groupGraphicList);
}

/// <summary>
/// Reverts the graphic and type rows to the last saved device graphic from InfoDoc, dropping
/// unsaved picks. Both rows get a one-item list holding that name, and the type row shows the
/// graphic name too.
/// </summary>
private void OnDeviceGroupGraphicChanged_Custom() {
    var groupGraphicList = FindOptionRow("Generate_Riser_defaultBranchCircuitGraphic_Fire");
    if (groupGraphicList != null) {
        string family = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");
        var item = new List<string> { family };
        groupGraphicList.SetKeyValuePairs(item, item);
        groupGraphicList.Value = family;
        groupGraphicList.RaisePropertyChanged("ValuesList");
        groupGraphicList.RaisePropertyChanged("Value");

        var GraphicType = FindOptionRow("Generate_Riser_defaultBranchCircuitType_Fire");
        if (GraphicType != null) {
            GraphicType.SetKeyValuePairs(item, item);
            GraphicType.Value = family;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
    }
}

/// <summary>
/// Finds the family file for the selected label by looking it up in the group currently chosen in
/// the group row. Each failed lookup returns without touching the type row. On success the type row
/// is refilled from that file, keeping its current type when it is still listed.
/// </summary>
public void OnDeviceGraphicChanged(OptionsRowModel changedRow) {
    string selectedFamilyName = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedFamilyName)) return;

    OptionsRowModel groupRow = FindOptionRow("Riser_Device_Group_Row");
    if (groupRow == null) return;
    var enableGroup = EquipmentGraphics.GroupList.FirstOrDefault(g => g.Name == groupRow.Value?.ToString());
    if (enableGroup == null) return;
    // OneLineList is keyed by group id; a group with no entry, or no entry whose Name is the
    // selected label, stops here.
    if (!EquipmentGraphics.OneLineList.ContainsKey(enableGroup.Id)) return;
    if (!EquipmentGraphics.OneLineList[enableGroup.Id].Any(f => f.Name == selectedFamilyName)) return;

    string fileValue = EquipmentGraphics.OneLineList[enableGroup.Id].First(f => f.Name == selectedFamilyName).File;
    if (string.IsNullOrEmpty(fileValue)) {
        return;
    }
    var GraphicType = FindOptionRow("Generate_Riser_defaultBranchCircuitType_Fire");
    if (GraphicType != null) {
        var types = EquipmentGraphics.TypeList(fileValue, _doc);
        GraphicType.SetKeyValuePairs(types, types);
        // Order of choice for the type: the row's current type when it is non-empty, otherwise the
        // stored type; either is replaced by the first listed type when it is not in the new list.
        // Example: current "Standard" with types ["A", "Standard"] stays "Standard"; with ["A",
        // "B"] it becomes "A"; with no types it becomes null.
        string typeValue = string.IsNullOrEmpty(GraphicType.Value?.ToString())
            ? InfoDoc.GetString("Generate_Riser_defaultBranchCircuitType_Fire")
            : GraphicType.Value.ToString();
        if (string.IsNullOrEmpty(typeValue) || !types.Contains(typeValue)) {
            typeValue = types.FirstOrDefault();
        }
        GraphicType.Value = typeValue;
        GraphicType.RaisePropertyChanged("ValuesList");
        GraphicType.RaisePropertyChanged("Value");
    }
    // Runs even when there is no type row, as long as a file was found.
    CheckFamilyExistsClass.CheckFamilyExists(_doc, fileValue, CheckFamilyExistsClass.CallFromEnum.GENERAL); // load family
}


/// <summary>
/// Any time the class A EOL Graphic group changes, update the values displayed accordingly
/// </summary>
/// <param name="changedRow"></param>
public void OnClassAEOLGroupGraphicChanged(OptionsRowModel changedRow) {
    // An empty choice does nothing, and "Custom" restores the stored graphic.
    string selectedGroup = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedGroup)) return;

    if (selectedGroup == "Custom") {
        OnClassAEOLGroupGraphicChanged_Custom();
        return;
    }

    OptionsRowModel groupGraphicList = FindOptionRow("Generate_Riser_defaultEndOfLineGraphicClassA");

    // "None" gives the graphic row a single entry with an empty key and the text "None", matching
    // what the loader builds, disables it, and passes on so the type row is disabled too.
    if (selectedGroup == "None") {
        if (groupGraphicList != null) {
            List<string> keys = new List<string> { "None" };
            List<string> values = new List<string> { "" };  // must be an empty string

            // The first argument is the key list, so the empty string becomes the stored key and
            // "None" the shown text.
            groupGraphicList.SetKeyValuePairs(values, keys);
            groupGraphicList.Value = "None";
            groupGraphicList.IsEnabled = false;
            groupGraphicList.RaisePropertyChanged("ValuesList");
            groupGraphicList.RaisePropertyChanged("Value");
            OnClassAEOLGraphicChanged(groupGraphicList);
        }
        return;
    }

    // A group name that is not "None" and not found in GroupList takes the Custom path.
    var group = EquipmentGraphics.GroupList.FirstOrDefault(x => x.Name == selectedGroup);
    if (group == null) {
        OnClassAEOLGroupGraphicChanged_Custom();
        return;
    }

    // Without a graphic row there is nothing to refill.
    if (groupGraphicList == null) return;

    var lookingAtDisplayNames = EquipmentGraphics.OneLineList_fromGroup_label(group);
    var lookingAtKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);

    groupGraphicList.SetKeyValuePairs(lookingAtKeys, lookingAtDisplayNames);
    groupGraphicList.Value = lookingAtDisplayNames.FirstOrDefault();
    // Re-enables the graphic row, which an earlier "None" choice may have disabled.
    groupGraphicList.IsEnabled = true;
    groupGraphicList.RaisePropertyChanged("ValuesList");
    groupGraphicList.RaisePropertyChanged("Value");
    // Refreshes the class A type row for the newly selected first graphic.
    OnClassAEOLGraphicChanged(groupGraphicList);
}

/// <summary>
/// Reverts the class A graphic and type rows to the last saved graphic name from InfoDoc. Each row
/// gets a one-item list with that name, and enabled flags are left as they were.
/// </summary>
private void OnClassAEOLGroupGraphicChanged_Custom() {
    var groupGraphicList = FindOptionRow("Generate_Riser_defaultEndOfLineGraphicClassA");
    if (groupGraphicList != null) {
        string family = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassA");
        var item = new List<string> { family };
        groupGraphicList.SetKeyValuePairs(item, item);
        groupGraphicList.Value = family;
        groupGraphicList.RaisePropertyChanged("ValuesList");
        groupGraphicList.RaisePropertyChanged("Value");

        var GraphicType = FindOptionRow("Generate_Riser_defaultEndOfLineTypeClassA");
        if (GraphicType != null) {
            GraphicType.SetKeyValuePairs(item, item);
            GraphicType.Value = family;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
    }
}

/// <summary>
/// Any time the class A EOL Graphic changes, update the values displayed accordingly
/// </summary>
/// <param name="changedRow"></param>
public void OnClassAEOLGraphicChanged(OptionsRowModel changedRow) {
    // An empty selection returns before any row is touched.
    string selectedFamilyName = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedFamilyName)) return;

    OptionsRowModel GraphicType = FindOptionRow("Generate_Riser_defaultEndOfLineTypeClassA");

    // "None" resets the type row to a single disabled "None" entry. No family lookup or
    // CheckFamilyExists call happens for it.
    if (selectedFamilyName == "None") {
        if (GraphicType != null) {
            List<string> types = new List<string> { "None" };
            GraphicType.SetKeyValuePairs(types, types);
            GraphicType.Value = "None";
            GraphicType.IsEnabled = false;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
        return;
    } else GraphicType.IsEnabled = true;

    // The file is found through the group chosen in the class A group row, not through the graphic
    // row's own pairs.
    var groupRow = FindOptionRow("Riser_EndOfLineClassA_Group_Row");
    if (groupRow == null) return;

    var enableGroup = EquipmentGraphics.GroupList.FirstOrDefault(g => g.Name == groupRow.Value?.ToString());
    if (enableGroup == null) return;

    // A group without a OneLineList entry, or without an entry named like the selection, returns
    // and leaves the type row as it was.
    if (!EquipmentGraphics.OneLineList.ContainsKey(enableGroup.Id)) return;

    if (!EquipmentGraphics.OneLineList[enableGroup.Id].Any(f => f.Name == selectedFamilyName)) return;

    string fileValue = EquipmentGraphics.OneLineList[enableGroup.Id].First(f => f.Name == selectedFamilyName).File;
    if (string.IsNullOrEmpty(fileValue)) {
        return;
    }

    if (GraphicType != null) {
        var types = EquipmentGraphics.TypeList(fileValue, _doc);
        GraphicType.SetKeyValuePairs(types, types);

        // Same order of choice as for devices: current type, else stored type, else the first
        // listed type.
        string typeValue = string.IsNullOrEmpty(GraphicType.Value?.ToString())
            ? InfoDoc.GetString("Generate_Riser_defaultEndOfLineTypeClassA")
            : GraphicType.Value.ToString();

        if (string.IsNullOrEmpty(typeValue) || !types.Contains(typeValue)) {
            typeValue = types.FirstOrDefault();
        }

        GraphicType.Value = typeValue;
        GraphicType.RaisePropertyChanged("ValuesList");
        GraphicType.RaisePropertyChanged("Value");
    }

    // Checks the chosen file after the type row update; it also runs when there is no type row.
    CheckFamilyExistsClass.CheckFamilyExists(_doc, fileValue, CheckFamilyExistsClass.CallFromEnum.GENERAL);
}


/// <summary>
/// Any time the class B EOL Graphic group changes, update the values displayed accordingly
/// </summary>
/// <param name="changedRow"></param>
public void OnClassBEOLGroupGraphicChanged(OptionsRowModel changedRow) {
    // Runs when the class B group changes and follows the same steps as the class A handler with
    // class B keys.
    string selectedGroup = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedGroup)) return;

    if (selectedGroup == "Custom") {
        OnClassBEOLGroupGraphicChanged_Custom();
        return;
    }

    OptionsRowModel groupGraphicList = FindOptionRow("Generate_Riser_defaultEndOfLineGraphicClassB");

    // "None" disables the class B graphic row with an empty key shown as "None", then disables the
    // type row through OnClassBEOLGraphicChanged.
    if (selectedGroup == "None") {
        if (groupGraphicList != null) {
            List<string> keys = new List<string> { "None" };
            List<string> values = new List<string> { "" };  // must be an empty string

            groupGraphicList.SetKeyValuePairs(values, keys);
            groupGraphicList.Value = "None";
            groupGraphicList.IsEnabled = false;
            groupGraphicList.RaisePropertyChanged("ValuesList");
            groupGraphicList.RaisePropertyChanged("Value");
            OnClassBEOLGraphicChanged(groupGraphicList);
        }
        return;
    }

    // An unknown group name restores the stored class B graphic, as "Custom" does.
    var group = EquipmentGraphics.GroupList.FirstOrDefault(x => x.Name == selectedGroup);
    if (group == null) {
        OnClassBEOLGroupGraphicChanged_Custom();
        return;
    }

    if (groupGraphicList == null) return;

    var lookingAtDisplayNames = EquipmentGraphics.OneLineList_fromGroup_label(group);
    var lookingAtKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);

    groupGraphicList.SetKeyValuePairs(lookingAtKeys, lookingAtDisplayNames);
    groupGraphicList.Value = lookingAtDisplayNames.FirstOrDefault();
    // Re-enables the graphic row after a possible earlier "None".
    groupGraphicList.IsEnabled = true;
    groupGraphicList.RaisePropertyChanged("ValuesList");
    groupGraphicList.RaisePropertyChanged("Value");
    OnClassBEOLGraphicChanged(groupGraphicList);
}

/// <summary>
/// Reverts the class B graphic and type rows to the last saved graphic name, each as a one-item
/// list.
/// </summary>
private void OnClassBEOLGroupGraphicChanged_Custom() {
    var groupGraphicList = FindOptionRow("Generate_Riser_defaultEndOfLineGraphicClassB");
    if (groupGraphicList != null) {
        string family = InfoDoc.GetString("Generate_Riser_defaultEndOfLineGraphicClassB");
        var item = new List<string> { family };
        groupGraphicList.SetKeyValuePairs(item, item);
        groupGraphicList.Value = family;
        groupGraphicList.RaisePropertyChanged("ValuesList");
        groupGraphicList.RaisePropertyChanged("Value");

        var GraphicType = FindOptionRow("Generate_Riser_defaultEndOfLineTypeClassB");
        if (GraphicType != null) {
            GraphicType.SetKeyValuePairs(item, item);
            GraphicType.Value = family;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
    }
}

/// <summary>
/// Any time the class B EOL Graphic changes, update the values displayed accordingly
/// </summary>
/// <param name="changedRow"></param>
public void OnClassBEOLGraphicChanged(OptionsRowModel changedRow) {
    // Refreshes the class B type row from the selected graphic's file, or disables it for "None".
    string selectedFamilyName = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedFamilyName)) return;

    OptionsRowModel GraphicType = FindOptionRow("Generate_Riser_defaultEndOfLineTypeClassB");

    if (selectedFamilyName == "None") {
        if (GraphicType != null) {
            List<string> types = new List<string> { "None" };
            GraphicType.SetKeyValuePairs(types, types);
            GraphicType.Value = "None";
            GraphicType.IsEnabled = false;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
        return;
    } else GraphicType.IsEnabled = true;

    // The file lookup goes through the group chosen in the class B group row.
    var groupRow = FindOptionRow("Riser_EndOfLineClassB_Group_Row");
    if (groupRow == null) return;

    var enableGroup = EquipmentGraphics.GroupList.FirstOrDefault(g => g.Name == groupRow.Value?.ToString());
    if (enableGroup == null) return;

    if (!EquipmentGraphics.OneLineList.ContainsKey(enableGroup.Id)) return;

    if (!EquipmentGraphics.OneLineList[enableGroup.Id].Any(f => f.Name == selectedFamilyName)) return;

    string fileValue = EquipmentGraphics.OneLineList[enableGroup.Id].First(f => f.Name == selectedFamilyName).File;
    if (string.IsNullOrEmpty(fileValue)) {
        return;
    }

    if (GraphicType != null) {
        var types = EquipmentGraphics.TypeList(fileValue, _doc);
        GraphicType.SetKeyValuePairs(types, types);

        // The current type is kept when it is still listed; otherwise the stored one, or the first
        // listed type.
        string typeValue = string.IsNullOrEmpty(GraphicType.Value?.ToString())
            ? InfoDoc.GetString("Generate_Riser_defaultEndOfLineTypeClassB")
            : GraphicType.Value.ToString();

        if (string.IsNullOrEmpty(typeValue) || !types.Contains(typeValue)) {
            typeValue = types.FirstOrDefault();
        }

        GraphicType.Value = typeValue;
        GraphicType.RaisePropertyChanged("ValuesList");
        GraphicType.RaisePropertyChanged("Value");
    }

    // Runs after the type row update whenever a file was found.
    CheckFamilyExistsClass.CheckFamilyExists(_doc, fileValue, CheckFamilyExistsClass.CallFromEnum.GENERAL);
}


/// <summary>
/// Reached for any device graphic outside the known groups, including an empty one. "Custom" is
/// appended to the group list and selected, with no "None" entry, and the graphic and type rows
/// offer only the stored name.
/// </summary>
private void LoadRiserDiagram_Devices_UnknownBlock() {
    string key = InfoDoc.GetString("Generate_Riser_defaultBranchCircuitGraphic_Fire");
    List<string> unknown = new List<string> { key };
    List<string> groups = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.DEVICE);

    // Files - add Custom that isn't in the EquipmentGraphics.GroupList
    groups.Add("Custom");
    var row = CreatePulldownOption("Riser_Device_Group_Row", "Default device graphic group:", groups);
    row.OnValueChanged = changedRow => {
        OnDeviceGroupGraphicChanged(changedRow);
    };
    // The group row's value is set before the row is added, unlike in the known-group path.
    row.Value = "Custom";
    OptionRows.Add(row);

    // use the unknown list
    var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultBranchCircuitGraphic_Fire", "Default device graphic name:", keys: unknown, values: unknown);
    rowGraphic.Value = key;
    OptionRows.Add(rowGraphic);

    var rowType = CreatePulldownOption("Generate_Riser_defaultBranchCircuitType_Fire", "Default device graphic type:", unknown);
    rowType.Value = key;
    OptionRows.Add(rowType);
}

/// <summary>
/// Circuit segments use FeederGraphics instead of EquipmentGraphics. The stored value is matched
/// against segment files directly, and a value matching no file goes to the unknown block.
/// </summary>
private void LoadRiserDiagram_Circuits() {
    string defaultSegementGraphic = InfoDoc.GetString("OLD_feeder_default_Fire");

    var defaultSegmentFamilyOneLine = FeederGraphics.SegmentGraphicList
        .FirstOrDefault(sg => sg.File == defaultSegementGraphic);

    if (defaultSegmentFamilyOneLine == null) {
        LoadRiserDiagram_Circuits_UnknownBlock();
        return;
    }

    // The group row lists the names of all segment groups; with no separate key list, those names
    // are also what gets stored under OLD_feeder_Group_default_Fire.
    List<string> segmentGroupDisplayList = FeederGraphics.SegmentGroupList
        .Select(g => g.Name)
        .ToList();

    // Add the segment group row
    var rowSegementGroup = CreatePulldownOption("OLD_feeder_Group_default_Fire", "Default circuit segment group:", segmentGroupDisplayList);
    rowSegementGroup.OnValueChanged = changedRow => {
        OnSegmentGroupChanged(changedRow);
    };
    OptionRows.Add(rowSegementGroup);

    // Retrieve default values
    FeederGraphics.Group defaultSegmentGroup = FeederGraphics.SegmentGroupList.FirstOrDefault(g => g.Id == defaultSegmentFamilyOneLine.GroupId);
    // Display names and file names are filtered from the same list in the same order, so the nth
    // name pairs with the nth file.
    List<string> segmentOneLineDisplayNames = FeederGraphics.SegmentGraphicList
        .Where(sg => sg.GroupId == defaultSegmentGroup.Id)
        .Select(sg => sg.Name)
        .ToList();
    List<string> segmentOneLineFileNames = FeederGraphics.SegmentGraphicList
        .Where(sg => sg.GroupId == defaultSegmentGroup.Id)
        .Select(sg => sg.File)
        .ToList();

    // Add the segment row
    rowSegementGroup.Value = defaultSegmentGroup.Name;
    // Stores the file name as the key and shows the segment name.
    var rowSegment = CreatePulldownOption<string>("OLD_feeder_default_Fire", "Default circuit segment graphic:", keys: segmentOneLineFileNames, values: segmentOneLineDisplayNames);
    rowSegment.OnValueChanged = (changedRow) => {
        OnSegmentGraphicChanged(changedRow);
    };

    OptionRows.Add(rowSegment);

    // Add the segment type row
    if (string.IsNullOrEmpty(defaultSegementGraphic)) {
        // When no segment graphic is stored, types are listed for the first file of the group
        // instead.
        defaultSegementGraphic = segmentOneLineFileNames.FirstOrDefault();
    }

    var types = FeederGraphics.TypeList(defaultSegementGraphic, _doc);
    // Keys equal the type names, so the stored type is the name shown.
    OptionRows.Add(CreatePulldownOption("OLD_feederType_default_Fire", "Default circuit segment type:", types));

}

/// <summary>
/// Runs when the segment group changes. "Custom", or a name matching no segment group, restores the
/// stored segment. A known group refills the segment row with that group's names and files, selects
/// the first name, and refreshes the types.
/// </summary>
public void OnSegmentGroupChanged(OptionsRowModel changedRow) {
    string selectedGroup = changedRow.Value?.ToString() ?? "";

    if (string.IsNullOrEmpty(selectedGroup)) {
        return;
    }

    if (selectedGroup == "Custom") {
        OnSegmentGroupChanged_Custom();
        return;
    }

    var selectedGroupObj = FeederGraphics.SegmentGroupList.FirstOrDefault(x => x.Name == selectedGroup);
    if (selectedGroupObj == null) {
        OnSegmentGroupChanged_Custom();
        return;
    }

    // Without a segment row nothing is refilled and the type row is left as it was.
    var segmentGraphicList = this.FindOptionRow("OLD_feeder_default_Fire");
    if (segmentGraphicList != null) {
        List<string> lookingAtDisplayNames = FeederGraphics.SegmentGraphicList
                   .Where(sg => sg.GroupId == selectedGroupObj.Id)
                   .Select(sg => sg.Name)
                   .ToList();

        List<string> lookingAtKeys = FeederGraphics.SegmentGraphicList
                   .Where(sg => sg.GroupId == selectedGroupObj.Id)
                   .Select(sg => sg.File)
                   .ToList();

        // set the new combobox values and update the display
        segmentGraphicList.SetKeyValuePairs(lookingAtKeys, lookingAtDisplayNames);
        // Selects the first display name; an empty group leaves Value null.
        segmentGraphicList.Value = lookingAtDisplayNames.FirstOrDefault();
        segmentGraphicList.RaisePropertyChanged("ValuesList");
        segmentGraphicList.RaisePropertyChanged("Value");

        //update types
        OnSegmentGraphicChanged(segmentGraphicList);
    }
}

/// <summary>
/// Reverts the segment and type rows to the last saved segment file from InfoDoc, each as a
/// one-item list.
/// </summary>
private void OnSegmentGroupChanged_Custom() {
    string item = InfoDoc.GetString("OLD_feeder_default_Fire");

    var segmentGraphicList = this.FindOptionRow("OLD_feeder_default_Fire");
    if (segmentGraphicList != null) {
        List<string> segmentsFromFamily = new List<string> { item };
        segmentGraphicList.SetKeyValuePairs(segmentsFromFamily, segmentsFromFamily);
        segmentGraphicList.Value = item;
        segmentGraphicList.RaisePropertyChanged("ValuesList");
        segmentGraphicList.RaisePropertyChanged("Value");

        var GraphicType = FindOptionRow("OLD_feederType_default_Fire");
        if (GraphicType != null) {
            GraphicType.SetKeyValuePairs(segmentsFromFamily, segmentsFromFamily);
            GraphicType.Value = item;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
    }
}

/// <summary>
/// Unlike the equipment handlers, the file is looked up in the changed row's own key/value pairs
/// rather than through the group row. When no pair matches, the default pair's key is null and the
/// method returns.
/// </summary>
public void OnSegmentGraphicChanged(OptionsRowModel changedRow) {
    string selectedFamilyName = changedRow.Value?.ToString() ?? "";

    if (string.IsNullOrEmpty(selectedFamilyName)) {
        // No family name selected, exit early
        return;
    }

    // Get the file name
    string fileValue = (string)changedRow.KeyValuePairs
                            .FirstOrDefault(x => x.Value == selectedFamilyName)
                            .Key;

    if (string.IsNullOrEmpty(fileValue)) {
        return;
    }

    // Types come from FeederGraphics for the found file.
    var GraphicType = FindOptionRow("OLD_feederType_default_Fire");
    if (GraphicType != null) {
        var types = FeederGraphics.TypeList(fileValue, _doc);
        GraphicType.SetKeyValuePairs(types, types);

        // get the type we want
        string typeValue = string.IsNullOrEmpty(GraphicType.Value?.ToString())
            ? InfoDoc.GetString("OLD_feederType_default_Fire")
            : GraphicType.Value.ToString();

        // if type doesn't exist use first from options
        if (string.IsNullOrEmpty(typeValue) || !types.Contains(typeValue)) {
            // Falls back to the first listed type when the current and stored types are both
            // missing from the new list.
            typeValue = types.FirstOrDefault();
        }

        // update type
        GraphicType.Value = typeValue;
        GraphicType.RaisePropertyChanged("ValuesList");
        GraphicType.RaisePropertyChanged("Value");
    }
    // load if it exists
    CheckFamilyExistsClass.CheckFamilyExists(_doc, fileValue, CheckFamilyExistsClass.CallFromEnum.GENERAL);
}

/// <summary>
/// If user doesn't have the block, dynamically create a row for the values
/// </summary>
private void LoadRiserDiagram_Circuits_UnknownBlock() {

    // Used when the stored segment matches no known segment file. "Custom" is appended to the
    // group list and selected, and the segment and type rows offer only the stored value.
    string key = InfoDoc.GetString("OLD_feeder_default_Fire");
    //add item at top too so we can see the value
    List<string> unknown = new List<string> { key };

    List<string> segmentGroupDisplayList = FeederGraphics.SegmentGroupList.Select(g => g.Name).ToList();

    // add custom option
    segmentGroupDisplayList.Add("Custom");
    // The group row's change handler is wired here too, so choosing a known group replaces the
    // single-item rows.
    var rowSegementGroup = CreatePulldownOption("OLD_feeder_Group_default_Fire", "Default circuit segment group:", segmentGroupDisplayList);
    rowSegementGroup.OnValueChanged = changedRow => {
        OnSegmentGroupChanged(changedRow);
    };
    rowSegementGroup.Value = "Custom";
    OptionRows.Add(rowSegementGroup);

    // segment graphic
    var rowSegment = CreatePulldownOption<string>("OLD_feeder_default_Fire", "Default circuit segment graphic:", keys: unknown, values: unknown);
    // The segment row is added without a change handler in this path.
    rowSegment.Value = key;
    OptionRows.Add(rowSegment);

    // segment type
    var types = FeederGraphics.TypeList(key, _doc);
    // The type row offers the stored segment value rather than the listed types.
    OptionRows.Add(CreatePulldownOption("OLD_feederType_default_Fire", "Default circuit segment type:", unknown));

}


/// <summary>
/// Panel cascade. The stored panel graphic must belong to a group that also appears in the panel
/// group list; otherwise the unknown block is used.
/// </summary>
private void LoadRiserDiagram_Panel() {
    string key = InfoDoc.GetString("Generate_Riser_defaultPanel0Graphic_Fire");
    EquipmentGraphics.Group group = EquipmentGraphics.GetGroupFromGraphic(key);

    var groupsFromPanelList = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.PANEL);
    // A group that exists but is not a panel group is treated the same as no group.
    if(group == null || !groupsFromPanelList.Contains(group.Name)) {
        LoadRiserDiagram_Panel_UnknownBlock();
        return;
    }

    // Groups from panel list
    var row = CreatePulldownOption("Riser_Panel_Group_Row", "Default panel graphic group:", groupsFromPanelList);
    row.OnValueChanged = changedRow => {
        OnPanelGroupGraphicChanged(changedRow);
    };
    OptionRows.Add(row);
    // Set after the row is added but before the graphic row exists, so FindOptionRow cannot reach
    // the graphic row yet.
    row.Value = group.Name;

    List<string> groupList = EquipmentGraphics.OneLineList_fromGroup_label(group);
    List<string> groupListKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);

    // Add the graphic from group list
    var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultPanel0Graphic_Fire", "Default panel graphic:", keys: groupListKeys, values: groupList);
    rowGraphic.OnValueChanged = (changedRow) => {
        OnPanelGraphicChanged(changedRow);
    };
    OptionRows.Add(rowGraphic);

    // Add a list of the types
    string family = InfoDoc.GetString("Generate_Riser_defaultPanel0Graphic_Fire");
    // Types come from the stored panel family, not from the graphic row's current selection.
    var types = EquipmentGraphics.TypeList(family, _doc);
    OptionRows.Add(CreatePulldownOption("Generate_Riser_defaultPanel0Type_Fire", "Default panel type:", types));

}

/// <summary>
/// Runs when the panel group changes. "Custom", or a name absent from GroupList, restores the
/// stored panel graphic; a known group refills the graphic row and then the type row.
/// </summary>
public void OnPanelGroupGraphicChanged(OptionsRowModel changedRow) {
    string selectedGroup = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedGroup)) return;

    if (selectedGroup == "Custom") {
        OnPanelGroupGraphicChanged_Custom();
        return;
    }

    // GroupList is searched by name across all groups, not only panel groups.
    var group = EquipmentGraphics.GroupList.FirstOrDefault(x => x.Name == selectedGroup);
    if (group == null) {
         OnPanelGroupGraphicChanged_Custom();
        return;
    }

    var groupGraphicList = FindOptionRow("Generate_Riser_defaultPanel0Graphic_Fire");
    if (groupGraphicList == null) return;

    var lookingAtDisplayNames = EquipmentGraphics.OneLineList_fromGroup_label(group);
    var lookingAtKeys = EquipmentGraphics.OneLineList_fromGroup_family(group);
    
    // Keys first, display texts second; Value then takes the first display text.
    groupGraphicList.SetKeyValuePairs(lookingAtKeys, lookingAtDisplayNames);
    groupGraphicList.Value = lookingAtDisplayNames.FirstOrDefault();
    groupGraphicList.RaisePropertyChanged("ValuesList");
    groupGraphicList.RaisePropertyChanged("Value");

    // Updates the type row right after the graphic list changes.
    OnPanelGraphicChanged(groupGraphicList);

}

/// <summary>
/// Reverts the panel graphic and type rows to the last saved panel graphic name, each as a one-item
/// list.
/// </summary>
private void OnPanelGroupGraphicChanged_Custom() {
    var groupGraphicList = FindOptionRow("Generate_Riser_defaultPanel0Graphic_Fire");
    if (groupGraphicList != null) {
        string family = InfoDoc.GetString("Generate_Riser_defaultPanel0Graphic_Fire");
        var item = new List<string> { family };
        groupGraphicList.SetKeyValuePairs(item, item);
        groupGraphicList.Value = family;
        groupGraphicList.RaisePropertyChanged("ValuesList");
        groupGraphicList.RaisePropertyChanged("Value");

        var GraphicType = FindOptionRow("Generate_Riser_defaultPanel0Type_Fire");
        if (GraphicType != null) {
            GraphicType.SetKeyValuePairs(item, item);
            GraphicType.Value = family;
            GraphicType.RaisePropertyChanged("ValuesList");
            GraphicType.RaisePropertyChanged("Value");
        }
    }
}


/// <summary>
/// Any time the panel changes, update the values displayed accordingly
/// </summary>
/// <param name="changedRow"></param>
public void OnPanelGraphicChanged(OptionsRowModel changedRow) {
    string selectedFamilyName = changedRow.Value?.ToString() ?? "";
    if (string.IsNullOrEmpty(selectedFamilyName)) {
        // no families exist for whatever reason
        return;
    }
    // The file is found through the group chosen in the panel group row; each failed lookup
    // returns with the type row unchanged.
    OptionsRowModel groupRow = FindOptionRow("Riser_Panel_Group_Row");
    if (groupRow == null) return;

    var enableGroup = EquipmentGraphics.GroupList.FirstOrDefault(g => g.Name == groupRow.Value?.ToString());
    if (enableGroup == null) return;

    if (!EquipmentGraphics.OneLineList.ContainsKey(enableGroup.Id)) return;

    if (!EquipmentGraphics.OneLineList[enableGroup.Id].Any(f => f.Name == selectedFamilyName)) return;

    string fileValue = EquipmentGraphics.OneLineList[enableGroup.Id].First(f => f.Name == selectedFamilyName).File;
    if (string.IsNullOrEmpty(fileValue)) {
        return;
    }

    // Refills the type row from the file, keeping the current type when listed, else the stored
    // type, else the first listed type.
    var GraphicType = FindOptionRow("Generate_Riser_defaultPanel0Type_Fire");
    if (GraphicType != null) {
        var types = EquipmentGraphics.TypeList(fileValue, _doc);
        GraphicType.SetKeyValuePairs(types, types);

        string typeValue = string.IsNullOrEmpty(GraphicType.Value?.ToString())
            ? InfoDoc.GetString("Generate_Riser_defaultPanel0Type_Fire")
            : GraphicType.Value.ToString();
        if (string.IsNullOrEmpty(typeValue) || !types.Contains(typeValue)) {
            typeValue = types.FirstOrDefault();
        }
        GraphicType.Value = typeValue;
        GraphicType.RaisePropertyChanged("ValuesList");
        GraphicType.RaisePropertyChanged("Value");
    }
   // Runs whenever a file was found, whether or not a type row exists.
   CheckFamilyExistsClass.CheckFamilyExists(_doc, fileValue, CheckFamilyExistsClass.CallFromEnum.GENERAL);
}

/// <summary>
/// Used when the stored panel graphic belongs to no panel group. "Custom" is appended and selected,
/// and the graphic and type rows offer only the stored name.
/// </summary>
private void LoadRiserDiagram_Panel_UnknownBlock() {

    string key = InfoDoc.GetString("Generate_Riser_defaultPanel0Graphic_Fire");
    List<string> groupsFromPanelList = EquipmentGraphics.OneLineGroupList(EquipmentGraphics.Group.GroupType.PANEL);

    // Groups from panel list
    groupsFromPanelList.Add("Custom");
    var row = CreatePulldownOption("Riser_Panel_Group_Row", "Default panel graphic group:", groupsFromPanelList);
    row.OnValueChanged = changedRow => {
        OnPanelGroupGraphicChanged(changedRow);
    };
    OptionRows.Add(row);
    row.Value = "Custom";

    // needs to be a list
    var unknown = new List<string> { key };

    // This graphic row gets no change handler, so only the group row reacts to changes in this
    // path.
    var rowGraphic = CreatePulldownOption<string>("Generate_Riser_defaultPanel0Graphic_Fire", "Default panel graphic:", keys: unknown, values: unknown);
    OptionRows.Add(rowGraphic);
    OptionRows.Add(CreatePulldownOption("Generate_Riser_defaultPanel0Type_Fire", "Default panel type:", unknown));

}

private List<string> GetWireSizeGroups(Document doc) {
    List<WireSizeGroup> wire_size_group = WireSizeGroup.GetList(doc);
    List<string> wire_size_group_names = wire_size_group.Select(group => group.sName).ToList();

    if (wire_size_group_names.Count == 0) {
        wire_size_group_names.Add("No wire size groups found");
    }
    return wire_size_group_names;
}

/// <summary>
/// Returns the first row whose Key equals key, or null when none does. Header rows have no key and
/// so never match a non-empty key.
/// </summary>
public OptionsRowModel FindOptionRow(string key) {
    return OptionRows.FirstOrDefault(x => x.Key == key);
}

    }
}
