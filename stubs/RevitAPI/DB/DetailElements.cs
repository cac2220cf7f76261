// Stand-in for the Revit API (not Autodesk's code): detail curves, text notes, filled regions, reference planes and 3D views.
namespace Autodesk.Revit.DB
{
    public partial class CurveElement : Element
    {
    }

    public partial class DetailCurve : CurveElement
    {
    }

    public partial class DetailLine : DetailCurve
    {
    }

    public partial class DetailNurbSpline : DetailCurve
    {
    }

    public partial class TextNote : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
    }

    public partial class FilledRegion : Element
    {
    }

    public partial class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; } = XYZ.Zero;
        public XYZ FreeEnd { get; set; } = XYZ.BasisX;
        public XYZ Normal { get; set; } = XYZ.BasisZ;
    }

    public partial class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
    }

    public partial class Level
    {
        public static Level Create(Document document, double elevation)
        {
            document.CheckModifiable();
            return document.AddElement(new Level { Elevation = elevation, Name = "Level " + elevation });
        }
        public Reference GetPlaneReference() => new Reference(this);
    }
}
