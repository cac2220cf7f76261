using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Xunit;
using ZallaNix.Utilities.ProjectIterator;

namespace ZallaNix.Tests
{
    public class RiserTests
    {
        const string PanelGraphic = "SYVAREN SYMBOL Panel";
        const string DeviceGraphic = "SYVAREN SYMBOL Device";

        static FamilySymbol DetailType(Document doc, string family, string type)
        {
            var f = doc.AddElement(new Family { Name = family, FamilyCategory = doc.Settings.Categories[BuiltInCategory.OST_DetailComponents] });
            return doc.AddElement(new FamilySymbol { Name = type, Family = f });
        }

        static FamilyInstance ModelInstance(Document doc, BuiltInCategory bic, string name, XYZ p)
        {
            var f = doc.AddElement(new Family { Name = name, FamilyCategory = doc.Settings.Categories[bic] });
            var s = doc.AddElement(new FamilySymbol { Name = name, Family = f });
            var fi = doc.AddElement(new FamilyInstance(s) { Location = new LocationPoint(p) });
            fi.AddConnector(Domain.DomainElectrical, ElectricalSystemType.FireAlarm);
            return fi;
        }

        [Fact]
        public void APanelAndItsCircuitArePlacedOnADraftingView()
        {
            var app = new Application();
            var doc = new Document(app, "Riser");
            var uidoc = new UIApplication(app).ActiveUIDocument ?? new UIDocument(doc);
            ViewDrafting view;
            FamilyInstance panel, device;
            ElectricalSystem circuit;
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                view = doc.AddElement(new ViewDrafting { Name = "Riser", Scale = 12 });
                DetailType(doc, PanelGraphic, "Solid");
                DetailType(doc, DeviceGraphic, "Default");
                DetailType(doc, "SYVAREN WIRING Segment Simple", "New Solid");
                panel = ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "FACP", XYZ.Zero);
                device = ModelInstance(doc, BuiltInCategory.OST_FireAlarmDevices, "Smoke", new XYZ(10, 0, 0));
                circuit = ElectricalSystem.Create(doc, new List<ElementId> { device.Id }, ElectricalSystemType.FireAlarm);
                circuit.SelectPanel(panel);
                DMElementInfo deviceInfo = ElementInfo.GetFamilyInstanceInfo(device);
                deviceInfo.SetInt(UIForm.InstanceFields.iShowOnOneLine, UIForm.InstanceFields.Values.iYes);
                deviceInfo.SaveDuringTransaction();
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                docInfo.SetString(Options.Generate_Riser_defaultPanel0Graphic, PanelGraphic);
                docInfo.SetString(Options.Generate_Riser_defaultPanel0Type, "Solid");
                docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitGraphic, DeviceGraphic);
                docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitType, "Default");
                docInfo.SaveDuringTransaction();
                t.Commit();
            }
            doc.ActiveView = view;

            bool bDisplayError = false;
            FamilyInstance panelGraphic = OneLineDiagram.InsertGraphicFamilyAtPoint(PanelGraphic, "Solid", XYZ.Zero, view, ref bDisplayError);
            OneLineDiagram.LinkNewGraphicToDistributionEquipment(panel, panelGraphic, 0, PanelGraphic);
            bool inserted = OneLineDiagram.InsertCircuitHeadless(uidoc, view, panel, new List<ElectricalSystem> { circuit },
                false, new XYZ(1, 0, 0), new XYZ(20, 0, 0), out int count, out List<long> ids, out string error);

            Assert.True(inserted, error);
            Assert.Equal(panelGraphic.Id, OneLineDiagram.DeviceFromModel(panel, view.Id).Id);
            Assert.Equal(view.Id, panelGraphic.OwnerViewId);
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(device, view.Id);
            Assert.NotNull(deviceGraphic);
            Assert.Equal(DeviceGraphic, deviceGraphic.Symbol.Family.Name);
            Assert.Equal(new[] { circuit.Id.Value }, ids);
        }

        [Fact]
        public void TheRebrandJobSwapsANestedFamilyForItsRebrandedFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "DBIM TAG Address.rfa"), "");
            var doc = new Document(new Application(), "DBIM SYMBOL Panel.rfa", true) { PathName = Path.Combine(folder, "DBIM SYMBOL Panel.rfa") };
            var old = doc.AddElement(new Family { Name = "SYVAREN TAG Address" });
            var tag = doc.AddElement(new FamilyInstance(doc.AddElement(new FamilySymbol { Name = "Large", Family = old })));

            new QuaveBex_Rebrand_Riser_Families().Execute(doc);

            Assert.Equal("DBIM TAG Address", tag.Symbol.Family.Name);
            Assert.Null(doc.GetElement(old.Id));
            Assert.DoesNotContain(new FilteredElementCollector(doc).WhereElementIsElementType().ToElements(), e => e.Name.Contains("SYVAREN"));
            Assert.True(doc.IsModified);
        }
    }
}
