using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts
{
    /// <summary>
    /// Provides virtual attributes for application instances
    /// </summary>
    public interface IApplicationVaService
    {
        /// <summary>
        /// Populates virtual attributes for application instances.
        /// </summary>
        /// <param name="entity">Entity object to work on.</param>
        /// <param name="tenantId">Ttenant identifier.</param>
        Task PopulateVirtualAttributesAsync(GraphObject entity, string tenantId);

        /// <summary>
        /// Bulk form of PopulateVirtualAttributesAsync for many entities in one tenant.
        /// </summary>
        Task PopulateVirtualAttributesBulkAsync(IEnumerable<GraphObject> items, string tenantId);
        /// <summary>
        /// Fills only the required resource access attributes.
        /// </summary>
        Task PopulateRequiredResourceAccessAsync(GraphObject entity, string tenantId);
        Task PopulateVaApiAttributesAsync(GraphObject entity, string tenantId);
        /// <summary>
        /// Maps virtual attributes back to native ones for the given application before writing.
        /// </summary>
        Task PrepareNativeFromVirtualAttributesAsync(GraphObject entity, string applicationId, string tenantId);
    }
}
