using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing.Contracts.Services
{
    /// <summary>
    /// Office subscription seat counts and SKU or service plan names, looked up per tenant. The
    /// tenant-less GetLicensesAsync overload returns one TenantLicenses entry for each tenant,
    /// while the name lookups fall back to the SKU part number or plan name when no friendly name
    /// is found. Note that GetTenantLicenseServicePlans takes the tenant ID first, unlike the name
    /// lookups.
    /// </summary>
    public interface IOfficeLicenseService
    {
        /// <summary>
        /// Gets information about licensed Office suites.
        /// </summary>
        /// <returns>License information.</returns>
        Task<TenantLicenses> GetLicensesAsync(string tenantId);
        /// <summary>
        /// Gets information about licensed exchange only suites.
        /// </summary>
        /// <returns>License information.</returns>
        Task<TenantLicenses> GetExchangeLicensesAsync(string tenantId);
        /// <summary>
        /// Gets information about licensed Office suites for all tenants.
        /// </summary>
        /// <returns>License information.</returns>
        Task<IEnumerable<TenantLicenses>> GetLicensesAsync();
        /// <summary>
        /// Gets friendly name for a SKU.
        /// </summary>
        /// <param name="skuid">Sku Id to find.</param>
        /// <param name="tenantId">owner tenant id</param>
        /// <returns>Friendly name or SKU part number if not found.</returns>
        Task<String> GetLicenseSkuFriendlyName(Guid skuid, string tenantId);
        /// <summary>
        /// Gets friendly name for a service plan.
        /// </summary>
        /// <param name="plan">Service plan to find.</param>
        /// <param name="tenantId">owner tenant id</param>
        /// <returns>Friendly name or plan name if not found.</returns>
        Task<String> GetServicePlanFriendlyName(Guid plan, string tenantId);

        /// <summary>
        /// Gets a service plans for a SKU.
        /// </summary>
        /// <param name="skuId">Sku Id to find.</param>
        /// <param name="tenantId">owner tenant id</param>
        /// <returns>Service plans of the SKU.</returns>
        Task<List<assignedMS365App>> GetTenantLicenseServicePlans(string tenantId, Guid skuId);

    }
}
