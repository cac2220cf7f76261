// Stand-in for the Revit API (not Autodesk's code): checking out elements of a workshared document for the current user.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public static partial class WorksharingUtils
    {
        /// <summary>Gives the current user the elements that nobody else holds; returns those the user now holds.</summary>
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementIds)
        {
            string user = document.Application?.Username ?? "";
            var held = new List<ElementId>();
            foreach (var id in elementIds)
            {
                var e = document.GetElement(id);
                if (e == null) continue;
                if (e.WorksharingOwner == "" || e.WorksharingOwner == user)
                {
                    e.WorksharingOwner = user;
                    held.Add(id);
                }
            }
            return held;
        }

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) => GetCheckoutStatus(document, id, out _);

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner)
        {
            owner = document.IsWorkshared ? document.GetElement(id)?.WorksharingOwner ?? "" : "";
            if (owner == "") return CheckoutStatus.NotOwned;
            return owner == document.Application?.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
    }
}
