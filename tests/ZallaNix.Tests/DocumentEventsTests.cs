using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.Tests
{
    public class DocumentEventsTests
    {
        [Fact]
        public void ClosingADocumentDropsItsPerDocumentDataAndItsFile()
        {
            var app = new Application();
            var doc = new Document(app, "Closing-" + Guid.NewGuid() + ".rfa", true);
            app.DocumentClosing += new Main().DocumentClosing;
            PerDocumentData data = PerDocumentData.GetData(doc);
            data.bFamilyTypesChanged = true;
            data.SaveData();

            doc.Close(false);

            PerDocumentData after = PerDocumentData.GetData(doc);
            Assert.NotSame(data, after);
            Assert.False(after.bFamilyTypesChanged);
        }
    }
}
