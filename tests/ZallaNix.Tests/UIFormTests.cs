/*
 * Tests four dialog back ends. The rename view model reports a duplicate name through its error
 * interface. The shared parameter picker lists an element's parameters and reads the bound one.
 * The user options model keeps edits until it is saved. The project iterator runs a job over the
 * project files in a folder, logs a result for each file and keeps going after one fails.
 * UserOptions is static state shared with other tests, so the test that touches it resets it on
 * both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.UIForm;
using ZallaNix.Utilities.ProjectIterator;
using ZallaNix.Utilities.Shared;

namespace ZallaNix.Tests
{
    public class UIFormTests
    {
        [Fact]
        public void RenameRejectsADuplicateNameUntilTheNameIsChanged()
        {
            var vm = new RenameViewModel("Rename", "Panel A", new List<string> { "Feeder 1" });
            var changed = new List<string>();
            vm.ErrorsChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(vm.HasErrors);

            // The duplicate check ignores case, so "feeder 1" clashes with the existing "Feeder
            // 1".
            vm.TextName = "feeder 1";
            Assert.True(vm.HasErrors);
            Assert.Equal(new[] { "That name already exists." }, vm.GetErrors(nameof(RenameViewModel.TextName)).Cast<string>());
            Assert.Equal("That name already exists.", vm.ErrorText);

            vm.TextName = "Feeder 2";
            Assert.False(vm.HasErrors);
            Assert.Null(vm.GetErrors(nameof(RenameViewModel.TextName)));
            // ErrorsChanged fires once when the error appears and once when it clears, each time
            // for TextName.
            Assert.Equal(new[] { "TextName", "TextName" }, changed);
        }

        [Fact]
        public void SharedParameterPickOpensOnTheBoundParameterAndReadsItsValue()
        {
            var doc = new Document(new Application(), "Project");
            var fi = doc.AddElement(new FamilyInstance());
            // This parameter is created with a GUID, unlike the next one, which has only a
            // definition.
            fi.AddParameter(new Parameter("Standby Current", Guid.NewGuid(), StorageType.Double, 0.25));
            fi.AddParameter(new Parameter(new Definition("Alarm Current"), StorageType.Double, 0.5));

            var model = new SelectSharedParamModel(doc, fi, "Standby Current");
            // The names come back in alphabetical order, not in the order the parameters were
            // added.
            Assert.Equal(new[] { "Alarm Current", "Standby Current" }, model.ParameterNames);
            Assert.True(model.Accept());
            // DialogDisplay puts the parameter's current value in parentheses after its name.
            Assert.Equal("Standby Current (0.25)", model.SelectedParameter.DialogDisplay);

            // With an empty starting name, Accept fails because no parameter is selected.
            Assert.False(new SelectSharedParamModel(doc, fi, "").Accept());
        }

        [Fact]
        public void UserOptionsAreStoredOnlyWhenTheDialogIsAccepted()
        {
            // The option starts false so the test does not depend on what other tests left behind.
            UserOptions.McpReadOnly = false;
            var model = new UserOptionsFireModel();
            // Setting the option through the view model changes only the model, so UserOptions
            // stays false until Save.
            new UserOptionsFireViewModel(model).McpReadOnly = true;
            Assert.False(UserOptions.McpReadOnly);

            model.Save();
            Assert.True(UserOptions.McpReadOnly);
            UserOptions.McpReadOnly = false;
        }

        // a job that changes every project it is given; the dry run discards what it did
        public class AddElementJob : IProjectIteratorExecutable, IProjectIteratorPreExecutable
        {
            /// <summary>
            /// Returning false makes the iterator skip the file, which is why skip.rvt never
            /// appears in the log.
            /// </summary>
            public bool CanExecute(string filePath) => !filePath.EndsWith("skip.rvt");
            public bool SaveIfNotModified() => false;
            public void Execute(Document doc)
            {
                // The title comes from the file name, so broken.rvt throws, and the iterator logs
                // "Failed: path: message".
                if (doc.Title == "broken") throw new InvalidOperationException("cannot read");
                using (var t = new Transaction(doc, "Change"))
                {
                    t.Start();
                    doc.AddElement(new Element());
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Adding the marker interface is the only difference, and it makes the iterator leave the
        /// changed file unsaved.
        /// </summary>
        public class AddElementDryRun : AddElementJob, IProjectIteratorDiscardChanges { }

        [Fact]
        public void ProjectIteratorSavesChangedFilesUnlessTheJobDiscardsAndGoesOnAfterAFailure()
        {
            string folder = Path.Combine(Path.GetTempPath(), "iterator-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            foreach (string f in new[] { "a.rvt", "broken.rvt", "skip.rvt", "notes.txt" })
                File.WriteAllText(Path.Combine(folder, f), "");
            try
            {
                var app = new Application();
                var vm = new ProjectIteratorViewModel(new Document(app, "Active"));
                Assert.Contains(typeof(FamilyLibraryCopier), vm.Jobs);
                vm.FolderPath = folder;

                vm.SelectedJob = typeof(AddElementJob);
                vm.Run();
                Assert.Equal(new[]
                {
                    "Saved: " + Path.Combine(folder, "a.rvt"),
                    "Failed: " + Path.Combine(folder, "broken.rvt") + ": cannot read",
                    "Done."
                }, vm.Log);

                vm.Log.Clear();
                vm.SelectedJob = typeof(AddElementDryRun);
                vm.Run();
                Assert.StartsWith("Not saved: ", vm.Log[0]);
                // Only the active document is still open, so the iterator closes each project it
                // opened.
                Assert.Single(app.Documents);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
