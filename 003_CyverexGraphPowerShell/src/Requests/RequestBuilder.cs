/*
 * Builds a ready-to-send GraphRequest from a cmdlet's request parameters. CreateGenericRequest
 * first makes the request shell: a batch request, an explicit OData path, or a path built from
 * resource type, id and parent. It then copies custom query options and headers, parses the path
 * against the OData schema into request.Url, and merges that URL's query parameters. CreateRequest
 * then picks an overload by the parameters' runtime type, which adds query options, a body,
 * function argument aliases, or a $ref or $value URL form. Every overload reads request.Url, so
 * the generic step must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Url;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Newtonsoft.Json;

namespace Cyverex.Graph.PowerShell.Requests
{
    internal sealed class RequestBuilder
    {
        internal static GraphRequest CreateRequest(ResourceRequestParameters parameters, ObjectBuilderContext context)
        {
            // The request's URL is parsed here, and the overloads rely on it: set and delete check
            // its navigation property, and get uses its result type for $select and $top.
            var request = CreateGenericRequest(parameters, context.Schema.ODataSchema);

            BuildRequest(request, parameters, context);

            return request;
        }

        private static void BuildRequest(GraphRequest request, ResourceRequestParameters parameters, ObjectBuilderContext context)
        {
            // Any parameter type not listed here throws InvalidOperationException, so a new
            // request kind needs its own branch and overload.
            if (parameters is GetResourceRequestParameters)
            {
                BuildRequest(request, (GetResourceRequestParameters)parameters, context);
            }
            else if (parameters is SetResourceRequestParameters)
            {
                BuildRequest(request, (SetResourceRequestParameters)parameters, context);
            }
            else if (parameters is InvokeMethodRequestParameters)
            {
                BuildRequest(request, (InvokeMethodRequestParameters)parameters, context);
            }
            else if (parameters is DeleteResourceRequestParameters)
            {
                BuildRequest(request, (DeleteResourceRequestParameters)parameters, context);
            }
            else if (parameters is BatchRequestParameters)
            {
                BuildRequest(request, (BatchRequestParameters)parameters, context);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        private static void BuildRequest(GraphRequest request, GetResourceRequestParameters parameters, ObjectBuilderContext context)
        {
            // A get request carries no body, only OData query options.
            BuildQuery(request, context.Schema.ODataSchema, parameters);
        }

        private static void BuildRequest(GraphRequest request, SetResourceRequestParameters parameters, ObjectBuilderContext context)
        {
            // A value request sends RawValue unchanged and switches the URL to the raw-value form
            // instead of serializing a JSON object.
            if (parameters.IsValueRequest)
            {
                request.SetContent(parameters.RawValue);

                request.Url.MakeValue();
            }
            else
            {
                // The payload is a JSON object
                IResultBuilder jsonBuilder = ResultBuilderFactory.GetObjectBuilder("json");
                // The "json" builder turns PropertiesToSet into the payload, using the schema
                // context and the target URL.
                object data = jsonBuilder.BuildDataToSend(context, request.Url, parameters.PropertiesToSet);
                request.SetContent(data);

                // When the URL ends at a navigation property whose last segment does not contain
                // its target, the write goes to the reference through the $ref form; NoRef keeps
                // the plain URL.
                if (!parameters.NoRef && request.Url.NavigationProperty != null && request.Url.LastSegment != null && request.Url.LastSegment.ContainsTarget == false)
                {
                    request.Url.MakeRef();
                }
            }
        }

        /// <summary>
        /// Functions take their arguments in the URL and actions take them in the body.
        /// Function segments get aliases, and everything else gets a JSON payload.
        /// </summary>
        private static void BuildRequest(GraphRequest request, InvokeMethodRequestParameters parameters, ObjectBuilderContext context)
        {
            if (parameters.IsValueRequest)
            {
                request.SetContent(parameters.RawValue);

                request.Url.MakeValue();
            }
            else
            {
                // The payload is a JSON object
                IResultBuilder jsonParametersBuilder = ResultBuilderFactory.GetObjectBuilder("jsonParameters");
                Dictionary<string, object> data = jsonParametersBuilder.BuildDataToSend(context, request.Url, parameters.Parameters);
                ODataUrlSegment lastSegment = request.Url.LastSegment;
                // Functions take their arguments as aliases. With arguments a=5 and b="x", the
                // segment gets a=@p1 and b=@p2, and the query gets @p1=5 and @p2="x".
                if (lastSegment != null && lastSegment.OperationType == ODataOperationType.Function)
                {
                    int modifier = 1;
                    foreach (var argument in data)
                    {
                        // Alias numbers start at 1 and follow the dictionary's enumeration order,
                        // so each argument gets its own alias.
                        string key = $"@p{modifier}";
                        lastSegment.Keys.Add(new ODataUrlKeyValuePair()
                        {
                            Key = argument.Key,
                            Value = new ODataPrimitiveLiteral(key)
                        });
                        // Values are JSON-serialized, so strings keep their quotes in the query
                        // string; a null argument becomes the literal null.
                        request.Query[key] = argument.Value == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(argument.Value);
                        modifier++;
                    }
                }
                else
                {
                    // Actions, and any call whose last segment is missing or not a function, send
                    // the argument dictionary as the JSON body.
                    request.SetContent(data);
                }
            }
        }

        private static void BuildRequest(GraphRequest request, DeleteResourceRequestParameters parameters,
            ObjectBuilderContext context)
        {
            // This follows the same rule as set: deleting a navigation property that does not
            // contain its target removes the reference through $ref and leaves the target entity
            // in place, unless NoRef is given.
            if (!parameters.NoRef && request.Url.NavigationProperty != null && request.Url.LastSegment != null && request.Url.LastSegment.ContainsTarget == false)
            {
                request.Url.MakeRef();
            }
        }

        /// <summary>
        /// The cast holds because CreateGenericRequest creates a GraphBatchRequest whenever the
        /// parameters are BatchRequestParameters; the inner requests are already built and only get
        /// metadata added.
        /// </summary>
        private static void BuildRequest(GraphRequest request, BatchRequestParameters parameters,
            ObjectBuilderContext context)
        {
            ((GraphBatchRequest)request).InnerRequests.AddRange(parameters.InnerRequests.Select(o => CreateBatchInnerRequest(parameters, o)));
        }

        private static GraphRequest CreateGenericRequest(ResourceRequestParameters parameters, ODataSchema schema)
        {
            // A caller-supplied id is kept; otherwise a new GUID is used, lowercased.
            string requestId = parameters.RequestId ?? Guid.NewGuid().ToString().ToLower();
            bool batch = parameters is BatchRequestParameters;
            // This is non-null only for method invocations, and it passes the method name into the
            // path-building constructor.
            string querystringParam = (parameters as InvokeMethodRequestParameters)?.Method;

            GraphRequest request = null;
            // Precedence is batch first, then a non-blank ODataPath, then the resource pieces.
            // With ODataPath set, ResourceType, Id, Parent and the $value suffix are not used
            // here.
            if (batch)
            {
                request = new GraphBatchRequest(requestId);
            }
            else if (!string.IsNullOrWhiteSpace(parameters.ODataPath))
            {
                request = new GraphRequest(requestId, parameters.ODataPath);
            }
            else
            {
                var relative = parameters.IsValueRequest ? "$value" : null;
                request = new GraphRequest(requestId, parameters.ResourceType, parameters.Id, parameters.Parent, querystringParam, relative);
            }

            // Custom query options: Parameters.QueryOptions
            if (parameters.QueryOptions != null)
            {
                // Custom query options go in before the URL's own parameters, so they win when the
                // same key appears in both.
                foreach (var queryOption in parameters.QueryOptions)
                {
                    ((ICollection<KeyValuePair<string, string>>)request.Query).Add(new KeyValuePair<string, string>(queryOption.Name, queryOption.Value));
                }
            }

            // Custom headers: Parameters.HeaderOptions
            if (parameters.HeaderOptions != null)
            {
                foreach (var headerOption in parameters.HeaderOptions)
                {
                    ((ICollection<KeyValuePair<string, string>>)request.Headers).Add(new KeyValuePair<string, string>(headerOption.Name, headerOption.Value));
                }
            }

            // Final URL parsed from the request path
            bool streamRequested;
            // Parsing resolves the path against the schema; when the path asks for a stream, the
            // response is flagged as a stream.
            request.Url = ODataUrl.Parse(request.Path, schema, out streamRequested);

            if (streamRequested)
            {
                request.HasStreamResponse = true;
            }

            // Final Query params
            if (request.Url.QueryParams != null)
            {
                foreach (var queryParam in request.Url.QueryParams.AllKeys)
                {
                    // URL parameters fill only keys that are still missing. For example, a custom
                    // $top=5 with a path ending in ?$top=10 keeps 5.
                    if (!request.Query.ContainsKey(queryParam))
                    {
                        request.Query[queryParam] = request.Url.QueryParams.Get(queryParam);
                    }
                }
            }

            return request;
        }

        private static GraphRequest CreateBatchInnerRequest(BatchRequestParameters parameters, BatchRequestParameters.BatchRequestData innerRequestData)
        {
            // The built inner request object is reused and its ExtraData changed in place. A
            // non-empty batch-level DependsOn list is copied onto it, and its HTTP method is
            // always set from RequestContext based on the inner request type, URL and parameters.
            var innerRequest = innerRequestData.Request;

            // Copy DependsOn on inner requests 
            if (parameters.DependsOn?.Any() == true)
            {
                ((IDictionary<string, object>)innerRequest.ExtraData)["dependsOn"] = parameters.DependsOn;
            }

            // Force HTTP Method
            ((IDictionary<string, object>)innerRequest.ExtraData)["httpMethod"] = RequestContext.GetHttpMethod(innerRequestData.Type, innerRequest.Url, innerRequestData.Parameters);

            return innerRequest;
        }

        private static GraphRequest BuildQuery(GraphRequest request, ODataSchema schema, GetResourceRequestParameters parameters)
        {
            // Only Count=true sends $count=true; false and null send nothing.
            if (parameters.Count != null)
            {
                if (parameters.Count.Value)
                {
                    request.Query.Add("$count", true.ToString().ToLower());
                }
            }

            // Any non-null Expand array adds $expand, joined by commas; {"a","b"} becomes "a,b".
            if (parameters.Expand != null && parameters.Expand.Length >= 0)
            {
                request.Query.Add("$expand", string.Join(",", parameters.Expand));
            }

            if (!string.IsNullOrEmpty(parameters.Filter))
            {
                request.Query.Add("$filter", parameters.Filter);
            }

            if (!string.IsNullOrEmpty(parameters.OrderBy))
            {
                request.Query.Add("$orderBy", parameters.OrderBy);
            }

            if (!string.IsNullOrEmpty(parameters.Search))
            {
                request.Query.Add("$search", parameters.Search);
            }

            if (parameters.Properties != null && parameters.Properties.Length >= 0)
            {
                // Unless NoDefaultProperties is set, the globally configured default properties
                // are appended to the requested ones before filtering.
                var defaultProperties = parameters.NoDefaultProperties ? Enumerable.Empty<string>().ToArray() : GlobalConfiguration.GetDefaultRequestedProperties();
                var finalProperties = FilterProperties(parameters.Properties.Concat(defaultProperties), schema, request.Url).ToArray();
                // $select is sent only when filtering leaves at least one property, so a request
                // whose names are all unknown asks for the full entity.
                if (finalProperties != null && finalProperties.Length > 0)
                {
                    request.Query.Add("$select", string.Join(",", finalProperties));
                }
            }

            if (parameters.Skip != null)
            {
                // Skip and Top are nullable, and ToString gives their plain numbers.
                request.Query.Add("$skip", parameters.Skip.ToString());
            }

            if (!string.IsNullOrEmpty(parameters.SkipToken))
            {
                request.Query.Add("$skipToken", parameters.SkipToken);
            }

            if (parameters.Top != null)
            {
                var apiResultType = request.Url?.ODataResultType;
                // $top is sent only when the result type declares the Top capability, so other types
                // ignore Top.
                if (apiResultType != null && apiResultType.CapabilityFlags.HasFlag(CapabilityFlags.Top))
                {
                    request.Query.Add("$top", parameters.Top.ToString());
                }
            }

            return request;
        }

        private static IEnumerable<string> FilterProperties(IEnumerable<string> properties, ODataSchema schema, ODataUrl url)
        {
            // When the URL has no known result type, properties pass through unfiltered and
            // duplicates are kept.
            var apiResultType = url?.ODataResultType;
            if (apiResultType == null)
            {
                return properties;
            }

            var resultTypeEntity = apiResultType as ODataEntityTypeDescriptor;
            var open = resultTypeEntity?.IsOpen ?? false;
            var finalProperties = new HashSet<string>();
            foreach (var property in properties)
            {
                if (property == "*")
                {
                    // A "*" anywhere in the list replaces all other properties, since it already
                    // selects everything.
                    return new[] { "*" };
                }

                // A name is kept if the schema finds it on the result type or the type is an open
                // entity. The set drops repeats, so ["displayName","foo","displayName"] on a
                // closed type that has only displayName gives $select=displayName.
                if (schema.FindPropertyByType(apiResultType.FullName, property, false) != null || open)
                {
                    if (!finalProperties.Contains(property))
                    {
                        finalProperties.Add(property);
                    }
                }
            }

            return finalProperties;
        }
    }
}
