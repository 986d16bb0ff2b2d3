/*
 * Holds one entity's pending change set and sorts its properties into buckets. It keeps the live
 * set of changed properties and a removed, ignored or non-recoverable bucket, each holding the
 * values taken out of the change set. It also collects named property packs for the platform and
 * on-premises sides, and exposes platform and on-premises patch objects for callers to fill.
 * Callers read the names left in ChangedProps after moving entries out with the three move
 * methods.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public class EntityUpdate
    {
        /// <summary>
        /// Each bucket keeps the value a property had in ChangedProps when it was moved, so it can
        /// be read back later, as GetRemovedValue does for removed ones.
        /// </summary>
        private readonly GraphObject removedProps = new GraphObject();
        private readonly GraphObject ignoredProps = new GraphObject();
        private readonly GraphObject nonRecoverableProps = new GraphObject();

        /// <summary>
        /// Packs are kept in insertion order and exposed unchanged through PlatformPacks and
        /// OnPremPacks.
        /// </summary>
        private readonly List<PropertyPack> packs = new List<PropertyPack>();
        private readonly List<PropertyPack> onPremPacks = new List<PropertyPack>();

        public GraphObject PlatformPatch { get; } = new GraphObject();

        public GraphObject OnPremPatch { get; } = new GraphObject();

        public List<string> FailedSyncedProps { get; } = new List<string>();

        /// <summary>
        /// The given object itself is stored, not a copy, so the move methods below also remove
        /// properties from the caller's instance.
        /// </summary>
        public EntityUpdate(GraphObject changedProps)
        {
            ChangedProps = changedProps;
        }

        public void AddPack(PropertyPack pack)
        {
            packs.Add(pack);
        }

        public void AddOnPremPack(PropertyPack pack)
        {
            onPremPacks.Add(pack);
        }

        public IEnumerable<PropertyPack> PlatformPacks => packs;

        public IEnumerable<PropertyPack> OnPremPacks => onPremPacks;

        public GraphObject ChangedProps { get; }

        public IList<string> GetNames()
        {
            return ChangedProps.GetPropertyNames().ToList();
        }

        public IList<string> GetRemovedNames()
        {
            return removedProps.GetPropertyNames().ToList();
        }

        public IList<string> GetIgnoredNames()
        {
            return ignoredProps.GetPropertyNames().ToList();
        }

        public IList<string> GetNonRecoverableNames()
        {
            return nonRecoverableProps.GetPropertyNames().ToList();
        }

        public object GetRemovedValue(string propName)
        {
            return removedProps.Get(propName);
        }

        public object GetValue(string propName)
        {
            return ChangedProps.Get(propName);
        }

        public T GetValue<T>(string propName)
        {
            return ChangedProps.Get<T>(propName);
        }

        /// <summary>
        /// The value is read before it is removed; swapping the two lines would store whatever Get
        /// returns for a missing property instead of the old value.
        /// </summary>
        public void RemoveValue(string propName)
        {
            removedProps.Set(propName, ChangedProps.Get(propName));
            ChangedProps.Remove(propName);
        }
        
        /// <summary>
        /// Same move as RemoveValue, but into the ignored bucket, so the name then appears in
        /// GetIgnoredNames rather than GetRemovedNames.
        /// </summary>
        public void IgnoreValue(string propName)
        {
            ignoredProps.Set(propName, ChangedProps.Get(propName));
            ChangedProps.Remove(propName);
        }

        public void IgnoreNonRecoverableValue(string propName)
        {
            nonRecoverableProps.Set(propName, ChangedProps.Get(propName));
            ChangedProps.Remove(propName);
        }
    }
}
