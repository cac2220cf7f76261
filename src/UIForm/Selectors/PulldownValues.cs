namespace ZallaNix.UIForm.Selectors
{
    /// <summary>Stored pulldown codes; Default (-1) is FamilyFields.Values.iDefault.</summary>
    public enum PulldownValues
    {
        Default = -1,
    }
}
