/*
 * Declares two log-source enums that both name managementActivityLog and exchangeOnlineUnifiedLog
 * with different numbers, so convert between them by name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
    public enum exchangeOnlineLogSource
    {
        adminAuditLog = 0,
        exchangeOnlineUnifiedLog = 1,
        managementActivityLog = 2,
    }

    public enum unifiedLogSource
    {
        managementActivityLog = 0,
        exchangeOnlineUnifiedLog = 1
    }
}
