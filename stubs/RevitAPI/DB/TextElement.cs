// Stand-in for the Revit API (not Autodesk's code): what text elements share (the widest a note may be).
namespace Autodesk.Revit.DB
{
    public partial class TextElement : Element
    {
        /// <summary>The widest paper width a note of the type may have (stand-in: 5 ft for every type).</summary>
        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => 5.0;
    }
}
