namespace ZallaNix.Utilities.ProjectIterator {
    public class QuaveBex_Update_Riser_Graphic_Projects_DryRun
        : QuaveBex_Update_Riser_Graphic_Projects, IProjectIteratorDiscardChanges {
        // Same run, but the pass is discarded instead of committed.
        protected override bool DryRun => true;
    }
}
