using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.Tests
{
    public class ViewModelTests
    {
        // A fire panel feeding a booster panel from its NAC circuit, and a lighting panel with no
        // fire alarm connector and no circuits.
        const string Model = @"{
  ""families"": [
    { ""id"": 1000, ""name"": ""Fire Alarm Control Panel"", ""category"": ""OST_ElectricalEquipment"", ""connectors"": [""FireAlarm""], ""types"": [ { ""id"": 1001, ""name"": ""FACP"" } ] },
    { ""id"": 1100, ""name"": ""Booster Panel"", ""category"": ""OST_ElectricalEquipment"", ""connectors"": [""FireAlarm""], ""types"": [ { ""id"": 1101, ""name"": ""NAC Extender"" } ] },
    { ""id"": 1200, ""name"": ""Lighting Panel"", ""category"": ""OST_ElectricalEquipment"", ""connectors"": [], ""types"": [ { ""id"": 1201, ""name"": ""LP"" } ] }
  ],
  ""elements"": [
    { ""id"": 2000, ""type"": 1001, ""location"": [0, 0, 0], ""parameters"": { ""RBS_ELEC_PANEL_NAME"": ""FACP-1"", ""Panel Start Voltage"": 24.0 } },
    { ""id"": 2100, ""type"": 1101, ""location"": [10, 0, 0], ""parameters"": { ""RBS_ELEC_PANEL_NAME"": ""BP-1"" } },
    { ""id"": 2200, ""type"": 1201, ""location"": [20, 0, 0], ""parameters"": { ""RBS_ELEC_PANEL_NAME"": ""LP-1"" } }
  ],
  ""circuits"": [
    { ""id"": 3001, ""panel"": 2000, ""number"": ""NAC-1"", ""loadName"": ""Booster"", ""systemType"": ""FireAlarm"", ""voltage"": 24.0, ""elements"": [2100] }
  ]
}";

        static Document Open()
        {
            string path = Path.Combine(Path.GetTempPath(), "Panels-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, Model);
            try { return new Application().OpenDocumentFile(path); }
            finally { File.Delete(path); }
        }

        /// <summary>The panel editor on these panels, filled as when its window has loaded.</summary>
        static EditPanelDeviceViewModel PanelEditor(Document doc, params int[] panelIds)
        {
            var vm = new EditPanelDeviceViewModel(new EditPanelDeviceModel(new UIDocument(doc)), panelIds.ToList()) { IsWPFLoaded = true };
            vm.RaisePropertyChanged_all();
            return vm;
        }

        static IEnumerable<string> LoadNames(Document doc, long panelId)
            => DMInstanceLoad.GetFirePanelLoads(ElementInfo.GetPanelInfo((FamilyInstance)doc.GetElement(new ElementId(panelId)))).Select(l => l.Name).OrderBy(n => n);

        // The panel pickers of the schedules and the riser: only fire panels are listed,
        // in panel-name order; a panel fed from another stands under it in the tree, and a pick in the tree is the pick.
        [Fact]
        public void PanelPickersListOnlyFirePanelsWithAFedPanelUnderItsFeeder()
        {
            Document doc = Open();
            var multi = new SelectMultiDistributionEquipmentViewModel(new SelectMultiDistributionEquipmentModel(), doc);
            Assert.Equal(new long[] { 2100, 2000 }, multi.ListBoxPanelList.Select(p => p.PanelId.Value));
            PanelTreeNode root = Assert.Single(multi.TreePanelRoots);
            Assert.Equal(2000, root.Item.PanelId.Value);
            Assert.Equal(2100, Assert.Single(root.Children).Item.PanelId.Value);

            root.Children[0].Item.IsSelected = true;
            multi.TreeList_Changed();
            Assert.Equal(2100, Assert.Single(multi.SelectedPanels).PanelId.Value);

            var single = new SelectDistributionEquipmentViewModel(new SelectDistributionEquipmentModel(), doc);
            Assert.Equal(new[] { 2100, 2000 }, single.PanelList.Select(p => p.Id));
            Assert.Equal(2100, Assert.Single(Assert.Single(single.PanelTreeRoots).Children).Id);
        }

        // The voltage drop schedule's panel list: moving and removing panels edit the
        // schedule's own list; the ends do not move further, and a removal selects the first left.
        [Fact]
        public void VoltageDropScheduleListMovesAndRemovesPanelsInTheSchedule()
        {
            Document doc = Open();
            var model = new VoltageDropFireModel();
            foreach (long id in new long[] { 2000, 2100 })
                model.PanelList.Add(new PanelItem((FamilyInstance)doc.GetElement(new ElementId(id))));
            var vm = new VoltageDropFireViewModel(new UIDocument(doc), model);
            Func<IEnumerable<long>> order = () => model.PanelInstances.Select(p => p.Id.Value);

            vm.SelectedPanel = vm.PanelList[0];
            vm.MoveUp(null);
            Assert.Equal(new long[] { 2000, 2100 }, order());
            vm.MoveDown(null);
            Assert.Equal(new long[] { 2100, 2000 }, order());
            vm.MoveDown(null);
            Assert.Equal(new long[] { 2100, 2000 }, order());

            vm.RemoveCurve(null);
            Assert.Equal(new long[] { 2100 }, order());
            Assert.Equal(2100, vm.SelectedPanel.Panel.Id.Value);
        }

        // The panel editor on two panels: a load added to both gets a free index in each, and
        // deleting it removes each panel's own entry, so a load only the second panel has stays.
        [Fact]
        public void ALoadAddedToAndDeletedFromTwoPanelsLeavesTheOtherLoadsOfEach()
        {
            Document doc = Open();
            var booster = PanelEditor(doc, 2100);
            booster.GridNewPanelLoad();
            booster.SelectedPanelLoad.Name = "Annunciator";
            booster.SavePanelLoadRow(booster.SelectedPanelLoad);

            var both = PanelEditor(doc, 2000, 2100);
            both.GridNewPanelLoad();
            Assert.Equal(new[] { "New Load" }, LoadNames(doc, 2000));
            Assert.Equal(new[] { "Annunciator", "New Load" }, LoadNames(doc, 2100));

            both.RaisePropertyChanged_all();
            both.DeletePanelLoadRow(Assert.Single(both.PanelLoadsSource));
            Assert.Empty(LoadNames(doc, 2000));
            Assert.Equal(new[] { "Annunciator" }, LoadNames(doc, 2100));
        }

        // The panel editor's fields: an emptied building angle keeps the stored angle, and a
        // panel set to a shared parameter it has not named shows none, not the previous panel's.
        [Fact]
        public void PanelEditorFieldsKeepTheAngleWhenEmptiedAndShowEachPanelsOwnParameter()
        {
            Document doc = Open();
            var vm = PanelEditor(doc, 2000, 2100);
            vm.SelectPanels(new List<ElementId> { new ElementId(2000) });
            vm.CircuitBuildingAngleText = "30";
            vm.CircuitBuildingAngleText = "";
            Assert.Equal(30, ElementInfo.GetPanelInfo((FamilyInstance)doc.GetElement(new ElementId(2000))).GetDouble(PanelFields.dCircuitBuildingAngle));

            vm.SelectPanels(new List<ElementId> { new ElementId(2100) });
            vm.StartingVoltageSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
            vm.SelectPanels(new List<ElementId> { new ElementId(2000) });
            vm.Mcp_SetSharedParamName("startingVoltage", "Panel Start Voltage");
            Assert.Equal("Panel Start Voltage (24)", vm.StartingVoltageSharedParameterText);
            vm.SelectPanels(new List<ElementId> { new ElementId(2100) });
            Assert.Equal("", vm.StartingVoltageSharedParameterText);
        }
    }
}
