namespace Cyverex.ServiceManager.AzureSync.Contracts.Services
{
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// Every operation takes a host or machine name plus a credential, so a caller can target any
    /// server without keeping a session open.
    /// </summary>
    public interface IAzureSync
    {
        /// <summary>
        /// Gets the instance with the specified host name.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="credential">The credential.</param>
        Task<SyncServer> GetInstanceAsync(string host, NetworkCredential credential);

        /// <summary>
        /// Gets the scheduler.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="credential">The credential.</param>
        Task<SyncScheduler> GetSchedulerAsync(string host, NetworkCredential credential);

        /// <summary>
        /// Runs the delta sync policy.
        /// </summary>
        Task RunDeltaPolicyAsync(string machineName, NetworkCredential credential, bool waitForIdleState);

        /// <summary>
        /// Checks the connectivity.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="credential">The credential.</param>
        Task CheckConnectivityAsync(string host, NetworkCredential credential);
    }
}
