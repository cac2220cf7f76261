/*
 * Tests the licence commands and the parameter-removal command by answering Revit's task dialogs
 * from code. Answer installs a TaskDialog.Responder that records each dialog's main instruction in
 * `shown`. It returns the chosen result only to dialogs that offer command links and Ok to plain
 * messages. Each test clears the responder in a finally block so that a later test never inherits
 * its answer. The licence tests check the refusal messages and that the add-in ends in demo mode.
 * The parameter test binds three definitions and checks that confirming removes only the add-in's
 * two.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZallaNix.UIForm;

namespace ZallaNix.Tests
{
    /// <summary>
    /// Shares the "Task dialogs" collection with LoaderTests because both classes assign the static
    /// TaskDialog.Responder, which the two must not change at the same time.
    /// </summary>
    [Collection("Task dialogs")]
    public class LicenseTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so this list starts empty in
        /// each test.
        /// </summary>
        private readonly List<string> shown = new List<string>();

        /// <summary>
        /// For example, Answer(TaskDialogResult.Cancel) cancels a question with command links,
        /// while a plain message shown in the same run still gets Ok.
        /// </summary>
        private void Answer(TaskDialogResult result) =>
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return d.CommandLinks.Count > 0 ? result : TaskDialogResult.Ok; };

        [Fact]
        public void TheLicenceCheckRefusesAndSaysWhyAndLabelsTurnToDemo()
        {
            // Ok is enough here, since only plain messages are expected.
            Answer(TaskDialogResult.Ok);
            try
            {
                var uidoc = new UIDocument(new Document(new Application(), "Project1"));
                // With showMessage set, the refusal is shown as a dialog, and the responder
                // records it in `shown`.
                Assert.False(DMLicense.CheckJustLicense(showMessage: true, uidoc, new DateTime(2026, 11, 9)));
            }
            finally { TaskDialog.Responder = null; }

            // StartsWith is used because the message carries more text after its first sentence.
            Assert.Contains(shown, m => m.StartsWith("No license is activated on this computer."));
            Assert.True(DMLicense.IsDemo);
            // DemoLines turns each newline-separated line into DEMO, so the two lines "1-01" and
            // "1-02" become "DEMO\nDEMO".
            Assert.Equal("DEMO\nDEMO", DMLicense.DemoLines("1-01\n1-02"));
        }

        // Update License and Check In, past their windows: the activation asks for a missing
        // code, then reports the licence server's refusal and stays open; check-in finds no floating
        // licence checked out.
        [Fact]
        public void ActivationAndCheckInReportTheRefusingLicenceServer()
        {
            Answer(TaskDialogResult.Ok);
            try
            {
                // A new activation dialog first reports that no licence is active, as checked on
                // the next line.
                var dialog = new LicenseActivateViewModel(null);
                Assert.Equal("No license is activated on this computer.", dialog.ExpirationText);
                // These count the view model's requests to focus the code box and to close, so
                // that the final assertion can check both.
                int focusCode = 0, closed = 0;
                dialog.FocusLicenseCodeRequested += (s, e) => focusCode++;
                dialog.CloseRequested += (s, e) => closed++;

                dialog.Email = "designer@example.com";
                // The first click has an email but no licence code, so it asks for the code.
                DMLicense.btnActivate_Click(dialog);
                dialog.LicenseCode = "ABCD-1234";
                dialog.Password = "secret";
                // The second click has a code and a password; the licence server refuses it, and
                // the dialog stays open.
                DMLicense.btnActivate_Click(dialog);
                // The check-in path: with no floating licence checked out, it only reports that
                // fact.
                DMLicense.CloseNetworkSession(clearDatabase: true);

                Assert.Contains("Enter your license code.", shown);
                Assert.Contains(shown, m => m.StartsWith("The license could not be activated."));
                Assert.Contains("No floating license is checked out on this computer.", shown);
                // Both clicks end by asking for focus on the code box, once for the missing code
                // and once after the refusal, and neither click closes the dialog.
                Assert.Equal((2, 0), (focusCode, closed));
                Assert.True(DMLicense.IsDemo);
            }
            finally { TaskDialog.Responder = null; }
        }

        // Remove Parameters: in a project not configured for the add-in the user is asked
        // first; going on removes the add-in's bound shared parameters only, and Cancel removes none.
        [Fact]
        public void RemoveParametersUnbindsOnlyTheAddinsParametersOnceConfirmed()
        {
            // Two names carry the add-in's prefix and "Room Note" does not, so the final count of
            // 1 shows which ones were removed.
            var doc = new Document(new Application(), "Project1");
            var binding = new InstanceBinding(new CategorySet());
            using (var t = new Transaction(doc, "Bind"))
            {
                // The bindings are inserted inside a committed transaction, as model changes are
                // in Revit.
                t.Start();
                foreach (string name in new[] { "SYVAREN_Address", "SYVAREN_Cable", "Room Note" })
                    doc.ParameterBindings.Insert(new Definition(name), binding);
                t.Commit();
            }
            try
            {
                Answer(TaskDialogResult.Cancel);
                // A cancelled question returns false and leaves all three bindings in place.
                Assert.False(DMParameters.RemoveSharedParameters(doc, "Remove Parameters"));
                Assert.Equal(3, doc.ParameterBindings.Size);

                // Clearing the list makes the assertions below describe only the confirmed run,
                // which must still show both the warning and the question.
                shown.Clear();
                // CommandLink1 chooses the first command link, which goes on with the removal.
                Answer(TaskDialogResult.CommandLink1);
                Assert.True(DMParameters.RemoveSharedParameters(doc, "Remove Parameters"));
            }
            finally { TaskDialog.Responder = null; }

            Assert.Contains("Not a FireBIM project.", shown);
            Assert.Contains("Remove shared parameters?", shown);
            Assert.Equal(1, doc.ParameterBindings.Size);
            // The indexer finds the one binding that is not the add-in's, so it is kept.
            Assert.NotNull(doc.ParameterBindings[new Definition("Room Note")]);
        }
    }
}
