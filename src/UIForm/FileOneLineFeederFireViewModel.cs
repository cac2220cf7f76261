using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Riser Diagram Wire Graphics: the feeder graphics file (segment and other groups).
    /// </summary>
    public class FileOneLineFeederFireViewModel : FileOneLineViewModelBase
    {
        public FileOneLineFeederFireViewModel(Document doc)
            : base(doc, OneLineDiagram.FeedersFileName, "GRAPHIC")
        {
        }

        public override List<string> GroupTypes { get; } = new List<string> { "SEGMENT", "OTHER" };

        protected override bool Reload() => OneLineDiagram.FeederGraphics.Load(Doc);
    }
}
