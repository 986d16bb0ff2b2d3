/*
 * Prepares graph objects read from a managed system for backup storage and builds the reduced
 * records used to refer to them. AdaptEntity mutates each object in place: it moves the live id
 * and objectPath into originalId and originalObjectPath, strips OData context annotations and, on
 * request, drops expanded link properties through RemoveExpandedLinks. CreateLinkRecord and
 * CreateShortEntity produce minimal objects that refer to a full entity. IsShortEntity recognises
 * objects that carry nothing beyond the base entity's properties. The schema, annotation and link
 * lookups are injected and only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Backup
{
    public class EntityAdapter : IEntityAdapter
    {
        /// <summary>
        /// Properties copied into a link record when the source's object type is not found in the
        /// schema.
        /// </summary>
        private static readonly string[] preservedLinkProps = new string[]
        {
            "id",
            "objectName",
            "originalId",
            "objectType",
            "originalObjectPath"
        };

        private readonly IAnnotationLookup annotationLookup;
        /// <summary>
        /// Structural property names of the base entity type, resolved once in the constructor and
        /// used by IsShortEntity.
        /// </summary>
        private readonly IEnumerable<string> baseEntityProps;
        private readonly ILinkLookupService linkLookupService;
        private readonly ILog logger;
        private readonly ISchema schema;

        public EntityAdapter(ILinkLookupService linkLookupService,
            IAnnotationLookup annotationLookup,
            ISchema schema,
            ILog logger)
        {
            this.logger = logger;
            this.linkLookupService = linkLookupService;
            this.schema = schema;
            this.annotationLookup = annotationLookup;
            var baseType = schema.GetEntityType("cyverex.graph.entity");
            baseEntityProps = schema.GetStructuralProps(baseType);
        }

        /// <summary>
        /// Returns null rather than an empty list for null input; each item is adapted in place, so
        /// the returned list holds the same instances.
        /// </summary>
        public List<GraphObject> AdaptEntities(IEnumerable<GraphObject> items, bool removeLinks)
        {
            if (items == null)
            {
                return null;
            }

            return items.Select(item => AdaptEntity(item,
                    removeLinks))
                .ToList();
        }

        public GraphObject AdaptEntity(GraphObject item, bool removeLinks)
        {
            // Matches any property name ending in the context annotation, whether it stands alone
            // or follows another property's name.
            bool IsExcludedContextProp(string property)
            {
                return property.EndsWith("@odata.context");
            }

            if (item == null)
            {
                return null;
            }

            var type = item.GetObjectType();
            var origId = item.Get<string>("id");
            // The id is copied before it is removed, so the stored object keeps the source
            // identity without carrying an id of its own.
            if (origId != null)
            {
                item.Set("originalId", origId, false);

                item.Remove("id");
            }

            var origObjPath = item.Get<string>("objectPath");
            if (origObjPath != null)
            {
                item.Set("originalObjectPath", origObjPath, false);

                item.Remove("objectPath");
            }

            // Remove odata properties that are unnecessary
            var ksKeys = item.Properties.Keys.Where(IsExcludedContextProp).ToArray();
            if (ksKeys.Length > 0)
            {
                // The keys were copied to an array first, so removing them does not modify the
                // property collection while it is being enumerated.
                ksKeys.ForEach(propName => item.Remove(propName));
            }

            if (removeLinks)
            {
                RemoveExpandedLinks(item);
            }

            return item;
        }

        public GraphObject CreateLinkRecord(GraphObject sourceItem)
        {
            var linkRecord = new GraphObject();

            // For a known type, the annotation lookup decides which properties form the link
            // record; otherwise the fixed preservedLinkProps list is copied whether or not the
            // source holds those values.
            var entityType = schema.GetEntityType(sourceItem.GetObjectType());
            if (entityType != null)
            {
                var linkProps = sourceItem.Properties.Where(prop =>
                    annotationLookup.IsLinkRecordProp(entityType, prop.Key));
                foreach (var prop in linkProps)
                {
                    linkRecord.Set(prop.Key, prop.Value, false);
                }
            }
            else
            {
                foreach (var prop in preservedLinkProps)
                {
                    linkRecord.Set(prop, sourceItem.Get(prop), false);
                }
            }

            linkRecord.IsValueSet("id");

            return linkRecord;
        }

        /// <summary>
        /// Builds a placeholder from identifiers alone; for type "user" and id "42" the objectName
        /// becomes "user:42".
        /// </summary>
        public GraphObject CreateShortEntity(string id, string objectType, string systemId, string path)
        {
            var item = new GraphObject();
            item.Set("originalId", id, false);
            item.SetObjectType(objectType);
            item.Set("managedSystemId", systemId, false);
            item.Set("objectName", $"{objectType}:{id}", false);
            item.Set("originalObjectPath", path, false);
            return item;
        }

        public bool IsShortEntity(GraphObject entity)
        {
            // True when every property name belongs to the base entity type, so an object with no
            // properties also counts as short.
            return !entity.Properties.Any(item => !baseEntityProps.Contains(item.Key));
        }

        public void RemoveExpandedLinks(GraphObject entity)
        {
            string[] expandedLinks = null;

            var objType = entity.GetObjectType();
            // Without an object type no link can be validated, so only nested graphs whose names
            // mark them as delta links are removed.
            if (objType == null)
            {
                expandedLinks = entity.GetPropertyNames()
                    .Where(item =>
                        PropName.IsDeltaLink(item) && entity.IsNestedGraph(item))
                    .ToArray();
            }
            else
            {
                // With a type, a nested graph is removed if its name, or its name with the delta
                // postfix stripped, is a valid link for that type.
                expandedLinks = entity.GetPropertyNames().Where(item =>
                    entity.IsNestedGraph(item)
                    && (linkLookupService.IsValidLink(objType, item)
                        || linkLookupService.IsValidLink(objType, PropName.RemoveDeltaPostfix(item)))).ToArray();
            }

            if (!expandedLinks.Any())
            {
                return;
            }

            // expandedLinks was materialised with ToArray, so removing properties here does not
            // disturb the enumeration of property names.
            foreach (var link in expandedLinks)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Removing expanded links {link} Entity: {entity}");
                }

                entity.Remove(link);
            }
        }
    }
}
