/*
 * Checks the separately built loader assembly behind the toolbar buttons. Every cmd_ name quoted
 * in src/Main.cs must have an IExternalCommand class in the DMLoader namespace. The manifest must
 * name ZallaNix.Main and an assembly that exists, and running one loader class must reach the
 * add-in's own About command. Root walks up to the folder that holds ZallaNix.sln. AddinOutput
 * maps this test's configuration and framework folders onto the add-in's bin folder, so the add-in
 * must be built with the same configuration before these tests run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace ZallaNix.Tests
{
    /// <summary>
    /// Shares the collection with LicenseTests because this class also sets the static
    /// TaskDialog.Responder.
    /// </summary>
    [Collection("Task dialogs")]
    public class LoaderTests
    {
        /// <summary>
        /// Walks up the parent folders from the test output until one contains the solution file.
        /// </summary>
        static string Root()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "ZallaNix.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        // The add-in's output folder in this test's configuration (bin/<config>/<tfm>/).
        static string AddinOutput()
        {
            var testOut = new DirectoryInfo(AppContext.BaseDirectory);
            // testOut.Name is the framework folder and testOut.Parent.Name is the configuration
            // folder, so both names are carried over under the root's bin folder.
            return Path.Combine(Root(), "bin", testOut.Parent.Name, testOut.Name);
        }

        [Fact]
        public void EveryButtonCommandHasItsLoaderClassAndTheManifestNamesTheAddin()
        {
            // The regex captures every quoted string that starts with cmd_, and Distinct drops
            // names quoted more than once.
            string[] commands = Regex.Matches(File.ReadAllText(Path.Combine(Root(), "src", "Main.cs")), "\"(cmd_\\w+)\"")
                .Select(m => m.Groups[1].Value).Distinct().ToArray();
            // This floor keeps the next assertion from passing on an empty list if the pattern
            // stops matching.
            Assert.True(commands.Length > 50);

            Assembly loader = Assembly.LoadFrom(Path.Combine(AddinOutput(), "Loader", "FireBIMLoader2025.dll"));
            // Assembly.GetType returns null for a missing class, and IsAssignableFrom(null) is
            // false, so a missing class fails the assertion just as a wrong base type does.
            Assert.DoesNotContain(commands, c => !typeof(IExternalCommand).IsAssignableFrom(loader.GetType("DMLoader." + c)));
            // Checks that the loader assembly also contains DMLoader.AlwaysAvailable, typed as an
            // IExternalCommandAvailability.
            Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(loader.GetType("DMLoader.AlwaysAvailable")));

            // The manifest's root element is the add-ins list, and its AddIn child holds the entry
            // point and the assembly path.
            XElement addin = XDocument.Load(Path.Combine(AddinOutput(), "ZallaNix.addin")).Root.Element("AddIn");
            Assert.Equal("ZallaNix.Main", addin.Element("FullClassName").Value);
            // The Assembly value is resolved against the output folder.
            Assert.True(File.Exists(Path.Combine(AddinOutput(), addin.Element("Assembly").Value)));
        }

        // The loader hands a button's call on to the add-in command of the same name: About runs
        // through its own Execute, and with the refusing licence stand-ins its text has no licence lines.
        [Fact]
        public void AButtonsLoaderClassRunsTheCommandsOwnExecute()
        {
            // Whole dialogs are kept so that their MainContent can be inspected after the call.
            var shown = new List<TaskDialog>();
            TaskDialog.Responder = d => { shown.Add(d); return TaskDialogResult.Ok; };
            Result result;
            try
            {
                var uiapp = new UIApplication(new Application());
                // The command gets an active document through this UIDocument.
                uiapp.ActiveUIDocument = new UIDocument(new Document(uiapp.Application, "Project1"));
                Assembly loader = Assembly.LoadFrom(Path.Combine(AddinOutput(), "Loader", "FireBIMLoader2025.dll"));
                // Activator.CreateInstance needs a public parameterless constructor on the loader
                // class.
                var command = (IExternalCommand)Activator.CreateInstance(loader.GetType("DMLoader.cmd_Z_09_Help_About"));
                string message = "";
                result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            }
            finally { TaskDialog.Responder = null; }

            Assert.Equal(Result.Succeeded, result);
            // Assert.Single requires that About showed exactly one dialog.
            TaskDialog about = Assert.Single(shown);
            // The text must begin with the version name on a line of its own and end with the
            // contact block, with no licence lines in between.
            Assert.StartsWith(ZallaNix.Version.Name + "\n", about.MainContent);
            Assert.EndsWith("Contact Information:\nsupport@vendor.example\n1-555-010-0100 x2", about.MainContent);
        }
    }
}
