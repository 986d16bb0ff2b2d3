/*
 * Caches link targets as CachedLinkItem objects, grouped first by link system id, then by object
 * type, then by the object's id, so repeated lookups for the same linked object reuse one cached
 * item. GetItem and GetItems create any missing level on demand, through GetSystemLinks and the
 * per-type dictionaries. When link metadata is supplied, both pass through AssignLinkMetadata.
 * That step picks one metadata entry, records its originating source id in the system's Sources
 * set, and returns a MetaCachedLinkItem wrapping the cached item. The wrapper itself is not
 * stored, so each call with metadata yields a new wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.Backup.Cache
{
    public class Links
    {
        /// <summary>
        /// Per-type level of the cache: maps an object id to the single CachedLinkItem kept for
        /// that id within one system and type.
        /// </summary>
        internal class TypeLinks
        {
            internal string TypeName
            {
                get;
            }

            internal Dictionary<string, CachedLinkItem> Entities
            {
                get;
            }

            internal TypeLinks(string typeName)
            {
                this.TypeName = typeName;

                this.Entities = new Dictionary<string, CachedLinkItem>();
            }
        }
        /// <summary>
        /// Per-system level: holds the type buckets and the set of originating source id strings
        /// seen for this system.
        /// </summary>
        internal class SystemLinks
        {
            internal string SystemId
            {
                get;
            }

            internal Dictionary<string, TypeLinks> Types
            {
                get;
            }

            /// <summary>
            /// AssignLinkMetadata uses this set so that equal source id strings resolve to the
            /// instance that was added first.
            /// </summary>
            internal HashSet<string> Sources
            {
                get;
            }

            internal SystemLinks(string systemId)
            {
                this.SystemId = systemId;
                this.Types = new Dictionary<string, TypeLinks>();
                this.Sources = new HashSet<string>();
            }
        }

        /// <summary>
        /// Top level of the cache, keyed by link system id; the code here adds entries but never
        /// removes them.
        /// </summary>
        private readonly Dictionary<string, SystemLinks> links = null;

        public Links()
        {
            this.links = new Dictionary<string, SystemLinks>();
        }

        /// <summary>
        /// Returns the cached item for the linked object's id, adding one if absent. With metadata
        /// it returns a MetaCachedLinkItem wrapper instead, while the plain item stays in the
        /// cache.
        /// </summary>
        public CachedLinkItem GetItem(GraphObject linkedItem, string objectType, string linkSystemId, IEnumerable<linkAttributeMetadata> metadata, bool removed)
        {
            SystemLinks systemLinks = this.GetSystemLinks(linkSystemId);

            if (!systemLinks.Types.TryGetValue(objectType, out TypeLinks typeLinks))
            {
                typeLinks = new TypeLinks(objectType);

                systemLinks.Types.TryAdd(objectType, typeLinks);
            }

            string id = linkedItem.GetId();

            if (!typeLinks.Entities.TryGetValue(id, out CachedLinkItem cacheLinkItem))
            {
                cacheLinkItem = new CachedLinkItem(id, systemLinks.SystemId, typeLinks.TypeName);

                typeLinks.Entities.TryAdd(id, cacheLinkItem);
            }

            // Metadata is applied only when it is non-null and has at least one entry; otherwise
            // the plain cached item is returned.
            if (metadata is not null and { } && metadata.Any())
            {
                cacheLinkItem = this.AssignLinkMetadata(systemLinks, linkedItem, cacheLinkItem, metadata, removed);
            }

            return cacheLinkItem;
        }

        public IEnumerable<CachedLinkItem> GetItems(IEnumerable<GraphObject> linkedItems, string objectType, string linkSystemId, IEnumerable<linkAttributeMetadata> metadata, bool removed)
        {
            // Null or empty input returns an empty sequence before any system or type bucket is
            // created, whereas GetItem always creates them.
            if (linkedItems is null || !linkedItems.Any())
            {
                return Enumerable.Empty<CachedLinkItem>();
            }

            SystemLinks systemLinks = this.GetSystemLinks(linkSystemId);

            if (!systemLinks.Types.TryGetValue(objectType, out TypeLinks typeLinks))
            {
                typeLinks = new TypeLinks(objectType);

                systemLinks.Types.TryAdd(objectType, typeLinks);
            }

            // The result keeps the input order. An id that appears twice yields the same cached
            // item twice, or two separate wrappers when metadata is given.
            List<CachedLinkItem> result = new List<CachedLinkItem>(linkedItems.Count());

            foreach (GraphObject i in linkedItems)
            {
                string id = i.GetId();

                if (!typeLinks.Entities.TryGetValue(id, out CachedLinkItem item))
                {
                    item = new CachedLinkItem(id, systemLinks.SystemId, typeLinks.TypeName);

                    typeLinks.Entities.TryAdd(id, item);
                }

                if (metadata is not null and { } && metadata.Any())
                {
                    item = this.AssignLinkMetadata(systemLinks, i, item, metadata, removed);
                }

                result.Add(item);
            }

            return result;
        }

        private CachedLinkItem AssignLinkMetadata(SystemLinks systemLinks, GraphObject graphLinkItem, CachedLinkItem cacheLinkItem, IEnumerable<linkAttributeMetadata> metadata, bool removed)
        {
            if (metadata is null || !metadata.Any())
            {
                return cacheLinkItem;
            }

            // The linked object's distinguishedName, or null when absent, is used to find the
            // metadata entry whose value names this object.
            string childPath = graphLinkItem.Get<string>("distinguishedName", null);

            linkAttributeMetadata linkMetadata = null;

            if (childPath != null)
            {
                linkMetadata = metadata.FirstOrDefault(a => a.value == childPath);
            }

            // Fallback chain: an entry whose value equals the distinguished name, then the first
            // entry whose deleted flag equals removed, then simply the first entry. For example,
            // with no name match, removed = true and entries [deleted=false, deleted=true], the
            // second entry is chosen.
            if (linkMetadata == null)
            {
                linkMetadata = metadata.FirstOrDefault(a => a.deleted == removed);
            }

            if (linkMetadata == null)
            {
                linkMetadata = metadata.FirstOrDefault();
            }

            // Reached only when metadata is empty, since the last fallback takes any first entry.
            if (linkMetadata == null)
            {
                return cacheLinkItem;
            }

            string originalSourceId = linkMetadata.originatingSourceId.ToString();

            // HashSet.TryGetValue returns the stored equal string, so repeated sources share one
            // string instance; an unseen source is added to the set.
            if (!systemLinks.Sources.TryGetValue(linkMetadata.originatingSourceId.ToString(), out string sourceId))
            {
                sourceId = originalSourceId;

                systemLinks.Sources.Add(sourceId);
            }

            // The wrapper carries the source id and the chosen entry's lastChangeTime around the
            // cached item.
            return new MetaCachedLinkItem(sourceId, linkMetadata.lastChangeTime, cacheLinkItem);
        }

        /// <summary>
        /// Returns the bucket for a system id, creating and registering it on first use.
        /// </summary>
        private SystemLinks GetSystemLinks(string linkSystemId)
        {
            if (!this.links.TryGetValue(linkSystemId, out SystemLinks systemLinks))
            {
                systemLinks = new SystemLinks(linkSystemId);

                this.links.TryAdd(linkSystemId, systemLinks);
            }

            return systemLinks;
        }
    }
}
