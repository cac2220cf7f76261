// Stand-in for the Revit API (not Autodesk's code): failures (warnings and errors) posted in a transaction and shown to its preprocessor at commit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureMessage
    {
        public FailureMessage(string description, FailureSeverity severity) { Description = description; Severity = severity; }
        public string Description { get; }
        public FailureSeverity Severity { get; }
    }

    public partial class FailureMessageKey { }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureMessage message;
        internal FailureMessageAccessor(FailureMessage message) { this.message = message; }
        internal FailureMessage Message => message;
        public string GetDescriptionText() => message.Description;
        public FailureSeverity GetSeverity() => message.Severity;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(IEnumerable<FailureMessage> posted) { messages = posted.Select(m => new FailureMessageAccessor(m)).ToList(); }
        internal List<FailureMessage> Remaining => messages.Select(m => m.Message).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public void DeleteWarning(FailureMessageAccessor warning)
        {
            if (warning.GetSeverity() == FailureSeverity.Warning) messages.Remove(warning);
        }
    }
}
