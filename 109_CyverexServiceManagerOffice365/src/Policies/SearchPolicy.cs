/*
 * Works out which query options an entity type cannot take by reading an unsupported-query-options
 * annotation from the annotation service, and strips those options from a search request.
 * GetUnsupportedOpts caches the parsed flags per type, but only once the annotation could be read,
 * so a type is asked about again while the service is not ready. The other helpers tell whether a
 * request targets a type, directly or through the last key segment of its path, and whether a
 * navigation property belongs to a cyverex.graph type.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Policies
{
    internal sealed class SearchPolicy :
        Policy.Contracts.Policy
    {
        private readonly IEdmEntityType userType;
        private readonly IEdmEntityType groupType;

        private readonly IAnnotationService annotationService;

        /// <summary>
        /// Parsed flags per entity type, filled lazily and never cleared.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, QueryOptType> unsupportedOpts = new();

        public SearchPolicy(
            ILog logger, ISchema schema, IAnnotationService annotationService
        ) :
            base(logger, PolicyType.OnOrchestration, BuiltinPolicyId.OfficeSearch)
        {
            userType = schema.GetEntityType("microsoft.graph.user");
            groupType = schema.GetEntityType("microsoft.graph.group");
            this.annotationService = annotationService;
        }
        private void ProcessQueryOptions(SearchRequest request, IEdmEntityType type)
        {
            if (type == null)
            {
                return;
            }

            var unsupporteOpts = GetUnsupportedOpts(type);

            if (unsupporteOpts == QueryOptType.None)
            {
                return;
            }

            // When top is unsupported it is set to 0.
            if (unsupporteOpts.HasFlag(QueryOptType.Top) && request != null)
            {
                var top = request.QueryOptions.Top;
                request.QueryOptions.Top = 0;
            }

            if (unsupporteOpts.HasFlag(QueryOptType.Order)
                && request?.QueryOptions.Order != null)
            {
                request.QueryOptions.Order = null;
            }

            if (unsupporteOpts.HasFlag(QueryOptType.Select) && request.Attributes.Selected.Any())
            {

                request.Attributes.ClearSelection();
            }
        }
        private bool CheckType(SearchRequest request, IEdmEntityType type)
        {
            // Matches when the request targets the type itself or sits under a keyed entity of
            // that type, e.g. a path below /users/{id} matches the user type.
            return request.EntityType == type || GetLastKeyType(request) == type;
        }
        private IEdmEntityType GetLastKeyType(SearchRequest request)
        {
            var seg = request.Path.LastOfType<KeySegment>();

            // Null when the path has no key segment or its type is not an entity type.
            return seg?.EdmType as IEdmEntityType;
        }
        private QueryOptType GetUnsupportedOpts(IEdmEntityType type)
        {
            QueryOptType value = QueryOptType.None;

            if (type == null)
            {
                return value;
            }

            // A type is cached only after its annotation is read; while GetAnnotationValue returns
            // null the result stays None and the next call tries again.
            if (!this.unsupportedOpts.TryGetValue(type, out value))
            {
                var supOpts = GetAnnotationValue(type);
                if (supOpts.HasValue)
                {
                    this.unsupportedOpts.TryAdd(type, supOpts.Value);
                    value = supOpts.Value;
                }
            }

            return value;
        }
        private QueryOptType? GetAnnotationValue(IEdmEntityType type)
        {
            if (!this.annotationService.IsReady())
            {
                return null;
            }

            // Any failure while reading the annotation is treated like an unready service: null,
            // and nothing is cached.
            try
            {
                var supOpts = QueryOptType.None;
                var anno = annotationService
                    .GetTypeAnnotation(type, Schema.Contracts.Constants.ShortTerms.UnsupportedQueryOptions);
                var supOptStr = anno?.Get<IEnumerable<string>>(Schema.Contracts.Constants.ShortTerms.UnsupportedQueryOptions);

                if (supOptStr != null && supOptStr.Any())
                {
                    foreach (var opt in supOptStr)
                    {
                        // Names match case-insensitively and unknown names are skipped; for
                        // example "Order" and "select" give Order | Select, value 5.
                        if (Enum.TryParse<QueryOptType>(opt, true,
                            out var val))
                        {
                            supOpts |= val;
                        }
                    }
                }

                // A type with no annotation yields None, which is cached as all options supported.
                return supOpts;
            }
            catch
            {
            }

            return null;
        }
        private bool IsCyverexProperty(SearchNavigationRequest request)
        {
            var fullName = request.Property?.DeclaringType?.FullTypeName();

            // A property with no declaring type yields false.
            return fullName != null && fullName.StartsWith("cyverex.graph");

        }

        /// <summary>
        /// Bit flags, so several unsupported options combine in one value.
        /// </summary>
        [Flags]
        internal enum QueryOptType
        {
            None = 0,
            Order = 1,
            Top = 2,
            Select = 4
        }
    }
}
