using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    /// <summary>
    /// Shows the user elements picked in a dialog: after the dialog closes, Highlight selects them
    /// in the model (a circuit, a device or panel, or several of them).
    /// </summary>
    public class HighlightClass
    {
        private readonly List<Element> elements;

        public HighlightClass(Element element) : this(new[] { element }) { }

        public HighlightClass(IEnumerable<Element> elements)
        {
            this.elements = elements.Where(e => e != null && e.IsValidObject).ToList();
        }

        public void Highlight()
        {
            if (elements.Count == 0) return;
            UIDocument uidoc = new UIDocument(elements[0].Document);
            uidoc.Selection.SetElementIds(elements.Select(e => e.Id).ToList());
        }
    }
}
