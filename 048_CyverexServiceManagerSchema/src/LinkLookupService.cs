/*
 * Answers questions about the navigation links of entity types in an OData EDM schema: whether a
 * link exists, its reverse link, its element type, whether it is multi-valued and whether it is a
 * back link. BuildLinkInfo builds each link's details from the navigation property and its
 * annotations, and linkDetails caches them per entity type and property name. GetLinkProperties
 * keeps a second cache per type name that maps each link name to its reverse name. Public lookups
 * resolve the type name through the schema and try that type first; some then fall back to the
 * other types from GetTypeHierarchy. ResetAsync clears both caches, so they are rebuilt on the
 * next lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;

using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema
{
    public class LinkLookupService : ILinkLookupService, ISchemaCache
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Keyed by object type name, ignoring case. Each value maps a navigation property name
        /// (case-insensitive) to its reversed property name. The value is null for a type name the
        /// schema does not resolve, so misses are cached as well.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> linkProperties;
        /// <summary>
        /// Keyed by the entity type instance. The inner map holds the built LinkPropInfo per
        /// property name, including a null entry for names that have no navigation property.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, LinkPropInfo>> linkDetails;

        public LinkLookupService(
               ISchema schema,
               IAnnotationService annotationService,
               ILog logger)
        {
            this.logger = logger;
            this.schema = schema;

            this.annotationService = annotationService;
            this.linkProperties = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            this.linkDetails = new ConcurrentDictionary<IEdmStructuredType, ConcurrentDictionary<string, LinkPropInfo>>();

        }


        #region ILinkLookupService

        /// <summary>
        /// Goes through the name cache, so a link is valid only if it is among GetNavigationProps
        /// for the type, with case ignored. A link without a reverse annotation still counts,
        /// because its key exists with a null value.
        /// </summary>
        public bool IsValidLink(string objectType, string linkProperty)
        {
            var links = GetLinkProperties(objectType);

            return links != null && links.ContainsKey(linkProperty);
        }

        /// <summary>
        /// Returns null both when the type is unknown and when the link carries neither a BackLink
        /// nor a ForwardLink annotation.
        /// </summary>
        public string GetReverseLink(string objectType, string linkProperty)
        {
            var links = GetLinkProperties(objectType);

            if (links == null) { return null; }

            links.TryGetValue(linkProperty, out var reversedLink);

            return reversedLink;
        }

        /// <summary>
        /// Looks only at the named type itself. Unlike GetDerivedLinkInfo, it never consults the
        /// type hierarchy.
        /// </summary>
        public LinkPropInfo GetLinkInfo(string objectType, string linkProperty)
        {
            var edmEntityType = schema.GetEntityType(objectType);
            if (edmEntityType != null) { return GetLinkInfo(edmEntityType, linkProperty); }

            return null;
        }

        public LinkPropInfo GetDerivedLinkInfo(string baseObjectType, string linkProperty)
        {
            var baseEntityType = schema.GetEntityType(baseObjectType);
            if (baseEntityType == null) { return null; }

            var linkInfo = GetLinkInfo(baseEntityType, linkProperty);
            if (linkInfo != null) { return linkInfo; }

            // When the base type lacks the link, the first hierarchy type that has it wins.
            // Non-entity types in the hierarchy are skipped by OfType.
            var derivedEntityTypes = schema.GetTypeHierarchy(baseEntityType, true);
            if (derivedEntityTypes == null || !derivedEntityTypes.Any()) { return null; }

            foreach (var derivedEntityType in derivedEntityTypes.OfType<IEdmEntityType>())
            {
                linkInfo = GetLinkInfo(derivedEntityType, linkProperty);
                if (linkInfo != null) { return linkInfo; }
            }

            return null;
        }

        public IEnumerable<LinkPropInfo> ResolveNames(string objectType, IEnumerable<string> names)
        {
            if (names == null || !names.Any()) { return Array.Empty<LinkPropInfo>(); }

            var edmEntityType = schema.GetEntityType(objectType);
            if (edmEntityType == null) { return Array.Empty<LinkPropInfo>(); }

            var derivedTypes = schema.GetTypeHierarchy(edmEntityType, true);

            var linkProperties = new List<LinkPropInfo>();

            foreach (var name in names)
            {
                // Null or empty entries are skipped rather than failing the whole request.
                if (string.IsNullOrEmpty(name)) { continue; }

                if (name == "@forwardLinks")
                {
                    linkProperties.AddRange(GetForwardLinks(objectType));
                    continue;
                }

                if (name == "@backLinks")
                {
                    linkProperties.AddRange(GetBackLinks(objectType));
                    continue;
                }

                var linkInfo = GetLinkInfo(edmEntityType, name);

                if (linkInfo != null)
                {
                    linkProperties.Add(linkInfo);
                    continue;
                }

                // Same fallback as GetDerivedLinkInfo: a name unknown on the base type is taken
                // from the first hierarchy type that has it. Names found nowhere are dropped
                // without error.
                foreach (var derivedType in derivedTypes.OfType<IEdmEntityType>())
                {
                    linkInfo = GetLinkInfo(derivedType, name);

                    if (linkInfo != null)
                    {
                        linkProperties.Add(linkInfo);
                        break;
                    }
                }
            }

            return linkProperties.Where(i => i != null).DistinctBy(i => i.Property).ToArray();
        }

        public IEnumerable<LinkPropInfo> GetForwardLinks(string objectType)
        {
            var edmEntityType = schema.GetEntityType(objectType);
            if (edmEntityType == null) { return Array.Empty<LinkPropInfo>(); }

            // Walks every type from GetTypeHierarchy and collects only the navigation properties
            // each one declares, so inherited links are reached through their declaring type.
            // Duplicates by property name keep the first occurrence.
            return schema.GetTypeHierarchy(edmEntityType, true).SelectMany(
                d => d.DeclaredNavigationProperties().Select(n => GetLinkInfo(d as IEdmEntityType, n.Name)).Where(i => i != null && !i.IsBackLink))
                .DistinctBy(i => i.Property).ToArray();
        }

        public IEnumerable<LinkPropInfo> GetBackLinks(string objectType)
        {
            var edmEntityType = schema.GetEntityType(objectType);
            if (edmEntityType == null) { return Array.Empty<LinkPropInfo>(); }

            // As in GetForwardLinks, nulls are filtered here before IsBackLink is read.
            return schema.GetTypeHierarchy(edmEntityType, true).SelectMany(
                d => d.DeclaredNavigationProperties().Select(n => GetLinkInfo(d as IEdmEntityType, n.Name)).Where(i => i != null && i.IsBackLink)).DistinctBy(i => i.Property).ToArray();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the name-to-reverse-name map lazily on the first request for a type name and
        /// stores it. Unknown types are stored as null, so repeat calls skip the schema until
        /// ResetAsync.
        /// </summary>
        private Dictionary<string, string> GetLinkProperties(string objectType)
        {
            bool exists = linkProperties.TryGetValue(objectType, out var forwardAndBackLinks);

            if (exists) { return forwardAndBackLinks; }

            var edmEntity = schema.GetEntityType(objectType);
            if (edmEntity == null)
            {
                linkProperties[objectType] = null;
                return null;
            }

            forwardAndBackLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Uses GetNavigationProps rather than only declared properties. A link with no reverse
            // annotation maps to null, which keeps its key present for IsValidLink.
            foreach (var link in schema.GetNavigationProps(edmEntity))
            {
                var linkInfo = GetLinkInfo(edmEntity, link.Name);

                forwardAndBackLinks[link.Name] = linkInfo?.ReversedProperty;
            }

            linkProperties[objectType] = forwardAndBackLinks;

            return forwardAndBackLinks;
        }

        /// <summary>
        /// Returns the element type's full name, so a collection link reports its item type rather
        /// than the collection type.
        /// </summary>
        public string GetLinkType(string objectType, string linkProperty)
        {
            var linkType = GetNavigationPropertyType(objectType, linkProperty);

            if (linkType == null) { return null; }

            return linkType.AsElementType().FullTypeName();
        }

        /// <summary>
        /// Reads the property type from the schema directly rather than using the cached
        /// LinkPropInfo.
        /// </summary>
        public bool IsMultiValuedLink(string objectType, string linkProperty)
        {
            var linkType = GetNavigationPropertyType(objectType, linkProperty);

            return linkType != null && linkType.TypeKind == EdmTypeKind.Collection;
        }

        public bool IsBackLink(string objectType, string linkProperty)
        {
            if (string.IsNullOrEmpty(linkProperty)) { return false; }

            var linkInfo = GetLinkInfo(objectType, linkProperty);

            return linkInfo != null && linkInfo.IsBackLink;
        }

        /// <summary>
        /// Returns null for an empty property name or when the schema finds no such navigation
        /// property. The entity type result is passed on even if it is null.
        /// </summary>
        private IEdmType GetNavigationPropertyType(string objectType, string linkProperty)
        {
            IEdmType linkType = null;

            if (!string.IsNullOrEmpty(linkProperty))
            {
                var edmEntity = schema.GetEntityType(objectType);

                var linkTypeInfo = schema.GetNavigationProperty(edmEntity, linkProperty);
                linkType = linkTypeInfo?.Type.Definition;
            }

            return linkType;
        }

        /// <summary>
        /// Two-level cache lookup: entity type first, then property name. BuildLinkInfo runs only
        /// on a miss, and a null result is stored, so a name with no navigation property is not
        /// looked up again until ResetAsync.
        /// </summary>
        private LinkPropInfo GetLinkInfo(IEdmEntityType edmEntityType, string linkProperty)
        {
            var baseLinksForType = linkDetails.GetOrAdd(edmEntityType, new ConcurrentDictionary<string, LinkPropInfo>());

            return baseLinksForType.GetOrAdd(linkProperty, _ => BuildLinkInfo(edmEntityType, linkProperty));
        }

        private LinkPropInfo BuildLinkInfo(IEdmEntityType edmEntity, string linkProperty)
        {
            var linkInfo = new LinkPropInfo
            {
                Property = linkProperty,
                DeclaringType = edmEntity?.FullTypeName()
            };

            var navProp = schema.GetNavigationProperty(edmEntity, linkProperty);
            // Returns null before any annotation work when the name is not a navigation property;
            // the partly filled object is discarded.
            if (navProp == null) { return null; }

            linkInfo.Contained = navProp.ContainsTarget;
            linkInfo.MultiValued = navProp.Type.IsCollection();

            var elementType = navProp.Type?.Definition?.AsElementType() as IEdmEntityType;
            if (elementType != null)
            {
                linkInfo.ElementType = elementType;
                // True when the element type's hierarchy contains any type other than the element
                // type itself. A null hierarchy counts as false.
                linkInfo.HasDerivedElementTypes = schema.GetTypeHierarchy(elementType, true)?.Where(a => a != elementType).Any() ?? false;
            }

            var linkAnnotations = annotationService.GetPropertyAnnotation(navProp, 
                ShortTerms.BackLink, ShortTerms.ForwardLink, 
                ShortTerms.SearchExpandSupported, ShortTerms.DeltaExpandSupported);

            // A BackLink annotation marks this as a back link and supplies the reverse side.
            // ForwardLink is read only when BackLink is absent, so a property carrying both is
            // treated as a back link.
            var reverseAnnotation = linkAnnotations?.Get<GraphObject>(ShortTerms.BackLink);

            if (reverseAnnotation != null)
            {
                linkInfo.IsBackLink = true;
            }
            else
            {
                reverseAnnotation = linkAnnotations?.Get<GraphObject>(ShortTerms.ForwardLink);
            }

            if (reverseAnnotation != null)
            {
                var linkProps = new LinkAnnotation(reverseAnnotation);

                linkInfo.ReversedProperty = linkProps.Name;
                linkInfo.LinkedTypes = linkProps.LinkedTypes;

                // Get the property information from the reversed link.
                if (linkInfo.LinkedTypes != null && linkInfo.LinkedTypes.Any())
                {
                    // Only the first linked type is used to locate the reverse property.
                    var linkedEntityType = schema.GetEntityType(linkInfo.LinkedTypes.First());
                    if (linkedEntityType != null)
                    {
                        // The reverse side is looked up first as a navigation property. If that
                        // fails, it is looked up as a structured property, where an element type
                        // equal to the structured type named "microsoft.ad.compoundLink" sets
                        // ReversedCompound. If neither is found, an info message is logged and the
                        // link info is still returned, without reverse multiplicity.
                        IEdmProperty reversedProperty = schema.GetNavigationProperty(linkedEntityType, linkInfo.ReversedProperty);

                        if (reversedProperty != null)
                        {
                            linkInfo.ReversedMultiValued = reversedProperty.Type.IsCollection();
                        }
                        else
                        {
                            reversedProperty = schema.GetStructuredProperty(linkedEntityType, linkInfo.ReversedProperty);

                            if (reversedProperty != null)
                            {
                                linkInfo.ReversedMultiValued = reversedProperty.Type.IsCollection();

                                if (reversedProperty.Type.Definition.AsElementType() == schema.GetStructuredType("microsoft.ad.compoundLink"))
                                {
                                    linkInfo.ReversedCompound = true;
                                }
                            }
                            else
                            {
                                logger.Info($"Unable to find a reversed link property {linkInfo.ReversedProperty}. " +
                                    $"Property: {linkProperty} Type: {edmEntity.FullTypeName()}");
                            }
                        }
                    }
                }
            }

            // Each expand flag is set only when its annotation has a value. Otherwise the flag
            // keeps LinkPropInfo's default.
            var deltaAndSearchValue = linkAnnotations?.Get<bool?>(ShortTerms.SearchExpandSupported);
            if (deltaAndSearchValue != null)
            {
                linkInfo.SearchExpandable = deltaAndSearchValue == true;
            }

            deltaAndSearchValue = linkAnnotations?.Get<bool?>(ShortTerms.DeltaExpandSupported);
            if (deltaAndSearchValue != null)
            {
                linkInfo.DeltaExpandable = deltaAndSearchValue == true;
            }

            return linkInfo;
        }

        #endregion

        #region ISchemaCache
        /// <summary>
        /// Clearing both caches makes the next lookups rebuild from the current schema and
        /// annotations. The method finishes synchronously and returns an already completed task.
        /// </summary>
        public Task ResetAsync()
        {
            this.linkProperties.Clear();
            this.linkDetails.Clear();

            return Task.CompletedTask;
        }

        #endregion
    }
}
