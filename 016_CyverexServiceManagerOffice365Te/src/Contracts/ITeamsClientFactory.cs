using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts
{
    /// <summary>
    /// Teams client factory.
    /// </summary>
    public interface ITeamsClientFactory
    {
        /// <summary>
        /// Gets teams client.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        Task<ITeamsClient> GetClientAsync(string tenantId);
    }
}
