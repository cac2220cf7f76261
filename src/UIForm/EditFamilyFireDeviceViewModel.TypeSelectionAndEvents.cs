/*
 * Builds and refreshes the fire-device editor's family type list and the state that depends on
 * which types are ticked. LoadFamilyTypeList classifies the owner family and marks its shared info
 * as fire inside a transaction. It then collects the valid types in sorted order and preselects
 * the first. SelectionChanged does nothing until isWPFLoaded is set; after that it rebuilds the
 * selected types, drops cached item sources and shared parameter objects, and announces a change
 * to every property. Helpers list the family's connectors and convert loads between amps and the
 * unit given by DisplayLoadType.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.UIForm.Custom;
using ZallaNix.Utilities.Shared;
using ZallaNix.Utilities.Units;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;

namespace ZallaNix.UIForm
{
    public partial class EditFamilyFireDeviceViewModel : NotifyDataErrorInfoBase
    {
        //GET CONNECTOR LOAD SOURCE
        private List<string> GetConnectorLoadsSource()
        {
            List<string> retval = new List<string>();
            // Each entry shown to the user is the connector's ToString text.
            List<CustomConnectorLoad> connectors = CustomConnectorLoadHelper.GetFamilyConnectors(Model.Doc, out bool useValueAsLabel);

            if (connectors != null && connectors.Count > 0)
            {
                ConnectorLoadIsEnabled = true;
                foreach (CustomConnectorLoad connector in connectors)
                {
                    retval.Add(connector.ToString());
                }
                // Assigns the backing field and raises the change by hand, so the bound control
                // shows the first connector without going through the property setter.
                selectedConnectorLoad = retval[0];
                RaisePropertyChanged("SelectedConnectorLoad");
                return retval;
            }
            else
            {
                ConnectorLoadIsEnabled = false;
                // With no connectors the control gets a single message entry and is disabled.
                // SelectedConnectorLoad is left as it was.
                return new List<string> { "No connectors on family." };
            }
        }
        #region Display Value To Save Value

        //Get corresponding Amps display value from the selected DM Unit Type
        private double GetAmpsDisplayFromValue(double value)
        {
            // Stored values are in amps. This and GetAmpsValueFromDisplay convert in opposite
            // directions, and both use DisplayLoadType to pick the shown unit.
            return DmUnitUtils.GetAmpsDisplayFromSaveValue(DisplayLoadType, value);
        }
        //Get corresponding save value which is AMPS from the selected DM Unit Type
        private double GetAmpsValueFromDisplay(double value)
        {
            return DmUnitUtils.GetAmpsSaveValueFromDisplay(DisplayLoadType, value);
        }
        #endregion
        // based on which device type is selected, update the visibility of the appropriate graphics/types/load/time fields
        private void DeviceTypeUpdateVisibility()
        {
            // Only raises change notifications, so bound controls re-read the device type and each
            // visibility flag. No state is changed here.
            RaisePropertyChanged("DeviceTypeSelectedItem");
            RaisePropertyChanged("SegmentGraphicIsVisible");
            RaisePropertyChanged("SegmentTypeIsVisible");
            RaisePropertyChanged("AlarmLoadIsVisible");
            RaisePropertyChanged("AlarmTimeIsVisible");
            RaisePropertyChanged("StandbyLoadIsVisible");
            RaisePropertyChanged("StandbyTimeIsVisible");
            RaisePropertyChanged("BatterySafetyFactorIsVisible");
        }
        #region Family Type Selection
        //Creates the Selected Family Type list from the selected values
        public void SetSelectedFamilyType()
        {
            // A new list each time, so types unticked since the last call are dropped. The order
            // follows FamilyTypeListItemSource.
            _selectedFamilyTypes = new List<PanelListItem>();
            foreach (PanelListItem item in FamilyTypeListItemSource)
            {
                if (item.IsSelected)
                {
                    _selectedFamilyTypes.Add(item);
                }
            }
        }
        #endregion
        #region State Change Methods and Event Handlers

        //Updates the ItemSource and Object (selected item)
        public void SelectionChanged()
        {
            // Don't do this stuff when loading the first time (happens when this method gets called)
            if (!isWPFLoaded) return;
            // The selection is rebuilt before the state is reloaded and before the count check
            // below.
            SetSelectedFamilyType();
            // A fresh dictionary, so no entries from the previous selection remain.
            InitState_dict = new Dictionary<FamilyType, IDictionary<Action<PanelListItem, string>, string>>();
            InitState_Load();
            DeviceTypeUpdateVisibility();
            //if all family types are selected, Copy Settings will be disabled
            if (SelectedFamilyTypes.Count == FamilyTypeListItemSource.Count)
            {
                CopySettingsIsEnabled = false;
            }
            else
            {
                CopySettingsIsEnabled = true;
            }
            RaisePropertyChanged("RenameTypeIsEnabled");
            // Cached item sources are set to null and the shared parameter objects replaced, so
            // nothing built for the previous selection is kept.
            _riserGroupItemSource = null;
            _riserGraphicItemSource = null;
            _riserTypeItemSource = null;
            _segmentGraphicItemSource = null;
            _segmentTypeItemSource = null;
            standbyLoadItemSource = null;
            alarmLoadItemSource = null;
            isSpeakerItemSource = null;
            speakerWattageItemSource = null;
            strobeCandelaRatingItemSource = null;
            _standbyTimeItemSource = null;
            _alarmTimeItemSource = null;
            _batterySafetyFactorItemSource = null;
            isStrobeItemSource = null;
            
            standbyLoadSharedParameterClassObject = new DMSharedParameterClass();
            alarmLoadSharedParameterClassObject = new DMSharedParameterClass();
            standbyTimeSharedParameterClassObject = new DMSharedParameterClass();
            alarmTimeSharedParameterClassObject = new DMSharedParameterClass();
            batterySafetyFactorSharedParameterClassObject = new DMSharedParameterClass();
            speakerWattageSharedParameterClassObject = new DMSharedParameterClass();
            strobeCandelaRatingSharedParameterClassObject = new DMSharedParameterClass();
            // An empty property name tells WPF bindings that every property on this object
            // changed.
            RaisePropertyChanged(string.Empty);
        }
        //Updates the View List<Family> Source and the View List<Family> Selected item
        public void LoadFamilyTypeList()
        {
            List<PanelListItem> panelList = new List<PanelListItem>();
            DMElementInfo sharedFamilyInfoObj = null;

            // OwnerFamily is the family being edited, so Model.Doc must be a family document.
            Family fam = Model.Doc.OwnerFamily;

            FamilyClass = new FamilyClassifier(fam);
            DeviceTypeSelectedItem = GetTypeFromFamily();
            
            // Writing the fire flag needs an open transaction. SaveDuringTransaction runs before
            // Commit so the change is part of it.
            using (Transaction newTran = new Transaction(Model.Doc, "Update Family Info"))
            {
                newTran.Start();
                sharedFamilyInfoObj = ElementInfoShared.GetSharedFamilyInfo(fam);

                if (sharedFamilyInfoObj != null)
                {
                    sharedFamilyInfoObj.SetBool(SharedFamilyFields.bIsFire, true);
                    sharedFamilyInfoObj.SaveDuringTransaction();
                }

                newTran.Commit();
            }

            foreach (FamilyType item in Model.Doc.FamilyManager.Types)
            {
                PanelListItem fireItem = new PanelListItem(item, fam);

                if (!fireItem.IsValidType)
                {
                    continue;
                }

                panelList.Add(fireItem);
            }

            using (var comparer = new DMUtil.NaturalComparer())
            {
                panelList.Sort(comparer);
            }

            // The first sorted type starts ticked. With no valid types the list is empty and
            // nothing is selected.
            if (panelList.Count > 0)
            {
                panelList[0].IsSelected = true;
            }

            // Assigns the backing field, so no change notification is raised here.
            _familyTypeListItemSource = new ObservableCollection<PanelListItem>(panelList);
        }
        #endregion
    }
}
