/*
 * Tests for the customization features: circuit types stored in a document and read back, circuit
 * type name checks, moving a circuit type to another cable group through the service, export of
 * the customization file, Project Options without the riser graphics tables, and the Cable Types
 * editor refusing to delete what is in use. Each test that can raise a task dialog sets
 * TaskDialog.Responder to record the dialog's main instruction and answer it, and sets it back to
 * null in finally so that no later test inherits it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.MCP.CustomizationTables;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    /// <summary>
    /// Test classes in the same xUnit collection never run in parallel with each other, which keeps
    /// them from racing on the static TaskDialog.Responder.
    /// </summary>
    [Collection("Task dialogs")]
    public class CustomizationTests
    {
        /// <summary>
        /// Label is the name's first character, so the name must not be empty. UpsizeForVd is true
        /// only for Ix 1, and the EOL class and label follow Ix; Type(1, "NAC", ...) gives Label
        /// "N", UpsizeForVd true, class 1 and "EOL 1", which the read-back assertion expects.
        /// </summary>
        static CircuitTypeModel Type(int ix, string name, string group, string size) => new CircuitTypeModel
        {
            Ix = ix, Name = name, Label = name.Substring(0, 1), DefaultCableGroup = group, DefaultCableSize = size,
            CanCalcVd = true, UpsizeForVd = ix == 1, iEolGraphicClassA = ix, sEolDeviceLabel = "EOL " + ix,
        };

        // Circuit Types: the types the dialog saves are read back field by field, and the cable
        // tables ask the stored table (DMTable) which types use a cable or cable group.
        [Fact]
        public void CircuitTypesSavedAreReadBackAndTheirCableUsersFoundInTheStoredTable()
        {
            // A new document has nothing stored yet, so the first Load returns an empty list.
            var doc = new Document(new Application(), "Project");
            var helper = new CircuitTypeStorageHelper(doc);
            Assert.Empty(helper.Load(null));
            helper.Save(new[] { Type(0, "SLC", "FPLP", "18 AWG"), Type(1, "NAC", "FPLR", "14 AWG"), Type(2, "NAC 2", "FPLR", "12 AWG") });

            // The list is sorted by Ix so that the assertions do not depend on the order Load
            // returns.
            var loaded = helper.Load(null).OrderBy(t => t.Ix).ToList();
            Assert.Equal(new[] { "SLC", "NAC", "NAC 2" }, loaded.Select(t => t.Name));
            CircuitTypeModel nac = loaded[1];
            Assert.Equal(("N", "FPLR", "14 AWG", true, true, 1, "EOL 1"),
                (nac.Label, nac.DefaultCableGroup, nac.DefaultCableSize, nac.UpsizeForVd, nac.CanCalcVd, nac.iEolGraphicClassA, nac.sEolDeviceLabel));

            // Both FPLR types come back, in their saved order, while the FPLP type is left out.
            Assert.Equal(new[] { "NAC", "NAC 2" }, CircuitTypeStorageHelper.CircuitTypesUsingCableGroup(doc, "FPLR"));
            Assert.Equal(new[] { "SLC" }, CircuitTypeStorageHelper.CircuitTypesUsingCable(doc, "18 AWG"));
            Assert.Empty(CircuitTypeStorageHelper.CircuitTypesUsingCable(doc, ""));
        }

        // A circuit type's name may not be empty, and a name another type holds (in any case) is
        // refused with a message and the old name comes back.
        [Fact]
        public void CircuitTypeNameMustBeGivenAndUnique()
        {
            var shown = new List<string>();
            // Every dialog's main instruction is recorded and answered with Ok, so the test can
            // check which messages were shown without blocking.
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Ok; };
            try
            {
                var doc = new Document(new Application(), "Project");
                // The cable group and size are left empty because only names matter in this test.
                new CircuitTypeStorageHelper(doc).Save(new[] { Type(0, "SLC", "", ""), Type(1, "NAC", "", "") });
                var types = new List<CircuitTypeModel>();
                // The check given to Load reports a name as free when no other model in the list
                // holds it, ignoring case. It closes over types, which AddRange fills after Load
                // returns, so by the time names are edited it sees every loaded type.
                types.AddRange(new CircuitTypeStorageHelper(doc).Load((m, name) => !types.Any(x => x != m && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))));
                CircuitTypeModel nac = types.Single(t => t.Name == "NAC");
                var errorsChanged = new List<string>();
                // Only two events are expected: one when the empty name raises an error and one
                // when "NAC 1" clears it. The refused "slc" raises none.
                nac.ErrorsChanged += (s, e) => errorsChanged.Add(e.PropertyName);

                // "slc" matches "SLC" when case is ignored, so the change is refused with a dialog
                // and the name stays "NAC".
                nac.Name = "slc";
                Assert.Equal("NAC", nac.Name);
                Assert.Contains("Circuit type with that name already exists.", shown);

                // An empty name is kept rather than reverted, but it is reported through the
                // model's error list.
                nac.Name = "";
                Assert.True(nac.HasErrors);
                Assert.Equal(new[] { "Name cannot be empty" }, nac.GetErrors(nameof(CircuitTypeModel.Name)).Cast<string>());

                nac.Name = "NAC 1";
                Assert.False(nac.HasErrors);
                // GetErrors returns null, not an empty list, once the property has no errors.
                Assert.Null(nac.GetErrors(nameof(CircuitTypeModel.Name)));
                Assert.Equal(new[] { "Name", "Name" }, errorsChanged);

                // a taken name typed over an emptied one brings the empty name back, still in error
                nac.Name = "";
                // "SLC" is taken, so the name falls back to its previous value, which is the empty
                // name and is still in error.
                nac.Name = "SLC";
                Assert.Equal("", nac.Name);
                Assert.True(nac.HasErrors);
            }
            finally { TaskDialog.Responder = null; }
        }
    
        // edit_circuit_types: a type's cable must be in its group, so moving the type to another
        // group alone is refused and leaves it as it was; with a cable from that group it moves.
        [Fact]
        public void CircuitTypeMovesToAnotherCableGroupOnlyWithACableFromIt()
        {
            // The example model and Nac18 give circuit type "NAC 18" the FPLR group and the "18
            // AWG" cable, as the later assertion confirms.
            UIApplication uiapp = CalculationTests.ExampleModel();
            CalculationTests.Nac18(uiapp, upsize: false);
            // The FPLP group and a cable in it are added through the same action objects the cable
            // type tool takes.
            CableTypeService.Edit(uiapp, new JObject { ["action"] = "addGroup", ["group"] = "FPLP" });
            CableTypeService.Edit(uiapp, new JObject { ["action"] = "addCable", ["group"] = "FPLP", ["name"] = "18 AWG FPLP",
                ["areaSquareInches"] = 0.01, ["conductorAreaCircularMils"] = 1600, ["resistanceOhmsPer1000Feet"] = 6.5 });
            (string, string) Cable() => CircuitTypeService.LoadAll(uiapp.ActiveUIDocument.Document)
                .Where(c => c.Name == "NAC 18").Select(c => (c.DefaultCableGroup, c.DefaultCableSize)).Single();
            // This request names a new group but no cable, so the type's current cable "18 AWG"
            // would sit outside that group.
            var edit = new JObject { ["action"] = "edit", ["circuitType"] = "NAC 18", ["cableTypeGroup"] = "FPLP" };

            // The refusal carries kind "CableNotInGroup" in its error data, and the assertion
            // after it checks that neither the group nor the cable changed.
            var refused = Assert.Throws<McpException>(() => CircuitTypeService.Edit(uiapp, edit));
            Assert.Equal("CableNotInGroup", (string)refused.ErrorData["kind"]);
            Assert.Equal(("FPLR", "18 AWG"), Cable());

            // With a cable taken from FPLP, the same request is accepted and moves both values.
            edit["cableSize"] = "18 AWG FPLP";
            CircuitTypeService.Edit(uiapp, edit);
            Assert.Equal(("FPLP", "18 AWG FPLP"), Cable());
        }

        // Export, after its dialog: the header names the ticked sections, each stored circuit
        // type is one tagged record, and only the ticked sections' options are written, text as stored.
        [Fact]
        public void ExportWritesTheTickedSectionsCircuitTypeRecordsAndOptions()
        {
            TaskDialog.Responder = d => TaskDialogResult.Ok;
            // A unique temporary path keeps runs apart, and the file is deleted in finally.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fbimc");
            try
            {
                var uidoc = new UIDocument(new Document(new Application(), "Project"));
                Document doc = uidoc.Document;
                new CircuitTypeStorageHelper(doc).Save(new[] { Type(1, "NAC", "FPLR", "14 AWG") });
                // dStandbyTime is stored as well, so the test can show that an option outside the
                // ticked sections is not written.
                DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
                info.SetDouble(Options.dSystemVoltage, 24);
                info.SetString(Options.Panel_Circuit_Separator, "{-}");
                info.SetDouble("dStandbyTime", 24);
                info.Save();
                var options = new Export_Import_OptionsModel(uidoc)
                {
                    Include_Options_Riser_Diagram = false, Include_Options_Circuits = false, Include_Options_Battery_Calculations = false,
                    Include_Options_Voltage_Drop_Calculations = false, Include_Wires = false,
                };

                // The three writers share one stream in this order: header, circuit type records,
                // then options.
                using (StreamWriter w = File.CreateText(path))
                {
                    ExportCustomization.ExportHeader(doc, w, options);
                    ExportCustomization.ExportCircuitTypes(doc, w);
                    ExportCustomization.ExportOptions(doc, w, options);
                }

                string[] lines = File.ReadAllLines(path);
                // The header gives each ticked section as two lines, the INCLUDE marker and then
                // the section's name, so two sections take four lines.
                Assert.Equal(new[] { options.INCLUDE_display, options.Options_General_display, options.INCLUDE_display, options.Circuit_Types_display }, lines.Take(4));
                // One circuit type record is the tag plus 17 field lines, 18 lines in all, so the
                // options start after 4 + 18 = 22 lines. Boolean fields are written as "T".
                Assert.Equal(new[] { "<CIRCUITTYPE>", "NAC", "N", "", "", "", "", "FPLR", "14 AWG", "T", "T", "1", "", "", "0", "", "", "EOL 1" }, lines.Skip(4).Take(18));
                string[] written = lines.Skip(22).ToArray();
                // Each option takes four lines: tag, name, storage kind, then value. The double 24
                // is written as "24".
                Assert.Equal(new[] { "<OPTIONS>", "dSystemVoltage", "DOUBLE", "24" }, written.Take(4));
                // Skip(8) jumps over two four-line option records, so the separator is the third
                // one written, and its text "{-}" appears exactly as stored.
                Assert.Equal(new[] { "<OPTIONS>", "Panel_Circuit_Separator", "STR", "{-}" }, written.Skip(8).Take(4));
                Assert.DoesNotContain("dStandbyTime", written);
            }
            finally { TaskDialog.Responder = null; File.Delete(path); }
        }

        // Project Options and the schedules' options: their rows need the riser graphics
        // tables in the customization folder. Without them the user is told, the window closes, and
        // OK writes nothing.
        [Fact]
        public void ProjectOptionsWithoutTheRiserGraphicsTablesTellTheUserAndClose()
        {
            var shown = new List<string>();
            // Every dialog's main instruction is recorded and answered with Close.
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Close; };
            // The user's customization path is saved and then pointed at a new empty folder, so
            // the graphics tables cannot be found. The saved path is put back in finally.
            string oldCustomization = DMUtil.RegGetStr("sCustomizationPath");
            DMUtil.RegPut("sCustomizationPath", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            try
            {
                var doc = new Document(new Application(), "Project");
                // Constructing the view model already tries to load the tables, so the message and
                // ShouldClose are checked with no further call.
                var vm = new FireProjectOptionsViewModel(doc, FireProjectOptionsViewModel.DialogType.Battery);

                Assert.Contains("Failed to load circuit graphics. Please check your installation.", shown);
                Assert.True(vm.ShouldClose);
                // After the failure, OK leaves DialogResult null and stores no option, so
                // dStandbyTime reads back as the default -1.
                vm.CmdOK.Execute(null);
                Assert.Null(vm.DialogResult);
                Assert.Equal(-1, ElementInfo.GetDocumentInfo(doc).GetDouble("dStandbyTime", -1));
            }
            finally { TaskDialog.Responder = null; DMUtil.RegPut("sCustomizationPath", oldCustomization); }
        }

        // Cable Types on a new project's defaults: a new cable type goes into the group shown;
        // a cable or group that circuit types use stays, and the user is told which types use it.
        [Fact]
        public void CableTypesKeepWhatTheDefaultCircuitTypesUseAndAddToTheShownGroup()
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Close; };
            try
            {
                var doc = new Document(new Application(), "Project");
                // The schemas must be in place before the editor opens. After that, the group the
                // editor first shows is "Copper, Uncoated".
                Assert.True(ElectricalSchemas.CheckDocumentSchemas(new UIDocument(doc)));
                var vm = new EditWireSizeViewModel(new EditWireSizeModel(doc));
                WireSizeGroup group = vm.WireSizeGroupSelectedItem;
                Assert.Equal("Copper, Uncoated", group.sName);

                // A fresh model is used to read the group back, which shows the new cable was
                // stored and not only added to the view model.
                vm.NewWireSize(null);
                Assert.Contains("New Cable Type", new EditWireSizeModel(doc).GetWireSizesWithGroup(group).Select(w => w.sName));

                vm.WireSizeSelectedItem = vm.WireSizeItemsSource.Single(r => r.wireSize.sName == "#18 Uncoated");
                vm.DeleteWireSize(null);
                vm.DeleteGroup_Click.Execute(null);

                // The message for the cable counts the circuit types that use it as their default
                // cable, four here.
                Assert.Contains(shown, m => m.StartsWith("\"#18 Uncoated\" cannot be deleted because it is still in use.") && m.Contains("4 circuit types use it as their default cable"));
                Assert.Contains(shown, m => m.StartsWith("\"Copper, Uncoated\" cannot be deleted because it is still in use."));
                Assert.Equal(new[] { "Copper, Coated", "Copper, Uncoated" }, new EditWireSizeModel(doc).groupNames.OrderBy(n => n));
                Assert.Contains("#18 Uncoated", new EditWireSizeModel(doc).wireSizes.Select(w => w.sName));

                // the cable added before looking at another group and back still refreshes the cached cables on exit
                int version = ElementInfo.GetDocumentInfo(doc).GetInt("iWireSizeVersion");
                vm.WireSizeGroupSelectedItem = vm.WireSizeGroupItemSource.Single(g => g.sName == "Copper, Coated");
                vm.WireSizeGroupSelectedItem = group;
                vm.ExitCommand.Execute(null);
                Assert.Equal(version + 1, ElementInfo.GetDocumentInfo(doc).GetInt("iWireSizeVersion"));
            }
            finally { TaskDialog.Responder = null; }
        }

        // Cable Types on a project with a panel: an empty group has no cable to delete, and a
        // group holding the panel's cable stays even though no circuit type uses it.
        [Fact]
        public void CableTypesKeepAGroupWhoseCableAPanelUsesAndDeleteNothingFromAnEmptyGroup()
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Close; };
            try
            {
                // Element 2000 in the example model is read as a panel, and its sxWireSize is set
                // to "18 AWG" so that the cable is in use only by that panel.
                UIApplication uiapp = CalculationTests.ExampleModel();
                Document doc = uiapp.ActiveUIDocument.Document;
                foreach (string name in new[] { "FPLR", "FPLP" })
                    CableTypeService.Edit(uiapp, new JObject { ["action"] = "addGroup", ["group"] = name });
                CableTypeService.Edit(uiapp, new JObject { ["action"] = "addCable", ["group"] = "FPLR", ["name"] = "18 AWG",
                    ["areaSquareInches"] = 0.01, ["conductorAreaCircularMils"] = 1600, ["resistanceOhmsPer1000Feet"] = 6.5 });
                DMElementInfo panel = ElementInfo.GetPanelInfo((FamilyInstance)doc.GetElement(new ElementId(2000L)));
                panel.SetString("sxWireSize", "18 AWG");
                panel.Save();
                var vm = new EditWireSizeViewModel(new EditWireSizeModel(doc));

                vm.WireSizeGroupSelectedItem = vm.WireSizeGroupItemSource.Single(g => g.sName == "FPLP");
                // FPLP has no cables, so nothing is selected, and DeleteWireSize with no selection
                // must complete without deleting anything.
                Assert.Null(vm.WireSizeSelectedItem);
                vm.DeleteWireSize(null);

                vm.WireSizeGroupSelectedItem = vm.WireSizeGroupItemSource.Single(g => g.sName == "FPLR");
                vm.DeleteGroup_Click.Execute(null);
                // Deleting the group is refused with a message naming the panel's cable, and fresh
                // models then show the group and the cable still stored.
                Assert.Contains("\"FPLR\" cannot be deleted because cable type \"18 AWG\" in it is used by a panel.", shown);
                Assert.Contains("FPLR", new EditWireSizeModel(doc).groupNames);
                Assert.Contains("18 AWG", new EditWireSizeModel(doc).wireSizes.Select(w => w.sName));
            }
            finally { TaskDialog.Responder = null; }
        }
    }
}
