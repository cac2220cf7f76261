using System.Collections.Generic;
using System.Linq;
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

        static TextNote Note(Document doc, string text) =>
            new FilteredElementCollector(doc).OwnedByView(new ElementId(401L)).OfClass(typeof(TextNote)).Cast<TextNote>().Single(t => t.Text == text);

        // K4: Schedule Update redraws the picked schedule with the project's settings; a schedule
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
                uidoc.Selection.Picks.Enqueue(Note(doc, "Battery Capacity"));
                Assert.Equal(Result.Succeeded, Run(new cmd_Design_2_4_ScheduleUpdate(), uiapp));
                Assert.Equal("1.483 Ah", CalculationTests.After(doc, "Battery Capacity"));   // 0.7417 Ah x 2

                CalculationTests.SetProject(doc, "dBatterySafetyFactor", 1);
                doc.IsWorkshared = true;
                Note(doc, "Safety Factor").WorksharingOwner = "alice";
                uidoc.Selection.Picks.Enqueue(Note(doc, "Battery Capacity"));
                Assert.Equal(Result.Succeeded, Run(new cmd_Design_2_4_ScheduleUpdate(), uiapp));
            }
            finally { TaskDialog.Responder = null; }
            Assert.Equal("1.483 Ah", CalculationTests.After(doc, "Battery Capacity"));
            Assert.Equal(new[] { "The schedule was not updated.\n\nElements are checked out by user alice." }, shown.Select(m => m.Split("\n\nChanges")[0]));
        }
    }
}
