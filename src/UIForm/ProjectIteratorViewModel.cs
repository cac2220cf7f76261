using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.ProjectIterator;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Runs one project-iterator job on every Revit file of a folder: each file the job accepts
    /// (CanExecute) is opened, the job executes on it, and the file is saved when it changed (or
    /// when the job asks for it) unless the job discards its changes; then it is closed.
    /// </summary>
    public class ProjectIteratorViewModel : ViewModelBase
    {
        private const string RegFolder = "ProjectIteratorFolder";
        private readonly Application _app;
        private string _folderPath;

        public ProjectIteratorViewModel(Document doc)
        {
            _app = doc.Application;
            // Every job class with a parameterless constructor is offered.
            Jobs = LoadableTypes()
                .Where(t => !t.IsAbstract && typeof(IProjectIteratorExecutable).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.Name)
                .ToList();
            SelectedJob = Jobs.FirstOrDefault();
            _folderPath = DMUtil.RegGetStr(RegFolder);
            Run_Click = new RelayCommand(o => Run());
        }

        /// <summary>
        /// The add-in's types; a type that cannot be loaded (its assembly is missing) is left out.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            try
            {
                return typeof(IProjectIteratorExecutable).Assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public List<Type> Jobs { get; }
        public Type SelectedJob { get; set; }
        public bool IncludeSubfolders { get; set; }
        public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();
        public ICommand Run_Click { get; }

        public string FolderPath
        {
            get => _folderPath;
            set
            {
                _folderPath = value;
                DMUtil.RegPut(RegFolder, value ?? "");
                RaisePropertyChanged(nameof(FolderPath));
            }
        }

        public void Run()
        {
            if (SelectedJob == null || !Directory.Exists(FolderPath)) return;
            var job = (IProjectIteratorExecutable)Activator.CreateInstance(SelectedJob);
            SearchOption option = IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            IEnumerable<string> files = Directory.GetFiles(FolderPath, "*.*", option)
                .Where(f => f.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (job is IProjectIteratorPreExecutable pre && !pre.CanExecute(file)) continue;
                Log.Add(RunFile(job, file));
            }
            Log.Add("Done.");
        }

        /// <summary>
        /// Returns the log line for the file. A failing file is closed unsaved and the run goes on.
        /// </summary>
        private string RunFile(IProjectIteratorExecutable job, string file)
        {
            Document doc = null;
            try
            {
                doc = _app.OpenDocumentFile(file);
                job.Execute(doc);
                bool save = !(job is IProjectIteratorDiscardChanges) && (doc.IsModified || job.SaveIfNotModified());
                if (save) doc.Save();
                doc.Close(false);
                return (save ? "Saved: " : "Not saved: ") + file;
            }
            catch (Exception e)
            {
                doc?.Close(false);
                return "Failed: " + file + ": " + e.Message;
            }
        }
    }
}
