namespace ZallaNix
{
    public static partial class DMCommand
    {
        /// <summary>
        /// The name a riser diagram command reports errors and names its undo item under: the
        /// diagram's title and the ribbon name on one line, e.g. "Riser Panel Insert".
        /// </summary>
        public static string RiserErrorName(string name) =>
            OneLineDiagram.ViewLabelNameTitle + " " + DMUtil.RemoveLinebreaks(name);
    }
}
