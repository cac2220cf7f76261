// Stand-in for the Revit API (not Autodesk's code): placing new family instances (model or detail) in a document.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly DB.Document owner;
        internal Document(DB.Document owner) { this.owner = owner; }

        /// <summary>A detail (view-specific) instance at the point on the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            var fi = Place(origin, symbol);
            fi.OwnerViewId = specView.Id;
            return fi;
        }

        /// <summary>A model instance on the level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var fi = Place(location, symbol);
            fi.LevelId = level?.Id ?? ElementId.InvalidElementId;
            return fi;
        }

        /// <summary>A work-plane-based instance at the point on the face the reference names.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var fi = Place(location, symbol);
            fi.Host = owner.GetElement(reference.ElementId);
            if (fi.Host is Level lv) fi.LevelId = lv.Id;
            return fi;
        }

        /// <summary>A detail line along the curve on the view.</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            owner.CheckModifiable();
            return owner.AddElement(new DetailLine { GeometryCurve = geometryCurve, OwnerViewId = view.Id });
        }

        private FamilyInstance Place(XYZ p, FamilySymbol symbol)
        {
            owner.CheckModifiable();
            if (symbol == null || symbol.Document != owner) throw new Exceptions.ArgumentException("The symbol does not belong to this document.");
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance(symbol) { Location = new LocationPoint(p) };
            fi.BoundingBox = new BoundingBoxXYZ { Min = p + symbol.ExtentMin, Max = p + symbol.ExtentMax };
            foreach (var (definition, storageType, value) in symbol.Family?.InstanceParameters ?? new())
                fi.AddParameter(new Parameter(definition, storageType, value));
            return owner.AddElement(fi);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Creation.Document create;
        public Creation.Document Create => create ??= new Creation.Document(this);
    }

    public partial class FamilySymbol
    {
        /// <summary>Stand-in: the extent of an instance's graphic about its insertion point, unrotated (set by whoever builds the model).</summary>
        public XYZ ExtentMin { get; set; } = new XYZ(-0.25, -0.25, 0);
        public XYZ ExtentMax { get; set; } = new XYZ(0.25, 0.25, 0);
    }
}
