/*
 * Byte type codes numbered 0 to 16, each listed once except 16.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum aceType : byte
{
    AccessAllowed = 0,
    AccessDenied = 1,
    SystemAudit = 2,
    SystemAlarm = 3,
    AccessAllowedCompound = 4,
    AccessAllowedObject = 5,
    AccessDeniedObject = 6,
    SystemAuditObject = 7,
    SystemAlarmObject = 8,
    AccessAllowedCallback = 9,
    AccessDeniedCallback = 10,
    AccessAllowedCallbackObject = 11,
    AccessDeniedCallbackObject = 12,
    SystemAuditCallback = 13,
    SystemAlarmCallback = 14,
    SystemAuditCallbackObject = 15,
    /// <summary>
    /// MaxDefinedAceType and SystemAlarmCallbackObject share 16, so converting 16 to a name may
    /// yield either one.
    /// </summary>
    MaxDefinedAceType = 16,
    SystemAlarmCallbackObject = 16
}
