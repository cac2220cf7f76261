/*
 * Builds small Revit documents in code and checks riser drawing, route finding, family rebranding,
 * circuit numbering and the MCP panel-walk tools. DrawRiser is the shared setup, also used by
 * RiserCommandTests. In one transaction it defines detail families for the panel, device, segment
 * and end-of-line graphics, a panel and a smoke detector on one fire-alarm circuit, and the
 * document options that name the default graphics. Then, with the riser view active, it places and
 * links the panel graphic and inserts the circuit without a UI, returning every piece in a
 * DrawnRiser. ModelInstance and AddShownDevice are reused by the command and MCP tests, and
 * RiserMcpTests calls tools by name on an MCP session over its own document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;
using ZallaNix.UIForm;
using ZallaNix.Utilities.ProjectIterator;

namespace ZallaNix.Tests
{
    [Collection("Task dialogs")]   // the riser code tells the user what it misses; no other test's responder may hear it
    public class RiserTests
    {
        /// <summary>
        /// These names are used both to define the graphic families and to fill the document
        /// options, so the riser code finds the families by name.
        /// </summary>
        const string PanelGraphic = "SYVAREN SYMBOL Panel";
        const string DeviceGraphic = "SYVAREN SYMBOL Device";

        /// <summary>
        /// Adds a detail-component family with a single type and returns that type; AddElement
        /// returns the added element, so the family can be used at once.
        /// </summary>
        static FamilySymbol DetailType(Document doc, string family, string type)
        {
            var f = doc.AddElement(new Family { Name = family, FamilyCategory = doc.Settings.Categories[BuiltInCategory.OST_DetailComponents] });
            return doc.AddElement(new FamilySymbol { Name = type, Family = f });
        }

        /// <summary>
        /// Makes a new family and type, both named after name, for each call, then one instance at
        /// p. Its one fire-alarm electrical connector lets the instance join circuits or act as
        /// panel equipment.
        /// </summary>
        internal static FamilyInstance ModelInstance(Document doc, BuiltInCategory bic, string name, XYZ p)
        {
            var f = doc.AddElement(new Family { Name = name, FamilyCategory = doc.Settings.Categories[bic] });
            var s = doc.AddElement(new FamilySymbol { Name = name, Family = f });
            var fi = doc.AddElement(new FamilyInstance(s) { Location = new LocationPoint(p) });
            fi.AddConnector(Domain.DomainElectrical, ElectricalSystemType.FireAlarm);
            return fi;
        }

        /// <summary>A device shown on the riser, added to the circuit in the model.</summary>
        internal static FamilyInstance AddShownDevice(ElectricalSystem circuit, string name, XYZ p)
        {
            // Opens its own transaction on the circuit's document, so callers invoke it outside a
            // transaction of their own.
            using var t = new Transaction(circuit.Document, "Add");
            t.Start();
            FamilyInstance fi = ModelInstance(circuit.Document, BuiltInCategory.OST_FireAlarmDevices, name, p);
            DMElementInfo info = ElementInfo.GetFamilyInstanceInfo(fi);
            // The show-on-one-line flag is set to yes so that a riser redraw includes the device.
            info.SetInt(UIForm.InstanceFields.iShowOnOneLine, UIForm.InstanceFields.Values.iYes);
            info.SaveDuringTransaction();
            var set = new ElementSet();
            set.Insert(fi);
            // AddToCircuit returns false when the device cannot join; the assert turns that into a
            // test failure.
            Assert.True(circuit.AddToCircuit(set));
            t.Commit();
            return fi;
        }

        /// <summary>A fire panel feeding one smoke detector, both drawn on a riser drafting view through
        /// the riser code (the same path the Riser tab's insert commands take).</summary>
        internal sealed class DrawnRiser
        {
            public UIApplication uiapp; public UIDocument uidoc; public ViewDrafting view; public FamilyInstance panel, device, panelGraphic;
            /// <summary>
            /// inserted, error and ids keep InsertCircuitHeadless's outcome so that callers can
            /// assert on it; its count output is not kept.
            /// </summary>
            public ElectricalSystem circuit; public bool inserted; public string error; public List<long> ids;
        }

        internal static DrawnRiser DrawRiser()
        {
            var app = new Application();
            var doc = new Document(app, "Riser");
            var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            var uidoc = uiapp.ActiveUIDocument;
            ViewDrafting view;
            FamilyInstance panel, device;
            ElectricalSystem circuit;
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                view = doc.AddElement(new ViewDrafting { Name = "Riser", Scale = 12 });
                DetailType(doc, PanelGraphic, "Solid");
                DetailType(doc, DeviceGraphic, "Default");
                // the project's default segment family (Options.Defaults), with its length and symbol parameters
                var segment = DetailType(doc, "SYVAREN WIRING Segment Simple", "New Solid").Family;
                // The segment family gets instance parameters for length, defaulting to 1.0, and
                // symbol location, defaulting to 0.5.
                segment.InstanceParameters.Add((new Definition(OneLineDiagram.SegmentLength), StorageType.Double, 1.0));
                segment.InstanceParameters.Add((new Definition("SYVAREN_SymbolLocation"), StorageType.Double, 0.5));
                // the class B end-of-line graphic of the project's default circuit type, NAC
                DetailType(doc, "SYVAREN SYMBOL EOL (Unspecified)", "SYVAREN SYMBOL EOL (Unspecified)");
                panel = ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "FACP", XYZ.Zero);
                device = ModelInstance(doc, BuiltInCategory.OST_FireAlarmDevices, "Smoke", new XYZ(10, 0, 0));
                // One fire-alarm circuit holding only the device, with the panel selected as its
                // base equipment.
                circuit = ElectricalSystem.Create(doc, new List<ElementId> { device.Id }, ElectricalSystemType.FireAlarm);
                circuit.SelectPanel(panel);
                DMElementInfo deviceInfo = ElementInfo.GetFamilyInstanceInfo(device);
                // The device is flagged for the one-line drawing; without this flag the circuit
                // insert would have nothing to draw for it.
                deviceInfo.SetInt(UIForm.InstanceFields.iShowOnOneLine, UIForm.InstanceFields.Values.iYes);
                deviceInfo.SaveDuringTransaction();
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                // The default panel and branch-circuit graphics named here match the families and
                // types defined above.
                docInfo.SetString(Options.Generate_Riser_defaultPanel0Graphic, PanelGraphic);
                docInfo.SetString(Options.Generate_Riser_defaultPanel0Type, "Solid");
                docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitGraphic, DeviceGraphic);
                docInfo.SetString(Options.Generate_Riser_defaultBranchCircuitType, "Default");
                docInfo.SaveDuringTransaction();
                t.Commit();
            }
            // Set after the commit; the riser commands read the active view and refuse anything
            // but a drafting view.
            doc.ActiveView = view;

            bool bDisplayError = false;
            // The panel graphic goes at the origin, where the model panel also stands.
            FamilyInstance panelGraphic = OneLineDiagram.InsertGraphicFamilyAtPoint(PanelGraphic, "Solid", XYZ.Zero, view, ref bDisplayError);
            OneLineDiagram.LinkNewGraphicToDistributionEquipment(panel, panelGraphic, 0, PanelGraphic);
            // Draws the circuit between (1,0,0) and (20,0,0). Failure comes back as false with an
            // error text, which is passed on instead of asserted, so the placement test checks it.
            bool inserted = OneLineDiagram.InsertCircuitHeadless(uidoc, view, panel, new List<ElectricalSystem> { circuit },
                false, new XYZ(1, 0, 0), new XYZ(20, 0, 0), out int count, out List<long> ids, out string error);
            return new DrawnRiser { uiapp = uiapp, uidoc = uidoc, view = view, panel = panel, device = device, panelGraphic = panelGraphic,
                circuit = circuit, inserted = inserted, error = error, ids = ids };
        }

        [Fact]
        public void APanelAndItsCircuitArePlacedOnADraftingView()
        {
            var r = DrawRiser();
            var (view, panel, device, circuit, panelGraphic, ids) = (r.view, r.panel, r.device, r.circuit, r.panelGraphic, r.ids);
            Assert.True(r.inserted, r.error);
            // DeviceFromModel must resolve the panel to the graphic linked above, in this view.
            Assert.Equal(panelGraphic.Id, OneLineDiagram.DeviceFromModel(panel, view.Id).Id);
            Assert.Equal(view.Id, panelGraphic.OwnerViewId);
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(device, view.Id);
            Assert.NotNull(deviceGraphic);
            Assert.Equal(DeviceGraphic, deviceGraphic.Symbol.Family.Name);
            // ids lists exactly the drawn circuit's id value.
            Assert.Equal(new[] { circuit.Id.Value }, ids);
            // the drawn panel-to-device segment is among the view's feeder runs, starting at the panel
            XYZ[] run = Assert.Single(OneLineDiagram.FindFeederRuns(view));
            Assert.True(run[0].IsAlmostEqualTo(((LocationPoint)panelGraphic.Location).Point));
        }

        // A Z-shaped route whose middle run has to step around devices on the sheet still reaches
        // its end in straight legs, turning only at right angles.
        [Fact]
        public void AClearPathAroundDevicesTurnsOnlyAtRightAngles()
        {
            var boxes = new List<BoundingBoxXYZ>   // the devices on the sheet, by their left edge
            {
                new BoundingBoxXYZ { Min = new XYZ(8, 14, 0), Max = new XYZ(12, 16, 0) },
                new BoundingBoxXYZ { Min = new XYZ(19, 12, 0), Max = new XYZ(21, 14, 0) },
            };
            // The end is above the second box (x 19 to 21, y 12 to 14), so a straight vertical run
            // at x = 20 would cross it.
            var end = new XYZ(20, 20, 0);

            // Only the final point and the shape of each leg are checked, not which route was
            // chosen.
            List<XYZ> path = OneLineDiagram.FindClearPath(XYZ.Zero, end, boxes, 1.0,
                true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);

            Assert.True(path[^1].IsAlmostEqualTo(end));
            // Each pair of neighbouring points must share X or Y within 1e-9, so a leg that
            // changes both counts as diagonal.
            for (int i = 1; i < path.Count; i++)
                Assert.True(Math.Abs(path[i].X - path[i - 1].X) < 1e-9 || Math.Abs(path[i].Y - path[i - 1].Y) < 1e-9,
                    $"diagonal leg {path[i - 1]} -> {path[i]}");
        }

        [Fact]
        public void TheRebrandJobSwapsANestedFamilyForItsRebrandedFile()
        {
            // The folder holds the family document's path and one empty file named for the
            // rebranded tag family.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "DBIM TAG Address.rfa"), "");
            // A family document whose PathName points into that folder.
            var doc = new Document(new Application(), "DBIM SYMBOL Panel.rfa", true) { PathName = Path.Combine(folder, "DBIM SYMBOL Panel.rfa") };
            var old = doc.AddElement(new Family { Name = "SYVAREN TAG Address" });
            // One instance of the old nested family's Large type, which must end up on the
            // rebranded family.
            var tag = doc.AddElement(new FamilyInstance(doc.AddElement(new FamilySymbol { Name = "Large", Family = old })));

            new QuaveBex_Rebrand_Riser_Families().Execute(doc);

            Assert.Equal("DBIM TAG Address", tag.Symbol.Family.Name);
            // The old family itself is deleted, not only swapped off the instance.
            Assert.Null(doc.GetElement(old.Id));
            Assert.DoesNotContain(new FilteredElementCollector(doc).WhereElementIsElementType().ToElements(), e => e.Name.Contains("SYVAREN"));
            // The job must leave the document marked as changed.
            Assert.True(doc.IsModified);
        }

        [Fact]
        public void CircuitNumbersKeepFixedNumbersAndCountTheRestPerTypeLabelBySlot()
        {
            var doc = new Document(new Application(), "Numbers");
            var circuits = new List<ElectricalSystem>();
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                // Two named circuit types: SLC at index 1 and NAC at index 2.
                new CircuitTypeStorageHelper(doc).Save(new[] { new CircuitTypeModel { Ix = 1, Name = "SLC", Label = "SLC" }, new CircuitTypeModel { Ix = 2, Name = "NAC", Label = "NAC" } });
                var panel = ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "FACP", XYZ.Zero);
                DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panel);
                // The panel's circuit type is SLC, which applies to each circuit that names no
                // type of its own.
                panelInfo.SetInt(PanelFields.iCircuitType, 0);   // a named type, as Edit Panel stores it
                panelInfo.SetString(PanelFields.sCircuitType, "SLC");
                panelInfo.SaveDuringTransaction();
                // (slot, fixed number or null for auto, the circuit's own type); slot 0 is a spare
                foreach (var (slot, fixedNumber, type) in new (int, string, string)[] { (6, null, "NAC"), (5, "A1", ""), (4, "", ""), (3, null, ""), (2, "2", ""), (1, null, ""), (0, null, "") })
                {
                    // Circuits without members, since only numbering is checked.
                    var es = ElectricalSystem.Create(doc, new List<ElementId>(), ElectricalSystemType.FireAlarm);
                    es.SelectPanel(panel);
                    es.StartSlot = slot;
                    if (slot == 0) { es.CircuitType = CircuitType.Spare; es.CircuitNumber = "0"; }
                    DMElementInfo info = ElementInfo.GetCircuitInfo(es);
                    // Numbering method 2 is set whenever a fixed number is given, including the
                    // empty string at slot 4.
                    if (fixedNumber != null) info.SetInt(CircuitFields.iCircuitNumberingMethod, 2);
                    info.SetString(CircuitFields.sCircuitNumber, fixedNumber ?? "");
                    // Only the slot 6 circuit names a type of its own; the others fall back to the
                    // panel's SLC.
                    if (type != "") info.SetInt(CircuitFields.iCircuitType, 2);   // a named type, as Edit Circuits stores it
                    info.SetString(CircuitFields.sCircuitType, type);
                    info.SaveDuringTransaction();
                    circuits.Add(es);
                }
                t.Commit();
            }
            // Loaded after the commit, so the saved circuit types are read before the numbers are
            // converted.
            Circuit.CircuitTypeServices.Load(doc);

            // The expected strings follow the order of the tuple list, from slot 6 down to slot 0.
            Assert.Equal(new[] { "NAC 1", "SLC A1", "SLC 4", "SLC 3", "SLC 2", "SLC 1", "0" },
                circuits.Select(DistributionEquipment.ConvertCircuitNumberToString));
        }
    }

    /// <summary>The riser's panel-walk tools over the MCP server.</summary>
    [Collection("MCP server")]
    public class RiserMcpTests : McpSession
    {
        public RiserMcpTests()
        {
            var app = new Application();
            doc = new Document(app, "Riser Model");
            // doc is a field of McpSession; the session runs with this document as the active
            // UIDocument.
            Start(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
        }

        [Fact]
        public void PanelWalkNamesEachPanelAndTheFeederThatJoinsThem()
        {
            FamilyInstance main, booster, device;
            ElectricalSystem feeder;
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                main = RiserTests.ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "FACP", XYZ.Zero);
                booster = RiserTests.ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "Booster", new XYZ(10, 0, 0));
                device = RiserTests.ModelInstance(doc, BuiltInCategory.OST_FireAlarmDevices, "Smoke", new XYZ(20, 0, 0));
                // Panel names are what the tools report as each panel's name.
                main.AddParameter(new Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME, StorageType.String, "FACP-1"));
                booster.AddParameter(new Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME, StorageType.String, "NAC-2"));
                // The feeder is a circuit from the main panel whose only member is the booster,
                // numbered 3.
                feeder = ElectricalSystem.Create(doc, new List<ElementId> { booster.Id }, ElectricalSystemType.FireAlarm);
                feeder.SelectPanel(main);
                feeder.CircuitNumber = "3";
                t.Commit();
            }

            // Tools are called by name with the panel's id value; Content extracts the tool's
            // result payload.
            var down = (JObject)Content(Call("get_downstream_panels", new JObject { ["panelId"] = main.Id.Value }));
            Assert.Equal("FACP-1", (string)down["name"]);
            var child = (JObject)Assert.Single(down["downstream"]);
            // The child entry names the booster, the feeder circuit that joins them, and that
            // circuit's number.
            Assert.Equal(("NAC-2", feeder.Id.Value, "3"), ((string)child["name"], (long)child["viaCircuitId"], (string)child["circuitNumber"]));

            var up = (JObject)Content(Call("get_upstream_panels", new JObject { ["panelId"] = booster.Id.Value }));
            // Walking up from the booster must find the main panel alone.
            Assert.Equal(main.Id.Value, (long)Assert.Single(up["upstream"])["panelId"]);

            // A device id is not a panel, so the call fails; the error data's kind is read from
            // the raw response instead of through Content.
            var notAPanel = Call("get_downstream_panels", new JObject { ["panelId"] = device.Id.Value });
            Assert.Equal("NotAPanel", (string)notAPanel["error"]["data"]["kind"]);
        }
    }
}
