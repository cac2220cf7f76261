// Stand-in for the Revit API (not Autodesk's code): element ownership in a workshared document.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) => GetCheckoutStatus(document, id, out _);

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner)
        {
            owner = document.IsWorkshared ? document.GetElement(id)?.CheckoutOwner ?? "" : "";
            if (owner == "") return CheckoutStatus.NotOwned;
            return owner == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }

        /// <summary>Takes ownership of the elements that no other user owns; returns the ids now owned.</summary>
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> ids)
        {
            var owned = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = document.GetElement(id);
                if (e == null) continue;
                if (GetCheckoutStatus(document, id) == CheckoutStatus.OwnedByOtherUser) continue;
                e.CheckoutOwner = document.Application?.Username ?? "";
                owned.Add(id);
            }
            return owned;
        }
    }
}
