// Stand-in for the Revit API (not Autodesk's code): element filters (by class, by box) and the elements that depend on an element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        /// <summary>
        /// Any type is accepted here and matched together with its subclasses; Revit instead throws
        /// an ArgumentException for the few Element subclasses it documents as unusable with this
        /// filter, such as Room.
        /// </summary>
        public ElementClassFilter(Type type) { this.type = type; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element);
    }

    /// <summary>Passes the elements whose box (in their own view) meets the outline.</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
        public override bool PassesFilter(Element element)
        {
            var view = element.Document?.GetElement(element.OwnerViewId) as View;
            var bb = element.get_BoundingBox(view);
            return bb != null && outline.Intersects(new Outline(bb.Min, bb.Max), 0);
        }
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector WherePasses(ElementFilter filter) { items = items.Where(filter.PassesFilter); return this; }
    }

    public partial class Element
    {
        /// <summary>Elements that belong to this one: here the tags that label it.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document == null ? new List<ElementId>() :
            Document.AllElements.Where(e => e is IndependentTag t && t.GetTaggedLocalElementIds().Contains(Id))
                .Where(e => filter == null || filter.PassesFilter(e)).Select(e => e.Id).ToList();

        public bool Pinned { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ParameterMap ParametersMap
        {
            get { var m = new ParameterMap(); foreach (var p in Parameters) m.Insert(p.Definition.Name, p); return m; }
        }
    }

    public partial class ParameterMap : IEnumerable<Parameter>
    {
        private readonly Dictionary<string, Parameter> map = new Dictionary<string, Parameter>();
        public bool Contains(string key) => map.ContainsKey(key);
        public Parameter this[string key] => map.TryGetValue(key, out var p) ? p : null;
        public void Insert(string key, Parameter p) => map[key] = p;
        public int Size => map.Count;
        public IEnumerator<Parameter> GetEnumerator() => map.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
