using System;
using System.IO;
using System.Runtime.Loader;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part on this machine and no more: opens the model file through the Revit
    /// stand-in, makes it the active document, starts the add-in's MCP server as Main.OnStartup
    /// does, and runs Revit's thread (the external events the server raises) until Ctrl+C or the
    /// end of its input.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The real Windows desktop assemblies the build copies into desktop/ (the launch settings turn
            // ReadyToRun off for them): the jobs that name WPF's System.Windows.Vector run here too.
            foreach (string name in new[] { "System.Xaml", "WindowsBase", "PresentationCore", "PresentationFramework" })
                AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "desktop", name + ".dll"));

            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: RevitHost <model file>");
                return 2;
            }

            var app = new Application();
            Document doc = app.OpenDocumentFile(Path.GetFullPath(args[0]));
            var uiapp = new UIApplication(app);
            uiapp.ActiveUIDocument = new UIDocument(doc) { Application = uiapp };
            uiapp.StartRevitThread();

            try
            {
                McpServerHost.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The MCP server did not start: " + ex.Message);
                uiapp.StopRevitThread();
                return 1;
            }
            Console.WriteLine($"Model '{doc.Title}' is open; the MCP server listens on http://127.0.0.1:{McpServerHost.Port}/mcp/");
            Console.WriteLine("Ctrl+C or end of input stops it.");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();

            McpServerHost.Stop();
            uiapp.StopRevitThread();
            doc.Close(false);
            return 0;
        }
    }
}
