using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace ZallaNix.Tests
{
    /// <summary>
    /// Loads the real Windows desktop assemblies that the build copies into desktop/ before any test
    /// runs, so that the jobs which only name a WPF type (System.Windows.Vector) run here. The run
    /// settings turn ReadyToRun off, which their precompiled Windows code needs on this machine.
    /// </summary>
    internal static class DesktopAssemblies
    {
        [ModuleInitializer]
        internal static void Load()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "desktop");
            foreach (string name in new[] { "System.Xaml", "WindowsBase", "PresentationCore", "PresentationFramework" })
                AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(folder, name + ".dll"));
        }
    }
}
