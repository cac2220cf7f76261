namespace ZallaNix.UIForm
{
    /// <summary>
    /// Kind of row in the Options grid; OptionsTemplateSelector picks the row's template by it.
    /// </summary>
    public enum OptionsRowType
    {
        Header,
        SubHeader,
        Bool,
        String,
        Int,
        Double,
        TextType,
        LineStyle,
        ComboFixed,
        ComboDynamic,
        ComboWithCustom
    }
}
