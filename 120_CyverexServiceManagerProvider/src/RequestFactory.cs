/*
 * Builds typed provider requests (get, search, create, update, link, unlink, delete, action,
 * batch, count and stream) from either string paths or OData-parsed paths and query options. Each
 * request-building method first makes sure a RequestContext exists, asks the query factory to
 * parse the path or options, and runs the resulting path through every registered path transformer
 * in order. It then picks a concrete request class from the path's target type and stamps the
 * context and execution flow onto it through InitRequest. String overloads take the flow from the
 * caller, while OData overloads derive it from the context's source flags.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Globalization;

namespace Cyverex.ServiceManager.Provider;

/// <summary>
/// Holds no per-request state; every call works only on its arguments and the dependencies injected
/// at construction.
/// </summary>
public class RequestFactory : IRequestFactory
{
    private readonly ILog logger;

    private readonly ISchema schema;
    private readonly IQueryFactory queryFactory;
    /// <summary>
    /// Snapshot of the transformer instances taken once in the constructor; it may be null, which
    /// TransformPath treats the same as an empty set.
    /// </summary>
    private readonly IPathTransformer[] transformers;
    private readonly IExecutionContextService contextService;

    public RequestFactory(ISchema schema, IQueryFactory queryFactory, IFactory<IPathTransformer> transformers, IExecutionContextService contextService, ILog logger)
    {
        this.queryFactory = queryFactory;
        this.contextService = contextService;
        // GetInstances is materialized here, so the set and order of transformers are fixed for
        // the lifetime of this factory.
        this.transformers = transformers.GetInstances()?.ToArray();
        this.logger = logger;
        this.schema = schema;
    }

    /// <inheritdoc/>
    public GetObjectRequest CreateGetObjectRequest(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        // A missing context is replaced by a service context built from the current execution
        // context, so the transformers and InitRequest receive the same context object.
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(path, attributes, options, requestContext);
        // Entity paths become GetEntityRequest, navigation paths GetNavigationRequest and
        // singleton paths GetSingletonRequest; any other target type throws
        // NotImplementedException.
        if (queryOptions.Path.TargetType == TargetType.Entity)
        {
            return InitRequest(new GetEntityRequest(queryOptions), requestContext, flow);
        }
        else if (queryOptions.Path.TargetType == TargetType.Navigation)
        {
            return InitRequest(new GetNavigationRequest(queryOptions), requestContext, flow);
        }
        else if (queryOptions.Path.TargetType == TargetType.Singleton)
        {
            return InitRequest(new GetSingletonRequest(queryOptions), requestContext, flow);
        }
        throw new NotImplementedException();
    }

    /// <summary>
    /// odataOptions must not be null here: CreateOptions returns null for it, and reading Path
    /// would then fail. No flow parameter is taken; the two-argument InitRequest derives it.
    /// </summary>
    public GetObjectRequest CreateGetObjectRequest(ODataQueryOptions odataOptions, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(odataOptions, requestContext);
        if (queryOptions.Path.TargetType == TargetType.Entity)
        {
            return InitRequest(new GetEntityRequest(queryOptions), requestContext);
        }
        else if (queryOptions.Path.TargetType == TargetType.Navigation)
        {
            return InitRequest(new GetNavigationRequest(queryOptions), requestContext);
        }
        else if (queryOptions.Path.TargetType == TargetType.Singleton)
        {
            return InitRequest(new GetSingletonRequest(queryOptions), requestContext);
        }
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public SearchRequest CreateSearchRequest(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(path, attributes, options, requestContext);
        // Only Entity and Navigation targets are searchable; a singleton path throws.
        if (queryOptions.Path.TargetType == TargetType.Entity)
        {
            return InitRequest(new SearchRequest(queryOptions), requestContext, flow);
        }
        else if (queryOptions.Path.TargetType == TargetType.Navigation)
        {
            return InitRequest(new SearchNavigationRequest(queryOptions), requestContext, flow);
        }
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public SearchRequest CreateSearchRequest(ODataQueryOptions odataOptions, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(odataOptions, requestContext);
        if (queryOptions.Path.TargetType == TargetType.Entity)
        {
            return InitRequest(new SearchRequest(queryOptions), requestContext);
        }
        else if (queryOptions.Path.TargetType == TargetType.Navigation)
        {
            return InitRequest(new SearchNavigationRequest(queryOptions), requestContext);
        }
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public CreateRequest CreateCreationRequest(string path, GraphObject values, bool noResponse = false, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // The path is parsed and transformed without query options, and its target type is not
        // checked.
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new CreateRequest(queryPath, values, noResponse), requestContext, flow);
    }

    public CreateRequest CreateCreationRequest(ODataPath path, GraphObject values, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new CreateRequest(queryPath, values, false), requestContext);
    }

    /// <inheritdoc/>
    public UpdateEntityRequest CreateModifyRequest(string path, GraphObject entity, bool patch = false, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new UpdateEntityRequest(queryPath, entity, patch), requestContext, flow);
    }

    /// <inheritdoc/>
    public UpdateEntityRequest CreateModifyRequestNoResponse(string path, GraphObject entity, bool patch = false, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        // NoResponse is set through the initializer, because UpdateEntityRequest's constructor
        // takes only path, entity and patch.
        return InitRequest(new UpdateEntityRequest(queryPath, entity, patch) { NoResponse = true }, requestContext, flow);
    }

    public UpdateEntityRequest CreateModifyRequest(ODataPath path, GraphObject entity, bool patch, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new UpdateEntityRequest(queryPath, entity, patch), requestContext);
    }

    /// <inheritdoc/>
    public ModifyRequest CreateLinkRequest(string leftPath, string rightPath, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // The left side must address the reference itself, so a "$ref" segment is appended through
        // GraphPath.Build unless the path already ends with it; the check is case-sensitive.
        if (!leftPath.EndsWith("$ref"))
        {
            leftPath = GraphPath.Build(leftPath, "$ref");
        }
        var lpath = CreatePath(leftPath, requestContext);
        var rpath = CreatePath(rightPath, requestContext);
        return InitRequest(new ModifyLinkRequest(lpath, rpath), requestContext, flow);
    }

    /// <summary>
    /// Unlike the string overload, no "$ref" segment is appended, so the caller's ODataPath must
    /// already address the reference.
    /// </summary>
    public ModifyRequest CreateLinkRequest(ODataPath leftPath, ODataPath rightPath, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var lpath = CreatePath(leftPath, requestContext);
        var rpath = CreatePath(rightPath, requestContext);
        return InitRequest(new ModifyLinkRequest(lpath, rpath), requestContext);
    }

    /// <inheritdoc/>
    public ModifyRequest CreateUnlinkRequest(string leftPath, string rightPath = null, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        if (!leftPath.EndsWith("$ref"))
        {
            leftPath = GraphPath.Build(leftPath, "$ref");
        }
        var lpath = CreatePath(leftPath, requestContext);
        // Without a right path the request removes the reference named by the left path alone,
        // using the one-argument DeleteLinkRequest.
        if (rightPath != null)
        {
            var rpath = CreatePath(rightPath, requestContext);
            return InitRequest(new DeleteLinkRequest(lpath, rpath), requestContext, flow);
        }
        return InitRequest(new DeleteLinkRequest(lpath), requestContext, flow);
    }

    public ModifyRequest CreateUnlinkRequest(ODataPath leftPath, ODataPath rightPath, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var lpath = CreatePath(leftPath, requestContext);
        // A null rightPath selects the single-path DeleteLinkRequest, as in the string overload.
        var request = rightPath is null
            ? new DeleteLinkRequest(lpath)
            : new DeleteLinkRequest(lpath, CreatePath(rightPath, requestContext));
        return InitRequest(request, requestContext);
    }

    /// <inheritdoc/>
    public DeleteRequest CreateDeletionRequest(string path, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        // Deletion is only built for Entity and Navigation targets; the ODataPath overload below
        // performs no such check.
        if (queryPath.TargetType != TargetType.Entity && queryPath.TargetType != TargetType.Navigation)
            throw new NotImplementedException();

        return InitRequest(new DeleteRequest(queryPath), requestContext, flow);
    }

    public DeleteRequest CreateDeletionRequest(ODataPath path, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new DeleteRequest(queryPath), requestContext);
    }

    /// <inheritdoc/>
    public ActionRequest CreateActionRequest(string path, IDictionary<string, object> parameters, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryPath = CreatePath(path, requestContext);
        // When the target is an action whose last segment is dynamic, parameters are non-empty,
        // and the schema reports a function among the operations with that identifier, the
        // parameters are written into the path as function-call syntax.
        if (queryPath.TargetType == TargetType.Action)
        {
            var segment = queryPath.LastSegment as DynamicPathSegment;
            if (segment is not null && parameters is not null && parameters.Any())
            {
                var operations = schema.FindOperations(segment.Identifier);
                if (operations?.Any(a => a.IsFunction) == true)
                {
                    var op = string.Join(",", parameters.Select(prm =>
                    {
                        // Dates use the round-trip "o" format and everything else invariant
                        // culture, so the literal does not depend on the server's culture; a null
                        // value becomes the bare word null.
                        var v = prm.Value switch
                        {
                            null => "null",
                            DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
                            DateTimeOffset dto => dto.ToString("o", CultureInfo.InvariantCulture),
                            _ => Convert.ToString(prm.Value, CultureInfo.InvariantCulture)
                        };
                        // Convert.ToString yields "True" or "False"; lowercasing gives the
                        // true/false literals.
                        if (prm.Value is bool)
                            v = v.ToLower();
                        // Strings are quoted and inner quotes doubled: {name: "O'Neil", top: 5,
                        // flag: true} becomes "name='O''Neil',top=5,flag=true", in the
                        // dictionary's enumeration order.
                        if (prm.Value != null && prm.Value is string)
                            v = "'" + EscapeQuotes(v) + "'";
                        return $"{prm.Key}={v}";
                    }));
                    // The argument list is appended to the caller's original path string, and the
                    // whole path is parsed and transformed again.
                    path = path + "(" + op + ")";
                    queryPath = CreatePath(path, requestContext);
                }
            }
        }

        // The string overload has no query options, and parameters are passed even when they were
        // also written into the path.
        return InitRequest(new ActionRequest(parameters, queryPath, null), requestContext, flow);
    }

    public ActionRequest CreateActionRequest(ODataPath path, IDictionary<string, object> parameters, ODataQueryOptions odataOptions, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // A null odataOptions is allowed here and yields null options, unlike the get, search,
        // count and stream overloads, which read Path from the result.
        var queryOptions = CreateOptions(odataOptions, requestContext);
        var queryPath = CreatePath(path, requestContext);
        return InitRequest(new ActionRequest(parameters, queryPath, queryOptions), requestContext);
    }

    /// <inheritdoc/>
    public BatchRequest CreateBatchRequest(IEnumerable<Request> nestedRequests, bool noResponse, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // The batch target is the literal "$batch" path, resolved through the same query factory
        // and transformers as any other path.
        var path = CreatePath("$batch", requestContext);
        var request = InitRequest(new BatchRequest(path, noResponse), requestContext, flow);
        // Nested requests are attached after the batch's own context and flow are set.
        request.AddNestedRequests(nestedRequests);
        return request;
    }

    /// <inheritdoc/>
    public CountRequest CreateCountRequest(string path, IEnumerable<QueryOption> options = null, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // A "$count" segment is appended unless present; attributes are passed as null because
        // counting selects no properties.
        if (!path.EndsWith("$count"))
        {
            path = GraphPath.Build(path, "$count");
        }
        var queryOptions = CreateOptions(path, null, options, requestContext);
        if (queryOptions.Path.TargetType == TargetType.Entity)
        {
            return InitRequest(new CountRequest(queryOptions), requestContext, flow);
        }
        else if (queryOptions.Path.TargetType == TargetType.Navigation)
        {
            return InitRequest(new CountNavigationRequest(queryOptions), requestContext, flow);
        }
        throw new NotImplementedException();
    }

    public CountRequest CreateCountRequest(ODataQueryOptions odataOptions, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(odataOptions, requestContext);
        // Every non-Entity target becomes a CountNavigationRequest, whereas the string overload
        // throws for anything other than Entity or Navigation.
        CountRequest request = queryOptions.Path.TargetType == TargetType.Entity
            ? new CountRequest(queryOptions)
            : new CountNavigationRequest(queryOptions);
        return InitRequest(request, requestContext);
    }

    /// <inheritdoc/>
    public GetEntityStreamRequest CreateStreamRequest(string path, bool readOnly, ExecutionFlow flow = ExecutionFlow.Regular, RequestContext requestContext = null)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        // A "$value" segment is appended unless present, so the path addresses the entity's raw
        // stream content.
        if (!path.EndsWith("$value"))
        {
            path = GraphPath.Build(path, "$value");
        }
        var queryOptions = CreateOptions(path, null, null, requestContext);
        return InitRequest(new GetEntityStreamRequest(queryOptions, readOnly), requestContext, flow);
    }

    /// <inheritdoc/>
    public GetEntityStreamRequest CreateStreamRequest(ODataQueryOptions odataOptions, RequestContext requestContext)
    {
        requestContext ??= contextService.Get().CreateServiceContext();
        var queryOptions = CreateOptions(odataOptions, requestContext);
        // OData stream requests are always read-only.
        return InitRequest(new GetEntityStreamRequest(queryOptions, readOnly: true), requestContext);
    }

    /// <summary>
    /// Public callers have already replaced a null context, so the fallback here only matters for
    /// direct use; the flow is taken as given.
    /// </summary>
    private T InitRequest<T>(T request, RequestContext requestContext, ExecutionFlow flow) where T : Request
    {
        request.Context = requestContext ?? contextService.Get().CreateServiceContext();
        request.Flow = flow;
        return request;
    }

    private T InitRequest<T>(T request, RequestContext context) where T : Request
    {
        request.Context = context ?? contextService.Get().CreateServiceContext();
        // The flow is read from the context argument, not from request.Context, so the argument
        // must be non-null. A source carrying the SyncResync flag gives ResyncProbe; any other
        // source gives Regular.
        request.Flow = context.Source.HasFlag(RequestSource.SyncResync) ? ExecutionFlow.ResyncProbe : ExecutionFlow.Regular;
        return request;
    }

    private IRequestPath CreatePath(ODataPath path, RequestContext context)
    {
        // A null ODataPath gives a null request path, which lets optional right-hand paths pass
        // straight through.
        if (path is null)
        {
            return null;
        }
        var result = queryFactory.CreatePath(path);
        return TransformPath(result, context);
    }

    /// <summary>
    /// Public so other code can resolve a path exactly as the request builders do. A null or empty
    /// string returns null without calling the query factory.
    /// </summary>
    public IRequestPath CreatePath(string path, RequestContext context)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        var result = queryFactory.CreatePath(path);
        return TransformPath(result, context);
    }

    private IQueryOptions CreateOptions(ODataQueryOptions odataOptions, RequestContext context)
    {
        // A null odataOptions returns null rather than an options object with a null path.
        if (odataOptions is null)
            return null;

        var options = queryFactory.CreateOptions(odataOptions);
        options.Path = TransformPath(options.Path, context);
        return options;
    }

    /// <summary>
    /// There is no null guard on path; the query factory receives it as given, and the parsed path
    /// is then transformed.
    /// </summary>
    private IQueryOptions CreateOptions(string path, IEnumerable<string> attributes, IEnumerable<QueryOption> options, RequestContext context)
    {
        var result = queryFactory.CreateOptions(path, attributes, options);
        result.Path = TransformPath(result.Path, context);
        return result;
    }

    /// <summary>
    /// Transformers are chained: each receives the previous one's output. With transformers A then
    /// B, the result is B(A(path)), so their order affects the final path.
    /// </summary>
    private IRequestPath TransformPath(IRequestPath path, RequestContext context)
    {
        // A null path is returned as is and never reaches the transformers.
        if (path is null)
        {
            return null;
        }
        var result = path;
        if (transformers?.Any() == true)
        {
            foreach (var transformer in transformers)
            {
                result = transformer.Transform(result, context);
            }
        }
        return result;
    }

    /// <summary>
    /// Doubles every single quote so a value can sit inside a quoted literal: O'Neil becomes
    /// O''Neil.
    /// </summary>
    internal static string EscapeQuotes(string value)
    {
        return value.Replace("'", "''");
    }
}
