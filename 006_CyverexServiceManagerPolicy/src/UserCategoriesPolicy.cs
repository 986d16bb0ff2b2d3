/*
 * Keeps a derived userCategories attribute in step with the stored categories list. On reads,
 * PrepareRequest makes sure categories is loaded whenever userCategories is selected, either at
 * the top level or inside an expansion. PostGetAsync then fills userCategories with the entries
 * that IsSystemCategory does not treat as system. On create and update, AdjustCategories removes
 * userCategories from the payload and rebuilds categories from it plus the existing system
 * categories. For an update, it reads the stored object when the payload lacks categories.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Policy;

/// <summary>
/// This policy exposes the 'categories' attribute without the system categories as 'userCategories'
/// and merges 'userCategories' back into 'categories' on create and update.
/// </summary>
internal sealed class UserCategoriesPolicy : Contracts.Policy
{
    private readonly IRequestService _requestService;
    /// <summary>
    /// Compared case-insensitively; the constructor adds only AlertType.
    /// </summary>
    private readonly HashSet<string> _systemCategories = new(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Caches the case-insensitive set of operation names from the schema for each entity type,
    /// filled the first time IsSystemCategory needs it.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmEntityType, HashSet<string>> _actionNames = new();
    private readonly ISchema _schema;
    private readonly HashSet<IEdmEntityType> _typesWithCategories = new();

    public UserCategoriesPolicy(ILog logger, IRequestService requestService, ISchema schema)
        : base(logger, PolicyType.Internal, BuiltinPolicyId.UserCategories)
    {
        _schema = schema;
        _requestService = requestService;
        _systemCategories.Add("AlertType");
        var categoryType = _schema.GetStructuredType("cyverex.graph.objectCategory");
        // Keeps only the types whose categories property has objectCategory as its element type; a
        // type without that property is left out.
        _typesWithCategories = schema.GetEntityTypes().Where(l => schema.GetStructuredProperty(l, "categories")?.Type?.Definition.AsElementType() == categoryType).ToHashSet();
    }

    /// <summary>
    /// With a null type only the name set applies, so on create only AlertType counts as system.
    /// With a type, a category whose value is Disabled counts as system only when its name equals
    /// one of that type's operation names.
    /// </summary>
    private bool IsSystemCategory(GraphObject category, IEdmEntityType? type)
    {
        var name = category.GetName();
        if (_systemCategories.Contains(name))
            return true;

        if (type is null)
            return false;

        var isDisabledList = category.Get<string?>("value")?.Equals("Disabled", StringComparison.InvariantCultureIgnoreCase) == true;
        if (isDisabledList is false)
            return false;

        // Editable category can be 'Disabled' too, so we check if the 'Disabled' category has any matching actions
        return _actionNames
            .GetOrAdd(type, x => _schema.GetOperations(x).Select(l => l.Name).ToHashSet(StringComparer.InvariantCultureIgnoreCase))
            .Contains(name);
    }

    public override Task PreSearchAsync(Provider.Contracts.Requests.SearchRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        PrepareRequest(request);
        return Task.CompletedTask;
    }

    private static void PrepareRequest(ReadRequest request)
    {
        // Selecting only userCategories would not load categories, and SetUserCategories derives
        // userCategories from it.
        if (request.Attributes.IsSelected("userCategories"))
            request.Attributes.AddSelected("categories");

        if (request.Attributes.Expanded?.Any() != true)
            return;

        foreach (var expandKey in request.Attributes.Expanded)
        {
            var expandSelection = request.Attributes.GetExpandSelection(expandKey);
            if (!expandSelection.Any(l => l.Is("userCategories")))
                continue;

            // For each expansion that selects userCategories, the selection is replaced by the
            // same list plus categories.
            request.Attributes.AddExpanded(expandKey, expandSelection.Append("categories").ToArray());
        }
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        if (request.Attributes.IsAllOrSelectedAnyOf("userCategories"))
        {
            var item = request.GetResponse().Item;

            // The item can be null
            if (item is not null)
            {
                SetUserCategories(item, request.EntityType);
            }
        }

        // Expanded values are handled apart from the top-level item; both a single object and a
        // collection are covered, and any other value is ignored.
        if (request.Attributes.Expanded?.Any() == true)
        {
            var item = request.GetResponse().Item;

            // The item can be null
            if (item is not null)
            {
                foreach (var expandKey in request.Attributes.Expanded)
                {
                    var expandedType = request.Attributes.GetExpandElementType(expandKey);
                    var value = item.Get(expandKey);
                    if (value is GraphObject obj)
                        SetUserCategories(obj, expandedType);
                    else if (value is IEnumerable<GraphObject> lst)
                        lst.ToList().ForEach(single =>
                        {
                            SetUserCategories(single, expandedType);

                        });
                }
            }
        }

        return Task.CompletedTask;
    }

    public override async Task PreCreateAsync(CreateRequest request)
    {
        // A create has no stored object, so no path is passed and only the categories in the
        // payload are merged.
        await AdjustCategories(null, request.Item);
    }

    public override async Task PreModifyAsync(ModifyRequest request)
    {
        // Only UpdateEntityRequest is adjusted; other modify requests pass through unchanged.
        if (request is UpdateEntityRequest entityRequest)
        {
            await AdjustCategories(request.Path, entityRequest.Item);
        }
    }

    private void SetUserCategories(GraphObject entity, IEdmEntityType? entityType)
    {
        // A null type skips the membership check, so the value is still derived for expansions
        // whose element type is unknown.
        if (entityType is not null && _typesWithCategories.Contains(entityType) is false)
            return;

        // When the object has no categories value, userCategories is not set at all.
        var existing = entity.Get<objectCategory[]>("categories");
        if (existing is not null)
        {
            existing = existing?.Where(x => !IsSystemCategory(x, entityType)).ToArray();
            entity.Set("userCategories", existing);
        }
    }

    private async Task AdjustCategories(IRequestPath? path, GraphObject entity)
    {
        var existing = entity.Get<GraphObject[]>("categories");
        var userCategories = entity.Get<GraphObject[]>("userCategories");
        // userCategories is removed from the payload whether or not it had a value; without it,
        // categories is left exactly as given.
        entity.Remove("userCategories");

        if (userCategories is null)
            return;

        if (existing is null && path is not null)
        {
            // When an update payload has no categories, the stored object's categories are read so
            // that its system categories are kept.
            var objectResponse = await _requestService.GetAsync(path.ToString(true), attributes: new[]
            {
                "categories"
            });

            existing = objectResponse.Get<GraphObject[]>("categories");
        }

        existing ??= Array.Empty<GraphObject>();

        // Non-system entries of existing are dropped and replaced by the user's list, each part
        // sorted by name. Example: userCategories [B, A] and existing [AlertType, C] give [A, B,
        // AlertType].
        var all = userCategories.OrderBy(x => x.GetName())
            .Concat(existing.Where(x => IsSystemCategory(x, path?.EntityType)).OrderBy(x => x.GetName())).ToArray();

        entity.Set("categories", all);
    }
}
