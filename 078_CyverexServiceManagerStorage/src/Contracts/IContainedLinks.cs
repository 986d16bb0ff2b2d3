/*
 * Contract for finding and deleting items held under parent request paths. It works through an
 * IUntypedRepository passed in on each call. Lookups return ContainedItems sets, and the delete
 * method takes those same sets as input.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IContainedLinks
{
    Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(IEnumerable<IRequestPath> parents, IUntypedRepository repository);

    Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(IRequestPath parent, IUntypedRepository repository);

    /// <summary>
    /// builds the complete set of child items, children of children etc.
    /// </summary>
    Task<IEnumerable<ContainedItems>> GetContainedItemsAsync(IEntitySchema parentSchema, IEnumerable<IRequestPath> parents, IUntypedRepository repository);

    /// <summary>
    /// Takes the sets produced by the GetContainedItemsAsync overloads, so a lookup comes before a
    /// delete.
    /// </summary>
    Task DeleteContainedItemsAsync(IEnumerable<ContainedItems> containedItems, IUntypedRepository repository);
}
