/*
 * Resolves directory objects into GraphObject results. They can be found by a set of ids,
 * optionally narrowed to partitions or a forest and including deleted objects, or by following a
 * link property of one object path, optionally through the global catalog.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IDirectoryLookupService
    {
        Task<IEnumerable<GraphObject>> LookupIdsAsync(IEnumerable<string> ids, IEnumerable<string> properties, IEnumerable<string> partitionIds = null, string forestId = null, bool showDeleted = false);

        Task<IEnumerable<GraphObject>> LookupLinksAsync(string objectPath, string linkProperty, bool useGlobalCatalog, IEnumerable<string> properties = null);
    }
}
