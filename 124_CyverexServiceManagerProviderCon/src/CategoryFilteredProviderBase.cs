/*
 * Limits a filtered provider to objects that carry a fixed set of category name/value pairs, which
 * subclasses supply through Categories. The filter text requires every pair to be present in the
 * object's categories collection. Objects about to be created get any missing pairs added.
 */
using System;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts;

public abstract class CategoryFilteredProviderBase : FilteredProviderBase {
    public CategoryFilteredProviderBase(ILog logger, IRequestService requestService) : base(logger, requestService) {
    }
    
    protected sealed override string AdditionalQuery {
        get {
            // Example: {type: a, env: b} gives "categories/any(i:i/name eq 'type' and i/value eq
            // 'a') and categories/any(i:i/name eq 'env' and i/value eq 'b')". An empty dictionary
            // gives an empty string.
            return string.Join(" and ",
                Categories.Select(x => $"categories/any(i:i/name eq '{x.Key}' and i/value eq '{x.Value}')"));
            }
    }

    protected abstract IDictionary<string, string> Categories { get; }

    protected override Task OnPreCreateAsync(GraphObject obj) {
        // If the object already has two categories with the same name, ToDictionary throws.
        var existingCategories = obj.Get<objectCategory[]>("categories", Array.Empty<objectCategory>()).ToDictionary(x => x.name, x => x.value);
        foreach (var item in this.Categories) {
            // Values already on the object win; only category names it lacks are added from
            // Categories.
            if (!existingCategories.Keys.Contains(item.Key))
                existingCategories.Add(item.Key, item.Value);
        }

        obj.Set("categories", existingCategories.Select(x => new objectCategory() { name = x.Key, value = x.Value }).ToArray(), false);
        return Task.CompletedTask;
    }
}
