/*
 * Runs each Riser tab command through its own Execute against a riser drawn by
 * RiserTests.DrawRiser. The picks the command will ask for are queued on the UIDocument's
 * selection in the order the command takes them. The constructor installs a TaskDialog responder
 * that records each dialog and answers Ok, and Dispose removes it; the "Task dialogs" collection
 * keeps these tests from running beside other tests that set the same static responder. Most tests
 * check that Execute returned Succeeded and that no dialog was shown, then inspect the elements
 * the command should have moved, created or deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Xunit;

namespace ZallaNix.Tests
{
    /// <summary>The Riser tab's commands run through their own Execute on a drawn stand-in riser,
    /// with the user's picks queued on the selection.</summary>
    [Collection("Task dialogs")]
    public class RiserCommandTests : IDisposable
    {
        /// <summary>
        /// Every TaskDialog the code under test shows, in the order shown; tests expect it empty or
        /// read its first, last or only entry.
        /// </summary>
        private readonly List<TaskDialog> shown = new List<TaskDialog>();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty list and a
        /// responder that answers Ok; a few tests replace it to choose a command link instead.
        /// </summary>
        public RiserCommandTests() => TaskDialog.Responder = d => { shown.Add(d); return TaskDialogResult.Ok; };
        /// <summary>
        /// Clears the static responder so dialogs from later tests are not added to this instance's
        /// list.
        /// </summary>
        public void Dispose() => TaskDialog.Responder = null;

        /// <summary>
        /// Calls the command the way Revit would: a fresh ExternalCommandData on the given
        /// application, an empty message and an empty element set. Any message the command writes
        /// back is dropped; only the Result is returned.
        /// </summary>
        static Result Run(IExternalCommand command, UIApplication uiapp)
        {
            string message = "";
            return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        }

        // The drawn riser, with what its drawing told the user set aside.
        RiserTests.DrawnRiser Draw()
        {
            var r = RiserTests.DrawRiser();
            // Dialogs shown while drawing the riser are dropped, so the later Assert.Empty checks
            // see only the command's own dialogs.
            shown.Clear();
            // The project's default circuit segment, which redraws take
            using (var t = new Transaction(r.uidoc.Document, "Options"))
            {
                t.Start();
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(r.uidoc.Document);
                // The Fire default segment family and type named here match the segment family
                // DrawRiser defines, so a redraw can find and place that segment type.
                docInfo.SetString("OLD_feeder_default_Fire", "SYVAREN WIRING Segment Simple");
                docInfo.SetString("OLD_feederType_default_Fire", "New Solid");
                // Saved inside the started transaction, because the document info is written as
                // part of it.
                docInfo.SaveDuringTransaction();
                t.Commit();
            }
            return r;
        }

        /// <summary>
        /// Insertion point of a point-based instance; the cast throws for an instance whose
        /// Location is not a LocationPoint.
        /// </summary>
        static XYZ At(FamilyInstance fi) => ((LocationPoint)fi.Location).Point;

        [Fact]
        public void PanelMoveMovesThePanelGraphicByThePickedOffset()
        {
            var r = Draw();
            XYZ before = At(r.panelGraphic);
            // PanelMove consumes three picks: the panel graphic, then a base point, then a
            // destination point.
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);
            r.uidoc.Selection.Picks.Enqueue(new XYZ(0, 0, 0));
            // The offset is destination minus base, (0,5,0) − (0,0,0) = (0,5,0), which the final
            // assert adds to the graphic's old point.
            r.uidoc.Selection.Picks.Enqueue(new XYZ(0, 5, 0));

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_2_2_PanelMove(), r.uiapp));

            // Joining instruction and content makes any dialog fail the check with its text in the
            // message, even one with an empty instruction.
            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            Assert.True(At(r.panelGraphic).IsAlmostEqualTo(before + new XYZ(0, 5, 0)));
        }

        [Fact]
        public void PanelConnectCircuitsThePickedPanelFromTheOtherAndDrawsTheFeeder()
        {
            var r = Draw();
            Document doc = r.uidoc.Document;
            FamilyInstance booster;
            using (var t = new Transaction(doc, "Model"))
            {
                t.Start();
                // A second panel 20 feet below the main one, with no circuit yet.
                booster = RiserTests.ModelInstance(doc, BuiltInCategory.OST_ElectricalEquipment, "Booster", new XYZ(0, -20, 0));
                t.Commit();
            }
            bool bDisplayError = false;
            FamilyInstance boosterGraphic = OneLineDiagram.InsertGraphicFamilyAtPoint("SYVAREN SYMBOL Panel", "Solid", new XYZ(0, -20, 0), r.view, ref bDisplayError);
            // Links the booster's graphic the same way DrawRiser links the main panel's, so the
            // command can find the booster behind the pick.
            OneLineDiagram.LinkNewGraphicToDistributionEquipment(booster, boosterGraphic, 0, "SYVAREN SYMBOL Panel");
            // The first pick is the panel to be fed, the second the panel that feeds it.
            r.uidoc.Selection.Picks.Enqueue(boosterGraphic);
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_5_Power(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            // The booster must end with exactly one electrical system, and that system's base
            // equipment must be the main panel.
            ElectricalSystem feeder = Assert.Single(booster.MEPModel.GetElectricalSystems());
            Assert.Equal(r.panel.Id, feeder.BaseEquipment.Id);
            // The booster graphic's riser info must record the drawn feeder under
            // Link_FeederUpstream.
            Assert.NotEmpty(ElementInfo.GetOneLineInstanceDeviceInfo(boosterGraphic).GetIdList("Link_FeederUpstream"));
        }

        // Circuit Update redraws the picked circuit from the model: a device added to it since appears.
        [Fact]
        public void CircuitUpdateDrawsADeviceAddedToThePickedCircuit()
        {
            var r = Draw();
            // The horn is added to the model circuit after the riser was drawn, so it has no
            // graphic before the command runs.
            FamilyInstance horn = RiserTests.AddShownDevice(r.circuit, "Horn", new XYZ(20, 0, 0));
            // The pick is the existing device's graphic, which is how the command learns which
            // circuit to redraw.
            r.uidoc.Selection.Picks.Enqueue(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_3_3_CircuitUpdate(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            Assert.NotNull(OneLineDiagram.DeviceFromModel(horn, r.view.Id));
            Assert.NotNull(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));
        }

        // Circuit Update after a drawn device was deleted in the model: its graphic goes, the others stay.
        [Fact]
        public void CircuitUpdateErasesTheGraphicOfADeviceDeletedInTheModel()
        {
            var r = Draw();
            FamilyInstance horn = RiserTests.AddShownDevice(r.circuit, "Horn", new XYZ(20, 0, 0));
            r.uidoc.Selection.Picks.Enqueue(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));
            // The first run draws the horn, so its graphic exists and can be captured before the
            // horn is deleted.
            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_3_3_CircuitUpdate(), r.uiapp));
            FamilyInstance hornGraphic = OneLineDiagram.DeviceFromModel(horn, r.view.Id);
            using (var t = new Transaction(r.uidoc.Document, "Delete"))
            {
                t.Start();
                // Deleting the horn in its own transaction leaves its graphic in the view, still
                // linked to an id that no longer exists.
                r.uidoc.Document.Delete(horn.Id);
                t.Commit();
            }
            // The first run consumed its pick, so the second run needs a fresh one.
            r.uidoc.Selection.Picks.Enqueue(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_3_3_CircuitUpdate(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            // IsValidObject turns false once the graphic has been deleted from the document.
            Assert.False(hornGraphic.IsValidObject);
            Assert.NotNull(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));
        }

        // Circuit Remove deletes the picked circuit's graphics from this view; the model circuit stays.
        [Fact]
        public void CircuitRemoveErasesThePickedCircuitsGraphicsFromTheView()
        {
            var r = Draw();
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(r.device, r.view.Id);
            r.uidoc.Selection.Picks.Enqueue(deviceGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_3_4_CircuitRemove(), r.uiapp));

            // The picked graphic is deleted, and the device no longer resolves to any graphic in
            // this view.
            Assert.False(deviceGraphic.IsValidObject);
            Assert.Null(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));
            // The model circuit and the panel graphic survive; only the circuit's graphics in this
            // view go.
            Assert.True(r.circuit.IsValidObject);
            Assert.True(r.panelGraphic.IsValidObject);
        }

        // Match Labels copies the first pick's labels onto each later pick, at the same place beside it.
        [Fact]
        public void MatchLabelsCopiesTheSourceLabelsOntoThePickedDevice()
        {
            var r = Draw();
            Document doc = r.uidoc.Document;
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(r.device, r.view.Id);
            IndependentTag label;
            using (var t = new Transaction(doc, "Label"))
            {
                t.Start();
                // The source label's head sits at offset (0,2,0) from the device graphic's point;
                // the copy must keep that offset from its own graphic.
                label = IndependentTag.Create(doc, r.view.Id, new Reference(deviceGraphic), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, At(deviceGraphic) + new XYZ(0, 2, 0));
                // Gives the label a type of its own, so the type comparison below shows that the
                // copy took the source's type.
                label.ChangeTypeId(new ElementId(4242L));
                t.Commit();
            }
            // The source graphic is picked first, and the target second.
            r.uidoc.Selection.Picks.Enqueue(deviceGraphic);
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_2_MatchLabels(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            // The copy is found as the panel graphic's only dependent IndependentTag;
            // Assert.Single fails when there is none or more than one.
            var copy = (IndependentTag)doc.GetElement(Assert.Single(r.panelGraphic.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)))));
            Assert.Equal(label.GetTypeId(), copy.GetTypeId());
            // The panel graphic sits at the origin, so the copy's head is expected at (0,2,0).
            Assert.True(copy.TagHeadPosition.IsAlmostEqualTo(At(r.panelGraphic) + new XYZ(0, 2, 0)));
            // The source label is copied, not moved.
            Assert.True(label.IsValidObject);
        }

        // Delete from Model takes the picked panel out of the riser and the model.
        [Fact]
        public void DeleteFromModelDeletesThePickedPanelAndItsModelInstance()
        {
            var r = Draw();
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_3_DeleteFromModel(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            Assert.False(r.panelGraphic.IsValidObject);
            Assert.False(r.panel.IsValidObject);
            // The device on the deleted panel's circuit is kept; only the picked panel goes.
            Assert.True(r.device.IsValidObject);
        }

        // A device on a circuit goes the same way; its circuit is then measured again. Its panel
        // can then go too, though the panel's riser links still named the device's feeder.
        [Fact]
        public void DeleteFromModelDeletesThePickedDeviceOnACircuitThenItsPanel()
        {
            var r = Draw();
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(r.device, r.view.Id);
            r.uidoc.Selection.Picks.Enqueue(deviceGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_3_DeleteFromModel(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            Assert.False(deviceGraphic.IsValidObject);
            Assert.False(r.device.IsValidObject);
            // Deleting the device leaves its panel in place.
            Assert.True(r.panel.IsValidObject);

            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);
            // The second run takes a fresh pick and must still succeed without a dialog after the
            // device is gone.
            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_3_DeleteFromModel(), r.uiapp));

            Assert.Empty(shown.Select(d => d.MainInstruction + d.MainContent));
            Assert.False(r.panelGraphic.IsValidObject);
            Assert.False(r.panel.IsValidObject);
        }

        // A panel drawn on two risers: deleting it from one also erases its graphic and its circuit's
        // segment on the other.
        [Fact]
        public void DeleteFromModelOfAPanelErasesItsGraphicAndCircuitOnAnotherRiser()
        {
            var r = Draw();
            Document doc = r.uidoc.Document;
            ViewDrafting other;
            using (var t = new Transaction(doc, "View"))
            {
                t.Start();
                // A second drafting view that is never made active; the command later runs with
                // the first riser still active.
                other = doc.AddElement(new ViewDrafting { Name = "Riser 2", Scale = 12 });
                t.Commit();
            }
            bool bDisplayError = false;
            FamilyInstance otherPanelGraphic = OneLineDiagram.InsertGraphicFamilyAtPoint("SYVAREN SYMBOL Panel", "Solid", XYZ.Zero, other, ref bDisplayError);
            // Draws the same panel on the second view and links it, the same calls DrawRiser uses
            // for the first view.
            OneLineDiagram.LinkNewGraphicToDistributionEquipment(r.panel, otherPanelGraphic, 0, "SYVAREN SYMBOL Panel");
            // Draws the same circuit from the same points as on the first riser; when it fails,
            // the returned error text becomes the assert message.
            Assert.True(OneLineDiagram.InsertCircuitHeadless(r.uidoc, other, r.panel, new List<ElectricalSystem> { r.circuit },
                false, new XYZ(1, 0, 0), new XYZ(20, 0, 0), out _, out _, out string error), error);
            // Exactly one instance owned by the second view passes IsFeederSegment: the segment
            // drawn by the insert above.
            FamilyInstance otherSegment = Assert.Single(new FilteredElementCollector(doc, other.Id).OwnedByView(other.Id)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(), OneLineDiagram.IsFeederSegment);
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_3_DeleteFromModel(), r.uiapp));

            // Deleting from the first riser also removes the panel's graphic and segment on the
            // second, inactive view.
            Assert.False(r.panel.IsValidObject);
            Assert.False(otherPanelGraphic.IsValidObject);
            Assert.False(otherSegment.IsValidObject);
        }

        // Highlight Device selects the model instance behind the picked riser graphic and says so.
        [Fact]
        public void HighlightDeviceSelectsTheModelInstanceOfThePickedGraphic()
        {
            var r = Draw();
            r.uidoc.Selection.Picks.Enqueue(OneLineDiagram.DeviceFromModel(r.device, r.view.Id));

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_4_HighlightDevice(), r.uiapp));

            // The selection must hold exactly the model device's id.
            Assert.Equal(new[] { r.device.Id }, r.uidoc.Selection.GetElementIds());
            // The only dialog shown is the confirmation, built from the device's name.
            Assert.Equal(r.device.Name + " is highlighted in the model.", Assert.Single(shown).MainInstruction);
        }

        // From a model view, a device shown twice on the same riser is offered as that one riser,
        // and choosing it highlights the device there.
        [Fact]
        public void HighlightDeviceFromAModelViewFindsADeviceShownTwiceOnOneRiser()
        {
            var r = Draw();
            Document doc = r.uidoc.Document;
            FamilyInstance deviceGraphic = OneLineDiagram.DeviceFromModel(r.device, r.view.Id);
            bool bDisplayError = false;
            // A second graphic on the same riser, 10 feet below, which is not linked to the device
            // until the transaction below.
            FamilyInstance second = OneLineDiagram.InsertGraphicFamilyAtPoint("SYVAREN SYMBOL Device", "Default", new XYZ(0, -10, 0), r.view, ref bDisplayError);
            using (var t = new Transaction(doc, "Link"))
            {
                t.Start();
                DMElementInfo info = ElementInfo.GetFamilyInstanceInfo(r.device);
                // Puts the second graphic's id in the device's OL_Device id list, tying a second
                // graphic on the same view to the device.
                info.SetIdList("OL_Device", second.Id);
                info.SaveDuringTransaction();
                t.Commit();
            }
            // A plain View, not a drafting view, so the command takes its model-view path.
            doc.ActiveView = doc.AddElement(new View { Name = "Level 1" });
            // The pick is the model device itself, not a riser graphic.
            r.uidoc.Selection.Picks.Enqueue(r.device);
            TaskDialog.Responder = d => { shown.Add(d); return TaskDialogResult.CommandLink1; };   // the first riser offered

            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_5_4_HighlightDevice(), r.uiapp));

            // Two graphics, but only one riser is offered, so the first dialog has a single
            // command link.
            Assert.Equal(new[] { "Highlight on Riser" }, shown[0].CommandLinks.Values);
            // The graphic selected is the one DeviceFromModel returns, not the second one added
            // above.
            Assert.Equal(new[] { deviceGraphic.Id }, r.uidoc.Selection.GetElementIds());
            // The result dialog comes after the choice dialog, so it is read from the end of the
            // list.
            Assert.Equal(r.device.Name + " is highlighted on the riser diagram.", shown[^1].MainInstruction);
        }

        // Insert Connection Point (behind the licence check, which refuses here: its work starts at the
        // call it hands on to) loads the add-in's branch-circuit connection family into a riser device
        // graphic's family document and places it at the picked point.
        [Fact]
        public void InsertConnectionPointPlacesTheBranchCircuitConnectionInADeviceGraphicFamily()
        {
            // The path where the add-in's branch-circuit connection family file is expected to be
            // found.
            string file = DMUtil.InstallFilePath(OneLineDiagram.ConnectionFamilyBranchCircuit + ".rfa");
            // The file's text names its category as detail components; the finally below deletes
            // the file so it cannot reach other tests.
            File.WriteAllText(file, "{ \"category\": \"OST_DetailComponents\" }");
            var app = new Autodesk.Revit.ApplicationServices.Application();
            // A family document (the third argument) of the detail-component category, which is
            // the category the loaded family carries.
            var famDoc = new Document(app, "Smoke Riser Symbol.rfa", true);
            famDoc.OwnerFamily.FamilyCategory = famDoc.Settings.Categories[BuiltInCategory.OST_DetailComponents];
            famDoc.ActiveView = famDoc.AddElement(new View { Name = "Ref. Level" });
            var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(famDoc) };
            // The single pick is the point where the connection must be placed.
            uiapp.ActiveUIDocument.Selection.Picks.Enqueue(new XYZ(0.5, 0, 0));
            TaskDialog.Responder = d => { shown.Add(d); return TaskDialogResult.CommandLink2; };   // a device graphic

            // Calls InsertConnectionPoint directly instead of the command's Execute, passing the
            // command's errorName.
            try { OneLineDiagram.InsertConnectionPoint(uiapp, cmd_Family_1_2_InsertConPt.errorName); }
            finally { File.Delete(file); }

            Assert.Equal("Which type of graphic is this?", Assert.Single(shown).MainInstruction);
            // The connection instance must be the only family instance in the family document.
            FamilyInstance point = Assert.Single(new FilteredElementCollector(famDoc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
            Assert.Equal(OneLineDiagram.ConnectionFamilyBranchCircuit, point.Symbol.Family.Name);
            Assert.True(At(point).IsAlmostEqualTo(new XYZ(0.5, 0, 0)));
        }

        // The riser edits refuse to run outside a drafting view, before any pick.
        [Fact]
        public void ARiserCommandRefusesWhenTheActiveViewIsNotADraftingView()
        {
            var r = Draw();
            Document doc = r.uidoc.Document;
            // A plain View as the active view, so the command must refuse.
            doc.ActiveView = doc.AddElement(new View { Name = "Level 1" });
            r.uidoc.Selection.Picks.Enqueue(r.panelGraphic);
            XYZ before = At(r.panelGraphic);

            // A refusal still returns Succeeded; it shows up as a dialog instead.
            Assert.Equal(Result.Succeeded, Run(new cmd_Riser_2_2_PanelMove(), r.uiapp));

            Assert.NotEmpty(shown);
            // The queued pick is still there, which shows that the command stopped before asking
            // for one.
            Assert.Single(r.uidoc.Selection.Picks);
            // The panel graphic has not moved.
            Assert.True(At(r.panelGraphic).IsAlmostEqualTo(before));
        }
    }
}
