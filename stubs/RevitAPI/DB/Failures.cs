// Stand-in for the Revit API (not Autodesk's code): the warnings a transaction raises and the hook that may look at them.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureMessageAccessor
    {
        public FailureMessageAccessor(string description, FailureSeverity severity) { Description = description; Severity = severity; }
        public string Description { get; }
        public FailureSeverity Severity { get; }
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        public FailuresAccessor(Document document, IList<FailureMessageAccessor> messages) { Document = document; this.messages = new List<FailureMessageAccessor>(messages); }
        public Document Document { get; }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(messages);
        public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);
        public void DeleteAllWarnings() => messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);
    }
}
