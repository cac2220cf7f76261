// Stand-in for the Revit API (not Autodesk's code): an element category.
namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        public Category(BuiltInCategory bic, string name) { BuiltInCategory = bic; Name = name; Id = new ElementId(bic); }
        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; }
        public ElementId Id { get; }
        public override bool Equals(object obj) => obj is Category c && c.BuiltInCategory == BuiltInCategory;
        public override int GetHashCode() => BuiltInCategory.GetHashCode();

        /// <summary>the category a subcategory (such as a line style under Lines) belongs to; null for a top category</summary>
        public Category Parent { get; set; }

        /// <summary>the line pattern the category draws its projection or cut lines with (invalid when none is set)</summary>
        private readonly System.Collections.Generic.Dictionary<GraphicsStyleType, ElementId> linePatternIds = new System.Collections.Generic.Dictionary<GraphicsStyleType, ElementId>();
        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) =>
            linePatternIds.TryGetValue(graphicsStyleType, out var id) ? id : ElementId.InvalidElementId;
    }
}
