// Stand-in for the Revit API (not Autodesk's code): the drawing style of a category or subcategory, such as a line style.
namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public partial class GraphicsStyle : Element
    {
        /// <summary>the (sub)category the style draws (stand-in: set by whoever builds the model)</summary>
        public Category GraphicsStyleCategory { get; set; }
        public GraphicsStyleType GraphicsStyleType { get; set; } = GraphicsStyleType.Projection;
    }
}
