/*
 * Backs a dialog that edits the circuit types stored in a Revit Document. The constructor loads
 * the feeder segment graphics, the cable groups and the stored circuit types, sorts the types and
 * takes a text snapshot that HasChanges compares against. Selecting a circuit type fills chained
 * combo boxes through backing fields: segment group, family and type; cable group and size; two
 * Yes/No voltage-drop flags; and end-of-line group, graphic and type for class A and class B. The
 * public Selected-item setters write each user choice back into SelectedCircuitType. Add, copy and
 * delete change only the in-memory list, which CmdOK saves through CircuitTypeStorageHelper before
 * setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using System.Windows.Input;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Text;
using System.Runtime.CompilerServices;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Shared selection state runs through _selectedCircuitType. Setters reached from the UI write
    /// into that model. Refresh methods write backing fields directly and raise notifications, so
    /// showing a type does not change its stored values.
    /// </summary>
    public class CircuitTypesViewModel : ViewModelBase
    {
        // ***** Private fields *****

        /// <summary>
        /// A string with all circuit types concatenated
        /// or "" if there are no circuit types.
        /// </summary>
        private readonly string _loadedValues;

        /// <summary>
        /// Read directly by many setters below. Those setters assume a circuit type is selected
        /// whenever the UI can reach them.
        /// </summary>
        private CircuitTypeModel _selectedCircuitType;

        /// <summary>
        /// The property replaces this collection wholesale on every sort, so views see new order
        /// through the CircuitTypes change notification, not collection events.
        /// </summary>
        public ObservableCollection<CircuitTypeModel> _circuitTypes;

        /// <summary>
        /// The four commands are created on the first get of their Cmd properties and reused
        /// afterwards.
        /// </summary>
        private ICommand _cmdOK = null;
        private ICommand _cmdDelete = null;
        private ICommand _cmdAdd = null;
        private ICommand _cmdCopy = null;

        /// <summary>
        /// Holds a group name or the "Use project options setting" sentinel, never a file name.
        /// </summary>
        private string segmentGroupSelectedItem;

        /// <summary>
        /// The family field holds the display Name of a segment one-line, while the model's
        /// SegmentFamily holds that one-line's File. The type field holds the type text exactly as
        /// stored in SegmentType.
        /// </summary>
        private string segmentFamilySelectedItem;
        private string segmentTypeSelectedItem;

        /// <summary>
        /// _allCableSizes is filled on the first LoadCableSizes call that has a group name and is
        /// then filtered per group on every later call.
        /// </summary>
        private WireSizeGroup _selectedCableGroup;
        private List<WireSize> _allCableSizes;
        private ObservableCollection<WireSizeGroup> _cableGroupItemSource;
        private WireSize _selectedCableSize;
        private ObservableCollection<WireSize> _cableSizeItemSource;

        /// <summary>
        /// Both hold "Yes", "No" or EditMultiUtil.Varies; the setters map them onto the model's
        /// bool flags.
        /// </summary>
        private string _upsizeForVoltageDropSelectedItem;
        private string _canCalculateVoltageDropSelectedItem;

        /// <summary>
        /// The class A group field holds a group name, "Use project options setting" or "None". The
        /// graphic field holds a one-line Name and the type field holds a type name or one of the
        /// same two sentinels.
        /// </summary>
        private string classAEndOfLineGroupSelectedItem;
        private string classAEndOfLineGraphicSelectedItem;
        private string classAEndOfLineTypeSelectedItem;

        /// <summary>
        /// Class B counterparts of the class A fields, kept in step by mirrored methods.
        /// </summary>
        private string classBEndOfLineGroupSelectedItem;
        private string classBEndOfLineGraphicSelectedItem;
        private string classBEndOfLineTypeSelectedItem;

        /// <summary>
        /// Stays null until OkClick saves successfully.
        /// </summary>
        private bool? _dialogResult = null;

        /// <summary>
        /// Filled only when FeederGraphics.Load(Doc) succeeds in LoadSegmentFamilies; otherwise
        /// both stay null.
        /// </summary>
        private List<OneLineDiagram.FeederGraphics.OneLine> segmentOneLines = null;
        private List<OneLineDiagram.FeederGraphics.Group> segmentOneLineGroups = null;

        /// <summary>
        /// Built once by the SegmentGroupItemSource getter and never rebuilt, because the segment
        /// groups are loaded only in the constructor.
        /// </summary>
        private List<string> segmentGroupItemSource = null;

        /// <summary>
        /// Public bindings go through SegmentFamilyIsEnabled, which raises the change notification
        /// that a direct field write would not.
        /// </summary>
        private bool segmentFamilyIsEnabled = true; //control availability
        private List<string> segmentFamilyItemSource = null;

        private bool segmentTypeIsEnabled = true; //control availability
        private List<string> segmentTypeItemSource = null;

        /// <summary>
        /// Each view model gets its own copy of this two-entry list; its text must match the "Yes"
        /// comparisons in the setters.
        /// </summary>
        private ObservableCollection<string> _upsizeForVoltageDropItemSource = new ObservableCollection<string>()
        {
            @"Yes",
            @"No"
        };

        private ObservableCollection<string> _canCalculateVoltageDropItemSource = new ObservableCollection<string>()
        {
            @"Yes",
            @"No"
        };

        /// <summary>
        /// Both stay null until the first get of oneLineEndOfLineGroups or
        /// oneLineEndOfLineOneLines, which loads EquipmentGraphics and caches the result.
        /// </summary>
        private List<OneLineDiagram.EquipmentGraphics.Group> _oneLineEndOfLineGroups = null;
        private List<OneLineDiagram.EquipmentGraphics.OneLine> _oneLineEndOfLineOneLines = null;

        private List<string> classAEndOfLineGroupItemSource = null;
        /// <summary>
        /// These public auto-properties are the backing stores for the PascalCase IsEnabled
        /// properties. Assigning them directly changes the value without raising a change
        /// notification.
        /// </summary>
        public bool classAEndOfLineGraphicIsEnabled { get; set; } = true; //control availability
        private List<string> classAEndOfLineGraphicItemSource = null;
        public bool classAEndOfLineTypeIsEnabled { get; set; } = true; //control availability
        private List<string> classAEndOfLineTypeItemSource = null;

        private List<string> classBEndOfLineGroupItemSource = null;
        public bool classBEndOfLineGraphicIsEnabled { get; set; } = true; //control availability
        private List<string> classBEndOfLineGraphicItemSource = null;
        public bool classBEndOfLineTypeIsEnabled { get; set; } = true; //control availability
        private List<string> classBEndOfLineTypeItemSource = null;

        // ***** Constructor *****

        public CircuitTypesViewModel(Document doc)
        {
            // Every loader below reads Doc, so it has to be assigned first.
            Doc = doc;

            // Order matters: LoadCircuitTypes ends in SortCircuitTypes, which selects the first
            // type. That selection runs UpdateSelectedInfo, which reads segmentOneLines and
            // CableGroupItemSource, so both must already be loaded.
            LoadSegmentFamilies();
            LoadCableGroups();
            LoadCircuitTypes();

            // These are static members of CircuitTypeModel, so they point at the most recently
            // constructed view model. A rename triggers a re-sort here.
            CircuitTypeModel.OnNameChanged = SortCircuitTypes;

            // When a rename is reverted, the view can use RequestFocusOnCircuitName to move focus
            // back to the name field.
            CircuitTypeModel.OnNameReverted = () =>
            {
                RequestFocusOnCircuitName?.Invoke();
            };

            // Refreshes the segment combos again for the selected type. It returns at once when no
            // circuit type was loaded.
            UpdateSegmentGraphicItems();

            // The snapshot is taken after selection has run. Values the setters wrote during
            // loading, such as a replaced default cable group, are therefore part of the baseline
            // and do not count as changes.
            _loadedValues = SavedValues();
        }

        /// <summary>
        /// Ordering by Ix rather than by display order means a re-sort alone never changes the
        /// snapshot. For example, types with Ix 1 and 0 always join as the Ix 0 text, a newline,
        /// then the Ix 1 text.
        /// </summary>
        private string SavedValues()
        {
            // Return all circuit types concatenated,
            // or "" if there are none.
            return string.Join(
                "\n",
                CircuitTypes
                    .OrderBy(x => x.Ix)
                    .Select(x => x.SavedValues()));
        }

        /// <summary>
        /// Recomputed on every read by rebuilding the full snapshot string.
        /// </summary>
        public bool HasChanges => SavedValues() != _loadedValues;

        // ***** Public methods *****

        /// <summary>
        /// Subscribe to be notified of a warning for the code that opens the window.
        /// </summary>
        public event Action RequestFocusOnCircuitTypes;
        /// <summary>
        /// Raised when a name edit is reverted and after CopyCircuitType, so the new copy's name
        /// can be edited straight away.
        /// </summary>
        public event Action RequestFocusOnCircuitName;

        public CircuitTypeModel SelectedCircuitType
        {
            get => _selectedCircuitType;
            set
            {
                // Assigning the same reference does nothing, so re-selecting after a sort does not
                // refresh the combos or write to the model.
                if (_selectedCircuitType == value)
                    return;

                _selectedCircuitType = value;
                RaisePropertyChanged(nameof(SelectedCircuitType));

                // Runs after the notification, so bound combos refresh against the newly selected
                // type.
                UpdateSelectedInfo();
            }
        }

        private void UpdateSelectedInfo()
        {
            // A null selection leaves every combo showing its previous values.
            if (SelectedCircuitType != null)
            {
                UpdateSegmentGraphicItems();

                // First() throws when there are no cable groups. A stored group name that is not
                // in the list is replaced by the first group, and the setter then writes that
                // replacement into the model.
                SelectedCableGroup = CableGroupItemSource.FirstOrDefault(x => x.sName == SelectedCircuitType.DefaultCableGroup) ?? CableGroupItemSource.First();
                // The group setter has already reloaded the sizes for the chosen group. This line
                // re-picks the stored size, or the first size when it is missing.
                SelectedCableSize = CableSizeItemSource.FirstOrDefault(x => x.sName == SelectedCircuitType.DefaultCableSize) ?? CableSizeItemSource.FirstOrDefault();
                // Converts the stored bools to combo text. The setters then write the same values
                // back.
                UpsizeForVoltageDropSelectedItem = SelectedCircuitType.UpsizeForVd ? @"Yes" : @"No";
                CanCalculateVoltageDropSelectedItem = SelectedCircuitType.CanCalcVd ? @"Yes" : @"No";

                // End-of-line combos are refreshed last, from the same selected model.
                UpdateEndOfLineItems();
            }
        }

        public ObservableCollection<CircuitTypeModel> CircuitTypes
        {
            get => _circuitTypes;
            set
            {
                // Replacing the collection is how sorting reaches the view. The old collection is
                // discarded.
                _circuitTypes = value;
                RaisePropertyChanged(nameof(CircuitTypes));
            }
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                // In this class it is only ever set to true, after a successful save.
                _dialogResult = value;
                RaisePropertyChanged(nameof(DialogResult));
            }
        }

        // ***** Private methods *****

        private Document Doc { get; set; }

        private bool HasSelectedCircuitType()
        {
            // Used as the canExecute check for delete and copy.
            return SelectedCircuitType != null;
        }

        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    // OK is enabled only when CanOkClick returns true.
                    _cmdOK = new RelayCommand(p => OkClick(), a => CanOkClick());
                }
                return _cmdOK;
            }
        }

        private void OkClick()
        {
            // A let-it-crash approach requires a process restart to
            // return to "normal functioning." That would mean we need
            // to check SaveCircuitTypes() before
            // "DialogResult = true" and close the window.
            if (!SaveCircuitTypes())
                return;

            // Reached only after a successful save. On failure SaveCircuitTypes has already shown
            // its message and the dialog stays open.
            DialogResult = true;
        }

        private bool CanOkClick()
        {
            // Only the selected type's HasErrors is checked; other types in the list are not
            // validated here.
            if (SelectedCircuitType == null)
            {
                return false;
            }
            else if (SelectedCircuitType.HasErrors)
            {
                return false;
            }

            return true;
        }

        // Graphic things

        private bool IsVaries(string value) => value == EditMultiUtil.Varies;

        /// <summary>
        /// Returns false for null or empty text and true only for the exact sentinel string.
        /// </summary>
        private bool IsDefault(string value) => !string.IsNullOrEmpty(value) ? value == @"Use project options setting" : false;

        /// <summary>
        /// Treats null, empty and the literal "None" as "no graphic chosen".
        /// </summary>
        private bool IsNoneOrEmpty(string value) => string.IsNullOrEmpty(value) || value == @"None";

        /// <summary>
        /// Collects up to three family file names from the segment family and the class A and class
        /// B end-of-line graphics. Sentinel values are skipped, and CheckFamilyExists runs once for
        /// the batch.
        /// </summary>
        public void CheckIfGraphicExists()
        {
            List<string> fileValueToCheck = new();

            if (!IsDefault(segmentFamilySelectedItem) && !IsVaries(segmentFamilySelectedItem) && !IsNoneOrEmpty(segmentFamilySelectedItem))
            {
                // Combos show Names, so the Name is translated to its File. An unmatched Name is
                // passed on as it is.
                var temp = segmentOneLines.FirstOrDefault(x => x.Name == segmentFamilySelectedItem);
                var t = segmentFamilySelectedItem;
                if (temp != null)
                {
                    t = temp.File;
                }
                fileValueToCheck.Add(t);
            }

            if (!IsDefault(classAEndOfLineGraphicSelectedItem) && !IsVaries(classAEndOfLineGraphicSelectedItem) && !IsNoneOrEmpty(classAEndOfLineGraphicSelectedItem))
            {
                // Class A graphics are looked up only within the currently selected class A group.
                var temp = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == classAEndOfLineGraphicSelectedItem);
                var t = classAEndOfLineGraphicSelectedItem;
                if (temp != null)
                {
                    t = temp.File;
                }
                fileValueToCheck.Add(t);
            }

            if (!IsDefault(classBEndOfLineGraphicSelectedItem) && !IsVaries(classBEndOfLineGraphicSelectedItem) && !IsNoneOrEmpty(classBEndOfLineGraphicSelectedItem))
            {
                // Class B graphics are looked up only within the currently selected class B group.
                var temp = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == classBEndOfLineGraphicSelectedItem);
                var t = classBEndOfLineGraphicSelectedItem;
                if (temp != null)
                {
                    t = temp.File;
                }
                fileValueToCheck.Add(t);
            }

            // Nothing to check when every graphic is a sentinel, "None" or empty.
            if (fileValueToCheck.Count == 0)
                return;

            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, fileValueToCheck, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        // Circuit Types

        private CircuitTypeModel CreateCircuitType(int ix, string name)
        {
            // The lambda is the name-uniqueness rule handed to the model. It rejects a proposed
            // name when any other instance, compared by reference, already has it ignoring case.
            // For example, "lighting" clashes with an existing "Lighting", while the model never
            // clashes with itself.
            return new CircuitTypeModel(
                (model, proposedName) =>
                {
                    return !CircuitTypes.Any(x =>
                        x != model &&
                        x.Name.Equals(proposedName, StringComparison.OrdinalIgnoreCase));
                })
            {
                // An iEolGraphic value of 0 means "Use project options setting" for that class,
                // and empty family and type strings show as the project-options sentinel in the
                // segment combos.
                Ix = ix,
                Name = name,
                Label = "",
                SegmentFamily = "",
                SegmentType = "",
                DefaultCableGroup = "",
                DefaultCableSize = "",
                UpsizeForVd = false,
                CanCalcVd = false,
                iEolGraphicClassA = 0,
                iEolGraphicClassB = 0
            };
        }

        /// <summary>
        /// Sets the label and segment family and type. The cable and voltage-drop properties are
        /// left at whatever the model defaults to.
        /// </summary>
        private CircuitTypeModel CreateCircuitType(int ix, string name, string label, string family, string type)
        {
            return new CircuitTypeModel(
                (model, proposedName) =>
                {
                    // Same uniqueness rule as the other overload, reading the live CircuitTypes at
                    // call time.
                    return !CircuitTypes.Any(x =>
                        x != model &&
                        x.Name.Equals(proposedName, StringComparison.OrdinalIgnoreCase));
                })
            {
                Ix = ix,
                Name = name,
                Label = label,
                SegmentFamily = family,
                SegmentType = type,
                iEolGraphicClassA = 0,
                iEolGraphicClassB = 0
            };
        }

        public void OnNameCommitted()
        {
            // Sorts ordinally ignoring case, unlike SortCircuitTypes, which uses the natural
            // comparer.
            var sortedList = CircuitTypes
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            CircuitTypes = new ObservableCollection<CircuitTypeModel>(sortedList);

            // Re-selects by exact, case-sensitive Name match, taking the first on duplicates. If
            // the match is the same instance, the setter's reference check skips any refresh.
            SelectedCircuitType = sortedList
                .FirstOrDefault(x => x.Name == SelectedCircuitType?.Name);
        }

        /// <summary>
        /// Returns false on error.
        /// </summary>
        private bool SaveCircuitTypes()
        {
            // Any exception from the save is shown to the user and turned into false, so OkClick
            // keeps the dialog open.
            try
            {
                var helper = new CircuitTypeStorageHelper(Doc);
                helper.Save(CircuitTypes);
                return true;
            }
            catch (Exception ex)
            {
                DMUtil.MessageBox("Error saving circuit types.", ex.Message);
                return false;
            }
        }

        private void LoadCircuitTypes()
        {
            // The empty collection is created before Load so the validator lambda, which reads
            // CircuitTypes each time it runs, always sees the current collection.
            CircuitTypes = new ObservableCollection<CircuitTypeModel>();
            var helper = new CircuitTypeStorageHelper(Doc);
            // The lambda reads the CircuitTypes property, not a captured list, so it still checks
            // the right items after a later sort replaces the collection.
            var result = helper.Load((model, name) =>
            {
                return !CircuitTypes.Any(x =>
                    x != model &&
                    x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            });

            foreach (var r in result)
                CircuitTypes.Add(r);

            // With nothing selected yet, sorting selects the first type, and that selection fills
            // all the combos.
            SortCircuitTypes();
        }

        public void SortCircuitTypes()
        {
            // Captured before the collection is replaced so the same instance can be restored
            // afterwards.
            var selected = SelectedCircuitType;

            List<CircuitTypeModel> sortedList;
            // DMUtil.NaturalComparer is disposable, so it is scoped to the sort.
            using (var comparer = new DMUtil.NaturalComparer())
            {
                sortedList = CircuitTypes
                    .OrderBy(ct => ct.Name, comparer)
                    .ToList();
            }

            // A new collection instance is raised through the property so the view re-binds.
            CircuitTypes = new ObservableCollection<CircuitTypeModel>(sortedList);

            // With no prior selection and an empty list, FirstOrDefault yields null and nothing is
            // selected.
            if (selected == null)
            {
                // Pick the first of the sorted list.
                SelectedCircuitType = sortedList.FirstOrDefault();
            }
            else
            {
                // Keep the same item selected after sorting.
                SelectedCircuitType = sortedList
                    .FirstOrDefault(x => x == selected);
            }
        }

        public ICommand CmdDelete
        {
            get
            {
                if (_cmdDelete == null)
                {
                    // Delete is enabled only while a circuit type is selected.
                    _cmdDelete = new RelayCommand(
                        p => DeleteCircuitType(),
                        a => HasSelectedCircuitType());
                }
                return _cmdDelete;
            }
        }

        /// <summary>
        /// Caps how many users the error message lists. With 25 users, 20 are listed followed by
        /// "and 5 more".
        /// </summary>
        const int _numberOfRowsToShow = 20;

        private void DeleteCircuitType()
        {
            if (SelectedCircuitType == null)
                return;

            // At least one circuit type must remain, so the last one cannot be deleted.
            if (CircuitTypes.Count == 1)
            {
                DMUtil.MessageBoxError("Cannot delete the last circuit type.");
                return;
            }

            var name = SelectedCircuitType.Name;

            // Both checks run against the saved document under the type's current name, not the
            // in-memory list.
            var users = CircuitTypeStorageHelper.CircuitTypeElementUsers(Doc, name);

            bool isProjectDefault = CircuitTypeStorageHelper.IsProjectDefaultCircuitType(Doc, name);
            
            // A type in use by any element, or set as the project default, blocks deletion. The
            // message lists every reason that applies.
            if (users.Count > 0 || isProjectDefault)
            {
                var sb = new StringBuilder();
                sb.Append("\"" + name + "\" cannot be deleted because it is still in use.");

                if (isProjectDefault)
                {
                    sb.Append(Environment.NewLine + Environment.NewLine);
                    sb.Append("It is the default circuit type for this project." +
                        "In the \"Customization->Project Options\" command, select a different \"Default circuit type\" first.");
                }

                if (users.Count > 0)
                {
                    sb.Append(Environment.NewLine + Environment.NewLine);
                    // Chooses the singular or plural wording: 1 gives "1 item uses it:" and 3
                    // gives "3 items use it:".
                    sb.Append(users.Count == 1 ? "1 item uses it:" : users.Count + " items use it:");
                    sb.Append(Environment.NewLine);
                    foreach (var user in users.Take(_numberOfRowsToShow))
                    {
                        sb.Append(Environment.NewLine + "    " + user);
                    }
                    if (users.Count > _numberOfRowsToShow)
                    {
                        sb.Append(Environment.NewLine + "    and " + (users.Count - _numberOfRowsToShow) + " more");
                    }

                    sb.Append(Environment.NewLine + Environment.NewLine);
                    sb.Append("Change those to a different circuit type first.");
                }                

                DMUtil.MessageBoxError(sb.ToString());
                return;
            }

            // The index is read before removal so the neighbour above can be selected afterwards.
            int index = CircuitTypes.IndexOf(SelectedCircuitType);

            var removed = SelectedCircuitType;
            // The removal is in memory only; it reaches the document when OK saves the list.
            CircuitTypes.Remove(removed);

            // Removing index 2 from [A, B, C] selects B at index 1. Removing index 0 fails the
            // first test, so the new first item is selected.
            if (index > 0 && index - 1 < CircuitTypes.Count)
            {
                SelectedCircuitType = CircuitTypes[index - 1];
            }
            else if (CircuitTypes.Count > 0)
            {
                SelectedCircuitType = CircuitTypes.First();
            }
            else
            {
                SelectedCircuitType = null;
            }
        }

        public ICommand CmdAdd
        {
            get
            {
                if (_cmdAdd == null)
                {
                    // No canExecute is given, so Add is always enabled.
                    _cmdAdd = new RelayCommand(
                        p => AddCircuitType());
                }
                return _cmdAdd;
            }
        }

        private void AddCircuitType()
        {
            string baseName = "New Circuit Type";
            string uniqueName = baseName;
            int i = 1;

            // Case-insensitive search for a free name. If "New Circuit Type" and "New Circuit Type
            // 1" both exist, the loop yields "New Circuit Type 2".
            while (CircuitTypes.Any(x =>
                x.Name.Equals(uniqueName, StringComparison.OrdinalIgnoreCase)))
            {
                uniqueName = $"{baseName} {i++}";
            }

            // Ix is one past the current maximum and 0 for an empty list. A deleted index is
            // therefore never reused while higher ones exist.
            int maxIndex = CircuitTypes.Any()
                ? CircuitTypes.Max(x => x.Ix) + 1
                : 0;

            var newCircuitType = CreateCircuitType(maxIndex, uniqueName);

            CircuitTypes.Add(newCircuitType);

            // Sorting keeps the previous selection, so the new item is selected explicitly
            // afterwards.
            SortCircuitTypes();

            SelectedCircuitType = newCircuitType;
        }

        public ICommand CmdCopy
        {
            get
            {
                if (_cmdCopy == null)
                {
                    _cmdCopy = new RelayCommand(
                        p => CopyCircuitType(),
                        a => HasSelectedCircuitType());
                }
                return _cmdCopy;
            }
        }

        private void CopyCircuitType()
        {
            // The command is disabled without a selection; this guards direct calls.
            if (SelectedCircuitType == null)
                return;

            string originalName = SelectedCircuitType.Name;

            string baseName;
            int next = 1;

            // Lazily captures the base name and then an optional " Copy" with an optional number,
            // ignoring case. "Lighting" yields base "Lighting" with no number. "Lighting Copy 3"
            // yields base "Lighting" and 3. "Lighting copy" yields base "Lighting" and an empty
            // group.
            var match = Regex.Match(originalName, @"^(.*?)(?: Copy(?: (\d+))?)?$", RegexOptions.IgnoreCase);

            if (match.Success)
            {
                baseName = match.Groups[1].Value.Trim();

                // An empty number group, or digits too large for an int, fail TryParse and leave
                // next at 1. "Lighting Copy 3" gives next 4, so the first proposal is "Lighting
                // Copy 4".
                if (int.TryParse(match.Groups[2].Value, out int num))
                {
                    next = num + 1;
                }
            }
            else
            {
                baseName = originalName;
            }

            string proposedName = $"{baseName} Copy {next}";

            // Increments until the name is unused ignoring case. If "Lighting Copy 1" exists,
            // copying "Lighting" yields "Lighting Copy 2".
            while (CircuitTypes.Any(x =>
                x.Name.Equals(proposedName, StringComparison.OrdinalIgnoreCase)))
            {
                next++;
                proposedName = $"{baseName} Copy {next}";
            }

            int maxIndex = CircuitTypes.Any()
                ? CircuitTypes.Max(x => x.Ix) + 1
                : 0;

            // The copy gets a new Ix and name, and every other setting is copied from the source
            // below.
            var newCircuitType = CreateCircuitType(maxIndex, proposedName);
            newCircuitType.Label = SelectedCircuitType.Label;
            newCircuitType.AddressPrefix = SelectedCircuitType.AddressPrefix;
            newCircuitType.AddressSuffix = SelectedCircuitType.AddressSuffix;
            newCircuitType.SegmentFamily = SelectedCircuitType.SegmentFamily;
            newCircuitType.SegmentType = SelectedCircuitType.SegmentType;
            newCircuitType.DefaultCableGroup = SelectedCircuitType.DefaultCableGroup;
            newCircuitType.DefaultCableSize = SelectedCircuitType.DefaultCableSize;
            newCircuitType.UpsizeForVd = SelectedCircuitType.UpsizeForVd;
            newCircuitType.CanCalcVd = SelectedCircuitType.CanCalcVd;
            newCircuitType.iEolGraphicClassA = SelectedCircuitType.iEolGraphicClassA;
            newCircuitType.sEolGraphicClassA = SelectedCircuitType.sEolGraphicClassA;
            newCircuitType.sEolTypeClassA = SelectedCircuitType.sEolTypeClassA;
            newCircuitType.iEolGraphicClassB = SelectedCircuitType.iEolGraphicClassB;
            newCircuitType.sEolGraphicClassB = SelectedCircuitType.sEolGraphicClassB;
            newCircuitType.sEolTypeClassB = SelectedCircuitType.sEolTypeClassB;
            newCircuitType.sEolDeviceLabel = SelectedCircuitType.sEolDeviceLabel;

            CircuitTypes.Add(newCircuitType);

            // Sort first, then select the copy, because sorting restores the prior selection.
            SortCircuitTypes();

            SelectedCircuitType = newCircuitType;

            // Moves focus to the name box so the copy can be renamed at once.
            RequestFocusOnCircuitName?.Invoke();
        }

        // Segment families

        private void LoadSegmentFamilies()
        {
            // When loading fails, segmentOneLines and segmentOneLineGroups stay null.
            if (OneLineDiagram.FeederGraphics.Load(Doc))
            {
                // The group list and the graphic list are taken from FeederGraphics after a
                // successful load.
                segmentOneLineGroups = OneLineDiagram.FeederGraphics.SegmentGroupList.ToList();
                segmentOneLines = OneLineDiagram.FeederGraphics.SegmentGraphicList.ToList();
            }
        }

        private void UpdateSegmentGraphicItems()
        {
            // Without a selected type there is nothing to show, so the combos are left unchanged.
            if (_selectedCircuitType == null)
                return;

            // An empty or unknown SegmentFamily file resolves to the project-options sentinel,
            // which disables the family and type combos.
            var group = GetGroupFromFamilyFileName(_selectedCircuitType.SegmentFamily);

            // Written to the field and raised directly, bypassing SetSegmentGroupSelectedItem, so
            // showing a type does not clear or rewrite its stored family.
            segmentGroupSelectedItem = group;
            RaisePropertyChanged(nameof(SegmentGroupSelectedItem));

            // Must match the sentinel string exactly.
            if (group == @"Use project options setting")
            {
                UpdateSegmentAsProjectOptions();
                return;
            }

            SegmentFamilyIsEnabled = true;
            SegmentTypeIsEnabled = true;

            segmentFamilyItemSource = GetSegmentFamilyItemSource();
            RaisePropertyChanged(nameof(SegmentFamilyItemSource));

            // The model stores a File, but the combo shows that one-line's Name. A stored file not
            // found in the graphics list falls back to the first family of the resolved group.
            segmentFamilySelectedItem = segmentOneLines.Any(x => x.File == _selectedCircuitType.SegmentFamily) ? segmentOneLines.FirstOrDefault(x => x.File == _selectedCircuitType.SegmentFamily).Name : segmentFamilyItemSource.FirstOrDefault();
            RaisePropertyChanged(nameof(SegmentFamilySelectedItem));

            segmentTypeItemSource = GetSegmentTypeItemSource();
            RaisePropertyChanged(nameof(SegmentTypeItemSource));

            // A stored type missing from the family's type list shows the first type instead,
            // without writing it back to the model.
            segmentTypeSelectedItem = segmentTypeItemSource.Any(x => x == _selectedCircuitType.SegmentType) ? _selectedCircuitType.SegmentType : segmentTypeItemSource.FirstOrDefault();
            RaisePropertyChanged(nameof(SegmentTypeSelectedItem));
        }

        private void UpdateSegmentAsProjectOptions()
        {
            // A single sentinel entry keeps the disabled combos showing a value.
            segmentFamilyItemSource = new List<string>() { @"Use project options setting" };
            RaisePropertyChanged(nameof(SegmentFamilyItemSource));

            segmentFamilySelectedItem = @"Use project options setting";
            RaisePropertyChanged(nameof(SegmentFamilySelectedItem));

            segmentTypeItemSource = new List<string>() { @"Use project options setting" };
            RaisePropertyChanged(nameof(SegmentTypeItemSource));

            segmentTypeSelectedItem = @"Use project options setting";
            RaisePropertyChanged(nameof(SegmentTypeSelectedItem));

            SegmentFamilyIsEnabled = false;
            SegmentTypeIsEnabled = false;
        }

        /// <summary>
        /// Resolves a stored file to its one-line and then to that one-line's group name. Either
        /// lookup failing returns the sentinel.
        /// </summary>
        private string GetGroupFromFamilyFileName(string familyName)
        {
            var oneLine = segmentOneLines.FirstOrDefault(x => x.File == familyName);

            if (oneLine == null)
                return @"Use project options setting";

            var group = segmentOneLineGroups.FirstOrDefault(x => x.Id == oneLine.GroupId);

            if (group == null)
                return @"Use project options setting";

            return group.Name;
        }

        public List<string> SegmentGroupItemSource
        {
            get
            {
                if (segmentGroupItemSource == null)
                {
                    // Group names are sorted, with the sentinel inserted at the top so it is
                    // always the first choice.
                    segmentGroupItemSource = segmentOneLineGroups.Select(x => x.Name).OrderBy(x => x).ToList();
                    segmentGroupItemSource.Insert(0, @"Use project options setting");
                }
                return segmentGroupItemSource;
            }
        }

        public string SegmentGroupSelectedItem
        {

            get => segmentGroupSelectedItem;
            set => SetSegmentGroupSelectedItem(value);
        }
        private void SetSegmentGroupSelectedItem(string value)
        {
            // Ignored without a selected type or when the value is unchanged.
            if (SelectedCircuitType == null) return;
            if (value == segmentGroupSelectedItem) return;

            segmentGroupSelectedItem = value;
            RaisePropertyChanged(nameof(SegmentGroupSelectedItem));

            if (value == @"Use project options setting")
            {
                // Choosing project options clears both stored segment values to empty strings.
                SelectedCircuitType.SegmentFamily = "";
                SelectedCircuitType.SegmentType = string.Empty;
                UpdateSegmentAsProjectOptions();

                return;
            }

            SegmentFamilyIsEnabled = true;

            segmentFamilyItemSource = GetSegmentFamilyItemSource();
            RaisePropertyChanged(nameof(SegmentFamilyItemSource));

            // Assigned through the property so its setter writes the first family's File and
            // cascades to the type list. An empty group yields null, which that setter ignores,
            // leaving the model's previous family.
            SegmentFamilySelectedItem = segmentFamilyItemSource.FirstOrDefault();
        }

        public bool SegmentFamilyIsEnabled
        {
            get => segmentFamilyIsEnabled;
            set
            {
                // Always raises, even when the value is unchanged.
                segmentFamilyIsEnabled = value;
                RaisePropertyChanged(nameof(SegmentFamilyIsEnabled));
            }
        }
        public List<string> SegmentFamilyItemSource
        {
            get
            {
                if (segmentFamilyItemSource == null)
                {
                    segmentFamilyItemSource = GetSegmentFamilyItemSource();
                }
                return segmentFamilyItemSource;
            }
        }
        private List<string> GetSegmentFamilyItemSource()
        {
            // Filters by the currently selected group name, so segmentGroupSelectedItem must be
            // set before this is called.
            var selectedGroup = segmentOneLineGroups.FirstOrDefault(x => x.Name == segmentGroupSelectedItem);

            // An unknown group or the sentinel returns a one-entry sentinel list.
            if (selectedGroup == null)
            {
                return new List<string>() { @"Use project options setting" };
            }

            // Family names in the group, sorted alphabetically by display name.
            var filtered = segmentOneLines
                .Where(x => x.GroupId == selectedGroup.Id)
                .Select(x => x.Name)
                .OrderBy(x => x)
                .ToList();

            return filtered;
        }

        public string SegmentFamilySelectedItem
        {

            get => segmentFamilySelectedItem;
            set => SetSegmentFamilySelectedItem(value);
        }
        private void SetSegmentFamilySelectedItem(string value)
        {
            // Null or empty is ignored, which is what happens when a group has no families.
            if (string.IsNullOrEmpty(value)) return;
            if (segmentFamilySelectedItem == value) return;

            segmentFamilySelectedItem = value;
            RaisePropertyChanged(nameof(SegmentFamilySelectedItem));

            // Translates the chosen Name to its File. An unknown Name stores an empty string,
            // which later shows as project options. Requires a selected circuit type.
            _selectedCircuitType.SegmentFamily = segmentOneLines.FirstOrDefault(x => x.Name == value)?.File ?? string.Empty;

            // The type list depends on segmentFamilySelectedItem, so it is rebuilt only after that
            // field is set.
            segmentTypeItemSource = GetSegmentTypeItemSource();
            RaisePropertyChanged(nameof(SegmentTypeItemSource));

            SegmentTypeIsEnabled = true;
            // Goes through the property so the first type is written into the model.
            SegmentTypeSelectedItem = segmentTypeItemSource.FirstOrDefault();

            // Runs on every real family change, so a missing family file is reported right after
            // it is chosen.
            CheckIfSegmentGraphicExists();
        }

        public void CheckIfSegmentGraphicExists()
        {
            // Sentinels and Varies name no family file, so there is nothing to check.
            if (segmentFamilySelectedItem == EditMultiUtil.Varies ||
                segmentFamilySelectedItem == "Use project options setting")
                return;

            if (IsNoneOrEmpty(segmentFamilySelectedItem)) return; //return if graphic is not being set

            var temp = segmentOneLines.FirstOrDefault(x => x.Name == segmentFamilySelectedItem);
            var t = segmentFamilySelectedItem;
            if (temp != null)
            {
                // Falls back to the raw Name when it is not found among the segment one-lines.
                t = temp.File;
            }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, t, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        public bool SegmentTypeIsEnabled
        {
            get => segmentTypeIsEnabled;
            set
            {
                // Always raises, even when the value is unchanged.
                segmentTypeIsEnabled = value;
                RaisePropertyChanged(nameof(SegmentTypeIsEnabled));
            }
        }
        public List<string> SegmentTypeItemSource
        {
            get
            {
                if (segmentTypeItemSource == null)
                {
                    segmentTypeItemSource = GetSegmentTypeItemSource();
                }
                return segmentTypeItemSource;
            }
        }
        private List<string> GetSegmentTypeItemSource()
        {
            // Looks up the selected family by display Name to get its File.
            var selectedOneLine = segmentOneLines.FirstOrDefault(x => x.Name == segmentFamilySelectedItem);

            if (selectedOneLine == null)
            {
                // Without a matching family, the type list is just the sentinel.
                return new List<string>() { @"Use project options setting" };
            }

            var list = OneLineDiagram.FeederGraphics.TypeList(selectedOneLine.File, Doc);

            // Also stores the list in the field, a side effect the callers repeat by assigning the
            // return value themselves.
            segmentTypeItemSource = list;

            return list;
        }

        public string SegmentTypeSelectedItem
        {

            get => segmentTypeSelectedItem;
            set => SetSegmentTypeSelectedItem(value);
        }
        private void SetSegmentTypeSelectedItem(string value)
        {
            // Null or empty is ignored, which is how an empty type list leaves the stored type
            // alone.
            if (string.IsNullOrEmpty(value)) return;

            // There is no unchanged check here, so re-selecting the same type writes it to the
            // model again.
            segmentTypeSelectedItem = value;
            RaisePropertyChanged(nameof(SegmentTypeSelectedItem));

            // Requires a selected circuit type.
            _selectedCircuitType.SegmentType = value;
        }

        // Cable Group & Size

        public WireSizeGroup SelectedCableGroup
        {
            get => _selectedCableGroup;
            set
            {
                // A changed group writes its sName into the selected model and reloads the sizes,
                // which then writes a size as well.
                if (_selectedCableGroup != value)
                {
                    if (_selectedCableGroup != value)
                    {
                        _selectedCableGroup = value;
                        if (SelectedCircuitType != null)
                        {
                            SelectedCircuitType.DefaultCableGroup = _selectedCableGroup.sName;
                        }

                        RaisePropertyChanged(nameof(SelectedCableGroup));
                        // Runs after the notification, so the size list always follows the group
                        // shown.
                        LoadCableSizes();
                    }
                }
            }
        }

        public ObservableCollection<WireSizeGroup> CableGroupItemSource
        {
            get { return _cableGroupItemSource; }
            set
            {
                _cableGroupItemSource = value;
                RaisePropertyChanged(nameof(CableGroupItemSource));
            }
        }

        public void LoadCableGroups()
        {
            // A null result from WireSizeGroup.GetList is treated the same as an empty list.
            var groups = WireSizeGroup.GetList(Doc) ?? new List<WireSizeGroup>();

            if (groups == null || groups.Count == 0)
            {
                CableGroupItemSource = new ObservableCollection<WireSizeGroup>();
                // With no groups, the selection is cleared, and the setter's reload leaves an
                // empty size list.
                SelectedCableGroup = null;
            }
            else
            {
                // Groups are ordered with the natural comparer, which is disposed after the sort.
                using (var comparer = new DMUtil.NaturalComparer())
                {
                    groups.Sort(comparer);
                }

                CableGroupItemSource = new ObservableCollection<WireSizeGroup>(groups);

                // In the constructor no circuit type is selected yet, so this default changes no
                // model.
                if (SelectedCableGroup == null)
                {
                    SelectedCableGroup = CableGroupItemSource.FirstOrDefault();
                }
            }
        }

        public WireSize SelectedCableSize
        {
            get => _selectedCableSize;
            set
            {
                // There is no change check, so every assignment raises a notification.
                _selectedCableSize = value;

                // A null size does not clear the stored DefaultCableSize.
                if (SelectedCircuitType != null && _selectedCableSize != null)
                {
                    SelectedCircuitType.DefaultCableSize = _selectedCableSize.sName;
                }

                RaisePropertyChanged(nameof(SelectedCableSize));
            }
        }

        public ObservableCollection<WireSize> CableSizeItemSource
        {
            get { return _cableSizeItemSource; }
            set
            {
                _cableSizeItemSource = value;
                RaisePropertyChanged(nameof(CableSizeItemSource));
            }
        }

        public void LoadCableSizes()
        {
            // No group, or a group with an empty name, gives an empty size list and a null
            // selection.
            var groupName = SelectedCableGroup?.sName;

            if (string.IsNullOrEmpty(groupName))
            {
                CableSizeItemSource = new ObservableCollection<WireSize>();
                SelectedCableSize = null;
            }
            else
            {
                if (_allCableSizes == null)
                {
                    // The full size list is fetched once and reused for every later group.
                    _allCableSizes = WireSize.GetList(Doc);
                }

                // Keeps sizes whose sxWireSizeGroup equals the group's sName exactly.
                var filtered = _allCableSizes.Where(x => x.sxWireSizeGroup == groupName).ToList();

                // Sizes are ordered with WireSize.CompareResistance.
                filtered.Sort(WireSize.CompareResistance);

                CableSizeItemSource = new ObservableCollection<WireSize>(filtered);

                if (SelectedCircuitType != null)
                {
                    // If the stored size is not in the group, the first size is taken instead.
                    // No size is selected when the group has no sizes.
                    SelectedCableSize = CableSizeItemSource.FirstOrDefault
                        (x => x.sName == SelectedCircuitType.DefaultCableSize) ??
                        CableSizeItemSource.FirstOrDefault();
                }
                else
                {
                    // Without a selected circuit type, the first size is shown and no model is
                    // written.
                    SelectedCableSize = CableSizeItemSource.FirstOrDefault();
                }
            }
        }

        public ObservableCollection<string> UpsizeForVoltageDropItemSource
        {
            get { return _upsizeForVoltageDropItemSource; }
            set
            {
                _upsizeForVoltageDropItemSource = value;
                RaisePropertyChanged(nameof(UpsizeForVoltageDropItemSource));
            }
        }
        public string UpsizeForVoltageDropSelectedItem
        {
            get { return _upsizeForVoltageDropSelectedItem; }
            set
            {
                // The text is stored and raised before the model is touched.
                _upsizeForVoltageDropSelectedItem = value;
                RaisePropertyChanged(nameof(UpsizeForVoltageDropSelectedItem));

                // Varies leaves the model unchanged. Any other text except "Yes", including null,
                // stores false.
                if (SelectedCircuitType != null && value != EditMultiUtil.Varies)
                {
                    SelectedCircuitType.UpsizeForVd = value == @"Yes";
                }
            }
        }

        public ObservableCollection<string> CanCalculateVoltageDropItemSource
        {
            get { return _canCalculateVoltageDropItemSource; }
            set
            {
                _canCalculateVoltageDropItemSource = value;
                RaisePropertyChanged(nameof(CanCalculateVoltageDropItemSource));
            }
        }
        public string CanCalculateVoltageDropSelectedItem
        {
            get { return _canCalculateVoltageDropSelectedItem; }
            set
            {
                // The text is stored and raised before the model is touched.
                _canCalculateVoltageDropSelectedItem = value;
                RaisePropertyChanged(nameof(CanCalculateVoltageDropSelectedItem));

                // Same mapping as the upsize flag: only "Yes" stores true, and Varies writes
                // nothing.
                if (SelectedCircuitType != null && value != EditMultiUtil.Varies)
                {
                    SelectedCircuitType.CanCalcVd = value == @"Yes";
                }
            }
        }

        // End of Line

        private void UpdateEndOfLineItems()
        {
            // Called only from UpdateSelectedInfo after its null check, since both methods
            // dereference the model.
            SetClassAEndOfLineGroupGraphicTypeFromCircuitType(_selectedCircuitType);
            SetClassBEndOfLineGroupGraphicTypeFromCircuitType(_selectedCircuitType);
        }

        private List<OneLineDiagram.EquipmentGraphics.Group> oneLineEndOfLineGroups
        {
            get
            {
                // The first access loads EquipmentGraphics and keeps only groups of type
                // ENDOFLINE.
                if (_oneLineEndOfLineGroups == null)
                {
                    OneLineDiagram.EquipmentGraphics.Load(Doc);
                    _oneLineEndOfLineGroups = OneLineDiagram.EquipmentGraphics.GroupList.Where(x => x.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.ENDOFLINE).Select(x => x).ToList();
                }
                return _oneLineEndOfLineGroups;
            }
        }
        public List<OneLineDiagram.EquipmentGraphics.OneLine> oneLineEndOfLineOneLines
        {
            get
            {
                // The first access loads EquipmentGraphics and caches its end-of-line one-line
                // list.
                if (_oneLineEndOfLineOneLines == null)
                {
                    OneLineDiagram.EquipmentGraphics.Load(Doc);
                    _oneLineEndOfLineOneLines = OneLineDiagram.EquipmentGraphics.OneLineListEndOfLine;
                }
                return _oneLineEndOfLineOneLines;
            }
        }

        // End of Line - Class A

        private OneLineDiagram.EquipmentGraphics.Group GetSelectedClassAEndOfLineGroup()
        {
            // Reads the cached end-of-line groups; none gives null.
            var groups = oneLineEndOfLineGroups;

            if (groups == null || groups.Count == 0)
            {
                return null;
            }

            // Before any class A group is chosen, the first group is used.
            if (classAEndOfLineGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }

            // Sentinels such as "None" or "Use project options setting" match no group and yield
            // null, unless a group has that name.
            var selectedGroup = groups.FirstOrDefault(x => x.Name == classAEndOfLineGroupSelectedItem);

            return selectedGroup;
        }

        private List<OneLineDiagram.EquipmentGraphics.OneLine> GetClassAEndOfLineOneLines()
        {
            // A null group gives an empty list, so callers never get null.
            var selectedGroup = GetSelectedClassAEndOfLineGroup();
            if (selectedGroup == null)
            {
                return new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            }

            // Graphics are filtered by the group's Id, keeping their loaded order.
            var filtered = oneLineEndOfLineOneLines
                .Where(x => x.GroupId == selectedGroup.Id)
                .ToList();

            return filtered;
        }

        /// <summary>
        /// Maps the stored code to the combos: 2 is "None", 0 is project options, and any other
        /// value means a specific graphic found by its stored file. Fields are written directly, so
        /// the model is not modified while it is shown.
        /// </summary>
        private void SetClassAEndOfLineGroupGraphicTypeFromCircuitType(CircuitTypeModel ctm)
        {
            string sClassAEndOfLineGraphic;

            // The group list is rebuilt for every shown type.
            classAEndOfLineGroupItemSource = GetClassAEndOfLineGroupItemSource();
            RaisePropertyChanged(nameof(ClassAEndOfLineGroupItemSource));

            // All three combos show "None" and the graphic and type combos are disabled.
            if (ctm.iEolGraphicClassA == 2)
            {
                classAEndOfLineGroupSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassAEndOfLineGroupSelectedItem));

                classAEndOfLineGraphicItemSource = new List<string>() { "None" };
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                classAEndOfLineGraphicSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));
                ClassAEndOfLineGraphicIsEnabled = false;

                classAEndOfLineTypeItemSource = new List<string>() { "None" };
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                classAEndOfLineTypeSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));
                ClassAEndOfLineTypeIsEnabled = false;
            }
            else if (ctm.iEolGraphicClassA == 0)
            {
                classAEndOfLineGroupSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassAEndOfLineGroupSelectedItem));


                classAEndOfLineGraphicItemSource = new List<string>() { @"Use project options setting" };
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                classAEndOfLineGraphicSelectedItem = @"Use project options setting";
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));
                ClassAEndOfLineGraphicIsEnabled = false;

                classAEndOfLineTypeItemSource = new List<string>() { @"Use project options setting" };
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                classAEndOfLineTypeSelectedItem = @"Use project options setting";
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));
                ClassAEndOfLineTypeIsEnabled = false;
            }
            else
            {
                // When the stored file or its group is not found, only the group list has been
                // refreshed, and the other class A combos keep their previous values.
                sClassAEndOfLineGraphic = ctm.sEolGraphicClassA;
                if (oneLineEndOfLineOneLines.Any(x => x.File == sClassAEndOfLineGraphic))
                {
                    var oneLine = oneLineEndOfLineOneLines.FirstOrDefault(x => x.File == sClassAEndOfLineGraphic);
                    if (oneLineEndOfLineGroups.Any(x => x.Id == oneLine.GroupId))
                    {
                        // Sets the group field first, because the graphic list below is filtered
                        // by it.
                        classAEndOfLineGroupSelectedItem = oneLineEndOfLineGroups.FirstOrDefault(x => x.Id == oneLine.GroupId).Name;
                        RaisePropertyChanged(nameof(ClassAEndOfLineGroupSelectedItem));

                        ClassAEndOfLineGraphicIsEnabled = true;
                        classAEndOfLineGraphicItemSource = GetClassAEndOfLineGraphicItemSource();
                        RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                        // Shows the stored graphic's Name. The type list built next is looked up
                        // from this field, so the order matters.
                        classAEndOfLineGraphicSelectedItem = oneLine.Name;
                        RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));

                        ClassAEndOfLineTypeIsEnabled = true;
                        classAEndOfLineTypeItemSource = GetClassAEndOfLineTypeItemSource();
                        RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                        // A stored type missing from the list leaves the previous type selection
                        // showing.
                        if (classAEndOfLineTypeItemSource.Any(x => x == ctm.sEolTypeClassA))
                        {
                            classAEndOfLineTypeSelectedItem = ctm.sEolTypeClassA;
                            RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));
                        }
                    }
                }
            }
        }

        public List<string> ClassAEndOfLineGroupItemSource
        {
            get
            {
                // Built lazily on first binding; refreshed explicitly whenever a type is shown.
                if (classAEndOfLineGroupItemSource == null)
                {
                    classAEndOfLineGroupItemSource = GetClassAEndOfLineGroupItemSource();
                }
                return classAEndOfLineGroupItemSource;
            }
        }
        private List<string> GetClassAEndOfLineGroupItemSource()
        {
            // Group names keep their loaded order, with the sentinel first and "None" last. Groups
            // X and Y give ["Use project options setting", "X", "Y", "None"].
            var list = oneLineEndOfLineGroups.Select(x => x.Name).ToList();
            list.Insert(0, @"Use project options setting");
            list.Add(@"None");

            return list;
        }

        public string ClassAEndOfLineGroupSelectedItem
        {
            get => classAEndOfLineGroupSelectedItem;
            set => SetClassAEndOfLineGroupSelectedItem(value);
        }
        private void SetClassAEndOfLineGroupSelectedItem(string value)
        {
            // Unchanged values are ignored. Any other change is written into the model, so a
            // circuit type must be selected.
            if (value == classAEndOfLineGroupSelectedItem) return;
            classAEndOfLineGroupSelectedItem = value;
            RaisePropertyChanged(nameof(ClassAEndOfLineGroupSelectedItem));

            // Code 0 with empty graphic and type strings means the project options setting
            // applies.
            if (value == "Use project options setting")
            {
                _selectedCircuitType.iEolGraphicClassA = 0;
                _selectedCircuitType.sEolGraphicClassA = "";
                _selectedCircuitType.sEolTypeClassA = "";

                classAEndOfLineGraphicItemSource = new List<string>() { "Use project options setting" };
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                classAEndOfLineGraphicSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));

                ClassAEndOfLineGraphicIsEnabled = false;

                classAEndOfLineTypeItemSource = new List<string>() { "Use project options setting" };
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                classAEndOfLineTypeSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));

                ClassAEndOfLineTypeIsEnabled = false;
            }
            else if (value == "None")
            {
                //show control + add none
                _selectedCircuitType.iEolGraphicClassA = 2;
                _selectedCircuitType.sEolGraphicClassA = "";
                _selectedCircuitType.sEolTypeClassA = "";

                classAEndOfLineGraphicItemSource = new List<string>() { @"None" };
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                classAEndOfLineGraphicSelectedItem = @"None";
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));
                ClassAEndOfLineGraphicIsEnabled = false;

                classAEndOfLineTypeItemSource = new List<string>() { @"None" };
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                classAEndOfLineTypeSelectedItem = @"None";
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));
                ClassAEndOfLineTypeIsEnabled = false;
            }
            else
            {
                ClassAEndOfLineGraphicIsEnabled = true;

                // A name that matches no group only enables the graphic combo; the model is left
                // unchanged.
                var temp = oneLineEndOfLineGroups.FirstOrDefault(x => x.Name == value);
                if (temp != null)
                {
                    // Code 1 marks a specific graphic. The file is written when the graphic setter
                    // runs below.
                    _selectedCircuitType.iEolGraphicClassA = 1;

                    // Clearing the field lets the ClassAEndOfLineGraphicItemSource getter rebuild
                    // it for the new group when the binding re-reads it.
                    classAEndOfLineGraphicItemSource = null;
                    RaisePropertyChanged(nameof(ClassAEndOfLineGraphicItemSource));
                    var temp2 = GetClassAEndOfLineOneLines().FirstOrDefault();
                    // Goes through the property so the first graphic's File and first type are
                    // written to the model. A group without graphics yields null, which that
                    // setter ignores, leaving the previous file in the model.
                    ClassAEndOfLineGraphicSelectedItem = classAEndOfLineGraphicItemSource.FirstOrDefault();
                }
            }
        }

        public bool ClassAEndOfLineGraphicIsEnabled
        {
            get => classAEndOfLineGraphicIsEnabled;
            set
            {
                // Writes the public auto-property that backs this one and raises the notification.
                classAEndOfLineGraphicIsEnabled = value;
                RaisePropertyChanged(nameof(ClassAEndOfLineGraphicIsEnabled));
            }
        }
        public List<string> ClassAEndOfLineGraphicItemSource
        {
            get
            {
                // Rebuilt lazily when the group setter clears the field.
                if (classAEndOfLineGraphicItemSource == null)
                {
                    classAEndOfLineGraphicItemSource = GetClassAEndOfLineGraphicItemSource();
                }
                return classAEndOfLineGraphicItemSource;
            }
        }
        private List<string> GetClassAEndOfLineGraphicItemSource()
        {
            // Names of the graphics in the current class A group, in loaded order.
            var list = GetClassAEndOfLineOneLines().Select(x => x.Name).ToList();

            return list;
        }
        public string ClassAEndOfLineGraphicSelectedItem
        {
            get => classAEndOfLineGraphicSelectedItem;
            set => SetClassAEndOfLineGraphicSelectedItem(value);
        }
        private void SetClassAEndOfLineGraphicSelectedItem(string value)
        {
            // Null is ignored, as from an empty graphic list, and so is an unchanged value.
            if (value == null) return;
            if (value == classAEndOfLineGraphicSelectedItem) return;
            classAEndOfLineGraphicSelectedItem = value;
            RaisePropertyChanged(nameof(ClassAEndOfLineGraphicSelectedItem));

            // Sentinels get a one-entry type list that is disabled. The model was already set by
            // the group setter.
            if (value == "Use project options setting" || value == "None")
            {
                classAEndOfLineTypeItemSource = new List<string>() { value };
                classAEndOfLineTypeSelectedItem = value;
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                ClassAEndOfLineTypeIsEnabled = false;
            }
            else
            {
                // An unmatched Name changes nothing in the model, but the existence check still
                // runs.
                var selItem = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == value);
                if (selItem != null)
                {
                    // The model stores the File. The type list is rebuilt from it, and its first
                    // entry is written through the type property.
                    _selectedCircuitType.sEolGraphicClassA = selItem.File;
                    classAEndOfLineTypeItemSource = GetClassAEndOfLineTypeItemSource();
                    RaisePropertyChanged(nameof(ClassAEndOfLineTypeItemSource));
                    ClassAEndOfLineTypeSelectedItem = classAEndOfLineTypeItemSource.FirstOrDefault();

                    ClassAEndOfLineTypeIsEnabled = true;
                }

                CheckIfClassAGraphicExists();
            }
        }

        public void CheckIfClassAGraphicExists()
        {
            // Sentinels, Varies, "None" and empty text all skip the check.
            if (classAEndOfLineGraphicSelectedItem == EditMultiUtil.Varies ||
                classAEndOfLineGraphicSelectedItem == "Use project options setting") return;
            if (IsNoneOrEmpty(classAEndOfLineGraphicSelectedItem)) return; //return if graphic is not being set

            var temp = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == classAEndOfLineGraphicSelectedItem);
            var t = classAEndOfLineGraphicSelectedItem;
            if (temp != null)
            {
                // Uses the graphic's File when it is in the current group, and the raw Name
                // otherwise.
                t = temp.File;
            }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, t, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        public bool ClassAEndOfLineTypeIsEnabled
        {
            get => classAEndOfLineTypeIsEnabled;
            set
            {
                // Writes the public auto-property that backs this one and raises the notification.
                classAEndOfLineTypeIsEnabled = value;
                RaisePropertyChanged(nameof(ClassAEndOfLineTypeIsEnabled));
            }
        }
        public List<string> ClassAEndOfLineTypeItemSource
        {
            get
            {
                // Built lazily on first binding; otherwise refreshed by the graphic setter.
                if (classAEndOfLineTypeItemSource == null)
                {
                    classAEndOfLineTypeItemSource = GetClassAEndOfLineTypeItemSource();
                }
                return classAEndOfLineTypeItemSource;
            }
        }
        private List<string> GetClassAEndOfLineTypeItemSource()
        {
            // Depends on classAEndOfLineGraphicSelectedItem, so that field must be set before this
            // is called.
            var selItem = GetClassAEndOfLineOneLines().FirstOrDefault(x => x.Name == classAEndOfLineGraphicSelectedItem);
            if (selItem == null)
            {
                // A graphic not in the current group gets a one-entry "None" list.
                return new List<string>() { @"None" };
            }

            var temp = selItem.File;

            // The type names come from the graphic's family file.
            var list = OneLineDiagram.EquipmentGraphics.TypeList(temp, Doc);

            return list;
        }

        public string ClassAEndOfLineTypeSelectedItem
        {
            get => classAEndOfLineTypeSelectedItem;
            set => SetClassAEndOfLineTypeSelectedItem(value);
        }
        private void SetClassAEndOfLineTypeSelectedItem(string value)
        {
            // Null and unchanged values are ignored. Any other value is stored in the model as it
            // is.
            if (value == null) return;
            if (value == classAEndOfLineTypeSelectedItem) return;

            classAEndOfLineTypeSelectedItem = value;
            RaisePropertyChanged(nameof(ClassAEndOfLineTypeSelectedItem));

            _selectedCircuitType.sEolTypeClassA = value;
        }

        // End of Line - Class B

        private OneLineDiagram.EquipmentGraphics.Group GetSelectedClassBEndOfLineGroup()
        {
            // Mirrors the class A lookup, using classBEndOfLineGroupSelectedItem; none gives null.
            var groups = oneLineEndOfLineGroups;

            if (groups == null || groups.Count == 0)
            {
                return null;
            }

            // Before any class B group is chosen, the first end-of-line group is used.
            if (classBEndOfLineGroupSelectedItem == null)
            {
                return groups.FirstOrDefault();
            }

            // Sentinel values match no group and yield null, unless a group has that name.
            var selectedGroup = groups.FirstOrDefault(x => x.Name == classBEndOfLineGroupSelectedItem);

            return selectedGroup;
        }

        private List<OneLineDiagram.EquipmentGraphics.OneLine> GetClassBEndOfLineOneLines()
        {
            // A null group gives an empty list, so callers never get null.
            var selectedGroup = GetSelectedClassBEndOfLineGroup();
            if (selectedGroup == null)
            {
                return new List<OneLineDiagram.EquipmentGraphics.OneLine>();
            }

            // Graphics are filtered by the group's Id, keeping their loaded order.
            var filtered = oneLineEndOfLineOneLines
                .Where(x => x.GroupId == selectedGroup.Id)
                .ToList();

            return filtered;
        }

        /// <summary>
        /// Same code mapping as class A, applied to iEolGraphicClassB, sEolGraphicClassB and
        /// sEolTypeClassB, writing fields directly so the model is untouched.
        /// </summary>
        private void SetClassBEndOfLineGroupGraphicTypeFromCircuitType(CircuitTypeModel ctm)
        {
            string sClassBEndOfLineGraphic;

            // Rebuilt for every shown type, as for class A.
            classBEndOfLineGroupItemSource = GetClassBEndOfLineGroupItemSource();
            RaisePropertyChanged(nameof(ClassBEndOfLineGroupItemSource));

            // Code 2 shows "None" everywhere and disables the graphic and type combos.
            if (ctm.iEolGraphicClassB == 2)
            {
                classBEndOfLineGroupSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassBEndOfLineGroupSelectedItem));

                classBEndOfLineGraphicItemSource = new List<string>() { "None" };
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                classBEndOfLineGraphicSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));
                ClassBEndOfLineGraphicIsEnabled = false;

                classBEndOfLineTypeItemSource = new List<string>() { "None" };
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                classBEndOfLineTypeSelectedItem = "None";
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
                ClassBEndOfLineTypeIsEnabled = false;
            }
            else if (ctm.iEolGraphicClassB == 0)
            {
                classBEndOfLineGroupSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassBEndOfLineGroupSelectedItem));


                classBEndOfLineGraphicItemSource = new List<string>() { @"Use project options setting" };
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                classBEndOfLineGraphicSelectedItem = @"Use project options setting";
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));
                ClassBEndOfLineGraphicIsEnabled = false;

                classBEndOfLineTypeItemSource = new List<string>() { @"Use project options setting" };
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                classBEndOfLineTypeSelectedItem = @"Use project options setting";
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
                ClassBEndOfLineTypeIsEnabled = false;
            }
            else
            {
                // An unknown stored file or a missing group leaves the other class B combos as
                // they were.
                sClassBEndOfLineGraphic = ctm.sEolGraphicClassB;
                if (oneLineEndOfLineOneLines.Any(x => x.File == sClassBEndOfLineGraphic))
                {
                    var oneLine = oneLineEndOfLineOneLines.FirstOrDefault(x => x.File == sClassBEndOfLineGraphic);
                    if (oneLineEndOfLineGroups.Any(x => x.Id == oneLine.GroupId))
                    {
                        // The group field must be set before the graphic list below, which is
                        // filtered by it.
                        classBEndOfLineGroupSelectedItem = oneLineEndOfLineGroups.FirstOrDefault(x => x.Id == oneLine.GroupId).Name;
                        RaisePropertyChanged(nameof(ClassBEndOfLineGroupSelectedItem));

                        ClassBEndOfLineGraphicIsEnabled = true;
                        classBEndOfLineGraphicItemSource = GetClassBEndOfLineGraphicItemSource();
                        RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                        // The type list built next is looked up from this graphic field, so the
                        // order matters.
                        classBEndOfLineGraphicSelectedItem = oneLine.Name;
                        RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));

                        ClassBEndOfLineTypeIsEnabled = true;
                        classBEndOfLineTypeItemSource = GetClassBEndOfLineTypeItemSource();
                        RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                        // The stored type is shown only if the family still offers it.
                        if (classBEndOfLineTypeItemSource.Any(x => x == ctm.sEolTypeClassB))
                        {
                            classBEndOfLineTypeSelectedItem = ctm.sEolTypeClassB;
                            RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
                        }
                    }
                }
            }
        }

        public List<string> ClassBEndOfLineGroupItemSource
        {
            get
            {
                if (classBEndOfLineGroupItemSource == null)
                {
                    classBEndOfLineGroupItemSource = GetClassBEndOfLineGroupItemSource();
                }
                return classBEndOfLineGroupItemSource;
            }
        }
        private List<string> GetClassBEndOfLineGroupItemSource()
        {
            // Sentinel first, group names in loaded order, then "None".
            var list = oneLineEndOfLineGroups.Select(x => x.Name).ToList();
            list.Insert(0, @"Use project options setting");
            list.Add(@"None");

            return list;
        }

        public string ClassBEndOfLineGroupSelectedItem
        {
            get => classBEndOfLineGroupSelectedItem;
            set => SetClassBEndOfLineGroupSelectedItem(value);
        }
        private void SetClassBEndOfLineGroupSelectedItem(string value)
        {
            // Unchanged values are ignored. Any other change is written into the model, so a
            // circuit type must be selected.
            if (value == classBEndOfLineGroupSelectedItem) return;
            classBEndOfLineGroupSelectedItem = value;
            RaisePropertyChanged(nameof(ClassBEndOfLineGroupSelectedItem));

            if (value == "Use project options setting")
            {
                // Code 0 with empty strings means the project options setting applies for class B.
                _selectedCircuitType.iEolGraphicClassB = 0;
                _selectedCircuitType.sEolGraphicClassB = "";
                _selectedCircuitType.sEolTypeClassB = "";

                classBEndOfLineGraphicItemSource = new List<string>() { "Use project options setting" };
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                classBEndOfLineGraphicSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));

                ClassBEndOfLineGraphicIsEnabled = false;

                classBEndOfLineTypeItemSource = new List<string>() { "Use project options setting" };
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                classBEndOfLineTypeSelectedItem = "Use project options setting";
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));

                ClassBEndOfLineTypeIsEnabled = false;
            }
            else if (value == "None")
            {
                // Code 2 with empty strings means no class B end-of-line graphic.
                _selectedCircuitType.iEolGraphicClassB = 2;
                _selectedCircuitType.sEolGraphicClassB = "";
                _selectedCircuitType.sEolTypeClassB = "";

                classBEndOfLineGraphicItemSource = new List<string>() { @"None" };
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                classBEndOfLineGraphicSelectedItem = @"None";
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));
                ClassBEndOfLineGraphicIsEnabled = false;

                classBEndOfLineTypeItemSource = new List<string>() { @"None" };
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                classBEndOfLineTypeSelectedItem = @"None";
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));
                ClassBEndOfLineTypeIsEnabled = false;
            }
            else
            {
                ClassBEndOfLineGraphicIsEnabled = true;

                // A name that matches no group only enables the graphic combo.
                var temp = oneLineEndOfLineGroups.FirstOrDefault(x => x.Name == value);
                if (temp != null)
                {
                    // Code 1 marks a specific graphic; the graphic setter below writes its file.
                    _selectedCircuitType.iEolGraphicClassB = 1;

                    // Clearing the field lets the getter rebuild the graphic list for the newly
                    // chosen group.
                    classBEndOfLineGraphicItemSource = null;
                    RaisePropertyChanged(nameof(ClassBEndOfLineGraphicItemSource));
                    var temp2 = GetClassBEndOfLineOneLines().FirstOrDefault();
                    // Through the property, so the file and the first type are stored. A null
                    // first item is ignored by that setter.
                    ClassBEndOfLineGraphicSelectedItem = classBEndOfLineGraphicItemSource.FirstOrDefault();
                }
            }
        }

        public bool ClassBEndOfLineGraphicIsEnabled
        {
            get => classBEndOfLineGraphicIsEnabled;
            set
            {
                // Writes the public auto-property that backs this one and raises the notification.
                classBEndOfLineGraphicIsEnabled = value;
                RaisePropertyChanged(nameof(ClassBEndOfLineGraphicIsEnabled));
            }
        }
        public List<string> ClassBEndOfLineGraphicItemSource
        {
            get
            {
                if (classBEndOfLineGraphicItemSource == null)
                {
                    classBEndOfLineGraphicItemSource = GetClassBEndOfLineGraphicItemSource();
                }
                return classBEndOfLineGraphicItemSource;
            }
        }
        private List<string> GetClassBEndOfLineGraphicItemSource()
        {
            // Names of the graphics in the current class B group, in loaded order.
            var list = GetClassBEndOfLineOneLines().Select(x => x.Name).ToList();

            return list;
        }
        public string ClassBEndOfLineGraphicSelectedItem
        {
            get => classBEndOfLineGraphicSelectedItem;
            set => SetClassBEndOfLineGraphicSelectedItem(value);
        }
        private void SetClassBEndOfLineGraphicSelectedItem(string value)
        {
            // Null and unchanged values are ignored.
            if (value == null) return;
            if (value == classBEndOfLineGraphicSelectedItem) return;
            classBEndOfLineGraphicSelectedItem = value;
            RaisePropertyChanged(nameof(ClassBEndOfLineGraphicSelectedItem));

            // Sentinels get a one-entry disabled type list. The model was already set by the group
            // setter.
            if (value == "Use project options setting" || value == "None")
            {
                classBEndOfLineTypeItemSource = new List<string>() { value };
                classBEndOfLineTypeSelectedItem = value;
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                ClassBEndOfLineTypeIsEnabled = false;
            }
            else
            {
                // The graphic is looked up in the current class B group only. A miss leaves the
                // model unchanged, but the existence check still runs.
                var selItem = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == value);
                if (selItem != null)
                {
                    _selectedCircuitType.sEolGraphicClassB = selItem.File;
                    classBEndOfLineTypeItemSource = GetClassBEndOfLineTypeItemSource();
                    RaisePropertyChanged(nameof(ClassBEndOfLineTypeItemSource));
                    ClassBEndOfLineTypeSelectedItem = classBEndOfLineTypeItemSource.FirstOrDefault();

                    ClassBEndOfLineTypeIsEnabled = true;
                }

                CheckIfClassBGraphicExists();
            }
        }

        public void CheckIfClassBGraphicExists()
        {
            // Sentinels, Varies, "None" and empty text all skip the check.
            if (classBEndOfLineGraphicSelectedItem == EditMultiUtil.Varies ||
                classBEndOfLineGraphicSelectedItem == "Use project options setting") return;
            if (IsNoneOrEmpty(classBEndOfLineGraphicSelectedItem)) return; //return if graphic is not being set

            var temp = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == classBEndOfLineGraphicSelectedItem);
            var t = classBEndOfLineGraphicSelectedItem;
            if (temp != null)
            {
                // Uses the graphic's File when found, and the raw Name otherwise.
                t = temp.File;
            }
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(Doc, t, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
        }

        public bool ClassBEndOfLineTypeIsEnabled
        {
            get => classBEndOfLineTypeIsEnabled;
            set
            {
                // Writes the public auto-property that backs this one and raises the notification.
                classBEndOfLineTypeIsEnabled = value;
                RaisePropertyChanged(nameof(ClassBEndOfLineTypeIsEnabled));
            }
        }
        public List<string> ClassBEndOfLineTypeItemSource
        {
            get
            {
                if (classBEndOfLineTypeItemSource == null)
                {
                    classBEndOfLineTypeItemSource = GetClassBEndOfLineTypeItemSource();
                }
                return classBEndOfLineTypeItemSource;
            }
        }
        private List<string> GetClassBEndOfLineTypeItemSource()
        {
            // Depends on classBEndOfLineGraphicSelectedItem being set first.
            var selItem = GetClassBEndOfLineOneLines().FirstOrDefault(x => x.Name == classBEndOfLineGraphicSelectedItem);

            if (selItem == null)
            {
                return new List<string>() { @"None" };
            }

            var temp = selItem.File;
            // The type names come from the selected graphic's family file.
            var list = OneLineDiagram.EquipmentGraphics.TypeList(temp, Doc);

            return list;
        }

        public string ClassBEndOfLineTypeSelectedItem
        {
            get => classBEndOfLineTypeSelectedItem;
            set => SetClassBEndOfLineTypeSelectedItem(value);
        }
        private void SetClassBEndOfLineTypeSelectedItem(string value)
        {
            // Null and unchanged values are ignored. Any other value is stored in sEolTypeClassB
            // as it is.
            if (value == null) return;
            if (value == classBEndOfLineTypeSelectedItem) return;

            classBEndOfLineTypeSelectedItem = value;
            RaisePropertyChanged(nameof(ClassBEndOfLineTypeSelectedItem));

            _selectedCircuitType.sEolTypeClassB = value;
        }
    }
}
