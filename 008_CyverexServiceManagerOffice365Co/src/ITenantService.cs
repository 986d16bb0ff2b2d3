/*
 * Queries tenant facts: user realm by user name, tenant info from a token or a client, and feature
 * flags by tenant id. Most checks throw on error by default; the audit-log check returns bool?, so
 * it can give no answer.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface ITenantService
{
	Task<UserRealmInfo> UserRealmAsync(string username);
	Task<TenantInfo> GetTenantAsync(AuthToken authToken);
	Task<TenantInfo> GetTenantAsync(IGraphClient client);
	Task<bool> IsPIMEnabledAsync(string tenantId, bool throwOnError = true);
	Task<bool> IsPremiumEnabledAsync(string tenantId);
	Task<TenantFeatures> GetTenantFeaturesAsync(string tenantId, bool throwOnError = true);
	Task<bool?> IsUnifiedAuditLogIngestionEnabledAsync(string tenantId, bool throwOnError = true);
}
