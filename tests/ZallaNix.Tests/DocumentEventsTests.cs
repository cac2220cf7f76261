using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.Tests
{
    [Collection("Task dialogs")]
    public class DocumentEventsTests
    {
        /// <summary>An add-in family of two types, opened in Revit as the Opening/Opened events tell it.</summary>
        static Document OpenFamily(Main main, string title)
        {
            var doc = new Document(new Application(), title, true);
            using (var t = new Transaction(doc, "Types"))
            {
                t.Start();
                doc.FamilyManager.NewType("15cd");
                doc.FamilyManager.NewType("75cd");
                t.Commit();
            }
            ElectricalSchemas.SetIsFireBIMFamily(doc, true);
            Opened(main, doc);
            return doc;
        }

        static void Opened(Main main, Document doc)
        {
            main.DocumentOpening(null, new DocumentOpeningEventArgs(doc.Title, DocumentType.Family));
            main.DocumentOpened(null, new DocumentOpenedEventArgs(doc, RevitAPIEventStatus.Succeeded));
        }

        /// <summary>The type numbers in the document's data file, as the add-ins that cannot read the family's storage see them.</summary>
        static JObject FamilyTypesInDataFile(Document doc)
        {
            var file = (string)typeof(PerDocumentData).GetField("filePath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PerDocumentData.GetData(doc));
            return (JObject)JObject.Parse(File.ReadAllText(file))["FamilyTypes"];
        }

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

        // An add-in family opened is configured (its types numbered); a type renamed
        // keeps its number, which the stored family info takes when the family is saved; a connector
        // edit is flagged for the idle update.
        [Fact]
        public void AnOpenedFamilyIsConfiguredAndARenamedTypeKeepsItsNumberWhenSaved()
        {
            var main = new Main();
            var doc = OpenFamily(main, "Horn-" + Guid.NewGuid() + ".rfa");
            doc.Application.DocumentSaving += main.DocumentSaving;
            doc.Application.DocumentChanged += main.DocumentChanged;
            Assert.True(DMLicense.IsDocConfigured(doc));
            Assert.Equal(new Dictionary<string, int> { ["15cd"] = 1, ["75cd"] = 2 }, PerDocumentData.GetData(doc).FamilyTypes);

            using (var t = new Transaction(doc, "Rename"))
            {
                t.Start();
                doc.FamilyManager.RenameCurrentType("110cd");
                t.Commit();
            }
            Assert.True(PerDocumentData.GetData(doc).bFamilyTypesChanged);
            Assert.Equal(new Dictionary<string, int> { ["15cd"] = 1, ["110cd"] = 2 }, PerDocumentData.GetData(doc).FamilyTypes);

            doc.Save();
            DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            Assert.Equal("110cd", info.GetString("FamilyType:2"));
            Assert.Equal(2, info.GetInt(ElementInfo.DMFamily.TypeName("110cd")));
            Assert.Equal(-1, info.GetInt(ElementInfo.DMFamily.TypeName("75cd"), -1));

            using (var t = new Transaction(doc, "Add"))
            {
                t.Start();
                doc.FamilyManager.NewType("185cd");
                t.Commit();
            }
            Assert.Equal(-1, (int)FamilyTypesInDataFile(doc)["185cd"]);
            doc.Save();
            Assert.Equal(3, ElementInfo.GetFamilyInfo(doc.OwnerFamily).GetInt(ElementInfo.DMFamily.TypeName("185cd")));
            Assert.Equal(3, (int)FamilyTypesInDataFile(doc)["185cd"]);

            ConnectorElement connector;
            using (var t = new Transaction(doc, "Connector"))
            {
                t.Start();
                connector = doc.AddElement(new ConnectorElement());
                t.Commit();
            }
            main.DocumentChanged(null, new DocumentChangedEventArgs(doc, new[] { connector.Id }));
            Assert.True(PerDocumentData.GetData(doc).bConnectorsChanged);
        }

        // A family opened again after a session that never closed it (a crash) is configured
        // without the data that session left in its file.
        [Fact]
        public void AFamilyOpenedAfterASessionThatNeverClosedItStartsAfresh()
        {
            string title = "Strobe-" + Guid.NewGuid() + ".rfa";
            var main = new Main();
            OpenFamily(main, title);
            var shown = new List<string>();
            TaskDialog.Responder = d => { shown.Add(d.MainInstruction + d.MainContent); return TaskDialogResult.Ok; };
            try
            {
                Document doc = OpenFamily(main, title);

                Assert.Empty(shown);
                Assert.Equal(new Dictionary<string, int> { ["15cd"] = 1, ["75cd"] = 2 }, PerDocumentData.GetData(doc).FamilyTypes);
            }
            finally { TaskDialog.Responder = null; }
        }

        // A family whose stored types share a number, opened again, gives the second type a new
        // number in the per-document data as in the family's info.
        [Fact]
        public void AFamilyWhoseTypesShareANumberGivesTheSecondANewOneWhenOpened()
        {
            var main = new Main();
            var doc = OpenFamily(main, "Speaker-" + Guid.NewGuid() + ".rfa");
            DMElementInfo info = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            info.SetInt(ElementInfo.DMFamily.TypeName("75cd"), 1);
            info.Save();
            main.DocumentClosing(null, new DocumentClosingEventArgs(doc));

            Opened(main, doc);

            Assert.Equal(3, ElementInfo.GetFamilyInfo(doc.OwnerFamily).GetInt(ElementInfo.DMFamily.TypeName("75cd")));
            Assert.Equal(new Dictionary<string, int> { ["15cd"] = 1, ["75cd"] = 3 }, PerDocumentData.GetData(doc).FamilyTypes);
        }

        // A new project is configured by the DocumentCreated handler: it is flagged as the
        // add-in's, and the shared parameters of the file installed beside the add-in are bound to
        // circuits by their GUIDs (a circuit made later carries them); the user's file is put back.
        [Fact]
        public void ANewProjectIsConfiguredWithTheAddInsSharedParametersBound()
        {
            var doc = new Document(new Application(), "Project1") { PathName = "Project1.rvt" };
            var main = new Main();
            main.DocumentCreating(null, new DocumentCreatingEventArgs(DocumentType.Project));
            main.DocumentCreated(null, new DocumentCreatedEventArgs(doc, RevitAPIEventStatus.Succeeded));

            Assert.True(ElectricalSchemas.CheckIfIsFireBIMProject(doc));
            var bound = new List<Guid>();
            for (var it = doc.ParameterBindings.ForwardIterator(); it.MoveNext();) bound.Add(((ExternalDefinition)it.Key).GUID);
            Assert.Subset(bound.ToHashSet(), new HashSet<Guid> { DMP.SYVAREN_Length, DMP.SYVAREN_Class_Index, DMP.SYVAREN_AlarmLoad, DMP.SYVAREN_LastModified });
            Assert.Equal("", doc.Application.SharedParametersFilename);

            ElectricalSystem circuit;
            using (var t = new Transaction(doc, "Circuit"))
            {
                t.Start();
                circuit = ElectricalSystem.Create(doc, new List<ElementId>(), ElectricalSystemType.FireAlarm);
                t.Commit();
            }
            Assert.Equal(StorageType.Double, circuit.get_Parameter(DMP.SYVAREN_Length).StorageType);
            Assert.Equal(StorageType.Integer, circuit.get_Parameter(DMP.SYVAREN_Class_Index).StorageType);
            Assert.Equal(StorageType.String, circuit.get_Parameter(DMP.SYVAREN_Cable).StorageType);
        }
    }
}
