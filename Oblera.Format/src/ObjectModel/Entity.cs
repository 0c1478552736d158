using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Oblera.Format.ObjectModel
{
    /// <summary>
    /// Base of every row of the object model. Index is the row's position in its type's table,
    /// or -1 while the entity is not stored. Stored data are the public fields (and public
    /// read/write properties); a field named _X of type Relation&lt;T&gt; links to a row of T's table.
    /// </summary>
    public abstract class Entity
    {
        [JsonIgnore]
        public int Index { get; internal set; } = -1;

        /// <summary>
        /// A key made from the entity type and its stored values, relation indices included:
        /// two entities with the same values and links give equal keys.
        /// </summary>
        public object GetStorageKey()
            => GetType().Name + ":" + JsonConvert.SerializeObject(this, EntityJson.Settings);
    }

    /// <summary>
    /// An entity that stands for (or extends) an Element row.
    /// </summary>
    public abstract class EntityWithElement : Entity
    {
        public Relation<Element> _Element = new Relation<Element>();
    }

    /// <summary>
    /// Untyped base of Relation&lt;T&gt;.
    /// </summary>
    public abstract class Relation
    {
        /// <summary>
        /// The index of the linked row in its table; -1 when there is no link.
        /// </summary>
        public int Index { get; set; } = -1;

        internal ObjectModelBuilder Builder;
    }

    /// <summary>
    /// A link to a row of T's table, by index (as stored in the file) and, optionally, by a getter
    /// that returns the linked entity directly.
    /// </summary>
    public sealed class Relation<T> : Relation where T : Entity
    {
        public Func<T> Getter { get; set; }

        /// <summary>
        /// The linked entity: through Getter when set, else through Index in the builder that
        /// stores the owner; null when neither gives one.
        /// </summary>
        public T Value => Getter?.Invoke() ?? Builder?.GetEntityByIndexOrDefault<T>(Index);
    }

    /// <summary>
    /// The result of ObjectModelBuilder.GetOrAdd: the entity, and whether it was added by this call.
    /// Empty carries no entity.
    /// </summary>
    public readonly struct GetOrAddResult<T> where T : Entity
    {
        public T Entity { get; }
        public bool Added { get; }

        public GetOrAddResult(T entity, bool added)
        {
            Entity = entity;
            Added = added;
        }

        public bool IsEmpty => Entity == null;

        public static GetOrAddResult<T> Empty => default;

        public void Deconstruct(out T entity, out bool added)
        {
            entity = Entity;
            added = Added;
        }
    }

    /// <summary>
    /// JSON settings shared by the file tables and the storage keys: public fields and public
    /// read/write properties only; relations as their index.
    /// </summary>
    internal static class EntityJson
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new StoredMembersResolver(),
            Converters = { new RelationConverter() },
            Formatting = Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String,
        };

        internal static JsonSerializer CreateSerializer() => JsonSerializer.Create(Settings);

        /// <summary>
        /// The relation fields of an entity type, cached per type.
        /// </summary>
        internal static IReadOnlyList<FieldInfo> GetRelationFields(Type type)
        {
            lock (RelationFields)
            {
                if (!RelationFields.TryGetValue(type, out var fields))
                {
                    fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                        .Where(f => typeof(Relation).IsAssignableFrom(f.FieldType))
                        .ToArray();
                    RelationFields.Add(type, fields);
                }
                return fields;
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> RelationFields = new Dictionary<Type, FieldInfo[]>();

        private sealed class StoredMembersResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
                => base.CreateProperties(type, memberSerialization).Where(p => p.Writable).ToList();
        }

        private sealed class RelationConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Relation).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => writer.WriteValue(((Relation)value)?.Index ?? -1);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var relation = (Relation)Activator.CreateInstance(objectType);
                relation.Index = reader.TokenType == JsonToken.Null ? -1 : Convert.ToInt32(reader.Value);
                return relation;
            }
        }
    }
}
