using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Teams.Models; 

namespace Cyverex.ServiceManager.Office365.Teams.Contracts
{
    /// <summary>
    /// <para>Teams client.</para>
    /// </summary>
    public interface ITeamsClient
    {
        /// <summary>
        /// Gets lync policies.
        /// </summary>
        /// <param name="userId">User id to return the policy for.</param>
        Task<EffectivePolicy[]> GetUserPoliciesAsync(string userId);

        /// <summary>
        /// Gets user package summary.
        /// </summary>
        /// <param name="userId">The user id to pull user name package for.</param>
        Task<PackageSummary> GetUserPackageAsync(string userId);

        /// <summary>
        /// Gets all broadcast policies.
        /// </summary>
        Task<BroadcastPolicy[]> GetBroadcastPoliciesAsync();
    }
}
