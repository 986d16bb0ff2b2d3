using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EnsureThat;
using log4net;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Provider.Query
{
    /// <summary>
    /// Factory of query options and request paths
    /// for resource provider (CRUD, Schema) requests
    /// based on the model (schema)
    /// </summary>
    public class QueryFactory : IQueryFactory
    {
        private readonly ISchema schema;
        private readonly IQueryBinder binder;
        private readonly ODataUriResolver resolver;
        private readonly ILog logger;

        /// <summary>
        /// Create query factory instance
        /// </summary>
        /// <param name="schema">a target schema definition</param>
        public QueryFactory(ISchema schema, IQueryBinder binder, ILog logger)
        {
            EnsureArg.IsNotNull(schema);

            this.schema = schema;
            this.binder = binder;
            this.logger = logger;
            resolver = new UriResolver(schema);
        }

        /// <summary>
        /// Create query options from request
        /// </summary>
        public IQueryOptions CreateOptions(ODataQueryOptions odataOptions)
        {
            return new QueryOptions(odataOptions, binder);
        }

        /// <summary>
        /// Create query options from path and queryOptions
        /// </summary>
        public IQueryOptions CreateOptions(string fullPath, IEnumerable<QueryOption> options)
        {
            // Form full URL
            Uri odataUri;
            if (options != null && options.Any())
            {
                // Query options are joined after the existing query string with '&' if the path
                // already holds '?', otherwise a new query string is started.
                fullPath = fullPath.Contains('?') ? fullPath + "&" : fullPath + "?";
                // Each option is rendered through its ToString as one "name=value" pair, joined
                // with '&'.
                odataUri = new Uri(fullPath + string.Join('&', options.Select(item => item.ToString())), UriKind.Relative);
            }
            else
            {
                odataUri = new Uri(fullPath, UriKind.Relative);
            }

            // Create parser for absolute path
            var parser = new ODataUriParser(schema.Model, odataUri) { Resolver = resolver };
            
            // Create options using path and canned options parsed from query string
            return new QueryOptions(parser.ParseUri(), options?.Where(item => parser.CustomQueryOptions.Any(c => c.Key == item.Name)), binder);
        }

        /// <summary>
        /// Create query options from path area and query options using part of the resource path
        /// </summary>
        /// <param name="options">(optional) array of query options</param>
        public IQueryOptions CreateOptions(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null)
        {
            // Create attributes selector if attributes is not empty
            if (attributes != null && attributes.Any())
            {
                // The path is parsed on its own first, since the entity type decides which
                // attributes are navigation properties to expand.
                options = SplitAttributes(CreatePath(path).EntityType, attributes, options);
            }

            return CreateOptions(path, options);
        }

        /// <summary>
        /// Create SELECT clause from the projection params
        /// </summary>
        /// <param name="path">resource path</param>
        /// <param name="attributes">list of attributes to be selected</param>
        public SelectExpandClause CreateSelectClause(string path, IEnumerable<string> attributes = null)
        {
            var options = Enumerable.Empty<QueryOption>();
            if (attributes != null && attributes.Any())
            {
                options = SplitAttributes(CreatePath(path).EntityType, attributes, options);
            }

            // The null-conditional leaves the result null only if parsing returns no URI; a parse
            // failure throws instead.
            return CreateUri(path, options)?.SelectAndExpand;
        }

        /// <summary>
        /// Create path info from string
        /// </summary>
        public IRequestPath CreatePath(string fullPath)
        {
            return CreatePath(fullPath, schema.Model);
        }

        /// <summary>
        /// Try create path info from string
        /// </summary>
        public IRequestPath TryCreatePath(string fullPath)
        {
            try
            {
                // Null or empty input gives null without parsing; any parse exception is logged as
                // a warning and also gives null.
                return fullPath.IsEmpty() ? null : CreatePath(fullPath);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to allocate reqest path {fullPath}", ex);
            }

            return null;
        }

        /// <summary>
        /// Create path info from string using the given model
        /// </summary>
        public IRequestPath CreatePath(string fullPath, IEdmModel model)
        {
            // Create schema aware parser
            var parser = new ODataUriParser(model, new Uri(fullPath, UriKind.Relative)) { Resolver = resolver };

            // Only the path part of the relative URI is parsed; a query string in it is not turned
            // into options.
            return CreatePath(parser.ParsePath());
        }

        /// <summary>
        /// Create path from path segments list
        /// </summary>
        public IRequestPath CreatePath(IEnumerable<string> pathSegments)
        {
            var path = GraphPath.Build(pathSegments);
            return CreatePath(path);
        }

        public IRequestPath CreatePath(Microsoft.AspNet.OData.Routing.ODataPath odataPath)
        {
            return new RequestPath(odataPath.Path);
        }

        public IRequestPath CreatePath(Microsoft.OData.UriParser.ODataPath odataPath)
        {
            return new RequestPath(odataPath);
        }

        /// <summary>
        /// Create uri from path and query options
        /// </summary>
        private ODataUri CreateUri(string fullPath, IEnumerable<QueryOption> options)
        {
            // Form uri
            Uri odataUri;
            if (options != null && options.Any())
            {
                fullPath = fullPath.Contains('?') ? fullPath + "&" : fullPath + "?";
                odataUri = new Uri(fullPath + string.Join('&', options.Select(item => item.ToString())), UriKind.Relative);
            }
            else
            {
                odataUri = new Uri(fullPath, UriKind.Relative);
            }

            // Create ODatauri
            return new ODataUriParser(schema.Model, odataUri) { Resolver = resolver }.ParseUri();
        }

        /// <summary>
        /// Split attributes to Expand and Select queries
        /// </summary>
        private IEnumerable<QueryOption> SplitAttributes(IEdmEntityType type, IEnumerable<string> attributes, IEnumerable<QueryOption> options)
        {
            // A new list is built so the caller's sequence is never added to, though ExpandOption
            // or SelectOption instances found in it are extended in place.
            var optionsList = options?.ToList() ?? new List<QueryOption>();

            // Find navigation fields
            var navProps = schema.GetProperties(type).Where(item => item.PropertyKind == EdmPropertyKind.Navigation);
            // Matching against navigation property names is case-insensitive, and the set drops
            // duplicates ignoring case.
            var expanded = attributes.Where(attr => navProps.Any(item => string.Compare(attr, item.Name, true) == 0)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Split expand
            if (expanded.Any())
            {
                var expandOption = optionsList.OfType<ExpandOption>().FirstOrDefault();
                if (expandOption == null)
                {
                    optionsList.Add(new ExpandOption(expanded));
                }
                else
                {
                    // An existing expand option is extended rather than a second $expand being
                    // added, since a repeated option would make the URI invalid.
                    expandOption.AddRange(expanded);
                }
            }

            // Split select
            var selected = attributes.Where(attr => !expanded.Contains(attr));
            if (selected.Any())
            {
                var selectOption = optionsList.OfType<SelectOption>().FirstOrDefault();
                if (selectOption == null)
                {
                    optionsList.Add(new SelectOption(selected));
                }
                else
                {
                    selectOption.AddRange(selected);
                }
            }

            return optionsList;
        }
    }
}
