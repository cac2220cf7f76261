/*
 * Checks that data the add-in keeps in the model reads back through its public readers. It covers
 * three cases: the customization-file path and the sections an export stores in the project, what
 * a placed voltage-drop schedule stores on its element, and document info saved both outside a
 * transaction and inside one. Each test builds its own in-memory document. Each asserts through
 * the reading side (the import options model, VoltageDropFireModel, GetDocumentInfo) rather than
 * through the stored keys themselves.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    public class ElementDataTests
    {
        [Fact]
        public void ImportOpensWithTheCustomizationFileTheProjectStoredAndTheSectionsItHolds()
        {
            var uidoc = new UIDocument(new Document(new Application(), "Project"));
            var export = new Export_Import_OptionsModel(uidoc);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fbimc");
            // The file holds a leading "3", then INCLUDE_display before Wires_display and again
            // before Options_General_display; the import reports exactly those two sections as
            // included, and reports the circuit types, the circuit options and the riser diagram
            // as absent.
            File.WriteAllLines(path, new[] { "3", export.INCLUDE_display, export.Wires_display, export.INCLUDE_display, export.Options_General_display });
            try
            {
                export.FilePath = path;
                // SaveFileToProject writes into the project inside a started transaction, which is
                // committed so the stored path outlasts it.
                using (var t = new Transaction(uidoc.Document, "Export"))
                {
                    t.Start();
                    export.SaveFileToProject();
                    t.Commit();
                }

                // The import model is built on the same document with no FilePath given, so the
                // path it shows can only come from what the export stored.
                var import = new Export_Import_OptionsModel(uidoc, isImport: true);

                Assert.Equal(path, import.FilePath);
                Assert.True(import.Include_Wires && import.Include_Options_General);
                Assert.False(import.Include_Circuit_Types || import.Include_Options_Circuits || import.DoesExist_Options_Riser_Diagram);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PlacedVoltageDropScheduleReadsBackWhatItsElementStores()
        {
            var doc = new Document(new Application(), "Project");
            FamilyInstance panelA, panelB;
            Element schedule;
            using (var t = new Transaction(doc, "Place schedule"))
            {
                t.Start();
                panelA = doc.AddElement(new FamilyInstance());
                panelB = doc.AddElement(new FamilyInstance());
                schedule = doc.AddElement(new Element());
                // what VoltageDrop.DrawSchedule stores on the schedule it places
                DMElementInfo info = schedule.GetVoltageDropScheduleInfo();
                info.SetInt("VoltageDropSchedule", 3);
                info.SetDouble("X", 1.5);
                info.SetDouble("Y", -2);
                info.SetString("Title", "Voltage drop");
                info.SetString("Note", "NAC circuits");
                // The id list is set three times, B, A, B; the model reads back [B, A], keeping
                // first-seen order without the repeated id.
                info.SetIdList("PanelInstances", panelB.Id);
                info.SetIdList("PanelInstances", panelA.Id);
                info.SetIdList("PanelInstances", panelB.Id);
                // SaveDuringTransaction is used here because transaction t is still open; the
                // plain Save is used where no transaction runs.
                info.SaveDuringTransaction();
                t.Commit();
            }

            var model = new VoltageDropFireModel(schedule);

            Assert.Equal(3, model.GraphNum);
            Assert.Equal("Voltage drop", model.Title);
            // No Subtitle was stored, and it reads back as an empty string rather than null.
            Assert.Equal("", model.Subtitle);
            Assert.Equal("NAC circuits", model.Note);
            // The stored X and Y doubles become the schedule's insertion point: 1.5 and -2.
            Assert.Equal(1.5, model.Insertion.X);
            Assert.Equal(-2, model.Insertion.Y);
            Assert.Equal(new[] { panelB, panelA }, model.PanelInstances);
        }

        [Fact]
        public void DocumentInfoSavedOutsideATransactionIsFoundAgainAndARollbackTakesItBack()
        {
            var doc = new Document(new Application(), "Project");
            // This first save happens with no transaction open.
            DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
            info.SetString("sCircuitType", "NAC");
            info.Save();

            using (var t = new Transaction(doc, "Change"))
            {
                t.Start();
                DMElementInfo again = ElementInfo.GetDocumentInfo(doc);
                Assert.Equal("NAC", again.GetString("sCircuitType"));
                again.SetString("sCircuitType", "SLC");
                again.SaveDuringTransaction();
                // Rolling back discards the "SLC" written during the transaction, so the later
                // read finds "NAC"; the document holds a single DataStorage element after both
                // saves.
                t.RollBack();
            }

            Assert.Equal("NAC", ElementInfo.GetDocumentInfo(doc).GetString("sCircuitType"));
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements());
        }
    }
}
