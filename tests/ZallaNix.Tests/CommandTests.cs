using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZallaNix.Tests
{
    /// <summary>Commands run on the example model while they answer task dialogs: no other test runs beside them.</summary>
    [CollectionDefinition("Commands on the example model", DisableParallelization = true)]
    public class CommandsOnTheExampleModel { }

    [Collection("Commands on the example model")]
    public class ExampleModelCommandTests
    {
        internal static Result Run(IExternalCommand command, UIApplication uiapp)
        {
            string message = "";
            return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        }

        // Schedule Update redraws the picked schedule with the project's settings; a schedule
        // another user holds in a workshared project stays as it was, and the user is told who holds it.
        [Fact]
        public void ScheduleUpdateRedrawsThePickedScheduleUnlessAnotherUserHoldsIt()
        {
            UIApplication uiapp = CalculationTests.ExampleModel();
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            doc.ActiveView = (View)doc.GetElement(new ElementId(401L));
            CalculationTests.DrawBatterySchedule(doc);
            CalculationTests.SetProject(doc, "dBatterySafetyFactor", 2);
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Ok; };
            try
            {
                uidoc.Selection.Picks.Enqueue(CalculationTests.Note(doc, "Battery Capacity"));
                Assert.Equal(Result.Succeeded, Run(new cmd_Design_2_4_ScheduleUpdate(), uiapp));
                Assert.Equal("1.483 Ah", CalculationTests.After(doc, "Battery Capacity"));   // 0.7417 Ah x 2

                CalculationTests.SetProject(doc, "dBatterySafetyFactor", 1);
                doc.IsWorkshared = true;
                CalculationTests.Note(doc, "Safety Factor").WorksharingOwner = "alice";
                uidoc.Selection.Picks.Enqueue(CalculationTests.Note(doc, "Battery Capacity"));
                Assert.Equal(Result.Succeeded, Run(new cmd_Design_2_4_ScheduleUpdate(), uiapp));
            }
            finally { TaskDialog.Responder = null; }
            Assert.Equal("1.483 Ah", CalculationTests.After(doc, "Battery Capacity"));
            Assert.Equal(new[] { "The schedule was not updated.\n\nElements are checked out by user alice." }, shown.Select(m => m.Split("\n\nChanges")[0]));
        }
    }

    [Collection("Task dialogs")]
    public class CommandTests
    {
        // Check for Updates knows no update source: asked by the user, it tells what is installed
        // and where it runs.
        [Fact]
        public void CheckForUpdatesTellsTheInstalledVersionAndWhereItRuns()
        {
            var shown = new List<TaskDialog>();
            TaskDialog.Responder = d => { shown.Add(d); return TaskDialogResult.Ok; };
            var uiapp = new UIApplication(new Application());
            try { Assert.Equal(Result.Succeeded, ExampleModelCommandTests.Run(new cmd_Z_07_Help_CheckForUpdates(), uiapp)); }
            finally { TaskDialog.Responder = null; }
            TaskDialog told = Assert.Single(shown);
            Assert.Equal($"Installed {Version.Name}\nInstalled {Version.Build}", told.MainInstruction);
            Assert.Equal($"Running in {uiapp.Application.VersionName}.", told.MainContent);
        }

        // The licence check stands in front of the riser family command's work: with the refusing
        // licence stand-ins Insert Connection Point neither asks which graphic the family is nor
        // places the point queued for it, and says nothing.
        [Fact]
        public void InsertConnectionPointDoesNothingWhileTheLicenceCheckRefuses()
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.CommandLink1; };
            var app = new Application();
            var doc = new Document(app, "Symbol-" + Guid.NewGuid() + ".rfa", true);
            doc.OwnerFamily.FamilyCategory = doc.Settings.Categories[BuiltInCategory.OST_DetailComponents];
            doc.Save();
            var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            uiapp.ActiveUIDocument.Selection.Picks.Enqueue(XYZ.Zero);
            try { Assert.Equal(Result.Succeeded, ExampleModelCommandTests.Run(new cmd_Family_1_2_InsertConPt(), uiapp)); }
            finally { TaskDialog.Responder = null; }

            Assert.Empty(shown);
            Assert.Single(uiapp.ActiveUIDocument.Selection.Picks);
            Assert.False(doc.IsModified);
            Assert.False(DMLicense.CheckJustLicense(false, uiapp.ActiveUIDocument, Main.releaseDate));
        }

        // Family Edit in Project stands behind the same check: with the refusing licence
        // stand-ins it neither takes the pick of the device whose family it would open nor says anything.
        [Fact]
        public void FamilyEditInProjectDoesNothingWhileTheLicenceCheckRefuses()
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.CommandLink1; };
            UIApplication uiapp = CalculationTests.ExampleModel();
            uiapp.ActiveUIDocument.Selection.Picks.Enqueue(uiapp.ActiveUIDocument.Document.GetElement(new ElementId(2201L)));
            try { Assert.Equal(Result.Succeeded, ExampleModelCommandTests.Run(new cmd_Design_1_6_FamilyEdit(), uiapp)); }
            finally { TaskDialog.Responder = null; }

            Assert.Empty(shown);
            Assert.Single(uiapp.ActiveUIDocument.Selection.Picks);
        }

        // Main's view-activated handler, wired as OnStartup wires it (OnStartup itself names
        // WinForms): activating a view of an add-in family not yet configured configures it.
        [Fact]
        public void ActivatingAViewOfAnAddinFamilyConfiguresIt()
        {
            var app = new Application();
            var doc = new Document(app, "Strobe-" + Guid.NewGuid() + ".rfa", true);
            using (var t = new Transaction(doc, "Types"))
            {
                t.Start();
                doc.FamilyManager.NewType("15cd");
                t.Commit();
            }
            ElectricalSchemas.SetIsFireBIMFamily(doc, true);
            var uiapp = new UIApplication(app);
            uiapp.ActiveUIDocument = new UIDocument(doc) { Application = uiapp };
            new UIControlledApplication(uiapp).ViewActivated += (EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>)
                Delegate.CreateDelegate(typeof(EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>), new Main(), "application_ViewActivated");

            uiapp.ActiveUIDocument.ActiveView = new ViewDrafting { Name = "Ref. Level" };

            Assert.True(DMLicense.IsDocConfigured(doc));
            Assert.Equal(1, ElementInfo.GetFamilyInfo(doc.OwnerFamily).GetInt(ElementInfo.DMFamily.TypeName("15cd")));
        }
    }
}
