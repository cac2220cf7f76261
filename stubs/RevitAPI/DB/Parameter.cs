// Stand-in for the Revit API (not Autodesk's code): a parameter keeps its definition, storage type and value.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public partial class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }

        /// <summary>The parameter's spec (stand-in: set by whoever builds the model).</summary>
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetDataType() => DataType;
        /// <summary>The parameter group (stand-in: set by whoever builds the model).</summary>
        public ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter bip = BuiltInParameter.INVALID) : base(name) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public partial class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
        /// <summary>the shared parameters file's group holding the definition (null when not read from a file)</summary>
        public DefinitionGroup OwnerGroup { get; internal set; }
    }

    public partial class Parameter
    {
        private object value;

        public Parameter(Definition definition, StorageType storageType, object value = null, bool isReadOnly = false)
        {
            Definition = definition;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
            this.value = value;
        }

        /// <summary>A shared parameter, found by its GUID.</summary>
        public Parameter(string name, Guid guid, StorageType storageType, object value = null)
            : this(new ExternalDefinition(name, guid), storageType, value) { }

        /// <summary>A built-in parameter.</summary>
        public Parameter(BuiltInParameter bip, StorageType storageType, object value = null, bool isReadOnly = false)
            : this(new InternalDefinition(bip.ToString(), bip), storageType, value, isReadOnly) { }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public Element Element { get; internal set; }
        public bool HasValue => value != null;
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => Definition is ExternalDefinition d ? d.GUID : throw new InvalidOperationException("Not a shared parameter.");
        /// <summary>
        /// Shared and project parameters give InvalidElementId here, whereas in Revit they give the
        /// id of their parameter element.
        /// </summary>
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(d.BuiltInParameter) : ElementId.InvalidElementId;

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public int AsInteger() => StorageType == StorageType.Integer && value != null ? Convert.ToInt32(value) : 0;
        public double AsDouble() => StorageType == StorageType.Double && value != null ? Convert.ToDouble(value) : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)value ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
        /// <summary>
        /// Doubles print in internal units with no unit symbol, and Yes/No integers print as 0 or
        /// 1, whereas Revit formats by the document's units and shows Yes or No.
        /// </summary>
        public string AsValueString() => StorageType switch
        {
            StorageType.String => (string)value,
            StorageType.Double => value == null ? null : Convert.ToDouble(value).ToString("0.##", CultureInfo.CurrentCulture),
            StorageType.Integer => value == null ? null : Convert.ToInt32(value).ToString(CultureInfo.CurrentCulture),
            StorageType.ElementId => Element?.Document?.GetElement(AsElementId())?.Name,
            _ => null,
        };

        public bool Set(string v) => Store(StorageType.String, v);
        public bool Set(int v) => Store(StorageType.Integer, v);
        public bool Set(double v) => Store(StorageType.Double, v);
        public bool Set(ElementId v) => Store(StorageType.ElementId, v);

        private bool Store(StorageType type, object v)
        {
            if (StorageType != type) throw new InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            var doc = Element?.Document;
            doc?.CheckModifiable();
            var old = value;
            doc?.RecordUndo(() => value = old, Element);
            value = v;
            return true;
        }
    }
}
