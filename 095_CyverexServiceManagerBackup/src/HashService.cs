/*
 * Keeps, per entity, the content hashes last accepted so callers can tell whether an entity
 * changed since then. Each entity is keyed by its original id, object type and managed system id.
 * Its properties are turned into text (strings as they are, anything else as JSON) and hashed with
 * ToHash. GetHash compares that hash with the one stored under the caller's index hash, and
 * KeepEntity stores or clears the stored hashes. The store is an in-memory tree: system Guid, then
 * type, then id, then index hash, then hash bytes. Every read and write goes through Systems,
 * which locks its root dictionary.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Text.Json;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Backup
{
    public class HashService : IHashService
    {
        private readonly ILog logger;
        /// <summary>
        /// In-memory only, so the tracked hashes last as long as this service instance.
        /// </summary>
        private readonly Systems hashHistory = new();

        public HashService(ILog logger)
        {
            this.logger = logger;
        }

        public HashCheckResult GetHash(GraphObject entity, int indexHash)
        {
            var ek = GetEntityKey(entity);
            // A key missing any part yields null rather than a result with Matched false.
            if (ek?.Valid != true)
                return null;

            var shaHash = GetShaHash(entity.Properties);
            if (shaHash == null)
                return null;

            // Matched is true only when a hash was kept earlier for the same system, type, id and
            // index hash and its bytes are equal to the new hash.
            return new HashCheckResult
            {
                Id = ek.Id,
                IndexHash = indexHash,
                ObjectHash = shaHash,
                ObjectType = ek.Type,
                Matched = hashHistory.Check(ek, indexHash, shaHash)
            };
        }

        public bool KeepEntity(GraphObject entity, HashCheckResult checkResult)
        {
            var ek = GetEntityKey(entity);
            if (ek?.Valid != true)
                return false;

            // A result with a hash stores it, creating any missing levels; without one, all hashes
            // of the entity are cleared but the entity node stays, so IsTracked still returns
            // true.
            if (checkResult?.ObjectHash != null)
                return hashHistory.KeepHash(ek, checkResult.IndexHash, checkResult.ObjectHash);

            return hashHistory.ResetHashes(ek);
        }

        public bool RemoveEntity(GraphObject entity)
        {
            var ek = GetEntityKey(entity);
            if (ek?.Valid != true)
                return false;

            return hashHistory.Remove(ek);
        }

        public bool IsTracked(GraphObject entity)
        {
            var ek = GetEntityKey(entity);
            if (ek?.Valid != true)
                return false;

            return hashHistory.IsTracked(ek);
        }

        /// <summary>
        /// Returns null for null input; otherwise it hashes the same text form used for the SHA
        /// hash, by way of GetNonRandomizedHashCode.
        /// </summary>
        public int? GetHash(object value)
        {
            return GetHashCode(value);
        }

        /// <summary>
        /// Never returns null; a null entity yields an empty key whose Valid is false. The system
        /// argument is used only when the entity has no managed system id, and no caller here
        /// passes it.
        /// </summary>
        private EntityKey GetEntityKey(GraphObject entity, string system = null)
        {
            var result = new EntityKey();
            if (entity is null)
                return result;

            result.Id = entity.GetOriginalId();
            result.Type = entity.GetObjectType();
            result.SystemId = entity.GetManagedSystemId() ?? system;
            return result;
        }

        private int? GetHashCode(object value)
        {
            var valueText = GetValueText(value);
            if (valueText is null)
                return null;

            return valueText.GetNonRandomizedHashCode();
        }

        private byte[] GetShaHash(object value)
        {
            return GetValueText(value).ToHash();
        }

        private static string GetValueText(object value)
        {
            if (value is null)
                return null;

            // Strings are used as they are and are not JSON-encoded, so the value abc is hashed as
            // abc, not as "abc" with quotes.
            if (!(value is string result))
            {
                result = JsonSerializer.Serialize(value);
            }

            return result;
        }

        internal class EntityKey
        {
            public string Id { get; set; }
            public string SystemId { get; set; }
            public string Type { get; set; }

            /// <summary>
            /// All three parts must be non-empty; SystemId must also parse as a Guid later, or
            /// Systems treats the key as unknown.
            /// </summary>
            public bool Valid => !Id.IsEmpty() && !SystemId.IsEmpty() && !Type.IsEmpty();
        }

        internal class ShaHashItem
        {
            public byte[] Hash { get; set; }
        }

        internal class EntityItem : SimpleCache<int, ShaHashItem>
        {
        }

        internal class Entities : SimpleCache<string, EntityItem>
        {
        }

        internal class Types : SimpleCache<string, Entities>
        {
        }

        /// <summary>
        /// Not synchronised itself; the locks in Systems guard the whole tree.
        /// </summary>
        internal class SimpleCache<K, T> where T : class, new()
        {
            protected readonly Dictionary<K, T> items = new();

            internal T GetOrAdd(K key)
            {
                var result = Get(key);
                if (result is null)
                {
                    result = new T();
                    items.TryAdd(key, result);
                }

                return result;
            }

            internal T Get(K key)
            {
                items.TryGetValue(key, out var result);
                return result;
            }

            internal void RemoveItems()
            {
                items.Clear();
            }

            internal bool RemoveItem(K key)
            {
                return items.Remove(key);
            }
        }

        /// <summary>
        /// The root of the tree: a Guid system id leads to Types, then Entities by type, then
        /// EntityItem by id, then ShaHashItem by index hash.
        /// </summary>
        internal class Systems : SimpleCache<Guid, Types>
        {
            private Entities GetOrAddEntities(string system, string type)
            {
                var systemGuid = GetSystemGuid(system);
                // A system id that does not parse as a Guid gives null here, so Check and KeepHash
                // return false and IsTracked reports false.
                if (systemGuid == null)
                    return null;

                var types = GetOrAdd(systemGuid.Value);
                return types.GetOrAdd(type);
            }

            private Entities GetEntities(string system, string type)
            {
                var systemGuid = GetSystemGuid(system);
                if (systemGuid == null)
                    return null;

                return Get(systemGuid.Value)?.Get(type);
            }

            private EntityItem GetOrAddEntity(EntityKey entityKey)
            {
                if (entityKey == null)
                    return null;

                var types = GetOrAddEntities(entityKey.SystemId, entityKey.Type);

                return types?.GetOrAdd(entityKey.Id);
            }

            private EntityItem GetEntity(EntityKey entityKey)
            {
                if (entityKey == null)
                    return null;

                var types = GetEntities(entityKey.SystemId, entityKey.Type);

                return types?.Get(entityKey.Id);
            }

            internal bool Check(EntityKey entityKey, int idxHash, byte[] objectHash)
            {
                if (objectHash == null)
                    return false;

                // Every public operation locks the root dictionary, so nested dictionaries are
                // never read and written at the same time through this class.
                lock (items)
                {
                    var entity = GetEntity(entityKey);
                    var shaHash = entity?.Get(idxHash);

                    // Compares the hash bytes in order, so only identical hashes match.
                    return shaHash != null && shaHash.Hash != null && shaHash.Hash.SequenceEqual(objectHash);
                }
            }

            internal bool KeepHash(EntityKey entityKey, int idxHash, byte[] objectHash)
            {
                lock (items)
                {
                    var entity = GetOrAddEntity(entityKey);
                    if (entity != null)
                    {
                        var item = entity?.GetOrAdd(idxHash);
                        if (item != null)
                        {
                            item.Hash = objectHash;
                            return true;
                        }
                    }
                }

                return false;
            }

            internal bool ResetHashes(EntityKey entityKey)
            {
                lock (items)
                {
                    var entity = GetEntity(entityKey);
                    if (entity != null)
                    {
                        // Clears the index hashes but keeps the entity node; a later Check returns
                        // false until KeepHash stores a hash again.
                        entity.RemoveItems();
                        return true;
                    }
                }

                return false;
            }

            internal bool IsTracked(EntityKey entityKey)
            {
                lock (items)
                {
                    return GetEntity(entityKey) != null;
                }
            }

            internal bool Remove(EntityKey entityKey)
            {
                lock (items)
                {
                    // Only the id node is removed; type and system nodes remain even when they
                    // become empty.
                    var types = GetEntities(entityKey.SystemId, entityKey.Type);
                    if (types != null)
                    { 
                        return types.RemoveItem(entityKey.Id);
                    }
                }

                return false;
            }

            private static Guid? GetSystemGuid(string system)
            {
                if (Guid.TryParse(system, out var systemGuid))
                {
                    return systemGuid;
                }

                return null;
            }
        }
    }
}
