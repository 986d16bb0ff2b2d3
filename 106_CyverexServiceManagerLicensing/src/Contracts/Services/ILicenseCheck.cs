using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// Checks license checks.
    /// </summary>
    public interface ILicenseCheck
    {
        /// <summary>
        /// Gets the product IDs for current license.
        /// </summary>
        /// <returns>Included products</returns>
        Task<IEnumerable<string>> GetIncludedProductIdsAsync();
        /// <summary>
        /// Determines is current product subscription in valid state.
        /// </summary>
        /// <returns>True if valid.</returns>
        Task<bool> IsValidStateAsync();
        /// <summary>
        /// Determines is requested feature enabled on current license.
        /// </summary>
        /// <param name="level">Feature level to be used with iteration attributes of edition schema.</param>
        /// <returns>True if enabled.</returns>
        Task<bool> IsValidFeatureAsync(string feature, int level);
        /// <summary>
        /// Determines is readable.
        /// </summary>
        /// <returns>True if readable.</returns>
        Task<bool> IsReadablePathAsync(string objectPath);
        /// <summary>
        /// Gets type of license.
        /// </summary>
        /// <returns>Type of license.</returns>
        Task<subscriptionType?> GetTypeAsync();
        /// <summary>
        /// Is current license expired?
        /// </summary>
        /// <returns>True if license expired</returns>
        Task<bool> IsExpiredAsync();
        /// <summary>
        /// Validate request validity in context of license model.
        /// </summary>
        /// <param name="request">Request to validate.</param>
        /// <returns>None.</returns>
        Task ValidateRequestAsync(Request request);
        /// <summary>
        /// Gets information about type.
        /// </summary>
        /// <param name="objectType">Type to query.</param>
        /// <returns>Type annotation.</returns>
        Task<LicenseAnnotation> CheckTypeAsync(string objectType);
        /// <summary>
        /// Gets information about path.
        /// </summary>
        /// <param name="objectPath">Path to query.</param>
        /// <returns>Path annotation.</returns>
        Task<LicenseAnnotation> CheckPathAsync(string objectPath);
    }
}
