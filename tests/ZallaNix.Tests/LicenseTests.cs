using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZallaNix.Tests
{
    [Collection("Task dialogs")]
    public class LicenseTests
    {
        [Fact]
        public void TheLicenceCheckRefusesAndSaysWhyAndLabelsTurnToDemo()
        {
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction); return TaskDialogResult.Ok; };
            try
            {
                var uidoc = new UIDocument(new Document(new Application(), "Project1"));
                Assert.False(DMLicense.CheckJustLicense(showMessage: true, uidoc, new DateTime(2026, 11, 9)));
            }
            finally { TaskDialog.Responder = null; }

            Assert.Contains(shown, m => m.StartsWith("No license is activated on this computer."));
            Assert.True(DMLicense.IsDemo);
            Assert.Equal("DEMO\nDEMO", DMLicense.DemoLines("1-01\n1-02"));
        }
    }
}
