// Stand-in for the Revit API (not Autodesk's code): transactions keep their status; an open one lets the document be modified.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public partial class Transaction : IDisposable
    {
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private readonly Document document;
        private int mark;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { this.document = document; Name = name; }

        public string Name { get; private set; }
        public void SetName(string name) => Name = name;
        public string GetName() => Name;
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public bool IsValidObject => true;

        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string name)
        {
            // Start does not check whether another transaction is already open in the document: it
            // only increments the document's count of open transactions, while Revit throws when a
            // second transaction is started before the first one ends.
            if (status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (document.IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only.");
            Name = name;
            mark = document.UndoMark;
            document.openTransactions++;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => CommitWithFailures();
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            if (to == TransactionStatus.RolledBack) { document.UndoTo(mark); document.PostedFailures.Clear(); }
            document.openTransactions--;
            status = to;
            if (to == TransactionStatus.Committed && document.UndoMark > mark) document.Application?.OnDocumentChanged(document, document.ModifiedSince(mark));
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }

        // The failures posted while the transaction is open; the preprocessor sees them at commit,
        // and an error left unresolved rolls the transaction back.
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureOptions = options ?? new FailureHandlingOptions();
        internal TransactionStatus CommitWithFailures()
        {
            if (status != TransactionStatus.Started || document.PostedFailures.Count == 0) return End(TransactionStatus.Committed);
            var accessor = new FailuresAccessor(document.PostedFailures);
            document.PostedFailures.Clear();
            var result = failureOptions.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.Continue && document.Application != null)
                result = document.Application.OnFailuresProcessing(accessor);
            bool error = accessor.Remaining.Any(m => m.Severity >= FailureSeverity.Error);
            return End(result == FailureProcessingResult.ProceedWithRollBack || error ? TransactionStatus.RolledBack : TransactionStatus.Committed);
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private readonly Document document;
        private int mark;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { this.document = document; Name = name; }

        public string Name { get; private set; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public bool IsValidObject => true;

        /// <summary>
        /// Start does not check whether the group has already been started or whether the document
        /// is read-only. Calling it a second time just moves the undo mark to the current point, so
        /// a later RollBack undoes less.
        /// </summary>
        public TransactionStatus Start()
        {
            mark = document.UndoMark;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Assimilate ends the group exactly as Commit does and leaves each inner change where it
        /// was, while Revit merges the group's transactions into a single undo step.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (to == TransactionStatus.RolledBack) document.UndoTo(mark);
            return status = to;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
