using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator {
    /// <summary>
    /// A job that ProjectIteratorView runs on each file of a folder it opens.
    /// </summary>
    public interface IProjectIteratorExecutable {
        void Execute(Document doc);
        // true saves the file after Execute even when nothing in it changed
        bool SaveIfNotModified();
    }

    /// <summary>
    /// A job that decides from the path, before the file is opened, whether to run on it.
    /// </summary>
    public interface IProjectIteratorPreExecutable {
        bool CanExecute(string filePath);
    }

    /// <summary>
    /// Marks a job whose changes are never saved (a dry run): each file is closed without saving.
    /// </summary>
    public interface IProjectIteratorDiscardChanges {
    }
}
