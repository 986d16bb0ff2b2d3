/*
 * Turns OData operations from the web layer into typed requests, runs them through a dispatcher
 * and converts the responses back into EDM objects. Every operation first creates a per-client
 * performance counter. It then builds a request context, which is passed to the authorization
 * policy before the request factory builds the request. Execution goes through ExecuteRequestAsync
 * or ExecuteAsync, which log and route by request type, and the result is converted afterwards.
 * Searches get a default page size when the client sends no paging, and they return a single page
 * with a next link. The singleton, navigation and navigation-query methods delegate to GetAsync or
 * QueryAsync.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Ensure.That;
using log4net;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Provider;

/// <summary>
/// Stateless per call: fields are set once in the constructor, and each method builds its own
/// counter, context and request.
/// </summary>
public class RequestProxy : IRequestProxy
{
    private readonly IAuthorizationPolicy authorizationPolicy;
    private readonly IApiEntityConverter entityConverter;
    private readonly IExecutionContextService contextService;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly ILog logger;
    private readonly IPerfCounterService perfCounterService;
    private readonly IRequestDispatcher requestDispatcher;
    private readonly IRequestFactory requestFactory;
    /// <summary>
    /// Only DefaultPageSize is read from these settings, in SetSearchDefaults.
    /// </summary>
    private readonly ODataSettings settings;

    public RequestProxy(
        IRequestFactory requestFactory,
        IApiEntityConverter entityConverter,
        IRequestDispatcher requestDispatcher,
        IHttpContextAccessor contextAccessor,
        IOptions<ODataSettings> odataOptions,
        IExecutionContextService contextService,
        IAuthorizationPolicy authorizationPolicy,
        IPerfCounterService perfCounterService,
        ILog logger
    )
    {
        this.entityConverter = entityConverter;
        this.requestDispatcher = requestDispatcher;
        httpContextAccessor = contextAccessor;
        this.contextService = contextService;
        this.requestFactory = requestFactory;
        this.logger = logger;
        // Falls back to a default ODataSettings when the options object or its Value is null, so
        // settings is never null afterwards.
        settings = odataOptions?.Value ?? new ODataSettings();
        this.authorizationPolicy = authorizationPolicy;
        this.perfCounterService = perfCounterService;
    }

    public async Task<EdmEntityObject> GetAsync(ODataQueryOptions odataOptions)
    {
        // The counter is disposed at method exit by the using declaration; its TimeElapsed is read
        // in the completion log.
        using var counter = CreateCounter(odataOptions.Context.Path, requestType.@get);
        var request = requestFactory.CreateGetObjectRequest(odataOptions,
            await CreateContextAsync(odataOptions.Context.Path));
        {
            // Passing 1 records one processed item, but only after the request finishes without
            // throwing.
            await ExecuteRequestAsync(request, counter, 1);
            // Assumes a get request yields an EntityRequestResponse; any other response type fails
            // the cast with InvalidCastException.
            return entityConverter.Convert(((EntityRequestResponse)request.GetResponse()).Item, request.EntityType);
        }
    }

    public async Task<object> GetPropertyAsync(ODataPath path, string property)
    {
        using var counter = CreateCounter(path, requestType.@get);
        var request = requestFactory.CreateGetObjectRequest(path.ToString(), new[] { property }, null, 0,
            await CreateContextAsync(path));
        {
            await ExecuteRequestAsync(request, counter, 1);
            var graphObject = ((EntityRequestResponse)request.GetResponse()).Item;

            // Resolves the property in three steps. A raw MediaStream is returned unconverted.
            // Otherwise the whole object is converted to EDM and the property is read from there.
            // If it is still not found, the raw value is returned.
            var edmEntity = graphObject.Get(property);

            if (edmEntity is MediaStream stream)
                return stream;

            if (entityConverter.Convert(graphObject, request.EntityType).TryGetPropValue(property, out edmEntity))
                return edmEntity;

            return graphObject.Get(property);
        }
    }

    /// <summary>
    /// A singleton is fetched exactly like a single entity.
    /// </summary>
    public Task<EdmEntityObject> GetSingletonAsync(ODataQueryOptions odataOptions)
    {
        return GetAsync(odataOptions);
    }

    /// <summary>
    /// A single-valued navigation is fetched exactly like a single entity.
    /// </summary>
    public Task<EdmEntityObject> GetNavigationAsync(ODataQueryOptions odataOptions)
    {
        return GetAsync(odataOptions);
    }

    /// <summary>
    /// A collection navigation is queried exactly like an entity set.
    /// </summary>
    public Task<EdmEntityObjectCollectionProxy> QueryNavigationAsync(ODataQueryOptions odataOptions)
    {
        return QueryAsync(odataOptions);
    }

    public async Task<EdmEntityObjectCollectionProxy> QueryAsync(ODataQueryOptions odataOptions)
    {
        using var counter = CreateCounter(odataOptions.Context.Path, requestType.search);
        var request = requestFactory.CreateSearchRequest(odataOptions,
            await CreateContextAsync(odataOptions.Context.Path));
        {
            logger.Info(
                $"External search request {request.Context.Id} Path: {request.Path.ToString(true)} User: {request.Context.Initiator?.Identity.Name}");
            // Must run before ExecuteAsync so that the dispatcher sees the defaulted Top value.
            SetSearchDefaults(request);
            // Calls ExecuteAsync directly rather than ExecuteRequestAsync, because search writes
            // its own start and completion logs and counts items from the result.
            await ExecuteAsync(request);
            var searchResult = await CreateSearchResultAsync(request);
            // The processed-item count comes from the returned page only, not from the total match
            // count.
            if (searchResult.Values?.Any() == true)
                counter.AddProcessedItems(searchResult.Values.Count());

            logger.Info(
                $"External search request {request.Context.Id} has completed. Path: {request.Path.ToString(true)} Duration: {counter.TimeElapsed.TotalMilliseconds} Count: {searchResult.Values.Count()}");
            return searchResult;
        }
    }

    public async Task<EdmEntityObject> CreateAsync(ODataPath path, EdmEntityObject entity)
    {
        // The argument checks throw before any counter or context is created.
        EnsureArg.IsNotNull(entity);
        EnsureArg.IsNotNull(path);

        using var counter = CreateCounter(path, requestType.create);
        // The incoming EDM entity is converted to the internal form before the request is built;
        // the created entity is converted back afterwards.
        var request = requestFactory.CreateCreationRequest(path.Path, entityConverter.Convert(entity),
            await CreateContextAsync(path));
        {
            await ExecuteRequestAsync(request, counter, 1);
            return entityConverter.Convert(request.CreatedEntity, request.EntityType);
        }
    }

    public async Task<EdmEntityObject> UpdateAsync(ODataPath path, EdmEntityObject entity, bool partialUpdate)
    {
        EnsureArg.IsNotNull(entity);
        EnsureArg.IsNotNull(path);

        using var counter = CreateCounter(path, requestType.modify);
        {
            var request = requestFactory.CreateModifyRequest(path.Path, entityConverter.Convert(entity), partialUpdate,
                await CreateContextAsync(path));
            await ExecuteRequestAsync(request, counter, 1);
            // A null UpdatedEntity is passed through as null instead of being converted.
            return request.UpdatedEntity == null ? null : entityConverter.Convert(request.UpdatedEntity, request.EntityType);
        }
    }

    public async Task CreateLinkAsync(ODataPath leftPath, ODataPath rightPath)
    {
        // Both the counter and the authorization context use only leftPath; rightPath goes just to
        // the request factory.
        using var counter = CreateCounter(leftPath, requestType.modify);

        {
            var request = requestFactory.CreateLinkRequest(leftPath?.Path, rightPath?.Path,
                await CreateContextAsync(leftPath));
            await ExecuteRequestAsync(request, counter, 1);
        }
    }

    public async Task DeleteLinkAsync(ODataPath leftPath, ODataPath rightPath)
    {
        using var counter = CreateCounter(leftPath, requestType.modify);

        {
            var request = requestFactory.CreateUnlinkRequest(leftPath?.Path, rightPath?.Path,
                await CreateContextAsync(leftPath));
            await ExecuteRequestAsync(request, counter, 1);
        }
    }

    public async Task DeleteAsync(ODataPath path)
    {
        EnsureArg.IsNotNull(path);

        using var counter = CreateCounter(path, requestType.delete);
        {
            var request = requestFactory.CreateDeletionRequest(path.Path,
                await CreateContextAsync(path));
            // Deletion returns nothing; success is the absence of an exception.
            await ExecuteRequestAsync(request, counter, 1);
        }
    }

    public async Task<object> ExecuteActionAsync(ODataPath path, ODataActionParameters parameters,
        ODataQueryOptions odataOptions = null)
    {
        using var counter = CreateCounter(path, requestType.operation);
        var actionRequest = requestFactory.CreateActionRequest(path.Path, parameters, odataOptions,
            await CreateContextAsync(path));
        {
            // Null items means ExecuteRequestAsync records no processed items for actions.
            await ExecuteRequestAsync(actionRequest, counter, null);
            var actionResult = actionRequest.GetResponse().Result;

            // A single graph object becomes a complex object when the path's EDM type is complex,
            // and an entity otherwise.
            if (actionResult is GraphObject complex)
            {
                if (path.EdmType != null && path.EdmType is IEdmComplexType)
                    actionResult =
                        entityConverter.ConvertComplexObject(complex, path.EdmType as IEdmComplexType);
                else
                    actionResult =
                        entityConverter.Convert(complex, path.EdmType as IEdmEntityType);
            }

            // For a collection result, the element type of the path's EDM type selects the
            // conversion. For example, an element type that is complex uses
            // ConvertComplexCollection; any other element type is treated as an entity type.
            if (actionResult is IEnumerable<GraphObject>)
            {
                if (path.EdmType != null && path.EdmType.AsElementType() is IEdmComplexType)
                {
                    actionResult = entityConverter.ConvertComplexCollection(actionResult as IEnumerable<GraphObject>,
                        path.EdmType.AsElementType() as IEdmComplexType);
                }
                else
                {
                    actionResult =
                        entityConverter.Convert(actionResult as IEnumerable<GraphObject>,
                            path.EdmType.AsElementType() as IEdmEntityType);
                }
            }

            return actionResult;
        }
    }

    public async Task<MediaStream> GetStreamAsync(ODataQueryOptions odataOptions)
    {
        using var counter = CreateCounter(odataOptions.Context.Path, requestType.stream);
        var request = requestFactory.CreateStreamRequest(odataOptions,
            await CreateContextAsync(odataOptions.Context.Path));
        {
            await ExecuteRequestAsync(request, counter, null);
            // Bytes are recorded only when the stream and its content are present; a null stream
            // is returned as is.
            var stream = request.GetResponse().Stream;
            if (stream?.Content != null)
                counter.AddProcessedBytes(stream.Content.Length);

            return stream;
        }
    }

    public async Task<long> CountAsync(ODataQueryOptions odataOptions)
    {
        using var counter = CreateCounter(odataOptions.Context.Path, requestType.count);
        var request = requestFactory.CreateCountRequest(odataOptions,
            await CreateContextAsync(odataOptions.Context.Path));
        {
            await ExecuteRequestAsync(request, counter, null);
            var count = request.GetResponse().Count;
            // The count value itself is recorded as the number of processed items.
            counter.AddProcessedItems(count);

            return count;
        }
    }

    /// <summary>
    /// Logs the start, executes, logs completion, then records itemsProcessed. A null
    /// itemsProcessed leaves item counting to the caller.
    /// </summary>
    private async Task ExecuteRequestAsync(Request request, IPerfCounter counter, int? itemsProcessed)
    {
        logger.Info(
            $"External request {request.Context.Id} {request.Type} Path: {request.Path.ToString(true)} User: {request.Context.Initiator?.Identity.Name} IP: {request.Context?.Connection?.RemoteAddress}");

        // A failure propagates from here, so the completion log and the item count are skipped
        // when the request throws.
        await ExecuteAsync(request);

        logger.Info(
            $"External request {request.Context.Id} has completed. Path: {request.Path.ToString(true)} Duration: {counter.TimeElapsed.TotalMilliseconds} IP: {request.Context?.Connection?.RemoteAddress}");

        if (counter != null && itemsProcessed != null) counter.AddProcessedItems(itemsProcessed.Value);
    }


    private async Task<RequestContext> CreateContextAsync(ODataPath path)
    {
        // The context combines the current execution context with data from the HTTP context
        // accessor.
        var context = httpContextAccessor.CreateExternalContext(contextService.Get(), null);
        // The policy receives the current HTTP method and the OData path string, so HttpContext
        // must be available here.
        var request = new HttpRequestData
        {
            Method = httpContextAccessor.HttpContext.Request.Method,
            Path = path.ToString()
        };
        await authorizationPolicy.CheckAccessAsync(request, context);
        return context;
    }

    /// <summary>
    /// The client key falls back from remote IP to connection id to "Unknown", so a missing
    /// connection still yields a counter.
    /// </summary>
    private IPerfCounter CreateCounter(ODataPath path, requestType type)
    {
        var client = httpContextAccessor.HttpContext?.Connection?.RemoteIpAddress?.ToString() ??
                     httpContextAccessor.HttpContext?.Connection?.Id ?? "Unknown";
        return perfCounterService.CreateClientCounter(client, path.ToString(), type);
    }

    /// <summary>
    /// Routes the request to the dispatcher method matching its Type. The `as` casts yield null if
    /// the object's class does not match the declared type.
    /// </summary>
    private async Task ExecuteAsync(Request request)
    {
        Task task = null;

        switch (request.Type)
        {
            case RequestType.Get:
                task = requestDispatcher.GetAsync(request as GetObjectRequest);
                break;
            case RequestType.Search:
                task = requestDispatcher.SearchAsync(request as SearchRequest);
                break;
            case RequestType.Modify:
                task = requestDispatcher.ModifyAsync(request as ModifyRequest);
                break;
            case RequestType.Create:
                task = requestDispatcher.CreateAsync(request as CreateRequest);
                break;
            case RequestType.Delete:
                task = requestDispatcher.DeleteAsync(request as DeleteRequest);
                break;
            case RequestType.Action:
                task = requestDispatcher.ExecuteAsync(request as ActionRequest);
                break;
            case RequestType.Stream:
                task = requestDispatcher.GetStreamAsync(request as GetEntityStreamRequest);
                break;
            case RequestType.Count:
                task = requestDispatcher.CountAsync(request as CountRequest);
                break;
            default:
                // Unsupported request types throw before anything is dispatched.
                throw new RequestNotSupportedException(request.Type, request.Path);
        }

        // Starting the task and awaiting it are separated so that only execution failures are
        // logged here. The bare throw rethrows the original exception with its stack trace.
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            logger.Error(
                $"External request {request.Context.Id} {request.Type} execution failed. Path: {request.Path.ToString(true)} IP: {request.Context?.Connection?.RemoteAddress}",
                ex);
            throw;
        }
    }

    private async Task<EdmEntityObjectCollectionProxy> CreateSearchResultAsync(SearchRequest request)
    {
        // Only one page is read from the response; the client uses NextLink to fetch the following
        // page.
        var reader = request.GetResponse().GetOnePageReader();
        var collection = entityConverter.Convert(await reader.ToListAsync(), request.EntityType);
        return new EdmEntityObjectCollectionProxy
        {
            Values = collection,
            NextLink = reader.GetNextLink()
        };
    }

    private void SetSearchDefaults(SearchRequest request)
    {
        // The default applies only when the client set no Top and is not continuing with a skip or
        // delta token. For example, if DefaultPageSize is 100, a query with Top 0 and no tokens
        // gets Top 100, while a query carrying a SkipToken keeps Top 0.
        if (request.QueryOptions.Top == 0 && string.IsNullOrEmpty(request.QueryOptions.SkipToken) &&
            string.IsNullOrEmpty(request.QueryOptions.DeltaToken))
            //To avoid too long response to client we apply default page size
            request.QueryOptions.Top = settings.DefaultPageSize;
    }
}
