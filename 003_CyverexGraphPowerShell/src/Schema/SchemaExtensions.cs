/*
 * Runs paged Graph queries through GetGraphResourceEnumerable and ResourceRequestProcessor to
 * collect schema extensions and application extension properties for the schema loader. Every
 * query sets Top from GetTop(0, 0, true), and the enumerable follows each page's NextLink for the
 * next request. Schema extensions can be narrowed by a configured filter. Extension properties are
 * taken either directly from a path or, for application resources, from one further query per
 * application.
 */
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Requests;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.PowerShell.Schema
{
    internal sealed class SchemaExtensions
    {
        internal static List<SchemaExtension> LoadExtensions(GraphClient client, ObjectBuilderContext context)
        {
            // A blank configured filter is passed as null, so the request carries no system
            // filter; the callback passed last returns null for any input.
            var systemFilter = GlobalConfiguration.MsGraphSchemaExtensionFilter;

            var filter = RequestParametersHelper
                .GetFilter(string.IsNullOrWhiteSpace(systemFilter) ? null : systemFilter,
                           null, context.Schema.ODataSchema, (s) => { return null; });

            var parameters = new GetResourceRequestParameters
            {
                ResourceType = "schemaExtensions",
                Id = null,
                Parent = null,
                Count = null,
                Expand = null,
                Filter = filter,
                OrderBy = null,
                Search = null,
                Properties = null,
                Skip = null,
                Top = RequestParametersHelper.GetTop(0, 0, true)
            };

            // The first delegate fetches the first page, and the second fetches the page at the
            // previous result's NextLink.
            var resources = new GetGraphResourceEnumerable(-1L, () =>
            {
                return ResourceRequestProcessor.GetResourceAsync(client, context, parameters);
            },
            (result) => { return ResourceRequestProcessor.GetNextResourceAsync(client, context, parameters, result.NextLink); });

            var extensions = new List<SchemaExtension>();
            foreach (var resource in resources)
            {
                // Resources that are not SchemaExtension instances are dropped.
                if (resource is SchemaExtension res)
                {
                    extensions.Add(res);
                }
            }

            return extensions;
        }

        /// <summary>
        /// The path may list applications or extension properties directly; resources of any other
        /// type are ignored.
        /// </summary>
        internal static List<Resource> LoadAppExtensions(GraphClient client, ObjectBuilderContext context, string path)
        {
            var parameters = new GetResourceRequestParameters
            {
                ODataPath = path,
                Top = RequestParametersHelper.GetTop(0, 0, true)
            };

            var resources = new GetGraphResourceEnumerable(-1L, () =>
            {
                return ResourceRequestProcessor.GetResourceAsync(client, context, parameters);
            },
            (result) => { return ResourceRequestProcessor.GetNextResourceAsync(client, context, parameters, result.NextLink); });

            var extensions = new List<Resource>();

            foreach (var resource in resources.OfType<Resource>())
            {
                // An application is expanded by fetching its extensionProperties and keeping only
                // items typed as extension properties; an application with a blank id contributes
                // nothing.
                if (resource.CGraphType == "microsoft.graph.application")
                {
                    //load ext properties via OData path
                    var id = resource.CGraphProperties.GetStringValue("id");
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        var appExtensions = GetAppExtensions(client, context, id);

                        foreach (var ext in appExtensions)
                        {
                            if (ext.CGraphType == "microsoft.graph.extensionProperty")
                            {
                                extensions.Add(ext);
                            }
                        }
                    }
                }
                else if (resource.CGraphType == "microsoft.graph.extensionProperty")
                {
                    extensions.Add(resource);
                }
            }
            return extensions;
        }

        /// <summary>
        /// Builds the path from the application id and returns every Resource on all pages without
        /// filtering by type, leaving type filtering to the caller.
        /// </summary>
        private static List<Resource> GetAppExtensions(GraphClient client, ObjectBuilderContext context, string id)
        {
            var path = "/applications/" + id + "/extensionProperties";
            var parameters = new GetResourceRequestParameters
            {
                ODataPath = path,
                Top = RequestParametersHelper.GetTop(0, 0, true)
            };

            var resources = new GetGraphResourceEnumerable(-1L, () =>
            {
                return ResourceRequestProcessor.GetResourceAsync(client, context, parameters);
            },
            (result) => { return ResourceRequestProcessor.GetNextResourceAsync(client, context, parameters, result.NextLink); });

            return resources.OfType<Resource>().ToList();
        }
    }
}
