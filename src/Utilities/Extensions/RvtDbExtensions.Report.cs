using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
    public static partial class RvtDbExtensions
    {
        /// <summary>
        /// True when the element can be changed. An element that cannot is added to the session's
        /// list of not-modifiable elements, which the command reports when it ends.
        /// </summary>
        public static bool CanModifyOrReport(this Element e)
        {
            if (e.IsEditable()) return true;
            NotModifiableSingleton.Instance.AddElement(e);
            return false;
        }

        /// <summary>
        /// Checks the element out to this user in a workshared project. False when another user
        /// owns it; with bReport the element is then added to the not-modifiable list.
        /// </summary>
        public static bool CanCheckoutElement(this Element e, bool bReport)
        {
            Document doc = e.Document;
            if (doc.IsWorkshared)
                WorksharingUtils.CheckoutElements(doc, new[] { e.Id });
            if (WorksharingUtils.GetCheckoutStatus(doc, e.Id) != CheckoutStatus.OwnedByOtherUser) return true;
            if (bReport) NotModifiableSingleton.Instance.AddElement(e);
            return false;
        }
    }
}
