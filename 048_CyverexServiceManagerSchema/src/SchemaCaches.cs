/*
 * Caches display names for entity types and properties so they can be reset together as schema
 * caches. Both classes fill ConcurrentDictionary entries on first request through GetOrAdd, asking
 * the annotation helper first and otherwise building a name. Under concurrent first requests
 * GetOrAdd may run a factory more than once, but only one result is kept.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Schema
{
    internal class DisplayNameAnnotationsCache(IAnnotationHelper annotationHelper) : IDisplayNameAnnotationsCache, ISchemaCache
    {
        private readonly IAnnotationHelper annotationHelper = annotationHelper;
        private readonly ConcurrentDictionary<string, string> displayNameAnnotations = new();
        public void SetDisplayNameByType(GraphObject entity, string fullName)
        {
            // An explicit name takes precedence over the entity's own "fullName" value; without
            // either, the entity is left untouched.
            var fullTypeName = fullName ?? entity.Get<string>("fullName");
            if (fullTypeName == null)
            {
                return;
            }
            // Whatever the helper returns is cached and written to the entity, including null.
            var value = displayNameAnnotations.GetOrAdd(fullTypeName, (_) =>
            {
                return annotationHelper.GetDisplayName(fullTypeName);
            });
            entity.Set("displayName", value, false);
        }
        public Task ResetAsync()
        {
            displayNameAnnotations.Clear();
            return Task.CompletedTask;
        }
    }
    internal sealed class DisplayTypes : IDisplayTypes, ISchemaCache
    {
        private readonly ISchema schema;
        private readonly IAnnotationHelper annotationHelper;
        private readonly ConcurrentDictionary<string, string> types = new();
        private readonly ConcurrentDictionary<string, string> props = new();
        public DisplayTypes(ILog logger, ISchema schema, IAnnotationHelper annotationHelper)
        {
            this.schema = schema;
            this.annotationHelper = annotationHelper;
            // Seeds a fixed display name for this one type, so it skips annotation and namespace
            // lookup.
            types.TryAdd("microsoft.ad.directoryObject", Messages.Schema_AdDirectoryObjectTypeName);
        }
        public string GetPropertyDisplayName(string objectType, string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                return null;
            }
            // Without an object type the name is beautified directly and nothing is cached.
            if (string.IsNullOrEmpty(objectType))
            {
                return property.Beautify(false);
            }
            // Example: type "user" and property "mail" share the cache key "user_mail".
            var key = $"{objectType}_{property}";
            return props.GetOrAdd(key, (_) =>
            {
                var displayName = annotationHelper.GetDisplayName(objectType, property);
                if (!string.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
                return property.Beautify(false);
            });
        }
        public string GetDisplayType(string objectType)
        {
            if (string.IsNullOrEmpty(objectType))
            {
                return null;
            }
            return types.GetOrAdd(objectType, (_) =>
            {
                var displayName = annotationHelper.GetDisplayName(objectType);
                if (!string.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
                // A type the schema does not know falls back to its last dot-separated segment,
                // beautified.
                if (schema.GetStructuredType(objectType) is not IEdmSchemaElement typeDefinition)
                {
                    return objectType.Split('.').LastOrDefault().Beautify(true);
                }
                var typeName = typeDefinition.Name.Beautify(true);
                // Namespace comparisons are exact and case-sensitive. Known namespaces get a
                // localized prefix, while "cyverex.graph" uses the bare beautified name.
                if (typeDefinition.Namespace.Equals("cyverex.graph"))
                {
                    return typeName;
                }
                if (typeDefinition.Namespace.Equals("microsoft.ad"))
                {
                    return $"{Messages.Schema_AdNamespace} {typeName}";
                }
                if (typeDefinition.Namespace.Equals("microsoft.graph"))
                {
                    return $"{Messages.Schema_OfficeNamespace} {typeName}";
                }
                if (typeDefinition.Namespace.Equals("microsoft.exo"))
                {
                    return $"{Messages.Schema_ExoNamespace} {typeName}";
                }
                if (typeDefinition.Namespace.Equals("cyverex.azureRM"))
                {
                    return $"{Messages.Schema_AzureNamespace} {typeName}";
                }
                // A known type from any other namespace returns the raw type name, not a
                // beautified one.
                return objectType;
            });
        }

        /// <summary>
        /// Only type names are cleared; property display names stay cached. Clearing also drops the
        /// entry seeded in the constructor, so that type is then resolved by GetDisplayType's
        /// lookup like any other.
        /// </summary>
        public Task ResetAsync()
        {
            types.Clear();
            return Task.CompletedTask;
        }
    }
}
