// Stand-in for the Revit API (not Autodesk's code): extensible storage keeps typed field values per element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
    public enum ContainerType { Simple, Array, Map }

    public partial class Field
    {
        internal Field(Schema schema, string name, ContainerType container, Type valueType, Type keyType)
        {
            Schema = schema; FieldName = name; ContainerType = container; ValueType = valueType; KeyType = keyType;
        }

        public Schema Schema { get; internal set; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        public bool IsValidObject => true;
        /// <summary>The field's name (the same as FieldName).</summary>
        public string Name => FieldName;
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public string Documentation { get; private set; }
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        internal readonly List<Field> fields = new List<Field>();

        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; }
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid) { lock (schemas) return schemas.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (schemas) return schemas.Values.ToList(); }
        internal static Schema Register(Schema s) { lock (schemas) { if (schemas.TryGetValue(s.GUID, out var old)) return old; schemas[s.GUID] = s; return s; } }

        public Field GetField(string name) => fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => fields.ToList();
    }

    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private string name = "";
        private string vendorId;
        private readonly List<Field> fields = new List<Field>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        /// <summary>
        /// Access levels are ignored in this stub, so any caller reads and writes; Revit enforces
        /// them.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string id) { vendorId = id; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type type) => Add(fieldName, ContainerType.Simple, type, null);
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, ContainerType.Map, valueType, keyType);

        private FieldBuilder Add(string fieldName, ContainerType container, Type valueType, Type keyType)
        {
            if (fields.Any(f => f.FieldName == fieldName)) throw new Exceptions.ArgumentException("A field named " + fieldName + " already exists.");
            var f = new Field(null, fieldName, container, valueType, keyType);
            fields.Add(f);
            return new FieldBuilder(f);
        }

        public Schema Finish()
        {
            var s = new Schema(guid, name) { VendorId = vendorId };
            foreach (var f in fields) { f.Schema = s; s.fields.Add(f); }
            return Schema.Register(s);
        }
        public SchemaBuilder SetApplicationGUID(Guid applicationGuid) => this;
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in values) e.values[kv.Key] = CopyValue(kv.Value);
            return e;
        }

        private static object CopyValue(object v)
        {
            if (v is Entity e) return e.Copy();
            if (v is IDictionary d)
            {
                var c = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(d.GetType().GetGenericArguments()));
                foreach (DictionaryEntry kv in d) c[kv.Key] = CopyValue(kv.Value);
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var c = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(v.GetType().GetGenericArguments()));
                foreach (var x in l) c.Add(CopyValue(x));
                return c;
            }
            return v;
        }

        private Field FieldOf(string name)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(name) ?? throw new Exceptions.ArgumentException("The field " + name + " is not in the schema " + Schema.SchemaName + ".");
        }

        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));
        /// <summary>
        /// The unit is ignored here and the stored value comes back unchanged; Revit converts it
        /// into the given unit.
        /// </summary>
        public T Get<T>(string fieldName, ForgeTypeId unit) => Get<T>(fieldName);
        public T Get<T>(Field field, ForgeTypeId unit) => Get<T>(field);
        public T Get<T>(Field field)
        {
            if (values.TryGetValue(field.FieldName, out var v)) return (T)CopyValue(v);
            if (field.ContainerType == ContainerType.Map)
                return (T)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            if (field.ContainerType == ContainerType.Array)
                return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            if (field.ValueType == typeof(string)) return (T)(object)"";
            if (field.ValueType == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            if (field.ValueType == typeof(Entity)) return (T)(object)new Entity();
            return default;
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);
        /// <summary>
        /// The unit is ignored here and the value is stored as given; Revit converts it from the
        /// given unit to internal units.
        /// </summary>
        public void Set<T>(string fieldName, T value, ForgeTypeId unit) => Set(fieldName, value);
        public void Set<T>(Field field, T value, ForgeTypeId unit) => Set(field, value);
        public void Set<T>(Field field, T value)
        {
            if (field.ContainerType == ContainerType.Simple && value != null && !field.ValueType.IsInstanceOfType(value))
                throw new Exceptions.ArgumentException("The field " + field.FieldName + " holds " + field.ValueType.Name + ".");
            values[field.FieldName] = CopyValue(value);
        }

        public void Clear(string fieldName) => values.Remove(fieldName);
        public void Clear(Field field) => values.Remove(field.FieldName);
    }

    public partial class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            document.CheckModifiable();
            return document.AddElement(new DataStorage());
        }
    }
}
