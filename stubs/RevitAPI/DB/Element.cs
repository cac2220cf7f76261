// Stand-in for the Revit API (not Autodesk's code): an element of a document with its parameters and stored entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private readonly List<Parameter> parameters = new List<Parameter>();
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private string name = "";

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId => Document == null ? Id.ToString() : Document.Title + "-" + Id.Value;
        public virtual string Name { get => name; set => name = value ?? ""; }
        public Category Category { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(this);
        /// <summary>the id of the element's type (stand-in: set by whoever builds the model)</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public virtual ElementId GetTypeId() => TypeId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        public ParameterSet Parameters => new ParameterSet(parameters);

        /// <summary>Adds a parameter to the element (stand-in: how a model gets its values).</summary>
        public Parameter AddParameter(Parameter p)
        {
            p.Element = this;
            parameters.Add(p);
            return p;
        }

        public Parameter get_Parameter(BuiltInParameter bip) =>
            parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == bip);
        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition def) => parameters.FirstOrDefault(p => p.Definition == def || p.Definition.Name == def?.Name);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();

        public Entity GetEntity(Schema schema) =>
            schema != null && entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new ArgumentException("The entity is not valid.");
            Document?.CheckModifiable();
            var guid = entity.Schema.GUID;
            var had = entities.TryGetValue(guid, out var old);
            Document?.RecordUndo(() => { if (had) entities[guid] = old; else entities.Remove(guid); }, this);
            entities[guid] = entity.Copy();
        }
        public bool DeleteEntity(Schema schema)
        {
            Document?.CheckModifiable();
            if (!entities.Remove(schema.GUID, out var old)) return false;
            Document?.RecordUndo(() => entities[schema.GUID] = old, this);
            return true;
        }
        public IList<Guid> GetEntitySchemaGuids() => entities.Keys.ToList();

        public void Dispose() { }
        public override string ToString() => GetType().Name + " " + Id;
        /// <summary>the group the element belongs to, or InvalidElementId</summary>
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        /// <summary>where the element is placed (stand-in: set by whoever builds the model)</summary>
        public Location Location { get; set; }
        /// <summary>the element's extent in model space (stand-in: set by whoever builds the model; it moves with the element)</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) =>
            BoundingBox == null ? null : new BoundingBoxXYZ { Min = BoundingBox.Min, Max = BoundingBox.Max };
        /// <summary>Moves the location and the box by a vector (what moving an element does here).</summary>
        internal void MoveBy(XYZ v)
        {
            Document?.CheckModifiable();
            if (Location is LocationPoint lp)
            {
                var old = lp.Point;
                Document?.RecordUndo(() => lp.Point = old, this);
                lp.Move(v);
            }
            if (BoundingBox != null)
            {
                var box = BoundingBox;
                Document?.RecordUndo(() => BoundingBox = box, this);
                BoundingBox = new BoundingBoxXYZ { Min = box.Min + v, Max = box.Max + v };
            }
        }
        /// <summary>who holds the element in a workshared document, "" for nobody (stand-in state)</summary>
        public string WorksharingOwner { get; set; } = "";

        /// <summary>the types the element can take: the document's types of its category (a family type's category is its family's)</summary>
        public ICollection<ElementId> GetValidTypes()
        {
            if (Document == null || Category == null) return new List<ElementId>();
            return Document.AllElements.OfType<ElementType>()
                .Where(t => Equals(t.Category ?? (t as FamilySymbol)?.Family?.FamilyCategory, Category))
                .Select(t => t.Id).ToList();
        }

        /// <summary>Takes back a parameter added to the element (a rolled-back binding).</summary>
        internal void RemoveParameter(Parameter p) => parameters.Remove(p);
    }
}
