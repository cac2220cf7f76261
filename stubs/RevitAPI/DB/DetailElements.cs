// Stand-in for the Revit API (not Autodesk's code): detail curves, text notes, filled regions, reference planes and 3D views.
namespace Autodesk.Revit.DB
{
    public partial class CurveElement : Element
    {
    }

    public partial class DetailCurve : CurveElement
    {
        public Curve GeometryCurve { get; internal set; }
        public GraphicsStyle LineStyle { get; set; }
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
        /// <summary>The paper width the text wraps at.</summary>
        public double Width { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }

        /// <summary>
        /// A note on the view at the point, wrapping at the paper width. Its box (stand-in): the
        /// width times the view's scale across, one line of 3/32" paper text per line of the text
        /// down, placed at the point by the alignments.
        /// </summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            document.CheckModifiable();
            int scale = (document.GetElement(viewId) as View)?.Scale ?? 1;
            var note = new TextNote
            {
                Text = text ?? "", Coord = position, Width = width, OwnerViewId = viewId, TypeId = options.TypeId,
                HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment,
            };
            double w = width * scale, h = (3.0 / 32 / 12) * scale * (note.Text.Split('\n').Length);
            double x0 = options.HorizontalAlignment == HorizontalTextAlignment.Left ? position.X
                : options.HorizontalAlignment == HorizontalTextAlignment.Center ? position.X - w / 2 : position.X - w;
            double y1 = options.VerticalAlignment == VerticalTextAlignment.Top ? position.Y
                : options.VerticalAlignment == VerticalTextAlignment.Middle ? position.Y + h / 2 : position.Y + h;
            note.Location = new LocationPoint(position);
            note.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y1 - h, position.Z), Max = new XYZ(x0 + w, y1, position.Z) };
            return document.AddElement(note);
        }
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
