using Autodesk.Revit.DB;

namespace ZallaNix
{
    public static partial class DMUtil
    {
        /// <summary>
        /// The element's box in the view, grown (when bIncludeLabels is set) by the boxes of the
        /// tags that label it in that view.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxWithLabels(Element e, View view, bool bIncludeLabels)
        {
            BoundingBoxXYZ box = Copy(BoundingBoxNotNull(e, view));
            if (!bIncludeLabels)
                return box;
            foreach (ElementId id in e.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                if (e.Document.GetElement(id) is IndependentTag tag && (view == null || tag.OwnerViewId == view.Id))
                    Union(box, tag.get_BoundingBox(view));
            }
            return box;
        }
    }
}
