using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Riser Diagram Device Graphics: the equipment graphics file (groups of device, panel and
    /// end-of-line graphics).
    /// </summary>
    public class FileOneLineGraphicsFireViewModel : FileOneLineViewModelBase
    {
        public FileOneLineGraphicsFireViewModel(Document doc)
            : base(doc, OneLineDiagram.EquipmentFileName, "ONE-LINE")
        {
        }

        public override List<string> GroupTypes { get; } = new List<string> { "DEVICE", "PANEL", "ENDOFLINE" };

        protected override bool Reload() => OneLineDiagram.EquipmentGraphics.Load(Doc);
    }
}
