/*
 * Four log setting names numbered 0 to 3 in declaration order.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum eventLogName
{
    MaximumLogSize,
    RestrictGuestAccess,
    RetentionDays,
    AuditLogRetentionPeriod
}
