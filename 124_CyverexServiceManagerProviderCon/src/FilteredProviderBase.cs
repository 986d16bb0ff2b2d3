/*
 * Serves requests whose first path literal matches RootPath by forwarding them to an
 * IRequestService. Paths are rewritten through PathMap, and reads get AdditionalQuery ANDed into
 * their filter. A request whose EntityType is the RootEntityType instance is refused with
 * BadRequestException, except Get, which answers from RootEntity without forwarding. Create,
 * Delete, Execute, Modify and GetStream call ValidateAsync before forwarding, and Create also
 * calls OnPreCreateAsync; Count, Get and Search do not validate.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.Provider.Contracts;

/// <summary>
/// Routes all operations to another provider based on a request path prefix and
/// adds a filter. Only a subset of entities of the underlying provider is accessible.
/// Modifications of entities outside the scope are not possible. This provider
/// adds a new root entity to the graph.
/// </summary>
public abstract class FilteredProviderBase : IGraphProvider, ISingletonProvider
{
    private readonly ILog _logger;

    private readonly IRequestService _requestService;

    /// <summary>
    /// Both dependencies are required; EnsureThat throws before any field is assigned.
    /// </summary>
    public FilteredProviderBase(ILog logger, IRequestService requestService)
    {
        EnsureThat.EnsureArg.IsNotNull(logger);
        EnsureThat.EnsureArg.IsNotNull(requestService);

        _logger = logger;
        _requestService = requestService;
    }
    /// <summary>
    /// Keys are leading request-path segments and values are the prefixes that replace them;
    /// entries are tried in enumeration order and the first case-insensitive match wins.
    /// </summary>
    protected abstract IDictionary<string, string> PathMap { get; }
    /// <summary>
    /// OData filter expression that AddFilter combines with any request filter for Count, Get and
    /// Search.
    /// </summary>
    protected abstract string AdditionalQuery { get; }
    protected abstract string RootPath { get; }
    /// <summary>
    /// Read on each root Get; GetRootEntity returns a clone or a projection, never this instance
    /// itself.
    /// </summary>
    protected abstract GraphObject RootEntity { get; }
    /// <summary>
    /// Matched by reference in IsRoot, so it must be the same instance that requests carry as their
    /// EntityType.
    /// </summary>
    protected abstract IEdmEntityType RootEntityType { get; }

    /// <summary>
    /// Validates a <paramref name="request"/>. The method is called 
    /// before any processing occurs.
    /// </summary>
    /// <param name="request">The request to be validated.</param>
    /// <returns>A task that is completed after the validation.</returns>
    protected virtual Task ValidateAsync(Request request)
    {
        // Does nothing by default; callers await it before forwarding, so an override can reject a
        // request by throwing.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called before an object is created. Can be used to modify <paramref name="obj"/>.
    /// </summary>
    protected virtual Task OnPreCreateAsync(GraphObject obj)
    {
        // Runs after the path is transformed and before the item is sent, so changes made to obj
        // here reach the target.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task BatchAsync(BatchRequest request)
    {
        // A root batch is a bad request and any other batch is unsupported, so no batch ever
        // reaches the target.
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public async Task CreateAsync(CreateRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        await ValidateAsync(request);
        var p = TransformPath(request.Path);

        await OnPreCreateAsync(request.Item);

        await _requestService.CreateAsync(p, request.Item, ExecutionFlow.Default);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(DeleteRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        await ValidateAsync(request);
        var p = TransformPath(request.Path);
        await _requestService.DeleteAsync(p, ExecutionFlow.Default);
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(ActionRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        await ValidateAsync(request);
        var p = TransformPath(request.Path);
        var result = await _requestService.ExecuteActionAsync(p, request.Parameters, ExecutionFlow.Default);
        // The target's action result is stored on the request for the caller.
        request.SetResult(result);
    }

    /// <inheritdoc />
    public bool IsResponsible(Request request)
    {
        // Only the first literal is checked; root requests are accepted here and then rejected or
        // answered per operation through IsRoot.
        return request.Path.FirstLiteral.Equals(RootPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task ModifyAsync(ModifyRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        await ValidateAsync(request);
        var p = TransformPath(request.Path);

        // Validation and path transformation have already run, so other ModifyRequest types fail
        // only after ValidateAsync.
        if (request is UpdateEntityRequest updateRequest)
        {
            await _requestService.UpdateAsync(p, updateRequest.Item, request.PartialUpdate, ExecutionFlow.Default);
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// With AdditionalQuery "Type eq 'x'" and an existing filter "A eq 1 or B eq 2" the new filter
    /// is "(A eq 1 or B eq 2) and (Type eq 'x')"; the parentheses keep the "or" from escaping the
    /// added condition. When opt is null the filter is AdditionalQuery alone.
    /// </summary>
    private IEnumerable<QueryOption> AddFilter(IQueryOptions queryOptions)
    {
        var queryOptionsList = queryOptions.Build().ToList();
        queryOptionsList.ReplaceOption<FilterOption>(opt =>
            new FilterOption(opt != null
                ? $"({opt.Value}) and ({AdditionalQuery})"
                : AdditionalQuery));
        return queryOptionsList;
    }
    /// <summary>
    /// Counts each key's segments by splitting on "/", compares that many leading request segments
    /// with the key ignoring case, and on a match swaps the first key-length characters for the
    /// mapped value. Example: key "Root/Users", value "Users", path "root/users/7" gives "Users" +
    /// "/7" = "Users/7". With no match the path string is returned unchanged.
    /// </summary>
    private string TransformPath(IRequestPath requestPath)
    {
        foreach (var keyValuePair in PathMap)
        {
            var limit = keyValuePair.Key.Split("/").Length;
            var sub = requestPath.GetSubPath(limit);
            if (sub.ToString(true).Equals(keyValuePair.Key, StringComparison.InvariantCultureIgnoreCase))
            {
                var tPath = keyValuePair.Value + requestPath.ToString(true).Substring(keyValuePair.Key.Length);
                return tPath;
            }
        }
        return requestPath.ToString(true);
    }

    private (IEnumerable<QueryOption> queryOptions, string path) TransformReadRequest(ReadRequest request)
    {
        return (AddFilter(request.QueryOptions), TransformPath(request.Path));
    }

    /// <inheritdoc />
    public async Task CountAsync(CountRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        var (option, path) = TransformReadRequest(request);
        var result = await _requestService.CountAsync(path, option, ExecutionFlow.Default);
        request.SetResult(result);
    }

    /// <inheritdoc />
    public async Task GetStreamAsync(GetEntityStreamRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        await ValidateAsync(request);

        // Only the path is used; the filtered options are discarded, so AdditionalQuery does not
        // restrict streams.
        var (_, path) = TransformReadRequest(request);
        var result = await _requestService.GetStreamAsync(path, request.ReadOnly, ExecutionFlow.Default);
        request.SetResult(result);
    }

    /// <inheritdoc />
    /// <remarks>Returns the virtual root entity when the <paramref name="request"/> is targeted at the root.</remarks>
    public async Task GetAsync(GetObjectRequest request)
    {
        if (IsRoot(request))
        {
            request.SetResult(GetRootEntity(request));
            return;
        }
        var (option, path) = TransformReadRequest(request);
        var result = await _requestService.GetAsync(path, request.Attributes.All, option, ExecutionFlow.Default);
        request.SetResult(result);
    }

    /// <inheritdoc />
    public async Task SearchAsync(SearchRequest request)
    {
        if (IsRoot(request))
        {
            throw new BadRequestException();
        }

        var (option, path) = TransformReadRequest(request);

        var result =
            await _requestService.SearchAsync(path, request.Attributes.All, option, ExecutionFlow.Default);

        // Only the items are stored; other members of the service result are not passed on.
        request.SetResult(result.Items);
    }

    private bool IsRoot(Request request)
    {
        return ReferenceEquals(RootEntityType, request.EntityType);
    }

    private GraphObject GetRootEntity(GetObjectRequest request)
    {
        var obj = RootEntity;
        // With all or nothing selected the whole entity is cloned; otherwise only the selected
        // properties are copied, so selecting "name" from {name, status} yields {name} plus the
        // id.
        if (request.Attributes.IsAllSelected || request.Attributes.IsNothingSelected) return obj.Clone();

        var result = new GraphObject(obj.Properties.Where(n => request.Attributes.IsSelected(n.Key))
            .ToDictionary(n => n.Key, n => n.Value));
        // The id is set separately, so the projection keeps the root's id whatever was selected.
        result.SetId(obj.GetId());
        return result;
    }

}
