/*
 * Declares the contract for asynchronously fetching replication metadata for objects in a domain,
 * optionally including link data.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IMetadataService
    {
        Task<IEnumerable<ObjectMetadata>> GetMetadataAsync(
              GraphObject domain,
              IEnumerable<string> ids,
              bool collectLinks);
    }
}
