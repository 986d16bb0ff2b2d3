namespace Cyverex.ServiceManager.AzureSync.Contracts.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// DiscoverAsync only returns results, while DiscoverAndPersistAsync also stores them;
    /// UpdateServerAsync works on one already-known server, picked by its identifier.
    /// </summary>
    public interface IAzureSyncDiscovery
    {
        /// <summary>
        /// Discovers AzureAD Connect Server instances and returns the result.
        /// </summary>
        Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync();

        /// <summary>
        /// Discovers instances and persists / syncs with the host.
        /// </summary>
        Task DiscoverAndPersistAsync();

        /// <summary>
        /// Updates a AzureAD Connect Server instance by its Id.
        /// </summary>
        /// <param name="serverId">The server identifier.</param>
        Task UpdateServerAsync(string serverId);
    }
}
