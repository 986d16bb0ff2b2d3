/*
 * Holds the HTTP verb, request kind, client and object builder context for one call; a factory
 * method exists for each RequestType. Create dispatches on the type and casts the parameters to
 * the matching class, so Set and New need SetResourceRequestParameters and Call needs
 * InvokeMethodRequestParameters. GetHttpMethod maps each type to a verb and is also used by
 * RequestBuilder for batch inner requests. Only Set and Call inspect the URL.
 */
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Url;
using Cyverex.Graph.PowerShell.Model.Batch;
using Cyverex.Graph.PowerShell.ObjectBuilders;

namespace Cyverex.Graph.PowerShell.Requests
{
    internal class RequestContext
    {
        /// <summary>
        /// The HTTP verb, fixed by GetHttpMethod when the context is created.
        /// </summary>
        public string Method;
        public RequestType Type;
        public GraphClient Client;
        public ObjectBuilderContext ObjectBuilderContext;
        /// <summary>
        /// Set only by CreateNext; null for every other type.
        /// </summary>
        public string NextLink;
        /// <summary>
        /// Set only by CreateSet, CreateCall and CreateNew, from the caller's Async flag; false
        /// otherwise.
        /// </summary>
        public bool Async;

        /// <summary>
        /// RequestType.Batch has no branch here and throws NotSupportedException; batches are
        /// created with CreateBatch instead.
        /// </summary>
        internal static RequestContext Create(RequestType type, GraphClient client, ObjectBuilderContext context, ResourceRequestParameters parameters, GraphRequest request, string nextLink)
        {
            switch (type)
            {
                case RequestType.Get:
                    return CreateGet(client, context);
                case RequestType.Next:
                    return CreateNext(client, context, nextLink);
                case RequestType.Set:
                    return CreateSet(client, context, (SetResourceRequestParameters)parameters, request);
                case RequestType.Delete:
                    return CreateDelete(client, context);
                case RequestType.New:
                    // New takes its Async flag from SetResourceRequestParameters, so the
                    // parameters must be of that class.
                    return CreateNew(client, context, ((SetResourceRequestParameters)parameters).Async, request);
                case RequestType.Call:
                    return CreateCall(client, context, (InvokeMethodRequestParameters)parameters, request);
                default:
                    throw new System.NotSupportedException();
            }
        }

        internal static RequestContext CreateGet(GraphClient client, ObjectBuilderContext context)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Get, null, null),
                Type = RequestType.Get,
                Client = client,
                ObjectBuilderContext = context
            };
        }

        internal static RequestContext CreateNext(GraphClient client, ObjectBuilderContext context, string nextLink)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Next, null, null),
                Type = RequestType.Next,
                Client = client,
                ObjectBuilderContext = context,
                NextLink = nextLink
            };
        }

        internal static RequestContext CreateSet(GraphClient client, ObjectBuilderContext context, SetResourceRequestParameters parameters, GraphRequest request)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Set, request.Url, parameters),
                Type = RequestType.Set,
                Client = client,
                ObjectBuilderContext = context,
                Async = parameters.Async
            };
        }

        internal static RequestContext CreateCall(GraphClient client, ObjectBuilderContext context, InvokeMethodRequestParameters parameters, GraphRequest request)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Call, request.Url, parameters),
                Type = RequestType.Call,
                Client = client,
                ObjectBuilderContext = context,
                Async = parameters.Async
            };
        }

        internal static RequestContext CreateDelete(GraphClient client, ObjectBuilderContext context)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Delete, null, null),
                Type = RequestType.Delete,
                Client = client,
                ObjectBuilderContext = context
            };
        }

        internal static RequestContext CreateNew(GraphClient client, ObjectBuilderContext context, bool async, GraphRequest request)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.New, null, null),
                Type = RequestType.New,
                Client = client,
                ObjectBuilderContext = context,
                Async = async
            };
        }

        internal static RequestContext CreateBatch(GraphClient client, ObjectBuilderContext context)
        {
            return new RequestContext
            {
                Method = GetHttpMethod(RequestType.Batch, null, null),
                Type = RequestType.Batch,
                Client = client,
                ObjectBuilderContext = context
            };
        }

        /// <summary>
        /// Get, Next, Delete, New and Batch ignore url and parameters, which is why null is passed
        /// for them. Set and Call dereference url, so they need a parsed, non-null URL.
        /// </summary>
        internal static string GetHttpMethod(RequestType type, ODataUrl url, ResourceRequestParameters parameters)
        {
            switch (type)
            {
                case RequestType.Get:
                    return "GET";
                case RequestType.Next:
                    return "GET";
                case RequestType.Set:
                    // Applies only to a URL that ends on a navigation property and has a known
                    // result type.
                    if (url.ODataResultType != null && url.NavigationProperty != null && url.LastSegment != null)
                    {
                        // With no key in the last segment, a single-valued target is replaced with
                        // PUT and a collection is added to with POST. A keyed segment or a plain
                        // entity path falls through to PATCH.
                        if (url.LastSegment.Keys.Count == 0)
                        {
                            if (!url.ResultType.IsCollection)
                            {
                                return "PUT";
                            }

                            return "POST";
                        }
                    }

                    return "PATCH";
                case RequestType.Delete:
                    return "DELETE";
                case RequestType.New:
                    return "POST";
                case RequestType.Batch:
                    return "POST";
                // The check reads url.OperationType directly, so a null url throws here.
                case RequestType.Call:
                    // Function segments are called with GET and arguments in the URL.
                    // Everything else is POSTed.
                    if (url.OperationType == ODataOperationType.Function)
                    {
                        return "GET";
                    }

                    return "POST";
                default:
                    throw new System.NotSupportedException();
            }
        }
    }
}
