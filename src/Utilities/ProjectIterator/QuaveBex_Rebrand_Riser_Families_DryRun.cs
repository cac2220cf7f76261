namespace ZallaNix.Utilities.ProjectIterator {
    /// <summary>
    /// Discards the pass through the interface; the base class only labels its log lines from
    /// DryRun.
    /// </summary>
    public class QuaveBex_Rebrand_Riser_Families_DryRun
        : QuaveBex_Rebrand_Riser_Families, IProjectIteratorDiscardChanges {
        // Same run, but the pass is discarded instead of committed.
        protected override bool DryRun => true;
    }
}
