// Stand-in for the Revit API (not Autodesk's code): families, their types (symbols) and placed instances.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Instance : Element
    {
    }

    public partial class Family : Element
    {
        /// <summary>the category the family's instances take (stand-in: set by whoever builds the model)</summary>
        public Category FamilyCategory { get; set; }
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document?.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
    }

    public partial class FamilySymbol : ElementType
    {
        private Family family;
        public Family Family
        {
            get => family;
            set { family = value; FamilyName = value?.Name ?? ""; Category = value?.FamilyCategory; }
        }
        public bool IsActive { get; private set; }
        public void Activate() { Document?.CheckModifiable(); IsActive = true; }
    }

    public partial class FamilyInstance : Instance
    {
        private FamilySymbol symbol;
        public FamilySymbol Symbol
        {
            get => symbol;
            set
            {
                Document?.CheckModifiable();
                var old = symbol;
                Document?.RecordUndo(() => SetSymbol(old));
                SetSymbol(value);
            }
        }
        private void SetSymbol(FamilySymbol s)
        {
            symbol = s;
            TypeId = s?.Id ?? ElementId.InvalidElementId;
            if (s != null) { Category = s.Category; Name = s.Name; }
        }
        public override ElementId GetTypeId() => symbol?.Id ?? TypeId;
        /// <summary>Stand-in: gives a new instance its type without a transaction (how a model is built).</summary>
        public FamilyInstance(FamilySymbol s = null) { if (s != null) SetSymbol(s); }
        public void ChangeTypeId(ElementId typeId) => Symbol = (FamilySymbol)Document.GetElement(typeId);

        public FamilyInstance SuperComponent { get; set; }
        public Element Host { get; set; }
    }
}
