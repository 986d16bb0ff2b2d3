using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts
{
    /// <summary>
    /// Lync discovery to locate internal lync service endpoint.
    /// </summary>
    public interface ILyncDiscovery
    {
        /// <summary>
        /// Discovers the lync service endpoint for given tenant.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        Task<string> DiscoverServiceAsync(string tenantId);
    }
}
