/*
 * Declares the factory that builds the request objects: reads, searches, counts, creates,
 * modifies, links, unlinks, deletions, actions, batches and streams. Most operations come in two
 * overloads. One takes a string path with optional attributes, options, ExecutionFlow and
 * RequestContext. The other takes parsed OData input, either ODataQueryOptions or ODataPath, with
 * a required RequestContext. CreateBatchRequest accepts only Request objects that are already
 * built, so nested requests are made here first and then wrapped.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IRequestFactory
    {
        /// <summary>
        /// In the string overloads, leaving out the arguments gives null attributes and options,
        /// ExecutionFlow.Default and a null requestContext. The OData overloads have none of these
        /// defaults.
        /// </summary>
        GetObjectRequest CreateGetObjectRequest(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        GetObjectRequest CreateGetObjectRequest(ODataQueryOptions odataOptions, RequestContext requestContext);
        SearchRequest CreateSearchRequest(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        SearchRequest CreateSearchRequest(ODataQueryOptions odataOptions, RequestContext requestContext);
        /// <summary>
        /// noResponse defaults to false. The ODataPath overload has no such flag, so only the
        /// string form can build a create request that asks for no response.
        /// </summary>
        CreateRequest CreateCreationRequest(string path, GraphObject values, bool noResponse = false, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        CreateRequest CreateCreationRequest(ODataPath path, GraphObject values, RequestContext requestContext);
        UpdateEntityRequest CreateModifyRequest(string path, GraphObject values, bool patch = false, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        /// <summary>
        /// This separate method takes the place of a noResponse flag for modify requests. patch
        /// defaults to false here but must be passed in the ODataPath overload.
        /// </summary>
        UpdateEntityRequest CreateModifyRequestNoResponse(string path, GraphObject entity, bool patch = false, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        UpdateEntityRequest CreateModifyRequest(ODataPath path, GraphObject entity, bool patch, RequestContext requestContext);
        ModifyRequest CreateLinkRequest(string leftPath, string rightPath, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        ModifyRequest CreateLinkRequest(ODataPath leftPath, ODataPath rightPath, RequestContext requestContext);
        /// <summary>
        /// Unlike CreateLinkRequest, this string overload lets rightPath default to null, so an
        /// unlink can be requested with the left path alone.
        /// </summary>
        ModifyRequest CreateUnlinkRequest(string leftPath, string rightPath = null, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        ModifyRequest CreateUnlinkRequest(ODataPath leftPath, ODataPath rightPath, RequestContext requestContext);
        DeleteRequest CreateDeletionRequest(string path, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        DeleteRequest CreateDeletionRequest(ODataPath path, RequestContext requestContext);
        ActionRequest CreateActionRequest(string path, IDictionary<string, object> parameters, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        /// <summary>
        /// This OData overload also takes ODataQueryOptions, which the string action overload has
        /// no counterpart for.
        /// </summary>
        ActionRequest CreateActionRequest(ODataPath path, IDictionary<string, object> parameters, ODataQueryOptions odataOptions, RequestContext requestContext);
        BatchRequest CreateBatchRequest(IEnumerable<Request> nestedRequests, bool noResponse, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        CountRequest CreateCountRequest(string path, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        CountRequest CreateCountRequest(ODataQueryOptions odataOptions, RequestContext requestContext);
        GetEntityStreamRequest CreateStreamRequest(string path, bool readOnly, ExecutionFlow flow = ExecutionFlow.Default, RequestContext requestContext = null);
        GetEntityStreamRequest CreateStreamRequest(ODataQueryOptions odataOptions, RequestContext requestContext);
        IRequestPath CreatePath(string path, RequestContext context);
    }
}
