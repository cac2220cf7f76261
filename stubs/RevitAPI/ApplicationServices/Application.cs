// Stand-in for the Revit API (not Autodesk's code): the session's application with its open documents.
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly List<Document> documents = new List<Document>();

        public string VersionNumber { get; set; } = "2025";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string Username { get; set; } = System.Environment.UserName;
        public IList<Document> Documents => documents.AsReadOnly();

        internal void AddDocument(Document d) => documents.Add(d);
        internal void RemoveDocument(Document d) => documents.Remove(d);

        /// <summary>Raised for every transaction committed with failures, after its own preprocessor.</summary>
        public event System.EventHandler<Autodesk.Revit.DB.Events.FailuresProcessingEventArgs> FailuresProcessing;

        internal FailureProcessingResult OnFailuresProcessing(FailuresAccessor accessor)
        {
            var args = new Autodesk.Revit.DB.Events.FailuresProcessingEventArgs(accessor);
            FailuresProcessing?.Invoke(this, args);
            return args.GetProcessingResult();
        }

        /// <summary>Stand-in: how a file becomes a document, set by a test; unset, the file is read as the stand-in's model file (see ModelFile).</summary>
        public System.Func<Application, string, Document> DocumentOpener { get; set; }

        public Document OpenDocumentFile(string fileName)
        {
            if (!System.IO.File.Exists(fileName)) throw new Exceptions.FileNotFoundException("The file does not exist: " + fileName);
            string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            DocumentOpening?.Invoke(this, new DocumentOpeningEventArgs(fileName,
                ext == ".rfa" ? DocumentType.Family : ext == ".rte" ? DocumentType.Template : DocumentType.Project));
            Document doc;
            try { doc = DocumentOpener?.Invoke(this, fileName) ?? ModelFile.Read(this, fileName); }
            catch
            {
                DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(null, RevitAPIEventStatus.Failed));
                throw;
            }
            doc.PathName = fileName;
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc, RevitAPIEventStatus.Succeeded));
            return doc;
        }

        public event System.EventHandler<DocumentCreatingEventArgs> DocumentCreating;
        public event System.EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event System.EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event System.EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event System.EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event System.EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event System.EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event System.EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event System.EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>the shared parameters file's path; empty when none is set</summary>
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The shared parameters file (see DefinitionFile); null when no file is set or it does not exist. A Windows path's backslashes are taken as this machine's separator.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            string path = (SharedParametersFilename ?? "").Replace('\\', System.IO.Path.DirectorySeparatorChar);
            return string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ? null : new DefinitionFile(path);
        }

        public Creation.Application Create { get; } = new Creation.Application();

        /// <summary>Raised for every committed transaction that changed the document, with the elements it modified.</summary>
        internal void OnDocumentChanged(Document doc, ICollection<ElementId> modified) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc, modified));
        internal void OnDocumentSaving(Document doc) => DocumentSaving?.Invoke(this, new DocumentSavingEventArgs(doc));
        internal void OnDocumentClosing(Document doc) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc));
        internal void OnDocumentClosed() => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(RevitAPIEventStatus.Succeeded));
    }
}
