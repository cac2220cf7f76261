// Stand-in for the Revit API (not Autodesk's code): a sub-transaction inside an open transaction; rolling it back undoes only its own changes.
using System;

namespace Autodesk.Revit.DB
{
    public partial class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public SubTransaction(Document document) { this.document = document; }

        public TransactionStatus Start()
        {
            if (!document.IsModifiable) throw new Exceptions.InvalidOperationException("No transaction is open in the document.");
            if (status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            mark = document.UndoMark;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            if (to == TransactionStatus.RolledBack) document.UndoTo(mark);
            return status = to;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
