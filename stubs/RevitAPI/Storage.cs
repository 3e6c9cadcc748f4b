// Stands in for Revit 2024: ExtensibleStorage (Schema, Field, Entity, ContainerType, DataStorage)
// and Element.GetEntity. Schemas are registered for the whole session, as in Revit. Tests make
// them with the stand-in's own constructors: new Schema(guid, fields), new Field(name, type).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType { Simple, Array, Map }

    public partial class Field
    {
        /// <summary>For a Map field, valueType is the dictionary's value type.</summary>
        public Field(string fieldName, Type valueType, ContainerType containerType = ContainerType.Simple)
        {
            FieldName = fieldName; ValueType = valueType; ContainerType = containerType;
        }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
        public Schema Schema { get; internal set; }
    }

    public partial class Schema
    {
        static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        readonly List<Field> fields;

        /// <summary>Makes and registers a schema (replacing one with the same GUID).</summary>
        public Schema(Guid guid, params Field[] fields)
        {
            this.fields = fields.ToList();
            foreach (var f in fields) f.Schema = this;
            lock (registry) registry[guid] = this;
        }

        public static Schema Lookup(Guid guid)
        {
            lock (registry) { Schema s; return registry.TryGetValue(guid, out s) ? s : null; }
        }

        public Field GetField(string fieldName) { return fields.FirstOrDefault(f => f.FieldName == fieldName); }
        public IList<Field> ListFields() { return fields.ToList(); }
    }

    public partial class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() { return Schema != null; }

        /// <summary>The stored value, or default(T) when the field was never set.</summary>
        public T Get<T>(Field field)
        {
            if (field == null || field.Schema != Schema) throw new ArgumentException("The field does not belong to the entity's schema.");
            object v;
            return values.TryGetValue(field.FieldName, out v) ? (T)v : default(T);
        }

        /// <summary>Test building.</summary>
        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null || Schema.GetField(fieldName) == null) throw new ArgumentException("No field «" + fieldName + "» in the schema.");
            values[fieldName] = value;
        }
    }

    public partial class DataStorage : Element
    {
        internal DataStorage(Document doc) : base(doc, null, "") { CreatedPhaseId = ElementId.InvalidElementId; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal readonly List<Entity> entities = new List<Entity>();

        /// <summary>The element's entity of that schema; an invalid entity when it has none.</summary>
        public Entity GetEntity(Schema schema) { return entities.FirstOrDefault(e => e.Schema == schema) ?? new Entity(); }
    }
}
