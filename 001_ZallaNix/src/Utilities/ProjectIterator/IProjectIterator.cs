using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator {
    /// <summary>
    /// Work the project iterator runs on each file it opens.
    /// </summary>
    public interface IProjectIteratorExecutable {
        void Execute(Document doc);
        // whether a file the pass did not modify is saved anyway
        bool SaveIfNotModified();
    }

    /// <summary>
    /// Asked for each file before it is opened; a file is opened only when this returns true.
    /// </summary>
    public interface IProjectIteratorPreExecutable {
        bool CanExecute(string filePath);
    }

    /// <summary>
    /// Marks a pass whose changes are discarded, not saved (a dry run).
    /// </summary>
    public interface IProjectIteratorDiscardChanges {
    }
}
