using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>A drafting view as an item of a pick list: it shows, and is stored by, its name.</summary>
    public class ViewWrapper
    {
        public ViewDrafting v;

        public ViewWrapper(ViewDrafting v) { this.v = v; }

        public override string ToString() => v?.Name ?? "";
    }
}
