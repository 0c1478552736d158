using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblera.Format.ObjectModel
{
    /// <summary>
    /// Holds one table per entity type. An entity's Index is its position in its type's table.
    /// Keys (URNs, ids, tuples, asset infos ...) are kept per entity type, so one key can name a
    /// row in several tables (for example a document URN for BimDocument, Element and Site).
    /// Keys are not written to the file.
    /// </summary>
    public sealed class ObjectModelBuilder
    {
        private readonly Dictionary<Type, List<Entity>> _tables = new Dictionary<Type, List<Entity>>();
        private readonly Dictionary<Type, Dictionary<object, Entity>> _keys = new Dictionary<Type, Dictionary<object, Entity>>();

        /// <summary>
        /// The entity types that have a table, in the order their first row was added.
        /// </summary>
        public IReadOnlyList<Type> EntityTypes => _tables.Keys.ToList();

        /// <summary>
        /// Appends the entity to its type's table, sets its Index and binds its relations to this
        /// builder, so Relation.Value resolves by index. No key is recorded.
        /// </summary>
        public T Add<T>(T entity) where T : Entity
        {
            var table = GetTable(entity.GetType());
            entity.Index = table.Count;
            table.Add(entity);
            foreach (var field in EntityJson.GetRelationFields(entity.GetType()))
            {
                if (field.GetValue(entity) is Relation relation)
                    relation.Builder = this;
            }
            return entity;
        }

        /// <summary>
        /// Adds the entity with no key, so every call adds a new row.
        /// </summary>
        public T AddUntracked<T>(T entity) where T : Entity
            => Add(entity);

        /// <summary>
        /// Returns the entity stored under the key in T's table, or creates, adds and records
        /// one. A create function that returns null gives Empty and records nothing.
        /// </summary>
        public GetOrAddResult<T> GetOrAdd<T>(object key, Func<object, T> create) where T : Entity
        {
            var keys = GetKeys(typeof(T));
            if (keys.TryGetValue(key, out var existing))
                return new GetOrAddResult<T>((T)existing, false);

            var entity = create(key);
            if (entity == null)
                return GetOrAddResult<T>.Empty;

            Add(entity);
            keys[key] = entity;
            return new GetOrAddResult<T>(entity, true);
        }

        public bool TryGet<T>(object key, out T entity) where T : Entity
        {
            entity = null;
            if (key == null || !_keys.TryGetValue(typeof(T), out var keys) || !keys.TryGetValue(key, out var e))
                return false;
            entity = (T)e;
            return true;
        }

        /// <summary>
        /// The index of the entity stored under the key, or -1.
        /// </summary>
        public int IndexOf<T>(object key) where T : Entity
            => TryGet<T>(key, out var entity) ? entity.Index : -1;

        public T GetOrDefault<T>(object key) where T : Entity
            => TryGet<T>(key, out var entity) ? entity : null;

        /// <summary>
        /// The entity at the index of T's table; throws when the index is out of range.
        /// </summary>
        public T GetEntityByIndex<T>(int index) where T : Entity
            => (T)GetTable(typeof(T))[index];

        public T GetEntityByIndexOrDefault<T>(int index) where T : Entity
            => _tables.TryGetValue(typeof(T), out var table) ? (T)table.ElementAtOrDefault(index) : null;

        public IReadOnlyList<T> GetEntities<T>() where T : Entity
            => _tables.TryGetValue(typeof(T), out var table) ? table.Cast<T>().ToList() : new List<T>();

        public IReadOnlyList<Entity> GetEntities(Type entityType)
            => _tables.TryGetValue(entityType, out var table) ? table : (IReadOnlyList<Entity>)Array.Empty<Entity>();

        public int Count<T>() where T : Entity
            => _tables.TryGetValue(typeof(T), out var table) ? table.Count : 0;

        private List<Entity> GetTable(Type type)
        {
            if (!_tables.TryGetValue(type, out var table))
                _tables.Add(type, table = new List<Entity>());
            return table;
        }

        private Dictionary<object, Entity> GetKeys(Type type)
        {
            if (!_keys.TryGetValue(type, out var keys))
                _keys.Add(type, keys = new Dictionary<object, Entity>());
            return keys;
        }
    }
}
