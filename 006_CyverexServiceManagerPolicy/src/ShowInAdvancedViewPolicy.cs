/*
 * Hides objects flagged showInAdvancedViewOnly from admin-portal count and search requests by
 * appending an OData filter. The constructor fixes once which types take part: the entity types in
 * the schema's hierarchy for persistentEntity that have a showInAdvancedViewOnly property.
 * PreCountAsync and PreSearchAsync act only when both conditions hold; other requests pass through
 * unchanged.
 */
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Policy;

internal sealed class ShowInAdvancedViewPolicy : Contracts.Policy
{
    private readonly IQueryFactory _queryFactory;
    /// <summary>
    /// Built once in the constructor and only read afterwards; lookup is by the type instance taken
    /// from request.EntityType.
    /// </summary>
    private readonly HashSet<IEdmEntityType> _handledTypes;

    public ShowInAdvancedViewPolicy(ILog logger, ISchema schema, IQueryFactory queryFactory)
        : base(logger, PolicyType.Internal, BuiltinPolicyId.ShowInAdvancedView)
    {
        _queryFactory = queryFactory;
        var entities = schema
            .GetTypeHierarchy(schema.GetStructuredType("cyverex.graph.persistentEntity"), true)
            .OfType<IEdmEntityType>();
        _handledTypes = entities.Where(t => schema.GetProperty(t, "showInAdvancedViewOnly") is not null).ToHashSet();
    }

    public override Task PreCountAsync(Provider.Contracts.Requests.CountRequest request)
    {
        if (request.IsAdminPortalClient() && IsSupported(request.EntityType))
            AdjustFilter(request);
        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(Provider.Contracts.Requests.SearchRequest request)
    {
        if (request.IsAdminPortalClient() && IsSupported(request.EntityType))
            AdjustFilter(request);
        return Task.CompletedTask;
    }

    private void AdjustFilter(Provider.Contracts.Requests.ReadRequest request)
    {
        // Under OData rules an absent or false flag satisfies "ne true", so only objects whose
        // flag is true are excluded.
        AddFilter(request, "showInAdvancedViewOnly ne true");
    }

    private void AddFilter(Provider.Contracts.Requests.ReadRequest request, string filter)
    {
        // The request's own filter is kept and joined with "and"; the text is parsed against the
        // request path so the new filter is bound to the same type.
        var current = request.QueryOptions.Filter?.Value;
        // For example, an existing filter "name eq 'a'" becomes "(name eq 'a') and
        // (showInAdvancedViewOnly ne true)"; the parentheses stop an "or" in the original filter
        // from binding across the join.
        var combined = current == null ? filter : $"({current}) and ({filter})";
        request.QueryOptions.Filter = _queryFactory.CreateOptions(request.Path.ToString(),
            new QueryOption[] { new FilterOption(combined) }).Filter;
    }

    private bool IsSupported(IEdmEntityType type)
    {
        return _handledTypes.Contains(type);
    }
}
