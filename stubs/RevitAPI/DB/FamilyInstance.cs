// Stand-in for the Revit API (not Autodesk's code): activating a family type, changing an instance's type, an instance's host and super component.
namespace Autodesk.Revit.DB
{
    public partial class FamilySymbol
    {
        public bool IsActive { get; private set; }
        public void Activate() { Document?.CheckModifiable(); IsActive = true; }
    }

    public partial class Family
    {
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;
    }

    public partial class FamilyInstance
    {
        /// <summary>the instance this one is nested in, or null (stand-in: set by whoever builds the model)</summary>
        public Element SuperComponent { get; set; }
        public Element Host { get; set; }

        public void ChangeTypeId(ElementId typeId)
        {
            Document.CheckModifiable();
            var old = Symbol;
            Document.RecordUndo(() => Symbol = old, this);
            Symbol = (FamilySymbol)Document.GetElement(typeId);
        }
    }
}
