/*
 * Backs the cable type editing dialog by reading and writing two extensible storage entities on
 * the document's data storage. The wire size entity holds parallel maps keyed by an integer index
 * (name, label, group name, area, conductor area, resistance) plus a name-to-index map; the group
 * entity holds index-to-name and name-to-index maps. Each command reads the entity, edits every
 * map in step, writes the maps back, saves inside a transaction, then rebuilds the model's lists
 * and this object's rows. Saved flags gathered along the way decide whether DoExitCommand bumps
 * the wire size cache version.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Units;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class EditWireSizeViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once in the constructor, choosing a per-kilometre or per-1000-foot caption from
        /// whether the project's length units are metric.
        /// </summary>
        string _resistanceHeader;
        public string ResistanceHeader {
            get { return _resistanceHeader; }
            set { _resistanceHeader = value; RaisePropertyChanged("ResistanceHeader"); }
        }

        EditWireSizeModel model;
        public Document doc { get { return model.doc; } }

        /// <summary>
        /// The backing field is set directly, so the group setter's row rebuild, saved-flag folding
        /// and notifications are skipped while the object is built. The first group comes from
        /// wireSizeGroups, in GetList order rather than the sorted groupNames order.
        /// </summary>
        public EditWireSizeViewModel(EditWireSizeModel _model)
        {
            model = _model;

            ResistanceHeader = DmUnitUtils.AreLengthProjectUnitsMetric(_model.doc) ?
                "Resistance (Ohm / km)" : "Resistance (Ohm / 1000')";

            _wireSizeGroupSelectedItem = model.wireSizeGroups.FirstOrDefault();
            List<WireSizeRow> rows = model.GetWireSizesWithGroup(_wireSizeGroupSelectedItem).Select(x => new WireSizeRow(x, model.doc)).ToList();
            wireSizeItemsSource = new ObservableCollection<WireSizeRow>(rows);
            // Null when the first group has no sizes.
            WireSizeSelectedItem = WireSizeItemsSource.FirstOrDefault();

            NewGroup_Click = new RelayCommand(NewGroup);
            RenameGroup_Click = new RelayCommand(RenameGroup);
            DeleteGroup_Click = new RelayCommand(DeleteGroup);
            NewWireSize_Click = new RelayCommand(NewWireSize);
            DeleteWireSize_Click = new RelayCommand(DeleteWireSize);
        }

        //-----------------------------------------------------------------------------------------------------------------------------
        #region == Dialog Exit Commands ===========================================================================================

        private bool? _dialogResult;
        /// <summary>
        /// DoExitCommand sets this to true once it has run.
        /// </summary>
        public bool? DialogResult {
            get { return _dialogResult; }
            set { _dialogResult = value; RaisePropertyChanged("DialogResult"); }
        }

        /// <summary>
        /// Created on first read and reused after that.
        /// </summary>
        private ICommand _exitCommand;
        public ICommand ExitCommand {
            get {
                if (_exitCommand == null) {
                    _exitCommand = new RelayCommand((object param) => DoExitCommand());
                }
                return _exitCommand;
            }
        }

        /// <summary>
        /// The cache version is bumped only when a size or group was saved during this dialog
        /// session, checked across earlier rows as well as the current ones.
        /// </summary>
        void DoExitCommand()
        {
            if ( HaveSizesSaved || HaveGroupsSaved )
                WireSizeCache.BumpVersion(model.doc);
            DialogResult = true;
        }
        #endregion

        //-----------------------------------------------------------------------------------------------------------------------------
        #region == Wire Size Groups ================================================================================================

        public List<WireSizeGroup> WireSizeGroupItemSource {
            get { return model.wireSizeGroups; }
        }

        /// <summary>
        /// Remembers saves made on rows that were later replaced, by a group switch or by the new
        /// and delete size commands, which set it directly.
        /// </summary>
        private bool HavePreviousSizesSaved { get; set; } = false;
        private bool HaveGroupsSaved { get; set; } = false;
        WireSizeGroup _wireSizeGroupSelectedItem { get; set; }
        public WireSizeGroup WireSizeGroupSelectedItem 
        { 
            get { return _wireSizeGroupSelectedItem; }  
            // The reference check skips the rebuild when the same object is chosen again; after
            // BuildGroups every group is a new object, so selecting the rebuilt group always
            // rebuilds rows.
            set { 
                if ( _wireSizeGroupSelectedItem == value ) return;
                _wireSizeGroupSelectedItem = value; 
                RaisePropertyChanged("WireSizeGroupSelectedItem");

                // The old rows' HasSaved is folded in before they are replaced, otherwise their
                // saves would be lost from HaveSizesSaved.
                HavePreviousSizesSaved |= WireSizeItemsSource.Any(x => x.HasSaved);
                List<WireSizeRow> rows = model.GetWireSizesWithGroup(_wireSizeGroupSelectedItem).Select(x => new WireSizeRow(x, model.doc)).ToList();
                wireSizeItemsSource = new ObservableCollection<WireSizeRow>(rows);
                RaisePropertyChanged("WireSizeItemsSource");
                WireSizeSelectedItem = WireSizeItemsSource.FirstOrDefault();
            }
        }

        /// <summary>
        /// True if any current row reports a save or any earlier save was recorded.
        /// </summary>
        private bool HaveSizesSaved
        {
            get {
                return WireSizeItemsSource.Any(x => x.HasSaved) || HavePreviousSizesSaved;
            }
        }

        public ICommand DeleteGroup_Click { get; set; }
        /// <summary>
        /// Refuses to delete the only group, refuses when any circuit type uses the group or one of
        /// its sizes, or when a panel uses one of its sizes. Otherwise it removes every size in the
        /// group from all wire size maps and the group from both group maps, and saves both
        /// entities in one transaction.
        /// </summary>
        void DeleteGroup(object sender)
        {
            if ( model.groupNames.Count <= 0 )
                return;

            if ( model.groupNames.Count == 1 )
            {
                DMUtil.MessageBoxError("Cannot delete the last cable type group.");
                return;
            }

            // The group deleted is always the one currently selected.
            string sGroupName = WireSizeGroupSelectedItem.sName;

            // ----- Is this group being used by any circuit type or panel type? -----

            Schema schemaWireSize = ElectricalSchemas.GetWireSizeSchema();
            // When no entity is stored yet, an empty one built from the schema stands in so the
            // Get calls below still return maps.
            Entity entWireSize = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaWireSize);
            if ( !entWireSize.IsValid() )
                entWireSize = new Entity(schemaWireSize);

            // mapGroups maps a size index to its group name; mapNames maps the same index to the
            // size name.
            IDictionary<int, string> mapGroups = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"));
            IDictionary<int, string> mapNames = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sName"));

            // Starts with circuit types that reference the group itself; the loop adds those that
            // reference one of its sizes.
            List<string> inUseWireSizeGroups = CircuitTypeStorageHelper.CircuitTypesUsingCableGroup(model.doc, sGroupName);

            foreach ( var groupCandidate in mapGroups )
            {
                if ( groupCandidate.Value != sGroupName ) continue;
                
                // Entries without a size name cannot be matched against circuit types or panels.
                if ( !mapNames.TryGetValue(groupCandidate.Key, out string sSize) || string.IsNullOrEmpty(sSize) ) continue;

                foreach ( string usage in CircuitTypeStorageHelper.CircuitTypesUsingCable(model.doc, sSize) )
                    if ( !inUseWireSizeGroups.Contains(usage) ) inUseWireSizeGroups.Add(usage);

                // A panel still using a cable in this group also blocks the delete.
                foreach ( FamilyInstance famInst in DistributionEquipment.FindAllPanels(model.doc, false, false, false) )
                {
                    // The panel scan runs once per size in the group and stops the command at the
                    // first match, before any circuit type message is shown.
                    if ( ElementInfo.GetPanelInfo(famInst).GetString("sxWireSize") == sSize )
                    {
                        DMUtil.MessageBoxError("\"" + sGroupName + "\" cannot be deleted because cable type \"" + sSize + "\" in it is used by a panel.");
                        return;
                    }
                }
                // Also need circuit types that use a wire size in this group
            }

            if ( inUseWireSizeGroups.Count > 0 )
            {
                // The wording follows the count: 1 gives "1 circuit type uses this group…", 3
                // gives "3 circuit types use this group…", followed by one indented name per line.
                DMUtil.MessageBoxError(
                    "\"" + sGroupName + "\" cannot be deleted because it is still in use." +
                    Environment.NewLine + Environment.NewLine +
                    ( inUseWireSizeGroups.Count == 1 ? "1 circuit type uses this group or a cable in it:" : inUseWireSizeGroups.Count + " circuit types use this group or a cable in it:" ) +
                    Environment.NewLine + Environment.NewLine +
                    "    " + string.Join(Environment.NewLine + "    ", inUseWireSizeGroups.ToArray()) +
                    Environment.NewLine + Environment.NewLine +
                    "Change those to a different cable first.");
                return;
            }

            // ----- Remove wire sizes in this group -----

            var listKeysToRemove = new List<int>();

            // Keys are gathered first because removing entries from mapGroups while enumerating it
            // would throw.
            foreach ( var it in mapGroups )
                if ( it.Value == sGroupName )
                    listKeysToRemove.Add(it.Key);

            // Update SB_DM_WIRE_SIZES
            IDictionary<int, string> mapLabels = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sLabel"));
            IDictionary<string, int> mapWireSize = entWireSize.Get<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"));
            // Areas and numeric values are read and written with the same unit type, so stored
            // values go back unchanged.
            IDictionary<int, double> mapAreas = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> mapAreasConductors = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> mapResistance = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), UnitTypeId.Custom);

            foreach ( int nKey in listKeysToRemove )
            {
                // The name-to-index map is keyed by size name, so it must be cleared before
                // mapNames loses the name for this key.
                mapWireSize.Remove(mapNames[nKey]);
                mapNames.Remove(nKey);
                mapLabels.Remove(nKey);
                mapGroups.Remove(nKey);
                mapAreas.Remove(nKey);
                mapAreasConductors.Remove(nKey);
                mapResistance.Remove(nKey);
            }

            // Changes to the maps reach storage only after they are set back on the entity and
            // that entity is saved in a transaction.
            entWireSize.Set<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"), mapWireSize);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sName"), mapNames);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sLabel"), mapLabels);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"), mapGroups);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), mapAreas, UnitTypeId.SquareInches);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), mapAreasConductors, UnitTypeId.Custom);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), mapResistance, UnitTypeId.Custom);

            // Update SB_DM_WIRE_SIZE_GROUPS
            Schema schemaGroup = ElectricalSchemas.GetWireSizeGroupSchema();
            Entity entGroup = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaGroup);
            if ( !entGroup.IsValid() )
                entGroup = new Entity(schemaGroup);

            IDictionary<int, string> mapGroupNames = entGroup.Get<IDictionary<int, string>>(schemaGroup.GetField("sName"));
            IDictionary<string, int> mapGroupNamesToIndexes = entGroup.Get<IDictionary<string, int>>(schemaGroup.GetField("sxWireSizeGroup"));

            // If the group name is missing from the name-to-index map, the indexer throws and the
            // empty catch ends the command with nothing saved.
            try
            {
                int nIndex = mapGroupNamesToIndexes[sGroupName];
                // Both group maps drop the same entry so index and name stay paired.
                mapGroupNames.Remove(nIndex);
                mapGroupNamesToIndexes.Remove(sGroupName);

                entGroup.Set<IDictionary<int, string>>("sName", mapGroupNames);
                entGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", mapGroupNamesToIndexes);

                // Sizes and group are saved in one transaction, so neither removal is stored
                // without the other.
                using ( Transaction trans = new Transaction(model.doc, "Deleted \"" + sGroupName + "\" cable type group") )
                {
                    trans.Start();
                    ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entWireSize);
                    ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entGroup);
                    trans.Commit();
                }

                HaveGroupsSaved = true; // Do this after completing the entity build
                // BuildGroups makes new group objects, so the selection below is always a change
                // and rebuilds the rows.
                model.BuildGroups();

                // Selection moves to the first group in GetList order.
                WireSizeGroupSelectedItem = model.wireSizeGroups.FirstOrDefault();
                RaisePropertyChanged("WireSizeGroupItemSource");
                RaisePropertyChanged("WireSizeGroupSelectedItem");
            }
            catch ( Exception )
            {
            }
        }

        public ICommand NewGroup_Click { get; set; }
        /// <summary>
        /// Shows the name dialog with NewGroupNameCheck as its validator; on OK it stores the name
        /// under a fresh index and selects the rebuilt group with that name.
        /// </summary>
        public void NewGroup(object obj)
        {
            NewGroup newGroupDialog = new NewGroup("New Cable Type Group", NewGroupNameCheck, "", "");
            if (newGroupDialog.ShowDialog().GetValueOrDefault())
            {
                Schema schemaGroup = ElectricalSchemas.GetWireSizeGroupSchema();
                Entity entGroup = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaGroup);
                if ( !entGroup.IsValid() )
                    entGroup = new Entity(schemaGroup);

                IDictionary<int, string> mapNames = entGroup.Get<IDictionary<int, string>>(schemaGroup.GetField("sName"));
                IDictionary<string, int> mapGroups = entGroup.Get<IDictionary<string, int>>(schemaGroup.GetField("sxWireSizeGroup"));

                // The new index is one past the largest key, or 1 when there are none; keys {1, 2,
                // 5} give 6.
                int nNewIndex = 1;
                foreach ( KeyValuePair<int, string> it in mapNames)
                    if ( it.Key >= nNewIndex )
                        nNewIndex = it.Key + 1;

                mapNames.Add(nNewIndex, newGroupDialog.GroupName);
                // The reverse map must get the same name and index so later lookups by name work.
                mapGroups.Add(newGroupDialog.GroupName, nNewIndex);

                entGroup.Set<IDictionary<int, string>>("sName", mapNames);
                entGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", mapGroups);

                using ( var trans = new Transaction(model.doc, "Created cable type group \"" + newGroupDialog.GroupName + "\"") )
                {
                    trans.Start();
                    ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entGroup);
                    trans.Commit();
                }

                HaveGroupsSaved = true; // Do this after completing the entity build
                model.BuildGroups();

                // First throws if no rebuilt group has the new name.
                WireSizeGroupSelectedItem = model.wireSizeGroups.First(x => x.sName == newGroupDialog.GroupName);
                RaisePropertyChanged("WireSizeGroupItemSource");
                RaisePropertyChanged("WireSizeGroupSelectedItem");
            }
        }

        private bool NewGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, true);
        }
        private bool RenameGroupNameCheck(string groupName)
        {
            return GroupNameCheck(groupName, false);
        }
        /// <summary>
        /// Blank names are rejected only when renaming. The duplicate test ignores case and is
        /// skipped when a rename keeps the exact current name; renaming "Copper" to "copper" still
        /// runs it, finds "Copper" and fails.
        /// </summary>
        private bool GroupNameCheck(string GroupName, bool bNew)
        {
            if ( !bNew && GroupName == "" )
            {
                DMUtil.MessageBoxError("Group name cannot be blank.");
                return false;
            }
            
            if ( bNew || GroupName != WireSizeGroupSelectedItem.sName )
            {
                if ( model.groupNames.Any(x => GroupName.Equals(x, StringComparison.OrdinalIgnoreCase)) )
                {
                    DMUtil.MessageBoxError("Cable type group with that name already exists.");
                    return false;
                }
            }

            return true;
        }

        public ICommand RenameGroup_Click { get; set; }
        /// <summary>
        /// Keeps the group's index and swaps its name in both group maps, then has DMTable replace
        /// the old name with the new one in the wire size schema's group field, so sizes stay in
        /// the group. Both changes are saved in one transaction.
        /// </summary>
        void RenameGroup(object obj)
        {
            if (model.groupNames.Count <= 0)
                return;

            // The old name is captured before the dialog, since it is the key used below.
            string groupName = _wireSizeGroupSelectedItem.sName;
            NewGroup renameGroupDialog = new NewGroup("Rename Cable Type Group", RenameGroupNameCheck, groupName, "");
            if (renameGroupDialog.ShowDialog().GetValueOrDefault())
            {
                Schema schemaGroup = ElectricalSchemas.GetWireSizeGroupSchema();
                Entity entGroup = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaGroup);
                if ( !entGroup.IsValid() )
                    entGroup = new Entity(schemaGroup);

                IDictionary<int, string> mapNames = entGroup.Get<IDictionary<int, string>>(schemaGroup.GetField("sName"));
                IDictionary<string, int> mapGroups = entGroup.Get<IDictionary<string, int>>(schemaGroup.GetField("sxWireSizeGroup"));

                try
                {
                    // A missing old name throws here and the empty catch drops the whole rename,
                    // saving nothing.
                    int nIndex = mapGroups[groupName];
                    mapNames.Remove(nIndex);
                    mapGroups.Remove(groupName);

                    // Re-adding at the same index keeps the group's position in the index-keyed
                    // map.
                    mapNames.Add(nIndex, renameGroupDialog.GroupName);
                    mapGroups.Add(renameGroupDialog.GroupName, nIndex);

                    entGroup.Set<IDictionary<int, string>>("sName", mapNames);
                    entGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", mapGroups);

                    DMTable table = new DMTable(ElectricalSchemas.GetWireSizeSchema(), ElementInfo.GetDocumentDataStorage(model.doc));
                    table.UpdateStringIndex("sxWireSizeGroup", groupName, renameGroupDialog.GroupName);

                    using ( var trans = new Transaction(model.doc, "Renamed \"" + renameGroupDialog.GroupName + "\" cable type group") )
                    {
                        trans.Start();
                        ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entGroup);
                        // The wire size table is saved inside the same transaction as the group
                        // entity.
                        table.SaveDuringTransaction();
                        trans.Commit();
                    }

                    HaveGroupsSaved = true; // Do this after completing the entity build
                    model.BuildGroups();

                    WireSizeGroupSelectedItem = model.wireSizeGroups.First(x => x.sName == renameGroupDialog.GroupName);
                    RaisePropertyChanged("WireSizeGroupItemSource");
                    RaisePropertyChanged("WireSizeGroupSelectedItem");
                }
                catch ( Exception )
                {
                }
            }
        }
        #endregion

        //-----------------------------------------------------------------------------------------------------------------------------
        #region == Wire Sizes ======================================================================================================

        WireSizeRow _wireSizeSelectedItem { get; set; }
        /// <summary>
        /// Unlike the group setter, this always raises a notification, even for the same value.
        /// </summary>
        public WireSizeRow WireSizeSelectedItem { 
            get { return _wireSizeSelectedItem; }
            set { _wireSizeSelectedItem = value; RaisePropertyChanged("WireSizeSelectedItem"); }
        }

        private ObservableCollection<WireSizeRow> wireSizeItemsSource { get; set; }
        /// <summary>
        /// Commands replace the backing collection rather than editing it, so each replacement must
        /// raise WireSizeItemsSource; the getter supplies an empty collection before any is set.
        /// </summary>
        public ObservableCollection<WireSizeRow> WireSizeItemsSource {
            get {
                if ( wireSizeItemsSource == null )
                    wireSizeItemsSource = new ObservableCollection<WireSizeRow>();
                return wireSizeItemsSource;
            }
        }

        public ICommand DeleteWireSize_Click { get; set; }
        /// <summary>
        /// Refuses when a circuit type uses the selected size as its default or when a panel uses
        /// it; otherwise it removes the size's index from every parallel map and its name from the
        /// name-to-index map, saves, and rebuilds the rows.
        /// </summary>
        public void DeleteWireSize(object obj)
        {
            // WireSizeSelectedItem is null when the group has no cables, so there is nothing to
            // delete.
            if ( WireSizeSelectedItem == null )
                return;
            // Index and name are read before any change because the selected row is replaced at
            // the end.
            int nWireSizeIndex = WireSizeSelectedItem.wireSize.ixWireSize;
            string sWireSize = WireSizeSelectedItem.wireSize.sName;

            // ----- Is this cable type being used by anything? -----

            // See whether it's any circuit type's default size
            List<string> usingDefaultCircuitTypes = CircuitTypeStorageHelper.CircuitTypesUsingCable(model.doc, sWireSize);
            // The message lists each circuit type by name, with singular or plural wording from
            // the count.
            if ( usingDefaultCircuitTypes.Count > 0 )
            {
                DMUtil.MessageBoxError(
                    "\"" + sWireSize + "\" cannot be deleted because it is still in use." +
                    Environment.NewLine + Environment.NewLine +
                    ( usingDefaultCircuitTypes.Count == 1 ? "1 circuit type uses it as its default cable:" : usingDefaultCircuitTypes.Count + " circuit types use it as their default cable:" ) +
                    Environment.NewLine + Environment.NewLine +
                    "    " + string.Join(Environment.NewLine + "    ", usingDefaultCircuitTypes.ToArray()) +
                    Environment.NewLine + Environment.NewLine +
                    "Change those to a different cable first.");
                return;
            }

            // See if an in-use panel still has that wire size
            foreach ( FamilyInstance famInst in DistributionEquipment.FindAllPanels(model.doc, false, false, false) )
            {
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(famInst);
                if (panelInfo.GetString("sxWireSize") == sWireSize)
                {
                    DMUtil.MessageBoxError("Cable type is currently in use. It cannot be deleted.");
                    return;
                }
            }
            
            // ----- Remove this wire size -----

            Schema schemaWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity entWireSize = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaWireSize);
            if (!entWireSize.IsValid())
                entWireSize = new Entity(schemaWireSize);

            IDictionary<int, string> mapNames = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sName"));
            IDictionary<int, string> mapLabels = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sLabel"));
            IDictionary<string, int> mapWireSize = entWireSize.Get<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"));

            IDictionary<int, string> mapGroups = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"));

            IDictionary<int, double> mapAreas = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> mapAreasConductors = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> mapResistance = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), UnitTypeId.Custom);

            // Removing a key that is absent returns false rather than throwing, so maps missing
            // this index are left as they are.
            mapNames.Remove(nWireSizeIndex);
            mapLabels.Remove(nWireSizeIndex);
            mapWireSize.Remove(sWireSize);
            mapGroups.Remove(nWireSizeIndex);
            mapAreas.Remove(nWireSizeIndex);
            mapAreasConductors.Remove(nWireSizeIndex);
            mapResistance.Remove(nWireSizeIndex);

            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sName"), mapNames);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sLabel"), mapLabels);
            entWireSize.Set<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"), mapWireSize);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"), mapGroups);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), mapAreas, UnitTypeId.SquareInches);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), mapAreasConductors, UnitTypeId.Custom);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), mapResistance, UnitTypeId.Custom);

            // The selected row is still the deleted size here, since rows are rebuilt only after
            // saving.
            using ( Transaction trans = new Transaction(model.doc, "Deleted cable type \"" + WireSizeSelectedItem.wireSize.sName + "\"") )
            {
                trans.Start();
                ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entWireSize);
                trans.Commit();
            }

            // Set directly because the rows that could report this save are about to be discarded.
            HavePreviousSizesSaved = true; // Do this after completing the entity build
            model.BuildWireSizes();

            // Rows are rebuilt from the freshly sorted model; the selection becomes the first
            // remaining row, or null when the group is now empty.
            List<WireSizeRow> rows = model.GetWireSizesWithGroup(_wireSizeGroupSelectedItem).Select(x => new WireSizeRow(x, model.doc)).ToList();
            wireSizeItemsSource = new ObservableCollection<WireSizeRow>(rows);
            WireSizeSelectedItem = WireSizeItemsSource.FirstOrDefault();
            RaisePropertyChanged("WireSizeItemsSource");
            RaisePropertyChanged("WireSizeSelectedItem");
        }

        public ICommand NewWireSize_Click { get; set; }
        /// <summary>
        /// Adds a placeholder size to the selected group with no dialog: a unique default name, an
        /// empty label and 1 for area, conductor area and resistance. It saves, rebuilds the rows
        /// and selects the new size so it can be edited.
        /// </summary>
        public void NewWireSize(object obj)
        {
            // -- Correct group
            string sGroupName = WireSizeGroupSelectedItem.sName;

            // -- Validate new cable name is unique. 

            Schema schemaWireSize = ElectricalSchemas.GetWireSizeSchema();
            Entity entWireSize = ElementInfo.GetDocumentDataStorage(model.doc).GetEntity(schemaWireSize);
            if ( !entWireSize.IsValid() )
                entWireSize = new Entity(schemaWireSize);

            IDictionary<int, string> names = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sName"));
            // Only the label map gets an empty fallback if Get returns null; the other maps are
            // used as returned.
            IDictionary<int, string> mapLabels = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sLabel")) ?? new Dictionary<int, string>();
            IDictionary<string, int> mapWireSize = entWireSize.Get<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"));
            IDictionary<int, string> mapGroups = entWireSize.Get<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"));
            IDictionary<int, double> mapAreas = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> mapConductorAreas = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> mapResistance = entWireSize.Get<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), UnitTypeId.Custom);

            // Same index rule as for groups: one past the largest existing key, or 1 when there
            // are none.
            int nNewIndex = 1;
            foreach ( KeyValuePair<int, string> it in names )
                if ( it.Key >= nNewIndex )
                    nNewIndex = it.Key + 1;

            // Uniqueness is checked against size names in every group, not just the selected one.
            string sNewWireSize = DMUtil.EnsureUniqueName("New Cable Type", names.Values.ToList(), 1);

            names.Add(nNewIndex, sNewWireSize);
            mapLabels.Add(nNewIndex, "");
            mapWireSize.Add(sNewWireSize, nNewIndex);
            mapGroups.Add(nNewIndex, sGroupName);
            // The starting values of 1 are in the same units the entity is written with below.
            mapAreas.Add(nNewIndex, 1);
            mapConductorAreas.Add(nNewIndex, 1);
            mapResistance.Add(nNewIndex, 1);

            entWireSize.Set<IDictionary<string, int>>(schemaWireSize.GetField("sxWireSize"), mapWireSize);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sName"), names);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sLabel"), mapLabels);
            entWireSize.Set<IDictionary<int, string>>(schemaWireSize.GetField("sxWireSizeGroup"), mapGroups);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dArea"), mapAreas, UnitTypeId.SquareInches);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dAreaConductor"), mapConductorAreas, UnitTypeId.Custom);
            entWireSize.Set<IDictionary<int, double>>(schemaWireSize.GetField("dZ"), mapResistance, UnitTypeId.Custom);

            using ( var trans = new Transaction(model.doc, "Created new cable type") )
            {
                trans.Start();
                ElementInfo.GetDocumentDataStorage(model.doc).SetEntity(entWireSize);
                trans.Commit();
            }

            HavePreviousSizesSaved = true; // Do this after completing the entity build
            model.BuildWireSizes();

            List<WireSizeRow> rows = model.GetWireSizesWithGroup(_wireSizeGroupSelectedItem).Select(x => new WireSizeRow(x, model.doc)).ToList();
            wireSizeItemsSource = new ObservableCollection<WireSizeRow>(rows);
            // The new row is found by name; if none matches, the selection becomes null.
            WireSizeSelectedItem = WireSizeItemsSource.FirstOrDefault(x => x.Name == sNewWireSize);
            RaisePropertyChanged("WireSizeItemsSource");
            RaisePropertyChanged("WireSizeSelectedItem");
        }
        #endregion
    }
}
