// Stand-in for the Revit API (not Autodesk's code): synchronizing a workshared document with its central model.
namespace Autodesk.Revit.DB
{
    public partial class TransactWithCentralOptions { }

    public partial class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { RelinquishEverything = relinquishEverything; }
        public bool RelinquishEverything { get; }
    }

    public partial class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; } = "";
        internal RelinquishOptions Relinquish { get; private set; }
        public void SetRelinquishOptions(RelinquishOptions relinquishOptions) => Relinquish = relinquishOptions;
    }

    public static partial class DocumentValidation
    {
        /// <summary>False for an element that is not in the document, belongs to a group, or is nested in another family's instance.</summary>
        public static bool CanDeleteElement(Document document, ElementId elementId)
        {
            var e = document.GetElement(elementId);
            if (e == null || e.GroupId != ElementId.InvalidElementId) return false;
            return !(e is FamilyInstance fi && fi.SuperComponent != null);
        }
    }
}
