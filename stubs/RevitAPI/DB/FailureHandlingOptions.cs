// Stand-in for the Revit API (not Autodesk's code): how a transaction hands its warnings to a preprocessor at commit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public bool ClearAfterRollback { get; private set; }
        public bool ForcedModalHandling { get; private set; } = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureOptions = options ?? new FailureHandlingOptions();

        /// <summary>Runs the preprocessor over the warnings posted while the transaction was open; true when it asks for a rollback.</summary>
        internal bool PreprocessFailures(Document doc)
        {
            var posted = doc.TakePostedWarnings();
            if (posted.Count == 0 || failureOptions.Preprocessor == null) return false;
            var accessor = new FailuresAccessor(doc, posted);
            return failureOptions.Preprocessor.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack;
        }
    }

    public partial class Document
    {
        private readonly List<FailureMessageAccessor> postedWarnings = new List<FailureMessageAccessor>();
        /// <summary>Stand-in: a warning the model raises inside the open transaction (how a test makes Revit warn).</summary>
        public void PostWarning(string description) => postedWarnings.Add(new FailureMessageAccessor(description, FailureSeverity.Warning));
        internal List<FailureMessageAccessor> TakePostedWarnings() { var l = new List<FailureMessageAccessor>(postedWarnings); postedWarnings.Clear(); return l; }
    }
}
