using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Gets security principal by SID.
    /// </summary>
    public interface ISidLookupService
    {
        /// <summary>
        /// Finds security object by its SID.
        /// </summary>
        /// <param name="domainId">Domain id.</param>
        /// <param name="objectSid">Object security id in SDDL format.</param>
        /// <param name="forestWide">Whether search must be fuzzy.</param>
        /// <param name="searcheDeleted">Search distinguise in deleted objects container.</param>
        /// <param name="attributes">Result attributes to load.</param>
        /// <returns>Principal or generic object.</returns>
        Task<GraphObject?> LookupAsync(
            string domainId,
            string objectSid,
            bool forestWide,
            bool searcheDeleted,
            params string[] attributes);

        /// <summary>
        /// Finds security object by its SID.
        /// </summary>
        /// <param name="domainId">Domain id.</param>
        /// <param name="objectSid">Object security id in SDDL format.</param>
        /// <param name="forestWide">Whether search must be fuzzy.</param>
        /// <returns>Principal.</returns>
        Task<securityPrincipal?> LookupPrincipalAsync(
            string domainId,
            string objectSid,
            bool forestWide);
    }
}
