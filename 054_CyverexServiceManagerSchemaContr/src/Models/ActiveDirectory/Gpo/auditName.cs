/*
 * Nine audit category names numbered 0 to 8 in declaration order, AuditAccountLogon first.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum auditName
{
    AuditAccountLogon,
    AuditAccountManage,
    AuditDSAccess,
    AuditLogonEvents,
    AuditObjectAccess,
    AuditPolicyChange,
    AuditPrivilegeUse,
    AuditProcessTracking,
    AuditSystemEvents
}
