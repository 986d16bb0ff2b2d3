/*
 * Declares soft-delete handling: undeleting at a path with an update and cancellation token,
 * checking or fetching a soft-deleted object by original path, and mapping a live request path to
 * its deleted-entity path.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IRecycleBin
    {
        Task<GraphObject> UndeleteAsync(string path, GraphObject update, CancellationToken token);

        Task<bool> IsSoftDeletedAsync(string originalPath);

        Task<GraphObject> GetSoftDeletedAsync(string originalPath);

        Task<GraphObject> TryGetSoftDeletedAsync(string originalPath);

        IRequestPath GetDeletedEntityPath(IRequestPath livePath);
    }
}
