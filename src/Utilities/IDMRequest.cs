namespace ZallaNix.Utilities
{
    /// <summary>
    /// A request that the UI hands to DMRequest, run later in the Revit API context.
    /// </summary>
    public interface IDMRequest
    {
        void Execute();
    }
}
