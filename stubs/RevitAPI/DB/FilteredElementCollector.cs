// Stand-in for the Revit API (not Autodesk's code): filters the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;

        public FilteredElementCollector(Document document) { items = document.AllElements.ToList(); }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Keeps elements owned by the view plus non-view-specific ones without checking
            // visibility, unlike Revit, which returns what the view shows.
            items = document.AllElements.Where(e => e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId && e is not ElementType && e is not View).ToList();
        }

        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory bic) { items = items.Where(e => e.Category?.BuiltInCategory == bic); return this; }
        public FilteredElementCollector WhereElementIsElementType() { items = items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { items = items.Where(e => e is not ElementType); return this; }
        public FilteredElementCollector OwnedByView(ElementId viewId) { items = items.Where(e => e.OwnerViewId == viewId); return this; }
        /// <summary>Adds the other collector's elements to this one's (each element once).</summary>
        public FilteredElementCollector UnionWith(FilteredElementCollector other) { items = items.Union(other.items).ToList(); return this; }

        /// <summary>
        /// Unfiltered collectors return everything here, whereas Revit throws when elements are
        /// taken from a collector that has no filter applied.
        /// </summary>
        public IList<Element> ToElements() => items.ToList();
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }
}
